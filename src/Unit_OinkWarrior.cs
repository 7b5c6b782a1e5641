/*
 * Drives a melee monster's attack as a cycle of phases. StartAttack enters Ready,
 * BeginFireAnimation moves to Fire, EndFireAnimation to EndOfAttack, StartAttackDelay back to None
 * and EndAttackDelay to Ready again; each of the last four does nothing if the phase does not
 * match. The server creates the hit from the fireDatas entry that attackCounter picks, and it uses
 * RPCs to trigger the ATTACK state and show a warning for the coming strike. Update keeps that
 * warning and the shoulder aimed at CurrentLookingPosition.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class Unit_OinkWarrior : UnitAvatar
{
    #region Fields

    [Header("Oink Soldier")] public WeaponShoulder shoulder;


    public Transform attackPoint;

    [Header("Attack Data")] public NewWeaponFireData[] fireDatas;


    /// <summary>
    /// Set by RpcSetAttackAnimationTrigger; the IDLE-to-ATTACK and MOVE-to-ATTACK transitions fire
    /// when it reports triggered.
    /// </summary>
    private Trigger attackAnimationTrigger = new();
    /// <summary>
    /// Indexes fireDatas for the next strike. BeginFireAnimation increments it, and StartAttack and
    /// CancelCurrentAction reset it to 0.
    /// </summary>
    private int attackCounter = 0;
    /// <summary>
    /// Holds the projectile that CreateAttack hands back, so EndFireAnimation can destroy it when
    /// the fire phase ends.
    /// </summary>
    private ProjectileBase currentSwing = null;

    private List<CombatBehaviour> hit = new();
    private UI_AOEWarning_MeleeAttackLine attackWarningObject;
    private NewWeaponFireData attackWarningConnection;
    private Vector3 attackDir = Vector3.zero;

    [Header("공격 경고")] public float attackWarningTime = 0.5f;

    public bool IsAttacking { get; private set; }

    #endregion

    protected override void Update()
    {
        base.Update();
        if (attackWarningObject && attackWarningConnection)
        {
            if (attackWarningObject.IsSpawned)
            {
                Vector2 size = new Vector2(0, attackWarningConnection.CalculateAttackDashDistance());

                // While a warning is shown on this instance, attackDir is rewritten here as a unit
                // vector toward the look position, and BeginFireAnimation aims the strike with
                // whatever value it holds at that moment.
                attackDir = (((Vector3) CurrentLookingPosition) - transform.position).normalized;
                float angle = BratavexUtility.GetAngleFromVector(attackDir);
                Vector2 overlapSize = attackWarningConnection.GetProjectileSize(angle);

                size.x += overlapSize.x;
                size.y += overlapSize.y * 0.5f;

                this.attackWarningObject.transform.position = this.attackPoint.position;
                this.attackWarningObject.SetMatrix(size, angle);
            }
            else
            {
                // Once the warning has despawned on its own, both references are dropped so the
                // tracking above stops.
                attackWarningObject = null;
                attackWarningConnection = null;
            }
        }


        if (shoulder)
        {
            float angle = BratavexUtility.GetAngle(CurrentLookingPosition, transform.position);
            shoulder.transform.eulerAngles = new Vector3(0, 0, angle);
        }
    }

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        foreach (NewWeaponFireData fireData in fireDatas)
        {
            if (attackPoint)
            {

                fireData.DrawGizmos(attackPoint.position);
            }
        }
    }

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        List<FSMTransitionMetadata> buffer = base.SetAnimationTransition();
        buffer.Add(new FSMTransitionMetadata("IDLE", "MOVE",
            new FSMTransitionCriteria(() => IsAvailableMoveByInput)));
        buffer.Add(new FSMTransitionMetadata("MOVE", "IDLE",
            new FSMTransitionCriteria(() => !IsAvailableMoveByInput)));

        buffer.Add(new FSMTransitionMetadata("MOVE", "ATTACK",
            new FSMTransitionCriteria(attackAnimationTrigger.IsTriggered)));

        buffer.Add(new FSMTransitionMetadata("IDLE", "ATTACK",
            new FSMTransitionCriteria(attackAnimationTrigger.IsTriggered)));

        // ATTACK returns to IDLE through a criterion that is always true, and only this transition
        // sets the extra flag.
        buffer.Add(new FSMTransitionMetadata("ATTACK", "IDLE",
            new FSMTransitionCriteria(() => true),
            true));

        return buffer;
    }

    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        attackCounter = 0;
    }

    protected override void OnRpcCancelCurrentAction()
    {
        base.OnRpcCancelCurrentAction();
        // EndFireAnimation runs first, so a swing still in the Fire phase is destroyed on the
        // server before EndAttackAnimation restores movement.
        EndFireAnimation();
        EndAttackAnimation();
        if (attackWarningObject)
        {
            if (attackWarningObject.IsSpawned)
                attackWarningObject.Despawn();
            attackWarningObject = null;
        }
    }

    public void StartAttack()
    {
        // Ignored while an attack is already running, so repeated calls neither restart the
        // counter nor re-aim.
        if (IsAttacking == false)
        {
            IsAttacking = true;
            attackPhase = EMonsterAttackPhase.Ready;
            CanMove = false;
            attackCounter = 0;
            steeringSpeed = 0;
            // Aims 3 units toward the look position; for example, looking from (0,0) toward (4,0)
            // gives (3,0,0).
            attackDir = (Vector3) ((CurrentLookingPosition - (Vector2) transform.position).normalized * 3f);

            if (isServer)
            {
                RpcSetAttackAnimationTrigger(attackCounter, attackDir);
            }
        }
    }

    [ClientRpc]
    private void RpcSetAttackAnimationTrigger(int attackIdx, Vector2 attackDir)
    {
        attackAnimationTrigger.SetValue(true);
        // The Clamp access mode decides which entry an index outside fireDatas reaches.
        NewWeaponFireData fireData = fireDatas.SafeRandomAccess(attackIdx, ArrayExtensions.ERandomAccessType.Clamp);
        CreateBasicAttackWarning(fireData, attackDir, 0.5f);
    }

    public void EndAttackAnimation()
    {
        if (IsAttacking)
        {
            IsAttacking = false;
            attackPhase = EMonsterAttackPhase.None;
            CanMove = true;
            steeringSpeed = 1f;
        }
    }

    public void BeginFireAnimation()
    {
        if (attackPhase == EMonsterAttackPhase.Ready)
        {
            attackPhase = EMonsterAttackPhase.Fire;

            if (isServer)
            {
                hit.Clear();

                // The strike runs from the attack point to attackPoint plus attackDir. The
                // callback stores the spawned projectile in currentSwing for EndFireAnimation.
                fireDatas.SafeRandomAccess(attackCounter, ArrayExtensions.ERandomAccessType.Clamp)
                    .CreateAttack(
                        EDamageFromType.DirectAttack,
                        RequestStandardDamage(),
                        "BasicAttack",
                        false,
                        this,
                        attackPoint.position,
                        attackPoint.position + attackDir,
                        0,
                        (idx, projectile) => currentSwing = projectile,
                        hit,
                        1);
            }

            // Incremented outside the server check. StartAttackDelay sends the server's value, so
            // clients show the warning for the next strike.
            attackCounter++;
        }
    }

    public void EndFireAnimation()
    {
        if (attackPhase == EMonsterAttackPhase.Fire)
        {
            attackPhase = EMonsterAttackPhase.EndOfAttack;

            if (isServer)
            {
                if (currentSwing)
                {
                    currentSwing.DestroySelf(false);
                    currentSwing = null;
                }
            }
        }
    }

    public void StartAttackDelay()
    {
        if (attackPhase == EMonsterAttackPhase.EndOfAttack)
        {
            steeringSpeed = 1f;
            attackPhase = EMonsterAttackPhase.None;

            if (isServer)
            {
                RpcStartAttackDelay(attackCounter, attackDir);
            }
        }
    }

    [ClientRpc]
    private void RpcStartAttackDelay(int attackIdx, Vector2 attackDir)
    {
        CreateBasicAttackWarning(fireDatas.SafeRandomAccess(attackIdx, ArrayExtensions.ERandomAccessType.Clamp), attackDir, 0.5f);
    }

    public void EndAttackDelay()
    {
        if (attackPhase == EMonsterAttackPhase.None)
        {
            steeringSpeed = 0f;
            attackPhase = EMonsterAttackPhase.Ready;
            attackDir = (Vector3) ((CurrentLookingPosition - (Vector2) transform.position).normalized * 3f);
        }
    }

    private void CreateBasicAttackWarning(NewWeaponFireData fireData, Vector2 attackDir, float time)
    {
        if (attackWarningObject)
        {
            if (attackWarningObject.IsSpawned)
                attackWarningObject.Despawn();
            attackWarningObject = null;
        }


        // Stored even when the warning is hidden; in that case Update skips tracking because
        // attackWarningObject stays null.
        attackWarningConnection = fireData;
        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            Vector2 size = new Vector2(0, fireData.CalculateAttackDashDistance());


            float angle = BratavexUtility.GetAngleFromVector(attackDir);
            Vector2 overlapSize = fireData.GetProjectileSize(angle);

            // The width is the projectile's width, and the length is the dash distance plus half
            // the projectile length; for example, a dash of 2 and a projectile size of (1, 1.5)
            // give (1, 2.75).
            size.x += overlapSize.x;
            size.y += overlapSize.y * 0.5f;

            attackWarningObject = AOEWarningFactory.CreateAoe_MeleeAttackLine(attackPoint.position, size,
                angle,
                time, 0.5f, AOEWarningFactory.HostileWarningColor);
        }
    }
}
