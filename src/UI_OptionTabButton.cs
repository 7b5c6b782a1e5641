/*
 * Shows the button image only while the tab is not activated.
 */
using UnityEngine;
using UnityEngine.UI;

public class UI_OptionTabButton : UI_TabButton
{
	public override void UpdateSprite()
	{
		((Behaviour)butttonImage).enabled = !IsActivated;
	}
}
