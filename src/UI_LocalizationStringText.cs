using UnityEngine;

public class UI_LocalizationStringText : MonoBehaviour
{
}
