using UnityEngine;

public class UI_SkillTooltip : UI_BaseTooltip
{
}
