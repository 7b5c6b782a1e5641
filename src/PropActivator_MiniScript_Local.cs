/*
 * Toggles objects locally from a MiniScript, without networking. Start compiles a non-blank script
 * and runs it in a coroutine that copies the script's currentValue global into the public field.
 * Update applies the field to the objects when its 0.2-second timer fires, but only if the field
 * differs from the last applied state. Activate sets the field to true, which the script sees on
 * its next slice.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using Miniscript;
using UnityEngine;

public class PropActivator_MiniScript_Local : MonoBehaviour
{
	public List<GameObject> targetObjects = new List<GameObject>();
	public List<GameObject> oppositeObjects = new List<GameObject>();

	[Header("MiniScript")]
	[Tooltip("Set 'currentValue' to the result of the script")]
	[Message("Set 'currentValue' to the result of the script")]
	[MiniscriptString]
	public string checkScript = "";

	/// <summary>
	/// Written by the script coroutine and by Activate; only Update applies it to the objects.
	/// </summary>
	public bool currentValue = false;

	public Timer checkDelayTimer = new Timer(0.2f);
	/// <summary>
	/// Last state applied to the objects, so Update calls SetActive only on a change.
	/// </summary>
	bool prevValue = false;

	void Update()
	{
		// Checked only when the timer fires, so a value that flips and flips back between two
		// checks is never applied.
		if (checkDelayTimer.Update(Time.deltaTime))
		{
			if (prevValue != currentValue)
			{
				prevValue = currentValue;

				SetActive(currentValue);
			}
		}
	}

	Interpreter interpreter;
	Coroutine scriptCoroutine;

	void Start()
	{
		// With a blank script prevValue stays false, so Activate makes the next check show the
		// targets.
		if (string.IsNullOrWhiteSpace(checkScript))
			return;

		interpreter = new Interpreter();
		interpreter.standardOutput = (s) => Debug.Log($"[MiniScript:{gameObject.name}] {s}");
		interpreter.errorOutput = (s) => Debug.LogWarning($"[MiniScript:{gameObject.name}] {s}");
		interpreter.Reset(checkScript);
		interpreter.Compile();

		MiniscriptUtility.SetGlobalVariables(interpreter);

		interpreter.SetGlobalValue("currentValue", ValNumber.Truth(currentValue));

		// Start a coroutine to run the script each frame
		scriptCoroutine = StartCoroutine(RunScriptCoroutine());

		// E.g. a target already active while currentValue is false gives prevValue true, so the
		// first check hides the targets.
		bool activeCheck = false;

		foreach (var targetObject in targetObjects)
		{
			if (targetObject.activeSelf)
			{
				activeCheck = true;
				break;
			}
		}

		prevValue = activeCheck;
	}

	private IEnumerator RunScriptCoroutine()
	{
		while (interpreter != null && !interpreter.done)
		{
			// Sync value from variable before run
			interpreter.SetGlobalValue("currentValue", ValNumber.Truth(currentValue));
			interpreter.RunUntilDone(maxRunTime: 0.01, returnEarly: true);

			// Read back result
			Value result = interpreter.GetGlobalValue("currentValue");
			if (result != null)
			{
				bool newValue = result.BoolValue();
				if (currentValue != newValue)
				{
					currentValue = newValue;
				}
			}

			if (interpreter.done) break;
			yield return null;
		}

		// Final check after script finishes
		if (interpreter != null)
		{
			Value result = interpreter.GetGlobalValue("currentValue");
			if (result != null)
			{
				bool newValue = result.BoolValue();
				if (currentValue != newValue)
				{
					currentValue = newValue;
				}
			}
		}
	}

	private void OnDestroy()
	{
		// Stop the coroutine if still running
		if (scriptCoroutine != null)
		{
			StopCoroutine(scriptCoroutine);
			scriptCoroutine = null;
		}

		// Stop interpreter if still running
		if (interpreter != null)
		{
			interpreter.Stop();
			interpreter = null;
		}
	}

	private void SetActive(bool newValue)
	{
		if (targetObjects != null && targetObjects.Count > 0)
			foreach (var targetObject in targetObjects)
				targetObject.SetActive(newValue);

		if (oppositeObjects != null && oppositeObjects.Count > 0)
			foreach (var oppositeObject in oppositeObjects)
				oppositeObject.SetActive(!newValue);
	}

    public void Activate()
	{
		currentValue = true;
	}
}
