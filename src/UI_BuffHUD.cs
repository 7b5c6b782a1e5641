using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One buff icon of the player's buff HUD.
/// </summary>
public class UI_BuffHUD : MonoBehaviour
{
    public Image iconImage;
}
