using UnityEngine;

public class UI_TreeShopPurchasePanel : UIBase
{
}
