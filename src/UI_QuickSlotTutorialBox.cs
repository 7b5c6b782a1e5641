using UnityEngine;

// SHELL G1
public class UI_QuickSlotTutorialBox : UIBase
{
}
