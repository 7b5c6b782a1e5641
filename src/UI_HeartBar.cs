using UnityEngine;
using UnityEngine.UI;
/// <summary>
/// No members of its own; behaviour comes from UIBase.
/// </summary>
public class UI_HeartBar : UIBase
{
}
