/*
 * Holds a delayed melee strike. Initialize sets the wait time, angle, damage and target team.
 * Update counts down and then spawns one MeleeCollision from this position toward the angle before
 * destroying itself, or destroys itself with no hit if the owner is missing or dead first.
 */
using UnityEngine;

public class FanaticDemonSamuraiAttack : MonoBehaviour
{
    public MeleeCollision collisionPrefab;

    private Timer delayTimer = new Timer(99f);

    private int damage;
    private long targetTeam;

    private float angle = 0f;

    private UnitAvatar owner = null;

    public void Initialize(UnitAvatar owner, float angle, float activeTime, int damage, long targetTeam)
    {
        delayTimer.time = activeTime;

        this.owner = owner;
        this.angle = angle;
        this.damage = damage;
        this.targetTeam = targetTeam;
    }

    public void Update()
    {
        if(this.owner == null || this.owner.IsDead)
        {
            Destroy(this.gameObject);
            return;
        }

        if (delayTimer.Update(Time.deltaTime))
        {
            // The end point one unit along the angle only sets the hit direction from the spawn
            // point.
            MeleeCollision.Pool.Spawn(collisionPrefab.gameObject, this.transform.position, false, EDamageFromType.DirectAttack, "BasicAttack", damage, 25, 1f, owner, targetTeam, 0f, this.transform.position, this.transform.position + BratavexUtility.GetVector3FromAngle(angle), null, null, 0f, EDamageElementalType.Physical, true);
            Destroy(this.gameObject);
        }
    }
}
