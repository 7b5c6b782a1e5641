/*
 * Runs a networked boss tentacle that rises from the ground and slams a rectangular area along one
 * of four diagonals, damaging targets and cracking grid tiles ahead of it. The server's Attack
 * checks state, works out the direction, angle and box centre, then RpcStartAttack rebuilds the
 * same geometry on clients, fires the animation trigger and shows a warning. Animation events
 * drive the rest: SetAppear enables attacks, BeginFireAnimation deals damage and cracks tiles on
 * the server, EndAttackAnimation clears IsAttacking, and SetDisappear destroys the linked area
 * crack and the network object. Cancelling removes the warning and ends the attack on both server
 * and clients.
 */
using System.Collections.Generic;
using UnityEngine;
using Mirror;

public class Unit_QQBossTentacle : UnitAvatar
{
    public enum EAttackDirection
    {
        Lower,
        Upper
    }

    #region Attack Parameter
    [Header("Attack")]
    public Transform attackPoint;
    public Vector2 attackSize = new Vector2(1.5f, 3f);
    public float attackWarningTime = 0.5f;
    public bool showAttackWarning = true;

    [Header("Create Tile Crack")]
    public int createCrackDistanceInCells = 2;

    /// <summary>
    /// Static, so every tentacle shares this overlap buffer; only the first count entries returned
    /// by OverlapBox are read.
    /// </summary>
    private static readonly Collider2D[] cachedColliders = new Collider2D[20];
    /// <summary>
    /// Makes sure a combat behaviour with several hitboxes in the box is damaged once per slam; it
    /// is cleared at the start of each fire.
    /// </summary>
    private readonly HashSet<CombatBehaviour> hitTargets = new HashSet<CombatBehaviour>();

    /// <summary>
    /// Set in RpcStartAttack and read by the IDLE to ATTACK transitions, which also use
    /// CurrentAttackDirection to pick the upper or lower animation.
    /// </summary>
    private Trigger attackAnimationTrigger = new Trigger();
    private UI_AOEWarning_Rectangle attackWarningObject;

    /// <summary>
    /// The server computes these three values in Attack, and each client recomputes them in
    /// RpcStartAttack, so the warning and the hit box use the same geometry.
    /// </summary>
    private Vector2 attackDirection = Vector2.zero;
    private float attackAngle = 0f;
    private Vector2 attackCenter = Vector2.zero;
    #endregion

    #region Source Variable
    public bool IsAttacking { get; private set; }
    public bool IsAppeared { get; private set; }
    public QQBossAreaCrack AreaCrack => areaCrack;
    public EAttackDirection CurrentAttackDirection { get; private set; }

