using UnityEngine;

// SHELL G1
public class UI_ReviveEffect : UIBase
{
}
