/*
 * Runs a stationary tentacle unit that, once an enemy is found, waits on an attack-speed-scaled
 * timer and then strikes diagonally at the nearest valid target. Candidates come from all
 * creatures and are filtered by faction, range and diagonal offset. The chosen quadrant's attack
 * box, built from Unit_QQBossTentacle's attack point and size, must contain the target before
 * Attack is issued.
 */
using UnityEngine;

public class UnitAI_QQBossTentacle : UnitAI_NewBasic
{
    [Header("QQ Boss Tentacle")]
    public Timer tryAttackTimer = new Timer(3);
    public float attackRange = 3;
    public float diagonalMinAxisDistance = 0.25f;
    public float attackBoxTolerance = 0.75f;
    private Unit_QQBossTentacle tentacle = null;

    protected override void Awake()
    {
        base.Awake();
        tentacle = GetComponent<Unit_QQBossTentacle>();
        CanUsePathfindingFeature = false;
        peacefulAIType = EPeacefulAITYpe.StayPosition;
        // A random starting ratio up to 0.7 staggers the first attack, so several tentacles do not
        // strike in step.
        tryAttackTimer.Ratio = UnityEngine.Random.Range(0, 0.7f);
    }

    protected override void OnAIUpdate_FoundEnemy()
    {
        // The timer does not advance while the tentacle is dead, mid-attack or not yet appeared.
        if (!tentacle || tentacle.IsDead || tentacle.IsAttacking || !tentacle.IsAppeared)
            return;

        Avatar.Stop();
        // Bonus attack speed scales the timer. A bonus of 50 gives a scale of 1.5, so the 3 s
        // timer fills in 2 s.
        float attackSpeedscale = (100 + Avatar.GetBonusAttackSpeed()) / 100f;
        this.tryAttackTimer.AddTimer(Time.deltaTime * attackSpeedscale);
        if (!this.tryAttackTimer.Check()) return;

        if (TryFindAttackTarget(out bool isUpperAttack, out float direction))
        {
            // Update(0f) runs only once a target is found. Otherwise the search is simply retried
            // on later frames.
            this.tryAttackTimer.Update(0f);
            this.tentacle.Attack(isUpperAttack, direction);
        }
    }

    private bool TryFindAttackTarget(out bool isUpperAttack, out float direction)
    {
        isUpperAttack = false;
        direction = 1;

        if (!CombatManager.Instance)
            return false;

        bool bestIsUpperAttack = false;
        float bestDirection = 1;
        float bestDistanceSqr = float.MaxValue;
        float maxAttackRangeSqr = attackRange * attackRange;
        long targetFactions = Avatar.GetHostileFactionLayers(EDamageFromType.DirectAttack);

        foreach (UnitAvatar target in CombatManager.Instance.AllCreatures)
        {
            if (!target || target == this.Avatar || target.IsDead
                || target.canBeTarget.IsFalse() || target.IsInvulnerable
                || !CombatManager.ContainsAttackableFaction(targetFactions, target.faction))
                continue;

            Vector2 dir = target.transform.position - transform.position;
            float distanceSqr = dir.sqrMagnitude;
            if (distanceSqr > maxAttackRangeSqr)
                continue;
            // Attacks go only along the four diagonals, so targets nearly level with the tentacle
            // or nearly straight above or below it are skipped. With the default, that means
            // closer than 0.25 on either axis.
            if (Mathf.Abs(dir.x) < diagonalMinAxisDistance || Mathf.Abs(dir.y) < diagonalMinAxisDistance)
                continue;

            // Among targets whose position fits the quadrant's attack box, the nearest one wins.
            if (TryGetAttackCommand(target.transform.position, out bool targetIsUpperAttack, out float targetDirection)
                && distanceSqr < bestDistanceSqr)
            {
                bestIsUpperAttack = targetIsUpperAttack;
                bestDirection = targetDirection;
                bestDistanceSqr = distanceSqr;
            }
        }

        // If bestDistanceSqr is still MaxValue, no candidate passed.
        if (bestDistanceSqr >= float.MaxValue)
            return false;

        isUpperAttack = bestIsUpperAttack;
        direction = bestDirection;
        return true;
    }

    private bool TryGetAttackCommand(Vector2 targetPosition, out bool isUpperAttack, out float direction)
    {
        Vector2 dir = targetPosition - (Vector2)transform.position;
        // The quadrant picks the attack: y > 0 is an upper attack, x ≥ 0 faces right (1), and
        // anything else faces left (-1).
        isUpperAttack = dir.y > 0;
        direction = dir.x >= 0 ? 1 : -1;

        Vector2 attackDirection = new Vector2(direction, isUpperAttack ? 1 : -1).normalized;
        // The box extends from attackPoint (or the unit's own position) along the diagonal, with
        // its centre half of attackSize.y away.
        Vector2 boxCenter = (tentacle.attackPoint ? (Vector2)tentacle.attackPoint.position : (Vector2)transform.position)
            + attackDirection * (tentacle.attackSize.y * 0.5f);
        float boxAngle = BratavexUtility.GetAngleFromVector(attackDirection);

        return ContainsPointNearRotatedBox(targetPosition, boxCenter, tentacle.attackSize, boxAngle, attackBoxTolerance);
    }

    private bool ContainsPointNearRotatedBox(Vector2 point, Vector2 center, Vector2 size, float angle, float tolerance)
    {
        Vector2 local = point - center;
        // Rotating by -angle puts the point in the box's own axes, so an axis-aligned half-size
        // test is enough. The tolerance widens each half: size (1, 4) with 0.75 gives a half-size
        // of (1.25, 2.75). A negative tolerance counts as zero.
        local = Quaternion.Euler(0f, 0f, -angle) * local;

        Vector2 halfSize = size * 0.5f + Vector2.one * Mathf.Max(0f, tolerance);
        return Mathf.Abs(local.x) <= halfSize.x && Mathf.Abs(local.y) <= halfSize.y;
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, attackRange);
    }
}
