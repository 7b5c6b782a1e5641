using UnityEngine;

public class UI_SetEffectElement : MonoBehaviour
{
}
