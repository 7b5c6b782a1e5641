using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Icon of a unit on the HUD minimap; it hides while the unit is dead.
/// </summary>
public class UI_HUDMapCharacter : MonoBehaviour
{
    public Image iconImage;

    UnitAvatar unit;

    public UnitAvatar Unit => unit;

    public void Initialize(UnitAvatar unit)
    {
        this.unit = unit;
        Refresh();
    }

    private void LateUpdate()
    {
        Refresh();
    }

    void Refresh()
    {
        if (iconImage && unit)
        {
            iconImage.enabled = !unit.IsDead;
        }
    }
}
