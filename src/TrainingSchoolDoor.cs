/*
 * Handles the training school door. When the local player interacts with it, it lists the training
 * floors that player may enter and moves the player to the chosen one. A floor is offered if one
 * of its destiny quests is in progress, its weapon's destiny switch is set, or the matching
 * quest-cleared save flag is true. The training school hub is put at the top, in green, when any
 * weapon switch is set and the build is not a demo. Entering the hub is refused while in a Steam
 * lobby or with more than one player.
 */
using System.Collections.Generic;
using UnityEngine;

public class TrainingSchoolDoor : MonoBehaviour
{
	Interactable interactable;
	/// <summary>
	/// Each array holds the destiny quests that count as in progress for one weapon's training
	/// floor. Empty arrays never mark their floor as open.
	/// </summary>
	public DestinyQuestEntity[] greatswordQuests = new DestinyQuestEntity[0];
	public DestinyQuestEntity[] daggerQuests = new DestinyQuestEntity[0];
	public DestinyQuestEntity[] crossbowQuests = new DestinyQuestEntity[0];
	public DestinyQuestEntity[] katanaQuests = new DestinyQuestEntity[0];
	public DestinyQuestEntity[] staffQuests = new DestinyQuestEntity[0];

	public FloorGenerator greatswordTraining;
	public FloorGenerator daggerTraining;
	public FloorGenerator crossbowTraining;
	public FloorGenerator katanaTraining;
	public FloorGenerator staffTraining;
	public FloorGenerator trainingSchool;

	public LocalizedString whereToGoMessage = new LocalizedString("UI_MessageBox_WhereToGo");
	public LocalizedString noTrainingAreaMessage = new LocalizedString("UI_MessageBox_NoTrainingArea");
	public LocalizedString cancelMessage = new LocalizedString("UI_MessageBox_Cancel");
	public LocalizedString multiplayerDenyMessage = new LocalizedString("SystemMessage_MultiplayerDeny");

	private void Awake()
	{
		interactable = GetComponent<Interactable>();
		interactable.OnInteraction += HandleInteraction;
	}

	private void OnDestroy()
	{
		interactable.OnInteraction -= HandleInteraction;
	}

