/*
 * Moves a server-side homing projectile toward a target transform, damages colliders it overlaps,
 * and on arrival runs the registered callback and destroys itself. All movement and damage logic
 * runs in Update on the server only; clients get the creation sound and the trail effects through
 * ClientRpc calls. Update dereferences owner and target, so Initialize has to run on the server
 * before the first Update.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using FMODUnity;
using Mirror;
using System.Runtime.InteropServices;

public class AskardSummonTrigger : NetworkBehaviour
{
    [SyncVar]
    public UnitAvatar owner;

    /// <summary>
    /// The setter goes through the generated SyncVar setter with dirty bit 1.
    /// </summary>
    public UnitAvatar Networkowner
    {
        get => owner;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref owner, 1uL, null);
    }
    
    public Timer hitCheckTimer = new Timer(0.2f);
    public float hitCheckRadius = 0.65f;
    private float damage;
    private Action onTrigger;

    /// <summary>
    /// The buffer is static, so all instances share it, and it holds at most five overlaps per
    /// check.
    /// </summary>
    private static Collider2D[] raycastHits = new Collider2D[5];

    #region Move Delay
    [Header("Move Delay")]
    public Timer moveDelayTimer = new Timer(0.2f, false, false);
    #endregion

    #region Homing

    TopdownActorRenderingMetadata topdownActor;
    Transform target;
    float curHomingAngleSpeed;
    float moveAngle;

    [Header("Homing")]
    public float moveSpeed = 10f;
    public float homingAngleSpeed = 400f;
    public float homingAngleAcc = 100f;
    #endregion

    #region Fx

    [Header("Fx")]
    public List<GameObject> tailFxPrefabs = new List<GameObject>();
    public Timer tailFxTimer = new Timer(0.2f);
    #endregion

    #region Sound
    [Header("Sound")]
    public FMODUnity.StudioEventEmitter createSoundEvent;

    #endregion

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, hitCheckRadius);
    }
    private void Awake() 
    {
        topdownActor = GetComponent<TopdownActorRenderingMetadata>();
    }

    [ClientRpc]
    public void RpcTriggerSummonPlayCreateSound()
    {
        if (createSoundEvent)
            createSoundEvent.Play();
    }

    public void Initialize(UnitAvatar owner, float damage, float startAngle, Transform target, Action onTrigger)
    {
        // Uses += rather than assignment, so calling Initialize twice registers both callbacks and
        // both run on arrival.
        this.onTrigger += onTrigger;
        this.owner = owner;
        this.damage = damage;
        this.target = target;
        this.moveAngle = startAngle;
        // The turn rate restarts from its base value here and then only grows in Update.
        this.curHomingAngleSpeed = homingAngleSpeed;

        RpcTriggerSummonPlayCreateSound();
    }

    int tailFxIndex;
    [ClientRpc]
    public void RpcCreateTriggerTailFx(int idx)
    {
        SpriteFx fx = SpriteFx.Pool.Spawn(tailFxPrefabs[idx], transform.position);
        fx.SetBodyYPos(topdownActor.CenterYPos);
    }
    void Update()
    {
        if (!isServer)
            return;

        // Cycles through the prefab list; with three prefabs the RPC sends indices 0, 1, 2, 0, and
        // so on.
        if (tailFxPrefabs.Count > 0 && tailFxTimer.Update(Time.deltaTime))
        {
            RpcCreateTriggerTailFx(tailFxIndex++);
            tailFxIndex %= tailFxPrefabs.Count;
        }

        if(hitCheckTimer.Update(Time.deltaTime))
        {
            // Nothing records which targets were already hit, so a hitbox that stays inside the
            // radius takes damage on every tick of hitCheckTimer.
            int hitNums = BratavexPhysics2D.OverlapCircle(transform.position, hitCheckRadius, raycastHits, CombatManager.Topdown1FLayerMask);
            for (int i = 0; i < hitNums; ++i)
            {
                Hitbox hitbox = raycastHits[i].GetComponent<Hitbox>();
                if (hitbox)
                {
                    CombatBehaviour targetCombatBehaviour = hitbox.GetCombatBehaviour();
                    if (targetCombatBehaviour)
                    {
                        DamageInstance damageInstance = DamageInstance.GetDamage(
                            owner,
                            null,
                            targetCombatBehaviour.transform.position,
                            owner.GetHostileFactionLayers(),
                            damage,
                            EDamageType.Projectile,
                            EDamageFromType.DirectAttack,
                            targetCombatBehaviour.transform.position - transform.position,
                            25,
                            5f
                            );

                        targetCombatBehaviour.ApplyDamage(damageInstance);
                    }
                    
                }
            }
        }

        // Movement and the arrival check only run on frames where moveDelayTimer.Update returns
        // true.
        if (moveDelayTimer.Update(Time.deltaTime))
        {
            Vector3 distanceVector = target.position - transform.position;
            // Arrival is a distance below 0.15 units; the callback runs before the object is
            // destroyed.
            if (distanceVector.magnitude < 0.15f) //도착
            {
                onTrigger?.Invoke();
                Destroy(gameObject);
                return;
            }

            //target
            float targetAngle = BratavexUtility.GetAngleFromVector(distanceVector);
            // The turn rate grows by homingAngleAcc per second of movement. With the defaults of
            // 400 and 100, it reaches 600 degrees per second after two seconds.
            curHomingAngleSpeed += homingAngleAcc * Time.deltaTime;
            moveAngle = Mathf.MoveTowardsAngle(
                moveAngle,
                targetAngle,
                curHomingAngleSpeed * Time.deltaTime
                );

            ////move
            Vector3 vdir = BratavexUtility.GetVector3FromAngle(moveAngle) * moveSpeed;
            Vector3 deltaMove = Time.deltaTime * vdir;

            gameObject.transform.position += deltaMove;
        }
        
    }
}
