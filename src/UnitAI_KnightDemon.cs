/*
 * Runs a melee demon through a three-state approach machine. Its distance thresholds switch
 * between an idle set while the attack timer fills and an attack set once it is ready. It strikes
 * when closer than distanceCloserToNoneForAttack with the timer ready, then spends a short random
 * wait standing still with the timer frozen. The gizmo draws one set of thresholds, chosen by
 * gizmosDrawForAttack.
 */
using UnityEngine;

public class UnitAI_KnightDemon : UnitAI_NewBasic
{
	public Unit_KnightDemon knightDemon;

	public Timer tryAttackTimer = new Timer(3f);

	private Timer waitingTimer = new Timer(1f);

	public float distanceNoneToFartherForIdle = 0.66f;

	public float distanceFartherToNoneForIdle = 2.2f;

	public float distanceNoneToCloserForIdle = 6f;

	public float distanceCloserToNoneForIdle = 4f;

	public float distanceNoneToFartherForAttack = 0.1f;

	public float distanceFartherToNoneForAttack = 1.5f;

	public float distanceNoneToCloserForAttack = 2f;

	public float distanceCloserToNoneForAttack = 1.5f;

	[Header("Waiting After Attack")]
	private bool isWatingAfterAttack;

	[Header("Distance")]
	public bool gizmosDrawForAttack;

	private EApproachMovementType currentMovementType;

	private void OnDrawGizmosSelected()
	{
		// Yellow rings mark the retreat thresholds, white rings the approach thresholds.
		Gizmos.color = Color.yellow;
		if (gizmosDrawForAttack)
		{
			Gizmos.DrawWireSphere(base.transform.position, distanceFartherToNoneForAttack);
			Gizmos.DrawWireSphere(base.transform.position, distanceNoneToFartherForAttack);
		}
		else
		{
			Gizmos.DrawWireSphere(base.transform.position, distanceFartherToNoneForIdle);
			Gizmos.DrawWireSphere(base.transform.position, distanceNoneToFartherForIdle);
		}

		Gizmos.color = Color.white;
		if (gizmosDrawForAttack)
		{
			Gizmos.DrawWireSphere(base.transform.position, distanceNoneToCloserForAttack);
			Gizmos.DrawWireSphere(base.transform.position, distanceCloserToNoneForAttack);
		}
		else
		{
			Gizmos.DrawWireSphere(base.transform.position, distanceNoneToCloserForIdle);
			Gizmos.DrawWireSphere(base.transform.position, distanceCloserToNoneForIdle);
		}
	}

	protected override void Awake()
	{
		base.Awake();
		// Each demon gets its own attack period: a factor of 0.8 turns the default 3 into 2.4.
		tryAttackTimer.time *= Random.Range(0.5f, 1.25f);
		tryAttackTimer.Ratio = Random.Range(0.25f, 0.75f);
		waitingTimer.time = Random.Range(0.3f, 0.5f);
		waitingTimer.SetTimer(0f);
	}

	protected override void OnAIUpdate_FoundEnemy()
	{
		base.OnAIUpdate_FoundEnemy();
		// Any state other than the one with value 0 means the unit is busy, so this AI does
		// nothing.
		if (knightDemon.state != 0)
		{
			return;
		}
		Vector2 toTarget = CurrentTarget.transform.position - base.transform.position;
		float distance = toTarget.magnitude;
		// During the wait, movement is forced to rest and the attack timer is not advanced.
		if (isWatingAfterAttack)
		{
			currentMovementType = EApproachMovementType.None;
			if (waitingTimer.Update(Time.deltaTime))
			{
				isWatingAfterAttack = false;
			}
		}
		else
		{
			float attackSpeed = (float)(100 + Avatar.GetBonusAttackSpeed()) / 100f;
			tryAttackTimer.AddTimer(Time.deltaTime * attackSpeed);
			if (currentMovementType == EApproachMovementType.None)
			{
				if (!tryAttackTimer.Check())
				{
					// Idle set example with defaults: at 0.5 it backs off until 2.2, and at 7 it
					// approaches until 4.
					if (distance < distanceNoneToFartherForIdle)
					{
						currentMovementType = EApproachMovementType.Farther;
					}
					else if (distance > distanceNoneToCloserForIdle)
					{
						currentMovementType = EApproachMovementType.Closer;
					}
				}
				else if (distance < distanceNoneToFartherForAttack)
				{
					currentMovementType = EApproachMovementType.Farther;
				}
				else
				{
					currentMovementType = EApproachMovementType.Closer;
				}
			}
			else if (currentMovementType == EApproachMovementType.Closer)
			{
				if (!tryAttackTimer.Check())
				{
					if (distance <= distanceCloserToNoneForIdle)
					{
						currentMovementType = EApproachMovementType.None;
					}
				}
				else if (distance <= distanceCloserToNoneForAttack)
				{
					currentMovementType = EApproachMovementType.None;
				}
			}
			else if (currentMovementType == EApproachMovementType.Farther)
			{
				if (!tryAttackTimer.Check())
				{
					if (distance >= distanceFartherToNoneForIdle)
					{
						currentMovementType = EApproachMovementType.None;
					}
				}
				else if (distance >= distanceFartherToNoneForAttack)
				{
					currentMovementType = EApproachMovementType.None;
				}
			}
		}
		// Strikes only inside distanceCloserToNoneForAttack, the same distance at which a ready
		// approach halts.
		if ((double)distance < distanceCloserToNoneForAttack && tryAttackTimer.Update(0f))
		{
			isWatingAfterAttack = true;
			waitingTimer.time = Random.Range(0.25f, 0.4f);
			// The wait length is rerolled between 0.25 and 0.4 on every strike.
			waitingTimer.SetTimer(0f);
			knightDemon.StartAttack();
		}

		switch (currentMovementType)
		{
		default:
			return;
		case EApproachMovementType.None:
			Avatar.Stop();
			return;
		case EApproachMovementType.Farther:
			Avatar.Move(-toTarget);
			return;
		case EApproachMovementType.Closer:
			if (IsPathAvailable)
			{
				Vector2 toPathNode = CurrentPathNode - transform.position;
				if (toPathNode.magnitude < 0.5f)
				{
					MoveNextPathNode();
					return;
				}

				Avatar.Move(toPathNode);
				return;

			}
			Avatar.Move(toTarget);
			return;

		}
	}
}
