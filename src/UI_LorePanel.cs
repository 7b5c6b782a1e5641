using UnityEngine;

public class UI_LorePanel : UIBase
{
}
