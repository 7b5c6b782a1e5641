using UnityEngine;

// SHELL G1
public class UI_EffectIcon_Key : MonoBehaviour
{
}
