/*
 * Steers a charging unit toward a clear shot and charges the target. Each frame with a known
 * enemy, three things happen in order. The attack timer fills at a rate scaled by bonus attack
 * speed. A throttled raycast against tiles sets canAttack. Only when trackingTarget is set, a
 * three-state approach machine stops, retreats or follows the path. Each charge rewinds
 * trackingDelayTimer, which holds the unit still until it runs out.
 */
using UnityEngine;

public class UnitAI_GolemBall : UnitAI_NewBasic
{
	private bool canAttack;

	public bool trackingTarget;

	private Unit_GolemBall golemBall;

	public Timer tryAttackTimer = new Timer(3f);

	private Timer raycastTimer = new Timer(0.166f);

	public Timer trackingDelayTimer = new Timer(2f, resetOnTime: false, autoStart: false);

	private EApproachMovementType currentMovementType;

	protected override void Awake()
	{
		base.Awake();
		golemBall = GetComponent<Unit_GolemBall>();
		tryAttackTimer.Ratio = Random.Range(0f, 0.7f);
	}

	protected override void OnAIUpdate_FoundEnemy()
	{
		base.OnAIUpdate_FoundEnemy();
		if (golemBall.IsAttacking)
		{
			return;
		}
		// Bonus 50 gives (100 + 50) / 100 = 1.5, so the timer fills 1.5 times as fast as plain
		// frame time.
		float attackSpeedScale = (float)(100 + Avatar.GetBonusAttackSpeed()) / 100f;
		tryAttackTimer.AddTimer(Time.deltaTime * attackSpeedScale);
		Vector2 toTarget = CurrentTarget.transform.position - base.transform.position;
		float distanceToTarget = toTarget.magnitude;
		// The raycast runs only on this timer's ticks; between them canAttack keeps its last
		// result.
		if (raycastTimer.Update(Time.deltaTime))
		{
			if((bool)Physics2D.Raycast(transform.position, toTarget.normalized, toTarget.magnitude, CombatManager.TileLayerMask))
				canAttack = false;
			else
				canAttack = true;
		}

		if (trackingTarget)
		{
			if (canAttack)
			{
				if (currentMovementType == EApproachMovementType.None)
				{
					// From rest it retreats under 2 and approaches beyond 7, but an approach stops
					// only at 6 and a retreat only at 5, so a target at 7.5 is chased to 6.
					if (distanceToTarget < 2f)
					{
						currentMovementType = EApproachMovementType.Farther;
					}
					else if (distanceToTarget > 7f)
					{
						currentMovementType = EApproachMovementType.Closer;
					}
				}
				else if (currentMovementType == EApproachMovementType.Closer)
				{
					if (distanceToTarget <= 6f)
					{
						currentMovementType = EApproachMovementType.None;
					}
				}
				else if (currentMovementType == EApproachMovementType.Farther && distanceToTarget >= 5f)
				{
					currentMovementType = EApproachMovementType.None;
				}
			}
			else
			{
				currentMovementType = EApproachMovementType.Closer;
			}
			if (!trackingDelayTimer.Update(Time.deltaTime))
			{
				currentMovementType = EApproachMovementType.None;
			}
			switch (currentMovementType)
			{
			case EApproachMovementType.None:
				Avatar.Stop();
				break;
			case EApproachMovementType.Farther:
				Avatar.Move(-toTarget);
				break;
			case EApproachMovementType.Closer:
				if (IsPathAvailable)
				{
					Vector2 toPathNode = CurrentPathNode - transform.position;
					if (toPathNode.magnitude < 0.5f)
					{
						MoveNextPathNode();
					}
					else
					{
						Avatar.Move(toPathNode);
					}
				}
				else
				{
					Avatar.Move(toTarget);
				}
				break;
			}
		}
		if (canAttack && tryAttackTimer.Check())
		{
			Avatar.Stop();
			if (tryAttackTimer.Update(0f))
			{
				tryAttackTimer.Ratio = Random.Range(0f, 0.3f);
				golemBall.ChargeAttack();
				trackingDelayTimer.Ratio = 0f;
			}
		}
	}
}
