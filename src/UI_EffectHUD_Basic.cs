using UnityEngine;

// SHELL G1
public class UI_EffectHUD_Basic : MonoBehaviour
{
}
