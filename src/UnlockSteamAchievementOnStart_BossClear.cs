/*
 * At scene start, this checks each configured boss against the save's clear flag and unlocks the
 * paired achievement for every boss cleared. Entries with no boss asset or a blank achievement ID
 * are skipped, so one incomplete entry does not stop the others.
 */
using UnityEngine;
using System;
using Mirror;
using WaitUntil = UnityEngine.WaitUntil;
using Color = UnityEngine.Color;
using UnityEngine.Tilemaps;
using UnityEngine.Events;
using UnityEngine.Rendering.Universal;
using FMODUnity;
using FMOD.Studio;
using Task = System.Threading.Tasks.Task;
using Debug = UnityEngine.Debug;
using UnityStatus = UnityEngine.Networking.UnityWebRequest.Result;
using TextMeshProUGUI = TMPro.TextMeshProUGUI;
using Random = UnityEngine.Random;

public class UnlockSteamAchievementOnStart_BossClear : MonoBehaviour
{
    [Serializable]
    public struct BossAchievement
    {
        public SocialIDEntity bossSocialID;
        public string achievementID;
    }
    public BossAchievement[] bossAchievements;

    private void Start()
    {
        if (bossAchievements == null || bossAchievements.Length == 0) return;

        foreach (var bossAchievement in bossAchievements)
        {
            if (bossAchievement.bossSocialID != null &&
                !string.IsNullOrWhiteSpace(bossAchievement.achievementID))
            {
                // The key uses the boss asset's object name, with the same prefix that other
                // boss-clear checks read. A missing key counts as not cleared.
                if (SaveManager.Current.GetInt($"BossCleared_{bossAchievement.bossSocialID.name}", 0) > 0)
                    AchievementManager.UnlockAchievement(bossAchievement.achievementID);
            }
        }
    }
}
