/*
 * Runs one MiniScript per entry on the server and mirrors each script's currentValue into a
 * SyncList, so every client toggles that entry's target and opposite objects the same way. Awake
 * subscribes to SyncList changes. OnStartServer fills one false slot per entry, compiles each
 * non-blank script and starts a single coroutine that steps every still-running interpreter for up
 * to 0.01 seconds per frame. The coroutine ends once no interpreter is running, then reads each
 * final value once more.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using Miniscript;
using UnityEngine;

public class PropActivator_MiniScriptGroup : NetworkBehaviour
{
	/// <summary>
	/// One switch: its script plus the objects it shows or hides; its position in entries matches
	/// its SyncList index.
	/// </summary>
	[System.Serializable]
	public class MiniScriptEntry
	{
		[MiniscriptString]
		public string checkScript = "";
		public List<GameObject> targetObjects = new List<GameObject>();
		public List<GameObject> oppositeObjects = new List<GameObject>();
	}

	// SyncList agar semua client tahu state yang sama
	private readonly SyncList<bool> currentValues = new SyncList<bool>();
	public List<MiniScriptEntry> entries = new List<MiniScriptEntry>();

	/// <summary>
	/// Same length as entries; a slot stays null for a blank script, and that entry's value stays
	/// false.
	/// </summary>
	private Interpreter[] interpreters;
	private Coroutine scriptCoroutine;

	void Awake()
	{
		// Subscribe ke perubahan SyncList untuk update visual di semua client
		currentValues.Callback += OnCurrentValueChanged;
	}

	/// <summary>
	/// Index is the changed slot; indexes outside entries are ignored. E.g. adding index 0 with
	/// false hides entry 0's targets and shows its opposites.
	/// </summary>
	void OnCurrentValueChanged(SyncList<bool>.Operation op, int index, bool oldValue, bool newValue)
	{
		if (index < 0 || index >= entries.Count)
			return;
		SetActive(entries[index], newValue);
	}

	public override void OnStartServer()
	{
		if (entries == null || entries.Count == 0)
			return;

		interpreters = new Interpreter[entries.Count];

		// Fill SyncList dengan default values
		for (int i = 0; i < entries.Count; i++)
			currentValues.Add(false);

		// Blank scripts are skipped, leaving a null slot that the coroutine passes over.
		for (int i = 0; i < entries.Count; i++)
		{
			var entry = entries[i];
			if (string.IsNullOrWhiteSpace(entry.checkScript))
				continue;

			var interp = new Interpreter();
			interp.standardOutput = (s) => Debug.Log($"[MiniScript:{gameObject.name}] {s}");
			interp.errorOutput = (s) => Debug.LogWarning($"[MiniScript:{gameObject.name}] {s}");
			interp.Reset(entry.checkScript);
			interp.Compile();

			MiniscriptUtility.SetGlobalVariables(interp);
			interp.SetGlobalValue("currentValue", ValNumber.Truth(currentValues[i]));

			interpreters[i] = interp;
		}

		scriptCoroutine = StartCoroutine(RunScriptCoroutine());
	}

	IEnumerator RunScriptCoroutine()
	{
		while (true)
		{
			// Stays false when every slot is null or done, which ends the loop; with no scripts at
			// all the coroutine exits on its first pass without yielding.
			bool anyRunning = false;

			// Indexes entries, interpreters and currentValues by the same i, so entries must keep
			// its size after OnStartServer.
			for (int i = 0; i < entries.Count; i++)
			{
				var interp = interpreters[i];
				if (interp == null || interp.done)
					continue;

				anyRunning = true;

				interp.SetGlobalValue("currentValue", ValNumber.Truth(currentValues[i]));
				interp.RunUntilDone(0.01, returnEarly: true);

				Value result = interp.GetGlobalValue("currentValue");
				if (result != null)
				{
					bool newValue = result.BoolValue();
					if (currentValues[i] != newValue)
					{
						Debug.Log($"[PropActivator_MiniScriptGroup:{gameObject.name}][{i}] currentValue: {currentValues[i]} -> {newValue}");
						// Writing a SyncList item on the server replicates it and raises the
						// Callback, which runs OnCurrentValueChanged.
						currentValues[i] = newValue;
					}
				}
			}

			if (!anyRunning) break;
			yield return null;
		}

		// Final check setelah semua script selesai
		for (int i = 0; i < entries.Count; i++)
		{
			var interp = interpreters[i];
			if (interp == null) continue;

			Value result = interp.GetGlobalValue("currentValue");
			if (result != null)
			{
				bool newValue = result.BoolValue();
				if (currentValues[i] != newValue)
					currentValues[i] = newValue;
			}
		}
	}

	private void OnDestroy()
	{
		if (scriptCoroutine != null)
		{
			StopCoroutine(scriptCoroutine);
			scriptCoroutine = null;
		}

		if (interpreters != null)
		{
			for (int i = 0; i < interpreters.Length; i++)
			{
				if (interpreters[i] != null)
				{
					interpreters[i].Stop();
					interpreters[i] = null;
				}
			}
			interpreters = null;
		}
	}

	/// <summary>
	/// The Unity boolean check skips null or destroyed objects in either list.
	/// </summary>
	private static void SetActive(MiniScriptEntry entry, bool value)
	{
		if (entry.targetObjects != null)
			foreach (var targetObject in entry.targetObjects)
				if (targetObject) targetObject.SetActive(value);

		if (entry.oppositeObjects != null)
			foreach (var oppositeObject in entry.oppositeObjects)
				if (oppositeObject) oppositeObject.SetActive(!value);
	}
}
