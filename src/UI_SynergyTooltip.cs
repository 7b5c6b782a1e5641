using UnityEngine;

public class UI_SynergyTooltip : UI_BaseTooltip
{
}
