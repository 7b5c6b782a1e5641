/*
 * Grants a per-level bonus to special-attack range and damage while enabled, and puts an effect
 * prefab on the hilt of an equipped great sword. It can also run a kill quest that turns the item
 * into a reward item. OnEnabledEffect and OnUpdatedLevel push the bonuses into the avatar's custom
 * stats and remember what they pushed, so OnDisabledEffect can subtract the same amounts.
 * HandleAttack listens to special attacks and counts dead targets while a great sword is held. It
 * saves the count and sets questCleared, and OnUpdate then swaps the item in its inventory cell
 * for the reward once.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using static UnityEngine.UI.Image;

public class Charm_SweepRange : Charm_Basic
{
    WeaponSimple_GreatSword greatsword;

    /// <summary>
    /// Both this array and sweepDamageByLevel are read by level index, so their entries line up
    /// level by level.
    /// </summary>
    public int[] sweepRangeByLevel = new int[] { 10, 20, 30 };
    public GameObject weaponFxPrefab;
    List<GameObject> weaponFxObjects = new List<GameObject>();

    /// <summary>
    /// These hold the amounts currently added to the avatar's stats, so removal subtracts exactly
    /// what was added even if the level changes in between.
    /// </summary>
    int rangeAdded;
    int damageAdded;
    public int[] sweepDamageByLevel = new int[3];

    [Header("Sweep Quest")]
    public bool hasSweepQuest = false; //휩자 달려있는 아이템에 대해서만 활성화.
    public ItemEntity reward; //퀘스트 끝났을 때 보상받아야돼
    public int sweepQuestKillCount = 70;
    /// <summary>
    /// Kills counted toward the quest, saved per item instance and restored on load.
    /// </summary>
    int killCounter;
    /// <summary>
    /// questCleared is set once the count reaches sweepQuestKillCount and stops further counting.
    /// rewardReceived makes the item swap in OnUpdate happen only once.
    /// </summary>
    bool questCleared;
    bool rewardReceived;

    protected override void OnUpdate()
    {
        base.OnUpdate();
        if (questCleared == true)
        {
            if(rewardReceived == true)
            {
                return;
            }
            //별도로 보상아이템 주면됨.
            ItemPosition pos = new ItemPosition(Item.XIdx, Item.YIdx);
            GridInventory gridInventory = Inventory;
            int instanceID = Item.InstanceID;
            Debug.Log("퀘스트 달성");
            using (new GridInventory.Permission(gridInventory))
            {
                gridInventory.ForceRemoveItem(Item.XIdx, Item.YIdx);
            }
            Debug.Log("기존 아이템 제거");
            gridInventory.AddItemAtPosition(new ItemMetadata(instanceID, reward.id, (sbyte)1), pos, 0);
            Debug.Log("새로운 아이템으로 변함");
            rewardReceived = true;
        }
    }
    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string value_Sweep_Splash;
        // "+0;-#" puts a plus sign on positive values and zero, so an entry of 20 reads "+20%".
        // The all-levels form joins the signed first entry to the unsigned entry read at maxLevel,
        // giving "+10→30%" when that read lands on the last default entry.
        if (showAllLevel == false)
        {
            value_Sweep_Splash = sweepRangeByLevel.SafeRandomAccess<int>(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp).ToString("+0;-#");
        }
        else
        {
            value_Sweep_Splash = sweepRangeByLevel.SafeRandomAccess<int>(0, ArrayExtensions.ERandomAccessType.Clamp).ToString("+0;-#") + "→" + sweepRangeByLevel.SafeRandomAccess<int>(maxLevel, ArrayExtensions.ERandomAccessType.Clamp).ToString();
        }
        string value_Sweep_Damage;
        if (showAllLevel == false)
        {
            value_Sweep_Damage = sweepDamageByLevel.SafeRandomAccess<int>(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp).ToString("+0;-#");
        }
        else
        {
            value_Sweep_Damage = sweepDamageByLevel.SafeRandomAccess<int>(0, ArrayExtensions.ERandomAccessType.Clamp).ToString("+0;-#") + "→" + sweepDamageByLevel.SafeRandomAccess<int>(maxLevel, ArrayExtensions.ERandomAccessType.Clamp).ToString();
        }
        return new Loc.KeywordValue[4]
        {
        new Loc.KeywordValue("SWEEPRANGE", value_Sweep_Splash + "%", GetPositiveColor(virtualLevelOffset)),
        new Loc.KeywordValue("SWEEPDAMAGE", value_Sweep_Damage + "%", GetPositiveColor(virtualLevelOffset)),
        new Loc.KeywordValue("QUEST", sweepQuestKillCount.ToString()),
        new Loc.KeywordValue("REWARD", reward ? reward.Name : "")
        };
    }

    protected override void OnWeaponActivated(WeaponSimple weapon)
    {
        base.OnWeaponActivated(weapon);
        ValidateWeapon(weapon);
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        if (WeaponController)
        {
            WeaponController.OnSpecialAttack += HandleAttack;
        }

        // The current level's values are applied at enable time and stored for later subtraction.
        rangeAdded = sweepRangeByLevel.SafeRandomAccess(CurrentLevelToIdx(), ArrayExtensions.ERandomAccessType.Clamp);
        NetworkAvatar.AddCustomStat(ECustomStat.SpecialAttackRange, rangeAdded);

        damageAdded = sweepDamageByLevel.SafeRandomAccess(CurrentLevelToIdx(), ArrayExtensions.ERandomAccessType.Clamp);
        NetworkAvatar.AddCustomStat(ECustomStat.SpecialAttackDamageBonus, damageAdded);

        // The HUD shows quest progress as count/target, for example "12/70".
        NetworkAvatar.SetEffectHUDValue(GetCharmHUDID(), $"{killCounter}/{sweepQuestKillCount}");
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        foreach (GameObject fx in weaponFxObjects)
        {
            Destroy(fx);
        }
        weaponFxObjects.Clear();

        greatsword = null;
        if (WeaponController)
        {
            WeaponController.OnSpecialAttack -= HandleAttack;
        }
        // Subtracting the stored amounts and then zeroing them means a later disable removes
        // nothing extra.
        NetworkAvatar.AddCustomStat(ECustomStat.SpecialAttackRange, -rangeAdded);
        rangeAdded = 0;

        NetworkAvatar.AddCustomStat(ECustomStat.SpecialAttackDamageBonus, -damageAdded);
        damageAdded = 0;
    }





    protected override void OnUpdatedLevel(int oldLevel, int newLevel)
    {
        base.OnUpdatedLevel(oldLevel, newLevel);

        // The old bonus is swapped for the new one. Going from index 0 to 1 with the default range
        // array subtracts 10 and adds 20, a net gain of 10.
        NetworkAvatar.AddCustomStat(ECustomStat.SpecialAttackRange, -rangeAdded);
        rangeAdded = sweepRangeByLevel.SafeRandomAccess<int>(LevelToIdx(newLevel), ArrayExtensions.ERandomAccessType.Clamp);
        NetworkAvatar.AddCustomStat(ECustomStat.SpecialAttackRange, rangeAdded);

        NetworkAvatar.AddCustomStat(ECustomStat.SpecialAttackDamageBonus, -damageAdded);
        damageAdded = sweepDamageByLevel.SafeRandomAccess(LevelToIdx(newLevel), ArrayExtensions.ERandomAccessType.Clamp);
        NetworkAvatar.AddCustomStat(ECustomStat.SpecialAttackDamageBonus, damageAdded);
    }



    public override void SaveItemOnServer(ISaveData saveData)
    {
        base.SaveItemOnServer(saveData);
        if (hasSweepQuest == false)
        {
            return;
        }
        // The key includes the item's instance ID so each quest item keeps its own count. Items
        // without the quest save and load nothing here.
        saveData.SetInt($"CharmSaveData_SweepRange_{Item.InstanceID}_Stack", killCounter);
    }

    public override void LoadItemOnServer(ISaveData saveData)
    {
        base.LoadItemOnServer(saveData);
        if (hasSweepQuest == false)
        {
            return;
        }
        // A missing key loads as 0, starting the count fresh.
        killCounter = saveData.GetInt($"CharmSaveData_SweepRange_{Item.InstanceID}_Stack", 0);
    }

    void HandleAttack(CombatBehaviour combatBehaviour, DamageInstance damage, ProjectileBase projectile)
    {
        if (questCleared == true)
        {
            return;
        }
        if (!WeaponController.currentWeapon)
        {
            return;
        }
        if (WeaponController.currentWeapon is not WeaponSimple_GreatSword)
        {
            return;
        }
        UnitAvatar unit = combatBehaviour as UnitAvatar;
        if (unit != null)
        {
            bool dead = false;
            // A boss counts only once its UnitAI_BossBasic reports the dramatic death, and a boss
            // without that component never counts. Other units use IsDead.
            if (unit.monsterType == EMonsterType.Boss)
            {
                if(unit.TryGetComponent(out UnitAI_BossBasic unitAI_BossBasic))
                {
                    dead = unitAI_BossBasic.IsDramaticDying;
                }
            }
            else
            {
                dead = unit.IsDead;
            }

            if (dead && hasSweepQuest == true)
            {
                // The counter is incremented inside this log call, so the log line cannot be
                // removed without moving the increment. Each kill also updates and flashes the HUD
                // and saves straight into the current run.
                Debug.Log($"유닛 킬! 현재까지 잡은 유닛 {++killCounter}마리");
                if(killCounter >= sweepQuestKillCount)
                {
                    questCleared = true;
                }
                NetworkAvatar.SetEffectHUDValue(GetCharmHUDID(), $"{killCounter}/{sweepQuestKillCount}");
                NetworkAvatar.SetEffectHUDFlash(GetCharmHUDID());
                SaveItemOnServer(SaveManager.CurrentRun);
            }
        }
    }

    void ValidateWeapon(WeaponSimple weapon)
    {
        // The effect from the previously tracked great sword is destroyed first, so effects don't
        // pile up across weapon changes.
        if (greatsword)
        {
            foreach (GameObject fx in weaponFxObjects)
            {
                Destroy(fx.gameObject);
            }
            weaponFxObjects.Clear();
            greatsword = null;
        }

        if (weapon)
        {
            // A weapon that is not a great sword casts to null, leaving no effect attached.
            greatsword = weapon as WeaponSimple_GreatSword;
        }

        if (greatsword)
        {
            // The effect is parented to the hilt and reset to its local origin and rotation so it
            // follows the blade.
            GameObject fx = Instantiate(weaponFxPrefab, greatsword.mainWeaponBody.hiltArea.transform);
            fx.transform.localPosition = Vector3.zero;
            fx.transform.localRotation = Quaternion.identity;

            weaponFxObjects.Add(fx);
        }
    }
}
