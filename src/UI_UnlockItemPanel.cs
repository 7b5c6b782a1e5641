using UnityEngine;

public class UI_UnlockItemPanel : UIBase
{
}
