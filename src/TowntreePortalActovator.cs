/*
 * Turns a portal object on or off from the server based on a switch and, optionally, the current
 * chapter number. OnStartServer evaluates the condition and activates the portal at once.
 * LateUpdate re-evaluates it every half second into the value SyncVar. HookValue runs on clients
 * when that value changes and mirrors it onto the portal.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class TowntreePortalActovator : NetworkBehaviour
{
	[SyncVar(hook = "HookValue")] public bool value;
	public GameObject portalObject;

	[Header("Switch")]
	public string key = "EnableTowntreePortal";
	/// <summary>
	/// Picks whether key is read as a destiny switch or as a regular switch.
	/// </summary>
	public bool isDestinySwitch = true;

	[Header("Chapter Condition")]
	public bool useChapterCondition = false;
	public int targetChapter = -1;
	public bool reverseCondition = false;

	/// <summary>
	/// Guards against a missing portal reference on clients.
	/// </summary>
	void HookValue(bool oldValue, bool newValue)
	{
		if (portalObject)
			portalObject.SetActive(newValue);
	}

	public override void OnStartServer()
	{
		base.OnStartServer();

		bool chCondition = true;
		int chNum = DungeonManager.Instance != null ? DungeonManager.Instance.dungeonEnvironment.GetValueOrDefault("ChapterNum", 0) : 0;

		// With targetChapter 3 and chapter 3 the condition is true, and any other chapter gives
		// false. reverseCondition swaps the two. A targetChapter of -1 turns the chapter check
		// off.
		if (useChapterCondition && targetChapter != -1)
		{
			if (chNum == targetChapter)
			{
				chCondition = !reverseCondition;
			}
			else
			{
				chCondition = reverseCondition;
			}
		}

		// An empty or blank key skips the switch lookup, leaving the switch side true.
		bool exist = string.IsNullOrWhiteSpace(key) == false;
		bool switchValue = true;
		// by switch
		if (exist)
		{
			if (isDestinySwitch)
				switchValue = SwitchManager.GetDestinySwitch(key);
			else
				switchValue = SwitchManager.GetSwitch(key);
		}

		value = switchValue && chCondition;
		portalObject.SetActive(value);
	}

	Timer delayTimer = new Timer(0.5f);
	[ServerCallback]
	void LateUpdate()
	{
		// Stops the re-check from running when no server is active.
		if (NetworkServer.active == false) return;

		// The same evaluation as in OnStartServer, repeated so that changes to the switch or
		// chapter during play reach clients through the SyncVar.
		if (delayTimer.Update(Time.deltaTime))
		{
			bool chCondition = true;
			int chNum = DungeonManager.Instance != null ? DungeonManager.Instance.dungeonEnvironment.GetValueOrDefault("ChapterNum", 0) : 0;

			if (useChapterCondition && targetChapter != -1)
			{
				if (chNum == targetChapter)
				{
					chCondition = !reverseCondition;
				}
				else
				{
					chCondition = reverseCondition;
				}
			}

			bool exist = string.IsNullOrWhiteSpace(key) == false;
			bool switchValue = true;
			// by switch
			if (exist)
			{
				if (isDestinySwitch)
					switchValue = SwitchManager.GetDestinySwitch(key);
				else
					switchValue = SwitchManager.GetSwitch(key);
			}

			value = switchValue && chCondition;
		}
	}
}
