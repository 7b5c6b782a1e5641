/*
 * Unlocks achievements at scene start from the observed player's main quest progress, and from
 * destiny switches paired with achievement IDs. Start needs an observer, refreshes the stored
 * progress, and passes it to the chapter thresholds. It then unlocks every pair whose switch is
 * set. Without an observer, the component disables itself and checks nothing.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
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

public class UnlockSteamAchievementOnStart_ChapterClear : MonoBehaviour
{
    [Serializable]
    public class Pair
    {
        public string destinySwitch = "",
            achievementID = "";
    }
    public List<Pair> pairs = new List<Pair>();
    
    public string chater1AchievementID;
    public string chater2AchievementID;
    public string chater3AchievementID;

    private PlayerAvatar playerAvatar;
    private PlayerLocalDataStorage localDataStorage;
    private void Start()
    {
        playerAvatar = GameCamera.Instance.Observer;
        if (playerAvatar == null)
        {
            this.enabled = false;
            return;
        }

        localDataStorage = playerAvatar.GetComponent<PlayerLocalDataStorage>();

        if(localDataStorage != null)
        {
            // Progress is refreshed before it is read so that the thresholds see the current
            // value, not a stale one.
            localDataStorage.UpdateMainQuestProgress();

            int progress = localDataStorage.mainQuestProgress;
            ChapterClearAchievement(progress);
        }
        
        foreach (var p in pairs)
        {
            // Pairs with a blank switch are skipped. The achievement ID itself is not checked
            // here.
            if (!string.IsNullOrWhiteSpace(p.destinySwitch) &&
                SwitchManager.GetDestinySwitch(p.destinySwitch))
            {
                AchievementManager.UnlockAchievement(p.achievementID);
            }
        }
    }

    private void ChapterClearAchievement(int progress)
    {
        // Tiers are cumulative. Example: progress 4 unlocks the first and second IDs, and progress
        // 11 or more unlocks all three. A blank ID returns from the method, so later tiers are not
        // checked either.
        if (progress >= 3)
        {
            if (string.IsNullOrWhiteSpace(chater1AchievementID)) return;
            AchievementManager.UnlockAchievement(chater1AchievementID);
        }
        if (progress >= 4)
        {
            if (string.IsNullOrWhiteSpace(chater2AchievementID)) return;
            AchievementManager.UnlockAchievement(chater2AchievementID);
        }
        if (progress >= 11)
        {
            if (string.IsNullOrWhiteSpace(chater3AchievementID)) return;
            AchievementManager.UnlockAchievement(chater3AchievementID);

            //모든 MQ 달성 여부 체크
            foreach (var node in QuestDatabase.GetAllMainQuestNodes())
            {
                if (node.isEndOfChapter)
                {
                    if(QuestDatabase.IsMainQuestCleared(SaveManager.Current, node))
                    {
                        if (!string.IsNullOrWhiteSpace(node.clearAchievementID))
                        {
                            AchievementManager.UnlockAchievement(node.clearAchievementID);
                        }
                    }
                }
            }
        }
    }
}
