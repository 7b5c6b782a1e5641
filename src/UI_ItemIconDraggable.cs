using UnityEngine;

public class UI_ItemIconDraggable : UI_ItemIcon
{
}
