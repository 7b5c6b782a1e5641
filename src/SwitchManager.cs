using UnityEngine;

/// <summary>
/// Story flags of the local player. A switch lasts for the run and is kept in the run save
/// (SaveManager.CurrentRun, key "Switch_" + name); a destiny switch is permanent and is kept in the
/// profile save (SaveManager.Current, key "DestinySwitch_" + name). Setters change the data only;
/// the callers decide when to save.
/// </summary>
public static class SwitchManager
{
    private const string SwitchPrefix = "Switch_";
    private const string DestinySwitchPrefix = "DestinySwitch_";

    /// <summary>
    /// defaultIn when no run save is bound or the switch was never set.
    /// </summary>
    public static bool GetSwitch(string switchName, bool defaultIn = false)
    {
        if (SaveManager.CurrentRun == null)
        {
            return defaultIn;
        }
        return SaveManager.CurrentRun.GetBool(SwitchPrefix + switchName, defaultIn);
    }

    public static void SetSwitch(string switchName, bool value)
    {
        if (SaveManager.CurrentRun == null)
        {
            Debug.LogWarning($"런 세이브가 없어 스위치를 설정할 수 없음 : {switchName}");
            return;
        }
        SaveManager.CurrentRun.SetBool(SwitchPrefix + switchName, value);
    }

    /// <summary>
    /// defaultIn when no profile save is bound or the destiny switch was never set.
    /// </summary>
    public static bool GetDestinySwitch(string switchName, bool defaultIn = false)
    {
        if (SaveManager.Current == null)
        {
            return defaultIn;
        }
        return SaveManager.Current.GetBool(DestinySwitchPrefix + switchName, defaultIn);
    }

    /// <summary>
    /// Sets a destiny switch. When it turns on and highlight is set, the destiny change HUD shows
    /// the switch's description from SwitchDatabase (switches without one change silently).
    /// </summary>
    public static void SetDestinySwitch(string switchName, bool targetState, bool highlight = true)
    {
        if (SaveManager.Current == null)
        {
            Debug.LogWarning($"세이브가 없어 운명 스위치를 설정할 수 없음 : {switchName}");
            return;
        }

        bool before = GetDestinySwitch(switchName, false);
        SaveManager.Current.SetBool(DestinySwitchPrefix + switchName, targetState);

        if (highlight && targetState && !before)
        {
            LocalizationKeyValuePairEntity.Pair pair = SwitchDatabase.GetDestinyPair(switchName);
            if (pair != null && UIManager.Instance)
            {
                UI_DestinyChangeHUD hud = UIManager.Instance.GetElement<UI_DestinyChangeHUD>();
                if (hud)
                {
                    hud.Open(pair.value.ToString());
                }
            }
        }
    }
}
