/*
 * Options screen that opens on its first tab. It shows extra objects when the process was started
 * with a -worldwide argument, matched without regard to case. On close it saves key rebinding
 * overrides as JSON into the KeyRebinds option and writes the options out. A yes/no box lets the
 * player clear all binding overrides.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

public class UI_OptionsPanel : UIBase
{
	public GameObject[] worldwideModeObjects = new GameObject[0];

	public UI_Tab tab;

	public InputActionAsset actions;

	public LocalizedString resetKeybindingsMsg = new LocalizedString("UI_Options_ResetKeybindings");

	public override void OnOpened()
	{
		base.OnOpened();
		tab.SelectTab(0, out var tabObject);
		// The selected tab becomes the default selectable for navigation.
		defaultSelectable = tabObject;
		string[] commandLineArgs = Environment.GetCommandLineArgs();
		if (commandLineArgs == null)
		{
			return;
		}
		foreach (string arg in commandLineArgs)
		{
			if (arg.ToLower() == "-worldwide")
			{
				foreach (GameObject worldwideObject in worldwideModeObjects)
				{
					worldwideObject.SetActive(true);
				}
			}
		}
	}

	public override void OnClosed()
	{
		base.OnClosed();
		// Overrides are saved on every close, whether or not any binding changed.
		string value = actions.SaveBindingOverridesAsJson();
		OptionsBinding.Instance.Options.SetString("KeyRebinds", value);
		OptionsBinding.Instance.Save();
	}

	public void SelectTab(int i)
	{
		tab.SelectTab(i, out var tabObject);
		defaultSelectable = tabObject;
	}

	public void ResetKeybindings()
	{
		UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(resetKeybindingsMsg.ToString(), delegate
		{
			Debug.Log((object)"키 바인딩 초기화");
			// Clears the overrides in memory, then empties the stored KeyRebinds string so they
			// are not restored later.
			actions.RemoveAllBindingOverrides();
			OptionsBinding.Instance.Options.SetString("KeyRebinds", "");
			OptionsBinding.Instance.Options.Save();
		}, null, false);
	}
}
