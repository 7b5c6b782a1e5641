using UnityEngine;

public class UI_AbilityPanel : UIBase
{
}
