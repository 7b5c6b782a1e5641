using System.Collections.Generic;
using HeathenEngineering.SteamworksIntegration;
using HeathenEngineering.SteamworksIntegration.API;
using Steamworks;
using UnityEngine;

/// <summary>
/// Sits on the SteamManager object and lists the Workshop items the player subscribes to, for the
/// loaders that read mod files out of them (LocalizationManager reads their Localization folders).
/// </summary>
public class SteamWorkshopLoader : MonoBehaviour
{
    public List<WorkshopItem> loadedModList = new List<WorkshopItem>();

    private void Awake()
    {
        if (!App.Initialized) return;

        foreach (PublishedFileId_t fileId in UserGeneratedContent.Client.GetSubscribedItems())
        {
            loadedModList.Add(new WorkshopItem(fileId));
        }
        Debug.Log($"SteamWorkshopLoader : {loadedModList.Count} subscribed items");
    }
}
