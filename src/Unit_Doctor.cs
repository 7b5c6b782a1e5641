/*
 * Drives a healer unit that heals nearby allies in a cone of animation. On the server, StartHeal
 * locks movement and tells clients the facing angle, and clients then fire the HEAL animation
 * trigger. Animation events call BeginHealAnimation, StartFireHealAnimation and EndHealAnimation,
 * which step attackPhase through Ready, Fire and None. The fire event shows effects on every peer.
 * On the server it also heals living same-faction UnitAvatars in range and broadcasts a success
 * effect at each one. The isAttackingServer flag blocks a second heal until EndHealAnimation or
 * CancelCurrentAction clears it and restores movement.
 */
using FMODUnity;
using Mirror;
using System.Collections.Generic;
using UnityEngine;

public class Unit_Doctor : UnitAvatar
{
    public WeaponShoulder shoulder;

    [Header("Heal")]
    public GameObject healFxPrefab;
    public GameObject healSuccessFxPrefab;
    public StudioEventEmitter healSound;
    public StudioEventEmitter healSuccessSound;
    public bool isIgnoreLeader;
    public bool isIgnoreOtherDoctor;
    public float healRange = 0.7f;
    public float healAmount = 400; // Figma: 400

    private float healAngle;
    private Trigger healAnimationTrigger = new Trigger();
    private bool isAttackingServer;
    protected bool isHealReady;

    /// <summary>
    /// A single fixed 20-slot buffer is shared by every Doctor, and each overlap query writes into
    /// it. Its entries are read straight after the call.
    /// </summary>
    private static Collider2D[] cachedHits = new Collider2D[20];
    
    #region Life cycle.
    protected override void Awake()
    {
        base.Awake();
        
        // Feeds the shoulder its own starting local position as its set position.
        if(shoulder)
            shoulder.SetPosition(shoulder.transform.localPosition);
    }

    protected override void Update()
    {
        base.Update();
        
        if(shoulder)
        {
            // Rotates the shoulder toward the looked-at point. Aim receives true when that point
            // is level with or above the unit.
            float angle = BratavexUtility.GetAngle(CurrentLookingPosition, transform.position);
            shoulder.transform.eulerAngles = new Vector3(0, 0, angle);

            bool isyPos = transform.position.y <= CurrentLookingPosition.y;
            shoulder.Aim(isyPos);
        }
    }

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        List<FSMTransitionMetadata> result = base.SetAnimationTransition();

        result.Add(new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() =>
        {
            return IsAvailableMoveByInput;
        })));
        result.Add(new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() =>
        {
            return !IsAvailableMoveByInput;
        })));
        // A heal can start from either MOVE or IDLE once the trigger set by RpcSetHealAnimation
        // fires.
        result.Add(new FSMTransitionMetadata("MOVE", "HEAL", new FSMTransitionCriteria(healAnimationTrigger.IsTriggered)));
        result.Add(new FSMTransitionMetadata("IDLE", "HEAL", new FSMTransitionCriteria(healAnimationTrigger.IsTriggered)));
        // The exit back to IDLE has no condition of its own. The trailing true argument governs
        // when it is taken.
        result.Add(new FSMTransitionMetadata("HEAL", "IDLE", new FSMTransitionCriteria(() =>
        {
            return true;
        }), true));

        return result;
    }
    #endregion

    #region Heal part.
    protected override void OnRpcCancelCurrentAction()
    {
        base.OnRpcCancelCurrentAction();

        EndHealAnimation();
    }

    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        // Movement is restored only if a heal was actually in progress, so cancelling an idle
        // Doctor leaves CanMove and steering untouched.
        if (isAttackingServer)
        {
            isAttackingServer = false;

            CanMove = true;
            steeringSpeed = 1;
        }
    }

    public virtual void StartHeal()
    {
        if(isAttackingServer)
        {
            // Already heal another team member.
            return;
        }

        isAttackingServer = true;

        // Move
        CanMove = false;
        steeringSpeed = 0f;
        // Turn
        Vector2 dir = (CurrentLookingPosition - (Vector2)transform.position).normalized * 3;
        RpcSetHealAnimation(BratavexUtility.GetAngleFromVector(dir));
    }

    [ClientRpc]
    private void RpcSetHealAnimation(float a)
    {
        // Kept so StartFireHealAnimation can rotate the heal effect to match.
        healAngle = a;
        healAnimationTrigger.SetValue(true);
    }
    
    public void BeginHealAnimation()
    {
        isHealReady = true;
        attackPhase = EMonsterAttackPhase.Ready;
    }

    public void EndHealAnimation()
    {
        // Only the server owns isAttackingServer and the movement lock, while every peer resets
        // the local heal phase below.
        if(isServer)
        {
            if(isAttackingServer)
            {
                isAttackingServer = false;

                CanMove = true;
                steeringSpeed = 1;
            }
        }

        isHealReady = false;
        attackPhase = EMonsterAttackPhase.None;
    }

    public void StartFireHealAnimation()
    {
        // Heal Fx
        Vector3 firePoint = shoulder.swingPoint.position;
        SpriteFx.Pool.Spawn(healFxPrefab, firePoint, null).SetRotation(new Vector3(0, 0, healAngle));
        if (healSound)
            healSound.Play();
        
        attackPhase = EMonsterAttackPhase.Fire;

        // Heal Action
        if (isServer)
        {
            // Gathers colliders on the topdown first-floor layer within healRange of the swing
            // point into the shared buffer.
            int hitCount = BratavexPhysics2D.OverlapCircle(firePoint, healRange, cachedHits, CombatManager.Topdown1FLayerMask);

            for (int i = 0; i < hitCount; i++)
            {
                if (cachedHits[i] == null)
                    continue;
                
                Hitbox hitbox = cachedHits[i].GetComponent<Hitbox>();
                // Targets come from the hitbox's first CombatBehaviour, and anything without one
                // is skipped.
                CombatBehaviour cb = hitbox != null ? hitbox.GetCombatBehaviour(0) : null;

                if (!cb)
                    continue;

                if (cb == this)
                    continue; // 본인 제외

                UnitAvatar unit = cb as UnitAvatar;

                if (unit == null)
                    continue;
                // The leader is skipped only when isIgnoreLeader is set and a leader exists.
                if (isIgnoreLeader && NetworkLeader && unit == NetworkLeader)
                    continue;

                if (unit.IsDead)
                    continue;

                if (faction != unit.faction)
                    continue; // 아군만큼만 힐한다.

                // 힐
                unit.Heal(healAmount);
                // Each healed unit produces its own RPC, so three allies in range give three
                // success effects.
                RpcHealSuccess(unit.transform.position);
            }
        }
    }

    [ClientRpc]
    private void RpcHealSuccess(Vector3 pos)
    {
        SpriteFx.Pool.Spawn(healSuccessFxPrefab, pos, null);
        
        if (healSuccessSound)
            healSuccessSound.Play();
    }
    #endregion
}
