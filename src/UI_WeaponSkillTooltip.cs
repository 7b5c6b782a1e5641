using UnityEngine;

public class UI_WeaponSkillTooltip : MonoBehaviour
{
}
