/*
 * Makes a support demon follow whichever nearby friendly unit has the lowest health ratio, and
 * stand still when none is found; it issues no attack. A timer-driven scan of all creatures picks
 * the ally. GetPathDestinationOnFoundEnemy points pathfinding at that ally, and a three-state
 * machine keeps the demon near followAllyDistance from it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class UnitAI_LanternDemon : UnitAI_NewBasic
{
	[Header("Lantern Demon")]
	public float allyCheckDistance = 20f;

	public float followAllyDistance = 3f;

	private UnitAvatar currentFollowAlly;

	private Timer followAllyTargetUpdateTimer = new Timer(1f);

	private List<UnitAvatar> currentAllies = new List<UnitAvatar>();

	private Unit_LanternDemon lanternDemon;

	private EApproachMovementType currentMovementType;

	protected override void Awake()
	{
		base.Awake();
		lanternDemon = GetComponent<Unit_LanternDemon>();
	}

	protected override Vector3 GetPathDestinationOnFoundEnemy()
	{
		if ((bool)currentFollowAlly)
		{
			return currentFollowAlly.transform.position;
		}

		return base.GetPathDestinationOnFoundEnemy();
	}

	protected override void OnAIUpdate_FoundEnemy()
	{
		base.OnAIUpdate_FoundEnemy();
		// Feeding double time while no ally is followed makes the rescan come twice as often.
		if (followAllyTargetUpdateTimer.Update(Time.deltaTime * ((currentFollowAlly == null) ? 2f : 1f)))
		{
			currentFollowAlly = null;
			currentAllies.Clear();
			foreach (UnitAvatar allCreature in CombatManager.Instance.AllCreatures)
			{
				// Distances are compared squared, so 20 becomes 400, and measured in 2D; other
				// lantern demons and dead or non-friendly units are skipped.
				if ((bool)allCreature && !(allCreature == Avatar) && !allCreature.IsDead && !(((Vector2)(allCreature.transform.position - transform.position)).sqrMagnitude > allyCheckDistance * allyCheckDistance) && GetRelation(allCreature) == ERelationBehaviour.Friendly && !(allCreature is Unit_LanternDemon) && allCreature.gameObject != base.gameObject)
				{
					currentAllies.Add(allCreature);
				}
			}
			if (currentAllies.Count > 0)
			{
				// Ordering ascending by HpRatio puts the most hurt ally first.
				currentFollowAlly = (from i in currentAllies
				orderby i.HpRatio
				select i).ToArray()[0];
			}
		}

		Vector3 toAllyOrTarget;
		if ((bool)currentFollowAlly)
		{
			toAllyOrTarget = (Vector2)(currentFollowAlly.transform.position - base.transform.position);
			float magnitude = toAllyOrTarget.magnitude;
			if (currentMovementType == EApproachMovementType.None)
			{
				// With followAllyDistance 3, it backs off under 1.5 until 3 and closes in beyond 3
				// until 2.5.
				if (magnitude < followAllyDistance - 1.5f)
				{
					currentMovementType = EApproachMovementType.Farther;
				}
				else if (magnitude > followAllyDistance)
				{
					currentMovementType = EApproachMovementType.Closer;
				}
			}
			else if (currentMovementType == EApproachMovementType.Closer)
			{
				if (magnitude <= followAllyDistance - 0.5f)
				{
					currentMovementType = EApproachMovementType.None;
				}
			}
			else if (currentMovementType == EApproachMovementType.Farther && magnitude >= followAllyDistance)
			{
				currentMovementType = EApproachMovementType.None;
			}
		}
		else
		{
			currentMovementType = EApproachMovementType.None;
			toAllyOrTarget = (Vector2)(CurrentTarget.transform.position - base.transform.position);
		}
		switch (currentMovementType)
		{
		default:
			return;
		case EApproachMovementType.None:
			Avatar.Stop();
			return;
		case EApproachMovementType.Farther:
			Avatar.Move(-toAllyOrTarget);
			if (currentFollowAlly == null)
			{
				Avatar.Aim(base.transform.position - toAllyOrTarget.normalized * 5f);
				return;
			}
			break;
		case EApproachMovementType.Closer:
			// The path leads to the ally, because the destination override returns the ally's
			// position.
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

			Avatar.Move(toAllyOrTarget);
			break;
		}
	}
}
