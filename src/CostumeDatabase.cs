using System;
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using UnityEngine;
using HeathenEngineering.SteamworksIntegration.API;

/// <summary>
/// Costumes (Resources/Costume) by id, their skins (Resources/CostumeSkin) by skin id, the unlock
/// entity prefabs (Resources/CostumeUnlock) and which costumes are unlocked this session. Default
/// costumes are always unlocked; others once UnlockCostume runs for them (CombatManager does so for
/// those the profile has unlocked).
/// </summary>
public static class CostumeDatabase
{
    private static Dictionary<string, CostumeEntity> costumeDictionary;
    private static Dictionary<string, CostumeSkinEntity> skinDictionary;
    private static List<CostumeUnlockEntity> unlockEntities;
    private static HashSet<string> unlockedCostumes;

    public static void Initialize()
    {
        costumeDictionary = new Dictionary<string, CostumeEntity>();
        foreach (CostumeEntity costume in Resources.LoadAll<CostumeEntity>("Costume"))
        {
            if (costume.costumeType == ECostumeUnlockType.Disabled)
            {
                continue;
            }
            if (costumeDictionary.ContainsKey(costume.id))
            {
                Debug.LogError(string.Format("{0}에 설정된 아이디 '{1}'는 이미 쓰이고 있음 : {2}", costume, costume.id, costumeDictionary[costume.id]));
                continue;
            }
            costumeDictionary.Add(costume.id, costume);
        }

        skinDictionary = new Dictionary<string, CostumeSkinEntity>();
        foreach (CostumeSkinEntity skin in Resources.LoadAll<CostumeSkinEntity>("CostumeSkin"))
        {
            if (skinDictionary.ContainsKey(skin.skinID))
            {
                Debug.LogError(string.Format("{0}에 설정된 스킨 아이디 '{1}'는 이미 쓰이고 있음", skin, skin.skinID));
                continue;
            }
            skinDictionary.Add(skin.skinID, skin);
        }

        unlockEntities = new List<CostumeUnlockEntity>();
        foreach (GameObject prefab in Resources.LoadAll<GameObject>("CostumeUnlock"))
        {
            CostumeUnlockEntity entity = prefab.GetComponent<CostumeUnlockEntity>();
            if (entity && entity.unlockCostume)
            {
                unlockEntities.Add(entity);
            }
        }

        unlockedCostumes = new HashSet<string>();

        // 모드 코스튬 데이터베이스 로드
        BratavexModAPI.LoadModCostumeDatabase();
    }

    public static void Destroy()
    {
        costumeDictionary = null;
        skinDictionary = null;
        unlockEntities = null;
        unlockedCostumes = null;
    }

    public static CostumeEntity FindCostumeByID(string id)
    {
        if (costumeDictionary != null && id != null && costumeDictionary.TryGetValue(id, out CostumeEntity costume))
        {
            return costume;
        }
        return null;
    }

    public static List<CostumeEntity> GetAll()
    {
        return new List<CostumeEntity>(costumeDictionary.Values);
    }

    public static CostumeSkinEntity GetCostumeSkinByID(string skinID)
    {
        if (skinDictionary != null && !string.IsNullOrEmpty(skinID) && skinDictionary.TryGetValue(skinID, out CostumeSkinEntity skin))
        {
            return skin;
        }
        return null;
    }

    /// <summary>
    /// The costume's default skin, or its first skin when none is marked default; null when it has
    /// none.
    /// </summary>
    public static CostumeSkinEntity FindDefaultCostumeSkin(string costumeID)
    {
        CostumeSkinEntity first = null;
        foreach (CostumeSkinEntity skin in skinDictionary.Values)
        {
            if (skin.costumeID != costumeID)
            {
                continue;
            }
            if (skin.isDefault)
            {
                return skin;
            }
            if (first == null)
            {
                first = skin;
            }
        }
        return first;
    }

    /// <summary>
    /// The unlock entity prefabs; callers instantiate them before use.
    /// </summary>
    public static List<CostumeUnlockEntity> GetAllUnlockEntities()
    {
        return new List<CostumeUnlockEntity>(unlockEntities);
    }

    public static bool IsUnlocked(string costumeID)
    {
        CostumeEntity costume = FindCostumeByID(costumeID);
        if (!costume)
        {
            return false;
        }
        return costume.costumeType == ECostumeUnlockType.Default || unlockedCostumes.Contains(costumeID);
    }

    public static void UnlockCostume(string costumeID)
    {
        unlockedCostumes.Add(costumeID);
    }

    public static void LockCostume(string costumeID)
    {
        unlockedCostumes.Remove(costumeID);
    }

    /// <summary>
    /// Whether Steam reports the DLC of a costume of the DLC type installed for this account: the costume asked
    /// about, or the first costume of that type with an app id; false without Steam.
    /// </summary>
    public static bool IsDungreedDlcOwned(CostumeEntity costume = null)
    {
        if (!App.Initialized)
        {
            return false;
        }
        costume ??= costumeDictionary.Values.FirstOrDefault(c => c.costumeType == ECostumeUnlockType.Dungreed && c.dlcAppId != 0);
        return costume && costume.dlcAppId != 0 && SteamApps.BIsDlcInstalled(new AppId_t(costume.dlcAppId));
    }

}
