/*
 * A short-lived flame area. Start scatters a burst of flame effects. Each frame until the life
 * timer runs out, it spawns more effects at irregular intervals. Once TurnOnAttack has supplied an
 * owner and damage, it also damages grounded combatants within attackRange on a fixed interval.
 * When the timer expires it destroys itself.
 */
using System.Collections.Generic;
using UnityEngine;

public class SimpleFlame : MonoBehaviour
{
    public float attackRange = 0.25f;
    public Timer lifeTimer = new Timer(3.0f, false, false);
    public Timer attackIntervalTimer = new Timer(0.5f);
    public List<GameObject> flameFxPrefabs = new List<GameObject>();
    public Timer flameFxTimer = new Timer(0.2f);

    public int startFlameCount = 3;

    /// <summary>
    /// Reused result buffer filled by CircleCastNonAlloc, so attack ticks do not allocate a new
    /// array.
    /// </summary>
    TopdownRigidbody[] rigidbodies = new TopdownRigidbody[10];

    private UnitAvatar owner;
    private float damage;

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, attackRange);
    }

    /// <summary>
    /// Until this is called, owner is unset and Update only produces visuals, never damage.
    /// </summary>
    public void TurnOnAttack(UnitAvatar owner, float damage)
    {
        this.owner = owner;
        this.damage = damage;
    }

    public void End()
    {
        // The life timer is marked complete before the object is destroyed.
        lifeTimer.Ratio = 1;
        Destroy(gameObject);
    }

    public void Start()
    {
        for (int i=0; i<startFlameCount; i++)
        {
            // The opening burst uses 1.5 times the attack radius, so with the default 0.25 the
            // effects land within 0.375 units of the center.
            SpriteFx.Pool.Spawn(flameFxPrefabs.GetRandom(),transform.position + ((Vector3)UnityEngine.Random.insideUnitCircle * attackRange*1.5f));
        }    
    }

    public void Update()
    {
        // The else branch calls End, so a true result here means the lifetime has expired.
        if(lifeTimer.Update(Time.deltaTime)==false)
        {
            if(owner && attackIntervalTimer.Update(Time.deltaTime))
            {
                int n = TopdownSpatialHash.CircleCastNonAlloc(transform.position, attackRange, rigidbodies);
                if(n>0)
                {
                    for(int i=0; i<n; i++)
                    {
                        // Hits require a live, grounded body that is not the owner's own avatar
                        // and that has a CombatBehaviour. Each passing body receives one damage
                        // instance per interval.
                        if (rigidbodies[i] && rigidbodies[i].IsGrounded == true && rigidbodies[i].GetComponent<UnitAvatar>() != owner)
                        {
                            var comp_Combat = rigidbodies[i].GetComponent<CombatBehaviour>();
                            if(comp_Combat)
                            {
                                var damageInstance = DamageInstance.GetDamage(owner, "BasicAttack", rigidbodies[i].transform.position,
                                    owner.GetHostileFactionLayers(), damage);

                                comp_Combat.ApplyDamage(damageInstance);
                            }
                        }
                    }
                }
            }

            if(flameFxTimer.Update(Time.deltaTime))
            {
                // Restarting the effect timer at a random ratio between 0 and 0.3 makes later
                // spawns irregular instead of evenly spaced.
                flameFxTimer.Ratio = UnityEngine.Random.Range(0f, 0.3f);
                SpriteFx.Pool.Spawn(flameFxPrefabs.GetRandom(), transform.position + ((Vector3)UnityEngine.Random.insideUnitCircle * attackRange));
            }
        }
        else
        {
            End();
        }
    }

}
