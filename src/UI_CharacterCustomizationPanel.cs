using UnityEngine;

public class UI_CharacterCustomizationPanel : UIBase
{
}
