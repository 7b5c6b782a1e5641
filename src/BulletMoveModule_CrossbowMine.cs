/*
 * Lobs a mine along an arc using the topdown rigidbody, slides it to a stop on the ground, and
 * destroys it when a hostile creature comes close. SetMotionData picks a randomized launch height
 * and speed and caches the owner's hostile factions. OnMove applies the horizontal velocity,
 * brakes it while grounded, and runs the proximity check every 0.2 seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BulletMoveModule_CrossbowMine : BulletMoveModule
{
    public float maxSpeed = 10;
    public float heightError = 0;
    public float speedError = 0;
    public float speedBonus = 0;
    private Vector2 velocity = Vector2.zero;
    public Animator2D_Basic animator;
    public float checkRange = 2;
    private Timer checkTimer = new Timer(0.2f);
    [Header("Check Enemy Criteria")]
    public bool nearEnemyCheckOnlyOnGround = true;
    private long hostileLayers;

    private void Start()
    {
        if (animator)
        {
            // The animator goes from IDLE to GROUND on landing, or at once when there is no
            // rigidbody, then on to GROUND_LOOP.
            List<FSMTransitionMetadata> metadata = new List<FSMTransitionMetadata>()
            {
                new FSMTransitionMetadata("IDLE", "GROUND", new FSMTransitionCriteria(()=>this.TopdownRigidbody ? this.TopdownRigidbody.IsGrounded : true)),
                new FSMTransitionMetadata("GROUND", "GROUND_LOOP", new FSMTransitionCriteria(()=>true), true),
            };
            animator.SetTransition(metadata);
        }
    }
    public override int OnMove(RaycastHit2D[] hits)
    {
        if (CanMove)
        {
            this.TopdownRigidbody.RequestMove(velocity * Time.deltaTime);
            if (this.TopdownRigidbody.IsGrounded)
                velocity = Vector3.MoveTowards(velocity, Vector3.zero, Time.deltaTime * 30);


            // The condition short-circuits, so the timer only advances while checking is allowed.
            if (CheckNearEnemy() && checkTimer.Update(Time.deltaTime))
            {
                UnitAvatar myowner = Bullet.NetworkOwner;
                foreach (UnitAvatar avatar in CombatManager.Instance.AllCreatures)
                {
                    if (avatar == null || avatar.IsDead || avatar.canBeTarget.IsFalse()) continue;

                    if (myowner != null && avatar == myowner)
                        continue;

                    // Creatures raised above a height of 5 are out of reach.
                    if (avatar.TopdownActor.YPos > 5) continue;
                    if (avatar.gameObject.activeSelf == false || CombatManager.ContainsAttackableFaction(hostileLayers, avatar.faction) == false) 
                        continue;

                    // Compares squared distances. When only grounded checks are on, the squared
                    // range is scaled by 0.33, so checkRange 2 gives 1.32, about 1.15 units.
                    if ((transform.position - avatar.transform.position).sqrMagnitude < GetNearEnemyCheckRange())
                    {
                        Bullet.DestroySelf(false);
                        break;
                    }
                }
            }
        }
        return 0;
    }
    public override void SetMotionData(Vector3 begin, Vector3 end)
    {
        base.SetMotionData(begin, end);
        CanMove = true;
        float heightOffset = UnityEngine.Random.Range(0f, heightError);
        float speedError2 = 1 + UnityEngine.Random.Range(0f, speedError) + speedBonus;
        Vector3 v = end - begin;

        // Far throws cap the horizontal speed and add upward launch velocity instead. A 20-unit
        // throw with maxSpeed 10 gives 5 + 5, minus the random height offset.
        if(v.magnitude > maxSpeed)
        {  
            this.TopdownRigidbody.SetGravityVelocityAndScale(5 + (v.magnitude - maxSpeed) / 2 - heightOffset, 1);
            velocity = 1.5f * maxSpeed * speedError2 * this.TopdownRigidbody.gravityScale * v.normalized;
        }
        else
        {
            this.TopdownRigidbody.SetGravityVelocityAndScale(5 - heightOffset, 1);
            // Near throws scale velocity with the offset itself, so a shorter throw moves more
            // slowly.
            velocity = 1.5f * speedError2 * this.TopdownRigidbody.gravityScale * (end - begin);
        }
        hostileLayers = this.Bullet.NetworkOwner.GetHostileFactionLayers(EDamageFromType.None);
    }

    private bool CheckNearEnemy() => this.nearEnemyCheckOnlyOnGround == false || this.TopdownRigidbody.IsGrounded;
    private float GetNearEnemyCheckRange() => this.nearEnemyCheckOnlyOnGround ? (this.checkRange * this.checkRange) * 0.33f : (this.checkRange * this.checkRange);
}
