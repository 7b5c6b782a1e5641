using UnityEngine;

public class UI_ItemTooltip : UI_BaseTooltip
{
}
