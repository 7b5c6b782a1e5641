/*
 * Positions an artillery unit by two sets of distance rules, chosen by whether its attack timer is
 * ready, and fires when in range. While reloading it keeps roughly between 3 and 8 away, backing
 * off under 3 until 6 and approaching from 8 until 4. Once ready, it closes to tryAttackRange and
 * backs off only when nearly on top of the target. It fires when closer than tryAttackRange with
 * the timer ready, aiming straight at the target first.
 */
using UnityEngine;

public class UnitAI_Howitzer : UnitAI_NewBasic
{
	[Header("Howitzer")]
	public float tryAttackRange = 6f;

	public Timer tryAttackTimer = new Timer(3f);

	private Unit_Howitzer howitzer;
	private EApproachMovementType currentMovementType;

	protected override void Awake()
	{
		base.Awake();
		howitzer = GetComponent<Unit_Howitzer>();
		// Every howitzer starts with the same Ratio of 0.7, with no random spread.
		tryAttackTimer.Ratio = 0.7f;
	}

	protected override void OnAIUpdate_FoundEnemy()
	{
		base.OnAIUpdate_FoundEnemy();
		if (howitzer.state == Unit_Howitzer.EState.Attack)
		{
			return;
		}
		float attackSpeedScale = (float)(100 + Avatar.GetBonusAttackSpeed()) / 100f;
		tryAttackTimer.AddTimer(Time.deltaTime * attackSpeedScale);
		Vector2 toTarget = CurrentTarget.transform.position - base.transform.position;
		float distanceToTarget = toTarget.magnitude;
		if (currentMovementType == EApproachMovementType.None)
		{
			// Example: reloading at 2.5 away, it retreats until 6; if the timer becomes ready
			// meanwhile, the ready rule ends the retreat at 2.
			if (!tryAttackTimer.Check())
			{
				if (distanceToTarget < 3f)
				{
					currentMovementType = EApproachMovementType.Farther;
				}
				else if (distanceToTarget >= 8f)
				{
					currentMovementType = EApproachMovementType.Closer;
				}
			}
			else if (distanceToTarget < 0.1f)
			{
				currentMovementType = EApproachMovementType.Farther;
			}
			else if (distanceToTarget > tryAttackRange)
			{
				currentMovementType = EApproachMovementType.Closer;
			}

		}
		else if (currentMovementType == EApproachMovementType.Closer)
		{
			if (!tryAttackTimer.Check())
			{
				if (distanceToTarget <= 4f)
				{
					currentMovementType = EApproachMovementType.None;
				}
			}
			else if (distanceToTarget <= tryAttackRange)
			{
				currentMovementType = EApproachMovementType.None;
			}

		}
		else if (currentMovementType == EApproachMovementType.Farther)
		{
			if (!tryAttackTimer.Check())
			{
				if (distanceToTarget >= 6f)
				{
					currentMovementType = EApproachMovementType.None;
				}
			}
			else if (distanceToTarget >= 2f)
			{
				currentMovementType = EApproachMovementType.None;
			}
		}
		switch (currentMovementType)
		{
		case EApproachMovementType.None:
			Avatar.Stop();
			break;
		case EApproachMovementType.Farther:
			Avatar.Move(-toTarget);
			if (!tryAttackTimer.Check())
			{
				// While reloading it faces a point 5 units directly away from the target, the way
				// it is moving.
				Avatar.Aim((Vector2)base.transform.position - toTarget.normalized * 5f);
			}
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
		if (!(distanceToTarget < tryAttackRange) || !tryAttackTimer.Update(0f))
		{
			return;
		}
		Avatar.ForceAimToPosition(CurrentTarget.transform.position);
		tryAttackTimer.Ratio = Random.Range(0f, 0.3f);
		howitzer.Attack(CurrentTarget);
	}
}