	void HandleInteraction(GameObject actor)
	{
		if (actor.TryGetComponent<PlayerAvatar>(out PlayerAvatar player))
		{
			// Only the player whose view the camera follows can open the menu, so a remote
			// player's interaction opens nothing on this client.
			if (actor != GameCamera.Instance.Observer.gameObject)
				return;

			// check doing destiny quest
			bool greatswordQuestOpen = false;
			bool daggerQuestOpen = false;
			bool crossbowQuestOpen = false;
			bool katanaQuestOpen = false;
			bool staffQuestOpen = false;
			QuestController questController = actor.GetComponent<QuestController>();
			// Without a QuestController every quest flag stays false, and only switches and save
			// flags decide which floors appear.
			if (questController)
			{
				foreach (var quest in greatswordQuests)
					if (questController.IsDoingQuest(quest.id))
						greatswordQuestOpen = true;
				foreach (var quest in daggerQuests)
					if (questController.IsDoingQuest(quest.id))
						daggerQuestOpen = true;
				foreach (var quest in crossbowQuests)
					if (questController.IsDoingQuest(quest.id))
						crossbowQuestOpen = true;
				foreach (var quest in katanaQuests)
					if (questController.IsDoingQuest(quest.id))
						katanaQuestOpen = true;
				foreach (var quest in staffQuests)
					if (questController.IsDoingQuest(quest.id))
						staffQuestOpen = true;
			}

			// messages and floors are parallel lists: each display text sits at the same index as
			// the floor name it leads to, and the list callback relies on that.
			List<string> messages = new List<string>();
			List<string> floors = new List<string>();
			if (greatswordQuestOpen || SwitchManager.GetDestinySwitch("GreatswordUnlocked") || SaveManager.Current.GetBool("DestinyQuest_Destiny_GreatSword_1_Cleared"))
			{
				messages.Add(greatswordTraining.aName.ToString());
				floors.Add(greatswordTraining.name);
			}
			if (daggerQuestOpen || SwitchManager.GetDestinySwitch("DaggerUnlocked") || SaveManager.Current.GetBool("DestinyQuest_Destiny_Dagger_2_Cleared"))
			{
				messages.Add(daggerTraining.aName.ToString());
				floors.Add(daggerTraining.name);
			}
			if (crossbowQuestOpen || SwitchManager.GetDestinySwitch("CrossbowUnlocked") || SaveManager.Current.GetBool("DestinyQuest_Destiny_Crossbow_1_Cleared"))
			{
				messages.Add(crossbowTraining.aName.ToString());
				floors.Add(crossbowTraining.name);
			}
			if (katanaQuestOpen || SwitchManager.GetDestinySwitch("KatanaUnlocked") || SaveManager.Current.GetBool("DestinyQuest_Destiny_Katana_1_Cleared"))
			{
				messages.Add(katanaTraining.aName.ToString());
				floors.Add(katanaTraining.name);
			}
			if (staffQuestOpen || SwitchManager.GetDestinySwitch("StaffUnlocked") || SaveManager.Current.GetBool("DestinyQuest_Destiny_Staff_1_Cleared"))
			{
				messages.Add(staffTraining.aName.ToString());
				floors.Add(staffTraining.name);
			}
			// For example, with only DaggerUnlocked set in a full build, messages become the green
			// hub name, the dagger floor name and Cancel, and floors become the hub name, the
			// dagger floor name and "Cancel". Choosing index 1 then moves to the dagger floor.
			if (SwitchManager.GetDestinySwitch("GreatswordUnlocked") || SwitchManager.GetDestinySwitch("DaggerUnlocked") || SwitchManager.GetDestinySwitch("CrossbowUnlocked") || SwitchManager.GetDestinySwitch("KatanaUnlocked") || SwitchManager.GetDestinySwitch("StaffUnlocked"))
			{
				if (ScreenFader.Instance && !ScreenFader.Instance.DemoBuild)
				{
					// Inserting at 0 in both lists keeps them aligned.
					messages.Insert(0, "<color=green>" + trainingSchool.aName.ToString() + "</color>");
					floors.Insert(0, trainingSchool.name);
				}
			}

			// When nothing qualifies, only a three-second system message is shown and no list
			// opens.
			if (floors.Count == 0)
			{
				UIManager.Instance.GetElement<UI_SystemMessage>().Open(noTrainingAreaMessage.ToString(), 3f, false);
				return;
			}

			messages.Add(cancelMessage.ToString());
			// The literal "Cancel" marks the entry that does nothing. A floor with that exact name
			// could not be selected.
			floors.Add("Cancel");

			UIManager.Instance.GetElement<UI_MessageBox_List>().Open(whereToGoMessage.ToString(), listIdx =>
			{
				Debug.Log(floors[listIdx]);
				if (floors[listIdx] != "Cancel")
				{
					try
					{
						// 멀티에서 목표로 하는 허브313 장소로는 못 감
						bool multi = false;
						// The multiplayer check only applies to the hub entry. Individual training
						// floors can be chosen in multiplayer.
						if (floors[listIdx] == trainingSchool.name)
						{
							GameObject steamManager = SingletonObject.Find("SteamManager");
							if (steamManager &&
								HeathenEngineering.SteamworksIntegration.API.App.Initialized &&
								steamManager.TryGetComponent<HeathenEngineering.SteamworksIntegration.LobbyManager>(out var lobbyManager) &&
								lobbyManager.HasLobby)
							{
								multi = true;
							}

							// Counts more than one spawned player as multiplayer even without a
							// Steam lobby.
							if (PlayerSpawner.MultiplayerList.Count > 1) multi = true;
						}

						if (multi == false)
						{
							// Move Floor
							FloorData floor = DungeonManager.Instance.FindFloorByName(floors[listIdx]);
							// Moves the player to the named floor, entering at the FLOORSTARTING
							// point.
							DungeonManager.Instance.MoveFloor(player, floor.guid, "FLOORSTARTING");
						}
						else
						{
							UIManager.Instance.GetElement<UI_SystemMessage>().Open(multiplayerDenyMessage.ToString(), 3f, false);
							return;
						}
					}
					catch (System.Exception err)
					{
						// Failures in the Steam check or the floor lookup are shown in the game
						// log and the console, and the menu choice is then dropped.
						GameLogWriter.Instance.WriteLog(err.Message, Color.red);
						Debug.LogError(err);
					}
				}
			}, messages);

		}
	}
}
