using UnityEngine;

// SHELL G1
public class UI_LoreUpdateIndicator : UIBase
{
}
