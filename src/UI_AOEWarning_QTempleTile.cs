using UnityEngine;

/// <summary>
/// Warning over one trap tile of the Qliphoth temple.
/// </summary>
public class UI_AOEWarning_QTempleTile : UI_AOEWarning
{
    public override void SetColor(Color color)
    {
        if (areaImage)
        {
            areaImage.color = color;
        }
    }

    public override void SetToPosition(Vector3 to)
    {
        base.SetToPosition(to);
        transform.position = to;
    }
}
