/*
 * Drives a networked on/off switch from a MiniScript run on the server. When the server starts the
 * object, a non-blank script is compiled and stepped each frame by a coroutine, with the script's
 * global currentValue kept in step with the synced field. Whenever the script changes that global,
 * the setter writes the SyncVar, and its hook shows the target objects and hides the opposite
 * ones, or the reverse.
 */
using System.Collections.Generic;
using Mirror;
using Miniscript;
using UnityEngine;
using System.Runtime.InteropServices;

public class PropActivator_MiniScript : NetworkBehaviour
{
	public List<GameObject> targetObjects = new List<GameObject>();
	public List<GameObject> oppositeObjects = new List<GameObject>();

	[Header("MiniScript")]
	[Tooltip("Set 'currentValue' to the result of the script")]
	[Message("Set 'currentValue' to the result of the script")]
	[MiniscriptString]
	public string checkScript = "";

	[SyncVar(hook = nameof(OnSwitchValueChanged))]
	public bool currentValue = false;

	/// <summary>
	/// Writes go through Mirror's GeneratedSyncVarSetter with dirty bit 1 so the change is
	/// replicated; assigning currentValue directly would not mark it for sync.
	/// </summary>
	public bool NetworkcurrentValue
	{
		get => currentValue;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref currentValue, 1uL, OnSwitchValueChanged);
	}

	private Interpreter interpreter;
	private Coroutine scriptCoroutine;

	void OnSwitchValueChanged(bool oldValue, bool newValue)
	{
		SetActive(newValue);
	}

	/// <summary>
	/// Dipanggil di server saat object di-spawn
	/// </summary>
	public override void OnStartServer()
	{
		// A blank script leaves interpreter null, so no coroutine runs and currentValue keeps its
		// serialized value.
		if (string.IsNullOrWhiteSpace(checkScript))
			return;

		interpreter = new Interpreter();
		interpreter.standardOutput = (s) => Debug.Log($"[MiniScript:{gameObject.name}] {s}");
		interpreter.errorOutput = (s) => Debug.LogWarning($"[MiniScript:{gameObject.name}] {s}");
		interpreter.Reset(checkScript);
		interpreter.Compile();

		MiniscriptUtility.SetGlobalVariables(interpreter);

		// Seeds the script's currentValue as 1 or 0 through ValNumber.Truth before the first run.
		interpreter.SetGlobalValue("currentValue", ValNumber.Truth(currentValue));

		// Mulai coroutine untuk menjalankan script per frame
		scriptCoroutine = StartCoroutine(RunScriptCoroutine());
	}

	private System.Collections.IEnumerator RunScriptCoroutine()
	{
		while (interpreter != null && !interpreter.done)
		{
			// Sync value dari variable sebelum run
			interpreter.SetGlobalValue("currentValue", ValNumber.Truth(currentValue));
			// Runs at most about 0.01 seconds per frame and may return early, so a looping script
			// spreads over many frames instead of stalling one.
			interpreter.RunUntilDone(maxRunTime: 0.01, returnEarly: true);

			// Baca hasilnya
			Value result = interpreter.GetGlobalValue("currentValue");
			if (result != null)
			{
				bool newValue = result.BoolValue();
				if (currentValue != newValue)
				{
					Debug.Log($"[PropActivator_MiniScript:{gameObject.name}] currentValue: {currentValue} -> {newValue}");
					NetworkcurrentValue = newValue;
				}
			}

			// Leaving here skips the yield, so the final read below happens in the same frame.
			if (interpreter.done) break;
			yield return null;
		}

		// Final check setelah script selesai
		if (interpreter != null)
		{
			Value result = interpreter.GetGlobalValue("currentValue");
			if (result != null)
			{
				bool newValue = result.BoolValue();
				if (currentValue != newValue)
				{
					NetworkcurrentValue = newValue;
				}
			}
		}
	}

	/// <summary>
	/// Stops the coroutine and interpreter so no script slice runs after the object is gone.
	/// </summary>
	private void OnDestroy()
	{
		if (scriptCoroutine != null)
		{
			StopCoroutine(scriptCoroutine);
			scriptCoroutine = null;
		}

		if (interpreter != null)
		{
			interpreter.Stop();
			interpreter = null;
		}
	}

	/// <summary>
	/// Target objects take newValue and opposite objects take its inverse, e.g. true shows targets
	/// and hides opposites.
	/// </summary>
	private void SetActive(bool newValue)
	{
		if (targetObjects != null && targetObjects.Count > 0)
			foreach (var targetObject in targetObjects)
				targetObject.SetActive(newValue);

		if (oppositeObjects != null && oppositeObjects.Count > 0)
			foreach (var oppositeObject in oppositeObjects)
				oppositeObject.SetActive(!newValue);
	}
}
