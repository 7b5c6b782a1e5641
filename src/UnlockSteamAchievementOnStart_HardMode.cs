/*
 * Unlocks the hard mode achievements at scene start from the best hard mode clear point stored for
 * any costume. Each threshold unlocks on its own, so higher results also grant the lower ones.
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

public class UnlockSteamAchievementOnStart_HardMode : MonoBehaviour
{
    public string achievementID_HardMode_1 = "HARD_MODE_1",
        achievementID_HardMode_15 = "HARD_MODE_15",
        achievementID_HardMode_30 = "HARD_MODE_30";

    private void Start()
    {
        int maxPoint = 0;
        foreach (CostumeEntity costumeID in CostumeDatabase.GetAll())
        {
            // Each costume has its own save key. Missing keys count as 0, so with no clears,
            // nothing is unlocked.
            int point = SaveManager.Current.GetInt($"HardModeClearedHighestPoint_Costume_{costumeID.id}", 0);
            if(point > maxPoint)
            {
                maxPoint = point;
            }
        }

        // Example: a best of 20 across costumes unlocks the 1 and 15 achievements but not 30.
        if (maxPoint >= 1)
        {
            AchievementManager.UnlockAchievement(achievementID_HardMode_1);
        }
        if (maxPoint >= 15)
        {
            AchievementManager.UnlockAchievement(achievementID_HardMode_15);
        }
        if (maxPoint >= 30)
        {
            AchievementManager.UnlockAchievement(achievementID_HardMode_30);
        }
    }
}
