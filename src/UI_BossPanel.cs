using UnityEngine;

public class UI_BossPanel : UIBase
{
}
