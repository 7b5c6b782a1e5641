/*
 * An empty UIBase panel whose behaviour all comes from UIBase.
 */
using UnityEngine;

public class UI_ControlRebindOverlay : UIBase
{
}
