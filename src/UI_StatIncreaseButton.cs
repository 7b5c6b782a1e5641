/*
 * Extends UI_MainAttributeElement with a Button reference, and its OnStatUpdated passes straight
 * through to the base class.
 */
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_StatIncreaseButton : UI_MainAttributeElement
{

    public Button button;

    public override void OnStatUpdated()
    {
        base.OnStatUpdated();
    }

    public void OnClick()
    {
    }
}
