/*
 * Keeps a bar attached to a unit avatar. Initialize records the unit and the bar's offset from it,
 * UpdateBar stores new error and ratio values, and LateUpdate moves the bar with the unit and
 * applies those values each frame.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Mirror;

public class UI_SubBar_Unit : MonoBehaviour
{
    public Color defaultBarColor = Color.green;
    public Color defaultErrorColor = Color.red;

    public Image backGroundImage;
    public Image valueImage;

    private UnitAvatar unit;
    private bool isBarError;
    private float shieldRatio;

    private Vector3 followDelta = Vector3.zero;

    private void LateUpdate()
    {
        if (unit)
        {
            transform.position = unit.transform.position + followDelta;

            if (isBarError)
            {
                backGroundImage.color = Color.red;
            }
            else
            {
                // The non-error background is a fixed dark color; an error turns it red.
                backGroundImage.color = new Color32((byte)34, (byte)32, (byte)52, (byte)255);
            }
            valueImage.fillAmount = shieldRatio;
        }
    }

    public void Initialize(UnitAvatar unit, bool isError, float ratio)
    {
        // A missing unit returns early and leaves any earlier state as it was.
        if (!unit)
            return;

        this.unit = unit;
        this.isBarError = isError;

        if (isBarError)
        {
            backGroundImage.color = Color.red;
        }
        else
        {
            backGroundImage.color = new Color32((byte)34, (byte)32, (byte)52, (byte)255);
        }

        this.shieldRatio = ratio;
        valueImage.fillAmount = shieldRatio;

        // The offset is measured once, so the bar keeps its starting placement relative to the
        // unit as the unit moves.
        followDelta = transform.position - unit.transform.position;
    }

    public void UpdateBar(bool isError, float ratio)
    {
        isBarError = isError;
        shieldRatio = ratio;
    }

    public void ChangeBarColor(Color color)
    {
        valueImage.color = color;
    }
}
