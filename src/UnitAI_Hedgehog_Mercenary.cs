/*
 * Moves a ranged unit toward its target and fires each time its attack timer, filled at a rate
 * scaled by bonus attack speed, is ready and the target is in reach. Nothing updates while the
 * unit is in its Attack state, so neither the timer nor movement advances mid-attack.
 */
using UnityEngine;

public class UnitAI_Hedgehog_Mercenary : UnitAI_NewBasic
{
	public Timer tryAttackTimer = new Timer(3f);
	private Unit_Hedgehog_Mercenary avatar;
	private EApproachMovementType currentMovementType;

	protected override void Awake()
	{
		base.Awake();
		avatar = GetComponent<Unit_Hedgehog_Mercenary>();
		// Random head start of up to three quarters of the timer, so units created together don't
		// fire in step.
		tryAttackTimer.Ratio = Random.Range(0f, 0.75f);
	}

	protected override void OnAIUpdate_FoundEnemy()
	{
		base.OnAIUpdate_FoundEnemy();
		if (avatar.CurrentState == Unit_Hedgehog_Mercenary.EState.Attack)
		{
			return;
		}

		Vector2 toTarget = CurrentTarget.transform.position - base.transform.position;
		float targetDistance = toTarget.magnitude;
		if (currentMovementType == EApproachMovementType.None)
		{
			// Approaches from 6.5 onward and stops inside 6.5, the same distance that allows an attack.
			if (targetDistance >= 6.5f)
			{
				currentMovementType = EApproachMovementType.Closer;
			}
		}
		else if (currentMovementType == EApproachMovementType.Closer && targetDistance <= 6.5f)
		{
			currentMovementType = EApproachMovementType.None;
		}
		float attackSpeedMultiplier = (float)(100 + Avatar.GetBonusAttackSpeed()) / 100f;
		tryAttackTimer.AddTimer(Time.deltaTime * attackSpeedMultiplier);
		if ((double)targetDistance < 6.5 && tryAttackTimer.Update(0f))
		{
			avatar.Attack();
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
				// Within 0.5 of a node it advances to the next node instead of moving this frame.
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
