using UnityEngine;

public class UI_ReusableSpriteFX : MonoBehaviour
{
}
