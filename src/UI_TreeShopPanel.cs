using UnityEngine;

public class UI_TreeShopPanel : UIBase
{
}
