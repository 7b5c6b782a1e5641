using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Quarter-arc warning of the panther's dagger spread: the arc fills in over its time, then the
/// warning goes.
/// </summary>
public class UI_AOEWarning_PantherArc : UI_AOEWarning
{
    public override void SetColor(Color color)
    {
        if (areaImage)
        {
            areaImage.color = color;
        }
    }

    public void SetTime(float time)
    {
        SetFadeTime(time);
    }

    protected override void Update()
    {
        if (areaImage)
        {
            areaImage.fillAmount = TimerRatio;
        }
        base.Update();
    }
}
