/*
 * Keeps a bomb thrower at middle distance from its target and throws whenever the attack timer
 * fills, with no line-of-sight or range test. Distance drives a three-state approach machine. From
 * rest it backs off under 1 and closes in beyond 6, an approach ends at 4 and a retreat at 5.5.
 * Approaching follows the path when one exists.
 */
using UnityEngine;

public class UnitAI_HandBomber : UnitAI_NewBasic
{
	public float tryAttackRange = 6f;
	public Timer tryAttackTimer = new Timer(3f);
	private Unit_HandBomber handBomber;
	private EApproachMovementType currentMovementType;

	protected override void Awake()
	{
		base.Awake();
		handBomber = GetComponent<Unit_HandBomber>();
		tryAttackTimer.Ratio = Random.Range(0f, 0.7f);
	}

	protected override void OnAIUpdate_FoundEnemy()
	{
		base.OnAIUpdate_FoundEnemy();
		float attackSpeedRate = (float)(100 + Avatar.GetBonusAttackSpeed())/100f;
		tryAttackTimer.AddTimer(Time.deltaTime * attackSpeedRate);
		Vector2 toTarget = CurrentTarget.transform.position - base.transform.position;
		float magnitude = toTarget.magnitude;
		if (currentMovementType == EApproachMovementType.None)
		{
			if (magnitude < 1f)
			{
				currentMovementType = EApproachMovementType.Farther;
			}
			else if (magnitude > 6f)
			{
				currentMovementType = EApproachMovementType.Closer;
			}
		}
		else if (currentMovementType == EApproachMovementType.Closer)
		{
			if (magnitude <= 4f)
			{
				currentMovementType = EApproachMovementType.None;
			}
		}
		else if (currentMovementType == EApproachMovementType.Farther && magnitude >= 5.5f)
		{
			currentMovementType = EApproachMovementType.None;
		}
		// The throw comes before the movement switch and ignores the movement state, so it can
		// fire while walking or backing away.
		if (tryAttackTimer.Update(0f))
		{
			tryAttackTimer.Ratio = Random.Range(0f, 0.3f);
			handBomber.Attack();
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
