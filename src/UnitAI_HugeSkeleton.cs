/*
 * Picks the boss's attacks without moving it. Once the attack timer is ready, it melees a target
 * nearer than attackTryDistance. Otherwise it stomps when a throttled tile raycast finds a clear
 * line, the target is within attackLimitDistance and no stomp is in progress. Nothing runs while
 * currentAction is nonzero.
 */
using UnityEngine;

public class UnitAI_HugeSkeleton : UnitAI_NewBasic
{
	protected Unit_HugeSkeleton hugeSkeleton;

	[Header("Distance")]
	public float attackTryDistance = 5f;

	public float attackLimitDistance = 15f;

	private bool canAttack;

	public Timer tryAttackTimer = new Timer(3f);

	public Timer raycastTimer = new Timer(0.166f);

	protected override void Awake()
	{
		base.Awake();
		tryAttackTimer.Ratio = 0.5f;
		hugeSkeleton = GetComponent<Unit_HugeSkeleton>();
		tryAttackTimer.Ratio = Random.Range(0.25f, 0.75f);
	}

	protected override void OnAIUpdate_FoundEnemy()
	{
		base.OnAIUpdate_FoundEnemy();
		if (hugeSkeleton.currentAction != 0)
		{
			return;
		}
		float attackSpeedScale = (float)(100 + Avatar.GetBonusAttackSpeed()) / 100f;
		tryAttackTimer.AddTimer(Time.deltaTime * attackSpeedScale);
		Vector2 toTarget = CurrentTarget.transform.position - base.transform.position;
		float targetDistance = toTarget.magnitude;
		if (raycastTimer.Update(Time.deltaTime))
		{
			if ((bool)Physics2D.Raycast(transform.position, toTarget.normalized, toTarget.magnitude, CombatManager.TileLayerMask))
				canAttack = false;
			else
				canAttack = true;
		}
		if (targetDistance > attackLimitDistance)
		{
			canAttack = false;
		}
		if (!tryAttackTimer.Check())
		{
			return;
		}

		if (targetDistance < attackTryDistance)
		{
			hugeSkeleton.MeleeAttack();
			// Zeroing the ratio restarts the wait; if neither attack applies, the timer stays
			// ready and is checked again next frame.
			tryAttackTimer.Ratio = 0f;
		}
		else if (canAttack && !hugeSkeleton.IsHandStompFiring)
		{
			hugeSkeleton.HandStomp(CurrentTarget);
			tryAttackTimer.Ratio = 0f;
		}
	}
}
