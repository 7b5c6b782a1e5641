using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// The farm abilities a player has equipped: Load takes the saved experience and equipped ids when
/// the player joins, each equipped ability adds its stat to the player by its tier, and AddExp
/// grows the equipped abilities with the experience the player earns.
/// </summary>
public class FarmAbilityController : NetworkBehaviour
{
    [System.Serializable]
    public struct EquipInfo
    {
        public int id;
        public int tier;
    }

    public readonly SyncList<EquipInfo> equipped = new SyncList<EquipInfo>();

    private readonly Dictionary<int, int> expById = new Dictionary<int, int>();
    private UnitAvatar unitAvatar;

    private void Awake()
    {
        unitAvatar = GetComponent<UnitAvatar>();
    }

    /// <summary>
    /// Takes the saved experience of every ability and the ids equipped (-1 for an empty slot).
    /// </summary>
    [Server]
    public void Load(FarmAbilityExpData[] exp, int[] equippedAbilities)
    {
        // Stats of a previous load are taken back before the new abilities add theirs.
        foreach (var info in equipped)
        {
            ApplyStat(info, -1);
        }
        equipped.Clear();
        expById.Clear();

        if (exp != null)
        {
            foreach (var data in exp)
            {
                expById[data.id] = data.exp;
            }
        }

        if (equippedAbilities == null)
        {
            return;
        }
        foreach (int id in equippedAbilities)
        {
            FarmAbility prefab = FarmAbilityDatabase.FindAbilityPrefab(id);
            if (!prefab)
            {
                continue;
            }
            expById.TryGetValue(id, out int abilityExp);
            var info = new EquipInfo { id = id, tier = prefab.GetTier(abilityExp) };
            equipped.Add(info);
            ApplyStat(info, 1);
        }
    }

    /// <summary>
    /// Every equipped ability gains the experience; one that reaches a new tier adds its new stat.
    /// </summary>
    [Server]
    public void AddExp(int exp)
    {
        for (int i = 0; i < equipped.Count; i++)
        {
            EquipInfo info = equipped[i];
            FarmAbility prefab = FarmAbilityDatabase.FindAbilityPrefab(info.id);
            if (!prefab)
            {
                continue;
            }

            expById.TryGetValue(info.id, out int abilityExp);
            abilityExp += exp;
            expById[info.id] = abilityExp;

            if (isLocalPlayer && SaveManager.Current != null)
            {
                SaveManager.Current.SetInt($"FarmAbility{info.id}Exp", abilityExp);
            }

            int tier = prefab.GetTier(abilityExp);
            if (tier != info.tier)
            {
                ApplyStat(info, -1);
                info.tier = tier;
                equipped[i] = info;
                ApplyStat(info, 1);
            }
        }
    }

    private void ApplyStat(EquipInfo info, int sign)
    {
        FarmAbility prefab = FarmAbilityDatabase.FindAbilityPrefab(info.id);
        if (!prefab || !unitAvatar)
        {
            return;
        }
        unitAvatar.AddCustomStat(prefab.stat, sign * prefab.GetValue(info.tier));
    }
}
