using UnityEngine;

// SHELL G1
public class UI_UnitHPBar : MonoBehaviour
{
}
