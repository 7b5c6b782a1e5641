using UnityEngine;

public class UI_WeaponEnhancementPanel : UIBase
{
}
