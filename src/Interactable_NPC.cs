/*
 * Lets the player interact with a unit: highlighting opens a unit info panel, and interacting
 * starts a talk or shows a refusal. Awake caches the UnitAvatar and UnitAI_NewBasic components on
 * the same object, and the other methods read them.
 */
using UnityEngine;

public class Interactable_NPC : Interactable
{
	[Header("Loot")]
	public LocalizedString lootInteractionDescription = new LocalizedString("Interaction_Loot");

	private UnitAvatar Avatar;

	private UnitAI_NewBasic AI;

	protected override void Awake()
	{
		base.Awake();
		Avatar = GetComponent<UnitAvatar>();
		AI = GetComponent<UnitAI_NewBasic>();
	}

	public override void InteractionHighlighted()
	{
		base.InteractionHighlighted();
		// Units without the AI component get only the base highlight.
		if (!AI)
		{
			return;
		}
		if (!string.IsNullOrEmpty(AI.roleName) && !Avatar.IsDead)
		{
			var ui = UIManager.Instance.GetElement<UI_SingleUnitSelectionInformation>();
			ui.SetCharacter(AI);
			ui.Open();
		}
	}

	public override void InteractionDisabled()
	{
		base.InteractionDisabled();
		// Closes the panel every time, even if highlighting never opened it.
		var ui = UIManager.Instance.GetElement<UI_SingleUnitSelectionInformation>();
		ui.Close();
	}

	public override bool IsInteractable(GameObject actor)
	{
		UnitAvatar actorAvatar = actor.GetComponent<UnitAvatar>();
		if (!actorAvatar)
		{
			return false;
		}
		// Both sides must be out of battle, the unit alive with a role name, and its AI able to
		// talk.
		return !Avatar.IsDead && !string.IsNullOrEmpty(AI.roleName) && !Avatar.IsInBattle && !actorAvatar.IsInBattle && AI.CanTalk;
	}

	public override void Interactive(GameObject actor)
	{
		base.Interactive(actor);
		// Only the camera's observed player gets a talk or a message.
		if (GameCamera.Instance.Observer.gameObject == actor)
		{
			UnitAvatar actorAvatar = actor.GetComponent<UnitAvatar>();
			if (!Avatar.IsDead)
			{
				// Any relation other than Friendly shows a refusal for 3 seconds.
				if (AI.GetRelation(actorAvatar) != ERelationBehaviour.Friendly)
				{
					// Range with int bounds excludes the max, so refusalIdx is 0 or 1, one of two refusal
					// lines.
					int refusalIdx = Random.Range(0, 2);
					if (refusalIdx == 0)
					{
						UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc._("SystemMessage_Npc_NonFriendly_0"), 3f, false);
					}
					else
					{
						UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc._("SystemMessage_Npc_NonFriendly_1"), 3f, false);
					}
				}
				else
				{
					AI.Talk(actorAvatar);
				}
			}
		}
	}
}
