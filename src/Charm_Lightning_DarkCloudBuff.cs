/*
 * Adds one cloud to the avatar's enabled DARKCLOUD combo effect each interval, and the interval
 * shrinks with level. threshold is used here only in the tooltip text.
 */
using UnityEngine;

public class Charm_Lightning_DarkCloudBuff : Charm_Basic
{
    public int threshold = 5;
    /// <summary>
    /// Seconds between added clouds. At index 3 a cloud is added every 1.25 seconds.
    /// </summary>
    public float[] darkCloudTimeByLevel = new float[] { 4f, 3f, 2f, 1.25f };
    private float timer;

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string text;
        if (!showAllLevel)
        {
            text = darkCloudTimeByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("0.#");
        }
        else
        {
            text = darkCloudTimeByLevel.SafeRandomAccess(0).ToString("0.#") + "→" + darkCloudTimeByLevel.SafeRandomAccess(maxLevel).ToString("0.#");
        }
        return new Loc.KeywordValue[2]
        {
            new Loc.KeywordValue("THRESHOLD", threshold.ToString()),
            new Loc.KeywordValue("TIME", text, Charm_Basic.GetPositiveColor(virtualLevelOffset))
        };
    }

    protected override void OnUpdate()
    {
        base.OnUpdate();

        timer += Time.deltaTime;

        if (timer >= darkCloudTimeByLevel.SafeRandomAccess(CurrentLevelToIdx()))
        {
            if ((bool)NetworkAvatar && (bool)NetworkAvatar.Inventory)
            {
                ComboEffectBase comboEffectBase = NetworkAvatar.Inventory.FindComboEffect("DARKCLOUD");
                if (!(comboEffectBase == null) && comboEffectBase.isEnabled && comboEffectBase is ComboEffect_DarkCloud comboEffect_DarkCloud)
                {
                    comboEffect_DarkCloud.AddCloud(1);
                }
            }
            // The timer resets even when no cloud could be added. Any overshoot past the interval
            // is dropped rather than carried into the next cycle.
            timer = 0;
        }
    }
}
