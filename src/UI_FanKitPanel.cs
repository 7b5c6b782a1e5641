/*
 * Exports item data to FanKit.json under the project's data folder. GenerateFanKit_Item first runs
 * Initialize, which loads every database and creates the output folder. It then builds one record
 * for each item that is not disabled. Charms also get one effect string per level. The list is
 * written as indented JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

public class UI_FanKitPanel : UIBase
{
    /// <summary>
    /// Record serialized for each item. Rarity and type are the enums' numeric values.
    /// </summary>
    [Serializable]
    public struct FankitItem
    {
        public int id;
        public int rarity;
        public int type;

        public string name;
        public string flavorText;

        public int maxLevel;
        public string[] effectsByLevel;
    }


    public void GenerateFanKit_Item()
    {
        Initialize();

        List<FankitItem> fankitList = new List<FankitItem>();

        string arrangedFankitPath = Path.Combine(Application.dataPath, "FanKit");

        foreach (int id in ItemDatabase.GetAllItemID())
        {
            ItemEntity result = ItemDatabase.FindItemById(id);

            if (result == null) continue;
            if (!result) continue;
            // Disabled items are left out of the export.
            if (result.activeType == EItemActiveType.Disabled) continue;

            FankitItem line = new FankitItem();
            line.id = result.id;
            line.rarity = (int)result.rarity;
            line.type = (int)result.type;
            line.name = result.aName.ToString();
            line.flavorText = result.aFlavorText.ToString();
            // Non-charm items keep maxLevel 0 and null effects.
            line.maxLevel = 0;
            line.effectsByLevel = null;

            if (result.type == EItemType.Charm)
            {
                try
                {
                    GameObject resourcePrefab = result.resourcePrefab;
                    if (resourcePrefab && resourcePrefab.TryGetComponent<Charm_Basic>(out Charm_Basic comp))
                    {
                        line.maxLevel = comp.maxLevel;
                        // Levels run from 0 to maxLevel inclusive, so maxLevel 3 yields four
                        // strings at indices 0 to 3.
                        line.effectsByLevel = new string[line.maxLevel + 1];
                        for (int i = 0; i < line.effectsByLevel.Length; i++)
                        {
                            line.effectsByLevel[i] = comp.GetEffectString(0, i, 0);
                        }
                    }
                }
                catch (Exception)
                {
                    // If anything in the charm lookup throws, the item is still exported with a
                    // single "ERROR" effect, and the item name is logged.
                    line.effectsByLevel = new string[]{"ERROR"};
                    Debug.LogError("Failed to get charm effect string: " + line.name);
                }
            }

            fankitList.Add(line);
        }

        string jsonData = JsonConvert.SerializeObject(fankitList, Formatting.Indented);
        // Overwrites any existing file. The folder exists because Initialize created it.
        File.WriteAllText(Path.Combine(arrangedFankitPath, "FanKit.json"), jsonData);
    }


    /// <summary>
    /// Must run before exporting, because item lookups and localized text depend on the loaded
    /// databases. It also makes sure the output folder exists.
    /// </summary>
    public void Initialize()
    {
        RaceDatabase.Initialize();
        QuestDatabase.Initialize();
        FactionDatabase.Initialize();
        UnitDatabase.Initialize();
        FarmAbilityDatabase.Initialize();
        MiracleDatabase.Initialize();
        ActiveSkillDatabase.Initialize();
        WeaponSkillDatabase.Initialize();
        StatusDatabase.Initialize();
        CostumeDatabase.Initialize();
        WeaponDatabase.Initialize();
        KeywordDatabase.Initialize();
        ItemDatabase.Initialize();
        PropDatabase.Initialize();
        TileDatabase.Initialize();
        StatusEffectDatabase.Initialize();
        SocialIDDatabase.Initialize();
        AvatarSpawnDatabase.Initialize();
        TreeShopItemDatabase.Initialize();
        UIMinimapElementImageDatabase.Initialize();
        SwitchDatabase.Initialize();
        KeyDatabase.Initialize();
        EffectHUDDatabase.Initialize();
        PassiveDatabase.Initialize();
        HardModeDatebase.Initialize();
        LoreDatabase.Initialize();

        string arrangedFankitPath = Path.Combine(Application.dataPath, "FanKit");
        if (!Directory.Exists(arrangedFankitPath))
        {
            Directory.CreateDirectory(arrangedFankitPath);
        }
    }
}
