using HeathenEngineering.SteamworksIntegration;
using HeathenEngineering.SteamworksIntegration.API;
using UnityEngine;

/// <summary>
/// Unlocks Steam achievements by their API name. Nothing happens without Steam or for an empty
/// name, and an achievement already unlocked is left as it is, so callers may unlock every time a
/// scene starts.
/// </summary>
public static class AchievementManager
{
    public static void UnlockAchievement(string achievementId)
    {
        if (string.IsNullOrWhiteSpace(achievementId)) return;
        if (!App.Initialized) return;

        AchievementData achievement = achievementId;
        if (achievement.IsAchieved) return;

        achievement.Unlock();
        Debug.Log($"Achievement unlocked : {achievementId}");
    }
}
