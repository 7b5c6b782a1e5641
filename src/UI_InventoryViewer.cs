using UnityEngine;

public class UI_InventoryViewer : UIBase
{
}
