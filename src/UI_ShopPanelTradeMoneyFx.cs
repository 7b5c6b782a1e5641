using UnityEngine;

public class UI_ShopPanelTradeMoneyFx : MonoBehaviour
{
}
