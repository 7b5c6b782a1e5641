/*
 * Places one NPC for this floor and has it greet the local player once. When the server starts, it
 * builds the unit from rabbitNPC's prefab and settings and stores it in a SyncVar, so every
 * client's Update can see it. Each client then polls: if the NPC is alive, out of battle and
 * within 3.2 units of the local observer, it talks once. An optional destiny switch suppresses the
 * greeting once it is set. The switch in use depends on whether the dungeon environment reports
 * the rebuild value as at least 1.
 */
using System;
using UnityEngine;
using Mirror;

public class Grasstown_KenneyRewardTalker : NetworkBehaviour
{
    [Header("ArmadilloNPC")]
    public SocialIDEntity rabbitNPC;
    public RoleGraph roleOverride;
	[SyncVar]
    public UnitAI_NewBasic spawnedNPC;

	Timer checkTimer = new(0.25f);

	public string dungeonEnvironmentKey = "IsTownRebuildCompleted";
	public string destinySwitchCriteria = "";
	public string destinySwitchCriteriaOnRebuildClear = "";

	/// <summary>
	/// Not synced, and never reset. Once set, this instance never starts another automatic
	/// conversation, even if the switch is empty.
	/// </summary>
	bool talkToPlayerClientside;

	private void Update()
	{
		// The proximity logic runs only on frames when checkTimer.Update reports true. It needs a
		// spawned NPC that is neither dead nor fighting.
		if(checkTimer.Update(Time.deltaTime) && spawnedNPC && !spawnedNPC.Avatar.IsDead && !spawnedNPC.Avatar.IsInBattle)
		{
			string checkDestinySwitch = destinySwitchCriteria;
			// A missing key or a value of 0 keeps destinySwitchCriteria. A value of 1 or more
			// selects destinySwitchCriteriaOnRebuildClear.
			if(DungeonManager.Instance && DungeonManager.Instance.dungeonEnvironment.TryGetValue(dungeonEnvironmentKey, out var rebuildValue) && rebuildValue >= 1)
			{					
				checkDestinySwitch = destinySwitchCriteriaOnRebuildClear;
			}

			if (!talkToPlayerClientside)
			{
				// An empty key always allows the talk. A non-empty key allows it only while that
				// switch is false, so the greeting is remembered across visits.
				if (string.IsNullOrWhiteSpace(checkDestinySwitch) || !SwitchManager.GetDestinySwitch(checkDestinySwitch, false))
				{
					var observer = GameCamera.Instance.Observer;
					if(observer)
					{
						var dist = (spawnedNPC.transform.position - observer.transform.position).magnitude;

						if(dist <= 3.2f)
						{
							// The switch is set just before talking, so the same key blocks the
							// greeting on later checks.
							if(!string.IsNullOrWhiteSpace(checkDestinySwitch))
								SwitchManager.SetDestinySwitch(checkDestinySwitch, true, false);

							spawnedNPC.Talk(observer);
							talkToPlayerClientside = true;
						}
					}
				}
			}
		}
	}

	public override void OnStartServer()
	{
		base.OnStartServer();

		// With no rabbitNPC nothing is spawned, spawnedNPC stays null, and Update never gets past
		// its first condition.
		if (rabbitNPC)
		{
			Vector3 spawnPosition = transform.position;
			// The z coordinate is flattened to 0 whatever this object's depth.
			spawnPosition.z = 0;
			GameObject newUnit = GameObject.Instantiate(rabbitNPC.avatarPrefab, spawnPosition, Quaternion.identity);

			NetworkServer.Spawn(newUnit);
			UnitAvatar spawnedAvatar = newUnit.GetComponent<UnitAvatar>();
			// Random.Range with int arguments excludes the upper bound, so int.MaxValue itself is
			// never chosen.
			spawnedAvatar.SetRandomID(UnityEngine.Random.Range(int.MinValue, int.MaxValue));
			spawnedAvatar.ChangeFaction(rabbitNPC.startingFaction.name);

			var specialAI = newUnit.GetComponent<UnitAI_NewBasic>();

			// Role precedence: roleOverride first, then the asset's npcRole, otherwise an empty
			// name.
			string roleName = "";
			if(roleOverride)
				roleName = roleOverride.name;
			else if (rabbitNPC.npcRole)
				roleName = rabbitNPC.npcRole.name;

			specialAI.SetSocialID(rabbitNPC.name, rabbitNPC.aName.key, rabbitNPC.personality, rabbitNPC.alignment,
				roleName,
				rabbitNPC.proceduralMerchantType, rabbitNPC.startingMoney, rabbitNPC.startingItems);

			if (rabbitNPC.overridePeacrfulAIType)
			{
				specialAI.peacefulAIType = rabbitNPC.peacefulAIType;
			}

			// Assigning the SyncVar is what gives clients the reference their Update checks.
			spawnedNPC = specialAI;
		}
	}

	public override void OnStopServer()
	{
		base.OnStopServer();
		// The NPC goes with its floor.
		if (spawnedNPC)
			NetworkServer.Destroy(spawnedNPC.gameObject);
	}
}
