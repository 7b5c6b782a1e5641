/*
 * Overrides the NPC's interaction: while the tree-talk switch is set and the chapter 4 accept
 * switch is not, it plays the cutscene on the prop with that search ID, and otherwise it falls
 * back to the normal NPC interaction.
 */
using UnityEngine;

public class Scenario_TowntreeFoxInteraction : Interactable_NPC
{
	public override void Interactive(GameObject actor)
	{
		Debug.Log("Scenario_TowntreeFoxInteraction: Interactive");
		if (!SwitchManager.GetDestinySwitch("Chapter4_FindDestiny_Accept") && SwitchManager.GetDestinySwitch("DeepCave_Hero_Meet_3_TreeTalk"))
		{
			SearchablePositionProp searchablePositionProp = SearchablePositionProp.FindByGuid("CHAPTER4STARTCUTSCENE");
			CutScenePlayer component;
			// If the prop or its CutScenePlayer is missing, nothing happens and the base
			// interaction is not run either.
			if (searchablePositionProp != null && searchablePositionProp.TryGetComponent<CutScenePlayer>(out component))
			{
				component.PlayCutScene();
			}
		}
		else
		{
			base.Interactive(actor);
		}
	}
}
