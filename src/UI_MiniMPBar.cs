/*
 * Flashes a small MP bar when the tracked unit's mp drops or its reserved mp changes, then hides
 * it once showTimer runs out. The timer advances with unscaled time, so a zero time scale does not
 * stall it.
 */
using UnityEngine;
using UnityEngine.UI;

public class UI_MiniMPBar : UIBase, IUIPlayerSettable
{
    public CanvasGroup group;
    public Image valueImage;
    public Image reservedValueImage;
    public Timer showTimer = new Timer(0.5f);
    UnitAvatar target;
    int lastMp;
    int lastReservedMp;
    /// <summary>
    /// Connecting or disconnecting sets the timer ratio to 1 and alpha to 0, so the bar starts
    /// hidden until a change triggers it.
    /// </summary>
    public void Connect(GameObject playerObject)
    {
        var unit = playerObject.GetComponent<UnitAvatar>();
        SetTarget(unit);
        showTimer.Ratio = 1;
        group.alpha = 0;
    }

    public void Disconnect()
    {
        SetTarget(null);
        showTimer.Ratio = 1;
        group.alpha = 0;
    }

    void LateUpdate()
    {
        if (!target)
        {
            return;
        }

        if (!showTimer.Check())
        {
            if (showTimer.Update(Time.unscaledDeltaTime))
            {
                group.alpha = 0;
            }
        }
        valueImage.fillAmount = target.mp / (float)target.MaxMp;
        reservedValueImage.fillAmount = target.reservedMp / (float)target.MaxMp;

        var mp = target.mp;
        var reservedMp = target.reservedMp;
        // A rise in mp alone does not show the bar; only a drop in mp or any change of reservedMp
        // restarts the timer from 0.
        if (mp < lastMp || reservedMp != lastReservedMp)
        {
            showTimer.Ratio = 0f;
            group.alpha = 1;
        }
        lastMp = mp;
        lastReservedMp = reservedMp;
    }

    public void SetTarget(UnitAvatar unit)
    {
        target = unit;
    }
}
