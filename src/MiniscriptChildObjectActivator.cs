/*
 * Runs a MiniScript snippet once per object and uses its global variables to switch bound
 * GameObjects on or off. Start compiles the script, seeds each bound variable with false and
 * starts a coroutine that runs the interpreter in 0.01-second slices per frame. When the script
 * finishes, each binding's variable is read as a bool and applied. OnDestroy stops both the
 * coroutine and the interpreter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Miniscript;
using UnityEngine;

public class MiniscriptChildObjectActivator : MonoBehaviour
{
	[Serializable]
	public class PropBinding
	{
		public GameObject targetObject;
		
		[Tooltip("미니스크립트에서 이 변수명으로 active 여부를 설정 (예: lorePropActive = true)")]
		public string variableName = "";
	}

	public List<PropBinding> props = new List<PropBinding>();

	[Header("MiniScript")]
	[Tooltip("각 prop 변수에 true/false를 설정하세요.\n예) portalActive = getEnvironment(\"...\", 0) > 0\n    lorePropActive = not portalActive")]
	[Message("각 prop 변수에 true/false(active 여부)를 설정하세요.")]
	[MiniscriptString]
	public string script = "";

	Interpreter interpreter;
	Coroutine scriptCoroutine;


	void Start()
	{
		// With a blank script, nothing runs and the targets keep their scene state.
		if (string.IsNullOrWhiteSpace(script))
		{
			return;
		}

		interpreter = new Interpreter();
		interpreter.standardOutput = s => Debug.Log("[MiniScript:" + gameObject.name + "] " + s);
		interpreter.errorOutput = s => Debug.LogWarning("[MiniScript:" + gameObject.name + "] " + s);
		interpreter.Reset(script);
		interpreter.Compile();
		
		// Props are seeded after the shared globals, so a prop named like a shared global starts
		// as false.
		MiniscriptUtility.SetGlobalVariables(interpreter);

		for (int i = 0; i < props.Count; i++)
		{
			if (!string.IsNullOrWhiteSpace(props[i].variableName))
			{
				interpreter.SetGlobalValue(props[i].variableName, ValNumber.Truth(false));
			}
		}

		scriptCoroutine = StartCoroutine(RunScriptCoroutine());
	}

	IEnumerator RunScriptCoroutine()
	{
		// Spreads a long script over frames; if OnDestroy clears the interpreter, the loop ends
		// and the guard below skips applying any state.
		while (interpreter != null && !interpreter.done)
		{
			interpreter.RunUntilDone(0.01, true);
			
			if (!interpreter.done)
			{
				yield return null;
			}
		}

		if (interpreter == null) yield break;

		for (int i = 0; i < props.Count; i++)
		{
			if (!string.IsNullOrWhiteSpace(props[i].variableName))
			{
				Value variableValue = interpreter.GetGlobalValue(props[i].variableName);
				// A variable that is missing or falsy counts as inactive, so an object the script
				// never sets is turned off.
				bool active = variableValue != null && variableValue.BoolValue();
				ApplyActive(i, active);
			}
		}
	}

	private void ApplyActive(int index, bool active)
	{
		// Out-of-range indexes and bindings with no target are ignored.
		if (index < 0 || index >= props.Count) return;
		var binding = props[index];
		
		GameObject targetObject = binding.targetObject;

		if (targetObject)
		{
			targetObject.SetActive(active);
		}
	}

	void OnDestroy()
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
}
