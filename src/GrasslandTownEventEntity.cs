/*
 * An authored asset for one grassland town event. It holds the threat type and floor prefab to use
 * and whether the event is essential. It also holds the quest shown for it: objective type, id,
 * localized name, description and objective text, the anvil-reward flag, and the count needed to
 * finish.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "New Grassland Town Event", menuName = "Dungeon/Grassland Town Event")]
public class GrasslandTownEventEntity : ScriptableObject
{
	public enum EEventObjectiveType
	{
		ClearBattle,
		GatherQuestProp,
		// The name the floor quest progress uses for ClearBattle.
		BattleZoneClear = ClearBattle,
	}

	public EFloorThreatType threatType;

	public FloorGenerator floorPrefab;

	public bool isEssential;

	[Header("Quest")]
	public EEventObjectiveType eventObjectiveType;
	public string id = "Defense_Fanatic";
	public LocalizedString eventName = new LocalizedString("GrasslandTownEvent_XXX_Name");
	public LocalizedString eventDescription = new LocalizedString("GrasslandTownEvent_XXX_Description");
	public bool isAnvilFirstReward = true;
	public int targetObjectiveCount = 1;
	public LocalizedString objectiveText = new LocalizedString("GrasslandTownEvent_XXX_Objective");
}
