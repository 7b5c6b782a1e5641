/*
 * Runs a slime unit that damages whatever touches it, leaves trails while it moves, and splits
 * into weaker children when it dies. The server deals contact damage on a timer and keeps the
 * synced trailAttack flag equal to whether the unit has movement input. Every client then spawns
 * local trail objects on a timer, and on a host those trails also deal damage. Movement builds up
 * its own velocity in MoveUpdate. Death calls SummonUnit through the OnDie subscription made in
 * OnStartServer, and DieClientside and OnDestroy end any trails still listed.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class Unit_Slime : UnitAvatar
{

    [Header("Slime")]
    public List<Unit_LibraryLivingStatue_Fragment> breakFxFragments = new List<Unit_LibraryLivingStatue_Fragment>();

    public float attackRadius = 0.5f;
    public Timer attackTimer = new Timer(0.3f);
    /// <summary>
    /// Upper bound of the random push given to each child when it is spawned.
    /// </summary>
    public float childPopupVelocity = 4f;

    [Header("Move")]
    public float accelerationSpeed = 10f;
    /// <summary>
    /// Velocity built up by MoveUpdate; it carries over between calls, so movement eases in and
    /// out.
    /// </summary>
    private Vector3 movingVelocity;


    public Timer trailAttackTimer = new Timer(1f);
    /// <summary>
    /// Fraction of standard damage a trail deals; 0.5 gives half.
    /// </summary>
    public float trailAttackRatio = 0.5f;
    [Header("Trail Attack")]
    [SyncVar]
    public bool trailAttack = false;

    public bool NetworktrailAttack
    {
        get => trailAttack;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref trailAttack, 70368744177664uL, null);
    }

    public SimpleFlame trailPrefab;
    /// <summary>
    /// Every trail this unit spawned on this peer, kept so they can all be ended on death or
    /// destruction.
    /// </summary>
    private List<SimpleFlame> trailList = new List<SimpleFlame>();


    [Header("Child")]
    public int childCount;
    public GameObject childUnitPrefab;

    #region unity callback
    public override void OnStartServer()
    {
        base.OnStartServer();
        // Subscribed on the server only, so the server alone summons the children.
        this.OnDie += this.OnDieHandler;
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        // Unsubscribing stops the handler from running after the server stops.
        this.OnDie -= this.OnDieHandler;
    }

    protected override void Update()
    {
        base.Update();

        if (isServer)
        {
            if (!IsDead)
            {
                if (attackTimer.Update(Time.deltaTime))
                {
                    // These returns leave Update entirely, so on such a tick the trail flag sync
                    // and the client trail step below are skipped for that frame.
                    if (CanMove == false)
                        return;

                    if (!this.TopdownRigidbody.IsGrounded)
                        return;

                    // The contact circle sits 0.125 above the pivot; the shared hits buffer holds
                    // at most ten colliders, so no more than ten are damaged per tick.
                    var center = (Vector2)transform.position + new Vector2(0f, 0.125f);
                    var hitCount = BratavexPhysics2D.OverlapCircle(center, attackRadius, hits, CombatManager.Topdown1FLayerMask);

                    for (int i = 0; i < hitCount; i++)
                    {
                        // Only colliders with a Hitbox that yields a combat behaviour take damage,
                        // applied at the collider's closest point to the circle centre.
                        var hitbox = hits[i].transform.GetComponent<Hitbox>();
                        var combatBehavior = hitbox != null ? hitbox.GetCombatBehaviour() : null;
                        if (combatBehavior)
                        {
                            var hitPoint = hits[i].ClosestPoint(center);
                            DamageInstance damage = DamageInstance.GetDamage(this, "BasicAttack", hitPoint, GetHostileFactionLayers(EDamageFromType.DirectAttack), RequestStandardDamage());
                            combatBehavior.ApplyDamage(damage);
                        }
                    }
                }

                // The synced flag follows movement input, so trails are laid only while the slime
                // is being moved; the flag is forced off once the slime dies.
                if (trailAttack != IsInputReceived)
                {
                    NetworktrailAttack = IsInputReceived;
                }
            }
            else
            {
                if (trailAttack)
                {
                    NetworktrailAttack = false;
                }
            }
        }

        if (isClient)
        {
            // Runs on every client, host included, because trail objects are created locally and
            // not network spawned.
            if (trailAttack && trailAttackTimer.Update(Time.deltaTime))
            {
                CreateTrail(transform.position);
            }
        }
    }

    [Client]
    public void CreateTrail(Vector3 position)
    {
        // With no active client, as on a dedicated server, no trail is created.
        if (!NetworkClient.active)
        {
            Debug.LogWarning("[Client] function 'System.Void Unit_Slime::CreateTrail(UnityEngine.Vector3)' called when client was not active");
            return;
        }
        if (trailPrefab)
        {
            var trail = Instantiate(trailPrefab, position, Quaternion.identity);
            trailList.Add(trail);
            // Only the host's copy gets an attack, so the damage is dealt once while other clients
            // show the trail alone.
            if (isServer)
            {
                trail.TurnOnAttack(this, RequestStandardDamage() * this.trailAttackRatio);
            }
        }
    }
    #endregion
    #region Initialize

    protected override Vector3 MoveUpdate(Vector3 currentVelocity)
    {
        if (IsInputReceived)
        {
            // Example: moveSpeed 2, multiplier 1, acceleration 10 and a 0.02 second frame add 0.4
            // per frame along a unit-length Input, so the cap of 2 is reached after five frames;
            // the clamp limits the vector's length, not each axis.
            var targetSpeed = moveSpeed * moveSpeedMultiplier;
            movingVelocity += targetSpeed * this.accelerationSpeed * Time.deltaTime * (Vector3)Input;
            if (movingVelocity.sqrMagnitude > targetSpeed * targetSpeed)
            {
                movingVelocity = movingVelocity.normalized * targetSpeed; ;
            }
        }
        else
        {
            // Without input, the built-up velocity falls by 30 units per second, so from 2 it
            // stops in about 0.07 seconds.
            movingVelocity = Vector3.MoveTowards(movingVelocity, Vector3.zero, 30f * Time.deltaTime);
        }
        // The built-up velocity is scaled by deltaTime and added to the velocity passed in.
        return currentVelocity + movingVelocity * Time.deltaTime;
    }

    protected override void DieClientside()
    {
        base.DieClientside();
        if (breakFxFragments.Count > 0)
        {
            foreach (var fragment in breakFxFragments)
            {
                fragment.transform.SetParent(this.transform.parent);
                fragment.gameObject.SetActive(true);
            }
        }

        // Trails are ended and the list cleared so OnDestroy does not end them again; the null
        // checks skip trails already destroyed.
        if (trailList.Count > 0)
        {
            foreach (var trail in trailList)
            {
                if (trail != null && trail.gameObject != null)
                {
                    trail.End();
                }
            }
            trailList.Clear();
        }
    }

    /// <summary>
    /// Ends any trails still listed when the slime is destroyed without a client-side death having
    /// cleared them.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (trailList.Count > 0)
        {
            foreach (var trail in trailList)
            {
                if (trail != null && trail.gameObject != null)
                {
                    trail.End();
                }
            }
            trailList.Clear();
        }
    }



    /// <summary>
    /// The damage that killed the slime is not used.
    /// </summary>
    private void OnDieHandler(DamageInstance diedFrom)
    {
        this.SummonUnit();
    }

    [Server]
    private void SummonUnit()
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_Slime::SummonUnit()' called when server was not active");
            return;
        }
        if (!isServer) return;
        for (int i = 0; i < childCount; i++)
        {
            // Children spawn at the slime's position under the same parent and are network spawned
            // before their stats are set; the prefab must carry UnitAI_NewBasic, because ai is
            // used without a null check.
            var summoned = GameObject.Instantiate(this.childUnitPrefab, this.transform.position, Quaternion.identity, this.transform.parent);
            NetworkServer.Spawn(summoned);
            UnitAI_NewBasic ai = summoned.GetComponent<UnitAI_NewBasic>();
            ai.Avatar.ChangeFaction(faction);
            // Offsetting randomID by the loop index gives each child a different value.
            ai.Avatar.SetRandomID(randomID + i);
            // Children get 20 percent of the parent's max HP and half its attack, truncated: a
            // slime with 100 HP and 7 attack yields children with 20 HP and 3 attack, healed to
            // full.
            var targetMaxHealth = maxHp * 0.2f;
            ai.Avatar.NetworkmaxHp = targetMaxHealth;
            ai.Avatar.Networkattack = (int)((float)attack * 0.5f);
            ai.Avatar.NetworkmoveSpeedMultiplier = this.moveSpeedMultiplier;
            ai.Avatar.HealPercent(100f, true, false);

            // An aim at a random point within 0.5 of the parent and a random push of up to
            // childPopupVelocity scatter the children.
            ai.Avatar.ForceAimToPosition((Vector2)transform.position + UnityEngine.Random.insideUnitCircle * 0.5f);
            ai.Avatar.TopdownRigidbody.SetExternalForce(UnityEngine.Random.insideUnitCircle * this.childPopupVelocity, false);
            
            ai.Avatar.StartHitFeedback(5, 1f, 999f);
            ai.Avatar.StartTempInvulnerable(0.5f);

            // Copies each of the five prevent-position slots that the parent has enabled, so
            // children get the same areas.
            for (int j = 0; j < 5; j++)
            {
                if (this.TopdownRigidbody.isPreventPosition[j])
                    ai.Avatar.TopdownRigidbody.PreventPosition(j, this.TopdownRigidbody.preventAreaBottomLeft[j], this.TopdownRigidbody.preventAreaTopRight[j]);
            }
            // decayHp is set to five times the child's new max HP.
            ai.gameObject.AddComponent<UnitAddon_TimedHPDecay>().decayHp = ai.Avatar.MaxHp * 5f;
        }
    }
    #endregion

    /// <summary>
    /// Static, so all slimes share one buffer, which is filled and read within a single Update
    /// call.
    /// </summary>
    private static Collider2D[] hits = new Collider2D[10];
}
