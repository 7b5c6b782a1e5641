/*
 * Unlocks one configured achievement at scene start. An empty achievement ID does nothing, and a
 * switch ID, when set, must read true for the unlock to happen.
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

public class UnlockSteamAchievementOnStart : MonoBehaviour
{
    [SerializeField]
    private string relatedDestinySwitchId = "";
    [SerializeField]
    private string achievementId = "";
    private void Start()
    {
        if (string.IsNullOrWhiteSpace(achievementId)) return;

        // An empty or whitespace switch ID makes the unlock unconditional.
        if (string.IsNullOrWhiteSpace(relatedDestinySwitchId) ||
            SwitchManager.GetDestinySwitch(relatedDestinySwitchId))
        {
            AchievementManager.UnlockAchievement(achievementId);
        }
    }
}