    private Unit_QQBoss owner;
    private QQBossAreaCrack areaCrack;
    #endregion

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void Start()
    {
        base.Start();

        if (TopdownRigidbody)
            TopdownRigidbody.Direction = 1f;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();

        // Clients replace the facing of 1 set in Start with a random sign until an attack sets it
        // from attackDirection.x.
        if (TopdownRigidbody)
            TopdownRigidbody.Direction = BratavexUtility.GetRandomSign();
    }

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        // APPEAR waits for the SetAppear animation event, and both attack states go back to IDLE.
        // Death moves every state to DISAPPEAR, whose SetDisappear event destroys the object.
        return new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "APPEAR", new FSMTransitionCriteria(() => !IsAppeared)),
            new FSMTransitionMetadata("APPEAR", "IDLE", new FSMTransitionCriteria(() => IsAppeared), true),

            new FSMTransitionMetadata("IDLE", "ATTACK_UPPER", new FSMTransitionCriteria(() => CurrentAttackDirection == EAttackDirection.Upper && attackAnimationTrigger.IsTriggered())),
            new FSMTransitionMetadata("IDLE", "ATTACK_LOWER", new FSMTransitionCriteria(() => CurrentAttackDirection == EAttackDirection.Lower && attackAnimationTrigger.IsTriggered())),

            new FSMTransitionMetadata("ATTACK_UPPER", "IDLE", new FSMTransitionCriteria(() => true), true),
            new FSMTransitionMetadata("ATTACK_LOWER", "IDLE", new FSMTransitionCriteria(() => true), true),

            new FSMTransitionMetadata("IDLE", "DISAPPEAR", new FSMTransitionCriteria(() => IsDead)),
            new FSMTransitionMetadata("APPEAR", "DISAPPEAR", new FSMTransitionCriteria(() => IsDead)),
            new FSMTransitionMetadata("ATTACK_UPPER", "DISAPPEAR", new FSMTransitionCriteria(() => IsDead)),
            new FSMTransitionMetadata("ATTACK_LOWER", "DISAPPEAR", new FSMTransitionCriteria(() => IsDead)),
        };
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
    }

    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();
        // Also resets IsAttacking; otherwise the guard in Attack would block every later attack.
        DespawnAttackWarning();
        EndAttackAnimation();
    }

    protected override void OnRpcCancelCurrentAction()
    {
        base.OnRpcCancelCurrentAction();

        DespawnAttackWarning();
        EndAttackAnimation();
    }

    #region Unique Source
    [Server]
    public void Initialize(Unit_QQBoss owner, QQBossAreaCrack crack)
    {
        this.owner = owner;

        SetAreaCrack(crack);
    }

    [Server]
    public void SetAreaCrack(QQBossAreaCrack crack)
    {
        areaCrack = crack;
        // The crack loses its duration so it stays until SetDisappear requests its destruction.
        if (areaCrack)
            areaCrack.hasDuration = false;
    }

    [Server]
    public void Attack(bool isUpperAttack, float direction)
    {
        // Ignores a new attack while one is running, after death, or before the appear animation
        // has finished.
        if (IsAttacking || IsDead || !IsAppeared)
            return;

        if (!attackPoint)
            return;

        IsAttacking = true;
        attackPhase = EMonsterAttackPhase.Ready;

        CurrentAttackDirection = isUpperAttack ? EAttackDirection.Upper : EAttackDirection.Lower;
        // Mathf.Sign gives ±1, and 0 counts as +1. For example, direction -3 with an upper attack
        // gives (-1, 1) normalized, about (-0.707, 0.707).
        attackDirection = new Vector2(Mathf.Sign(direction), isUpperAttack ? 1 : -1).normalized;

        if (TopdownRigidbody)
            TopdownRigidbody.Direction = attackDirection.x;

        attackAngle = BratavexUtility.GetAngleFromVector(attackDirection);

        // Puts the box centre half its length ahead of attackPoint so the box starts there. With
        // attackSize.y of 3, the centre is 1.5 units along the direction.
        attackCenter = (Vector2)attackPoint.position + (attackDirection * (attackSize.y * 0.5f));
        ForceAimToPosition((Vector2)transform.position + (attackDirection * attackSize.y));

        // Sends the finished direction vector so clients don't have to work out the sign
        // themselves.
        RpcStartAttack(CurrentAttackDirection, attackDirection);
    }

    [ClientRpc]
    void RpcStartAttack(EAttackDirection direction, Vector2 attackDir)
    {
        CurrentAttackDirection = direction;
        attackDirection = attackDir;

        attackAngle = BratavexUtility.GetAngleFromVector(attackDirection);
        attackCenter = (Vector2)attackPoint.position + (attackDirection * (attackSize.y * 0.5f));

        if (TopdownRigidbody)
            TopdownRigidbody.Direction = attackDirection.x;

        attackAnimationTrigger.SetValue(true);

        CreateAttackWarning();
    }

    private void CreateAttackWarning()
    {
        // Removes any earlier warning first, so at most one warning object is held.
        DespawnAttackWarning();

        if (!showAttackWarning || !attackPoint)
            return;

        // Create Danger Warning
        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            // Created when there is no CombatManager, or when it reports warnings as visible for
            // this unit. It lasts attackWarningTime.
            attackWarningObject = AOEWarningFactory.CreateAoe_Rectangle(attackCenter, attackCenter, attackAngle, AOEWarningFactory.HostileWarningColor, attackSize, attackWarningTime);
        }
    }

    private void DespawnAttackWarning()
    {
        if (attackWarningObject)
        {
            attackWarningObject.Despawn();
            attackWarningObject = null;
        }
    }

    // This function is called by animation event to appear the monster from the ground
    [AnimatorEvent]
    public void SetAppear()
    {
        IsAppeared = true;
    }

    // This function is called by animation event to disappear the monster to the ground
    [AnimatorEvent]
    public void SetDisappear()
    {
        // Only the server destroys the crack and the networked object; clients ignore the event.
        if (!isServer)
            return;

        // Destroy the area crack
        if (areaCrack)
        {
            areaCrack.RequestDestroy();
            areaCrack = null;
        }

        NetworkServer.Destroy(gameObject);
    }

    [AnimatorEvent]
    public void BeginFireAnimation()
    {
        if (!isServer || !IsAttacking || !attackPoint)
            return;

        hitTargets.Clear();
        
        // Apply Damage
        int count = BratavexPhysics2D.OverlapBox(attackCenter, attackSize, attackAngle, cachedColliders, CombatManager.Topdown1FLayerMask);

        for (int i = 0; i < count; i++)
        {
            if (cachedColliders[i] && cachedColliders[i].TryGetComponent(out Hitbox hitbox))
            {
                CombatBehaviour behaviour = hitbox.GetCombatBehaviour();

                if (!behaviour)
                    continue;

                // Skips dead avatars and the tentacle's own hitboxes.
                if (behaviour is UnitAvatar avatar && (avatar.IsDead || avatar == this))
                    continue;

                if (!hitTargets.Add(behaviour))
                    continue;

                // The damage point is the point on the target collider nearest the box centre.
                Vector2 closestPoint = cachedColliders[i].ClosestPoint(attackCenter);
                
                DamageInstance instance = DamageInstance.GetDamage(unit: this, skillName: "QQBossTentacleAttack", 
                    worldPoint: closestPoint, hostileLayerMask: GetHostileFactionLayers(EDamageFromType.DirectAttack), 
                    standardDamage: RequestStandardDamage(), physicalType: EDamageType.Slice, 
                    fromType: EDamageFromType.DirectAttack, dir: attackDirection, staggeringLevel: 25);
                behaviour.ApplyDamage(instance);
            }
        }

        // Create Tile Crack
        CreateTileCracksInAttackDirection();

        // Change Attack Phase
        attackPhase = EMonsterAttackPhase.Fire;
    }

    [Server]
    private void CreateTileCracksInAttackDirection()
    {
        // Does nothing without an owner or environment, or when the distance is zero or negative.
        if (!owner || !owner.BossEnvironmentOnServer || createCrackDistanceInCells <= 0)
            return;

        // Example: cell (4,4) with attack index (1,0) and a distance of 2 cracks cells (5,4) and
        // (6,4).
        Vector2Int currentIndex = owner.BossEnvironmentOnServer.GetNearestDiamondCellIndex(transform.position);
        Vector2Int attackDirectionIndex = GetAttackDirectionIndex();

        for (int i = 1; i <= createCrackDistanceInCells; i++)
            owner.CreateTileCrack(currentIndex + attackDirectionIndex * i);
    }

    private Vector2Int GetAttackDirectionIndex()
    {
        // Maps each diagonal to one axis of the diamond grid: up-right to (1,0), up-left to (0,1),
        // down-right to (0,-1), down-left to (-1,0).
        if (attackDirection.y >= 0)
            return attackDirection.x >= 0 ? new Vector2Int(1, 0) : new Vector2Int(0, 1);
        else
            return attackDirection.x >= 0 ? new Vector2Int(0, -1) : new Vector2Int(-1, 0);
    }

    [AnimatorEvent]
    public void EndAttackAnimation()
    {
        if (!IsAttacking)
            return;

        // attackPhase is reset only on the server, the only place Attack and BeginFireAnimation
        // set it.
        if (isServer)
            attackPhase = EMonsterAttackPhase.None;

        // Cancel paths call this too. The IsAttacking check above makes repeat calls do nothing.
        IsAttacking = false;
    }
    #endregion
}
