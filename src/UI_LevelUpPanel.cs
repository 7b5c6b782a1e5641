using UnityEngine;

public class UI_LevelUpPanel : UIBase
{
}
