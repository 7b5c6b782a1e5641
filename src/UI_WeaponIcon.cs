using UnityEngine;

public class UI_WeaponIcon : MonoBehaviour
{
}
