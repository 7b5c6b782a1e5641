using UnityEngine;

public class UI_LocalizationFontChanger : MonoBehaviour
{
}
