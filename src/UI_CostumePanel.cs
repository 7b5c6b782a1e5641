using UnityEngine;

public class UI_CostumePanel : UIBase
{
}
