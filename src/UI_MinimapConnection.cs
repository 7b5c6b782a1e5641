/*
 * Declares no members, so all its behaviour comes from UIBase.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_MinimapConnection : UIBase
{

}
