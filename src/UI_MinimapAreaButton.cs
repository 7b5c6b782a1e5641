/*
 * Declares no members, so all its behaviour comes from UIBase.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class UI_MinimapAreaButton : UIBase
{
}
