using UnityEngine;

// SHELL G1
public class UI_ArcSlider : MonoBehaviour
{
}
