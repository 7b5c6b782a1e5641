/*
 * Builds a static weapon catalog: Initialize loads enabled weapon assets into an id-keyed
 * dictionary, makes a localized name per weapon type, then indexes enhancements from each weapon's
 * standard list and from enhanceFromId back-references. Initialize must run first, and after
 * Destroy the lookups throw on the null fields. Register and Modify touch only the weapon
 * dictionary, so GetWeaponEnhancements misses their effects while GetBaseWeapons recomputes from
 * the current dictionary each call.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class WeaponDatabase
{
    private static Dictionary<int, WeaponEntity> weaponDictionary;
    private static Dictionary<EWeaponType, LocalizedString> weaponNameByType;
    /// <summary>
    /// Maps a weapon id to the weapons it can be enhanced into; a key may be an id absent from
    /// weaponDictionary when an enhanceFromId names it.
    /// </summary>
    private static Dictionary<int, List<EnhancementMetadata>> weaponEnhancementDictionary;

    public static void Initialize()
    {
        weaponDictionary = new Dictionary<int, WeaponEntity>();
        weaponNameByType = new Dictionary<EWeaponType, LocalizedString>();
        weaponEnhancementDictionary = new Dictionary<int, List<EnhancementMetadata>>();

        // Add throws on a repeated id among enabled assets, ending Initialize early; disabled
        // assets are skipped before that check.
        WeaponEntity[] weapons = Resources.LoadAll<WeaponEntity>("Weapon");
        foreach (WeaponEntity weapon in weapons)
        {
            if (weapon.enabled)
            {
                weaponDictionary.Add(weapon.id, weapon);
            }
        }

        foreach (EWeaponType type in System.Enum.GetValues(typeof(EWeaponType)))
        {
            weaponNameByType[type] = new LocalizedString("Weapon_" + type.ToString());
        }

        // 모드 무기 데이터베이스 로드
        BratavexModAPI.LoadModWeaponDatabase();

        // Only weapons in the dictionary at this point get indexed; a weapon's standard entries
        // come before back-references added in the next loop.
        foreach (WeaponEntity weapon in weaponDictionary.Values)
        {
            if (weapon.standardEnhancements != null && weapon.standardEnhancements.Count > 0)
            {
                foreach (EnhancementMetadata standardEnhancement in weapon.standardEnhancements)
                {
                    // The target weapon isn't checked against the dictionary or its own enabled
                    // flag.
                    if (standardEnhancement.enabled && standardEnhancement.enhanced != null)
                    {
                        if (!weaponEnhancementDictionary.ContainsKey(weapon.id))
                        {
                            weaponEnhancementDictionary[weapon.id] = new List<EnhancementMetadata>();
                        }

                        weaponEnhancementDictionary[weapon.id].Add(standardEnhancement);
                    }
                }
            }
        }

        // 비의존 강화 처리: enhanceFromId가 설정된 무기들에 대해 역참조 생성
        foreach (WeaponEntity weapon in weaponDictionary.Values)
        {
            // -1 means no source; e.g. weapon 3 with enhanceFromId 1 is appended to the list for
            // id 1, even if no loaded weapon has id 1.
            if (weapon.enhanceFromId != -1)
            {
                if (!weaponEnhancementDictionary.ContainsKey(weapon.enhanceFromId))
                {
                    weaponEnhancementDictionary[weapon.enhanceFromId] = new List<EnhancementMetadata>();
                }

                weaponEnhancementDictionary[weapon.enhanceFromId].Add(new EnhancementMetadata
                {
                    enabled = true,
                    enhanced = weapon
                });
            }
        }
    }

    public static void Destroy()
    {
        // After this, lookups, Modify and Register of a non-null weapon throw
        // NullReferenceException until Initialize runs again.
        weaponDictionary = null;
        weaponNameByType = null;
        weaponEnhancementDictionary = null;
    }

    public static string GetWeaponTypeName(EWeaponType type)
    {
        if (weaponNameByType.ContainsKey(type))
        {
            return weaponNameByType[type].ToString();
        }

        // Reached only for values outside the declared enum members, since Initialize fills a name
        // for each one.
        return "";
    }

    public static List<EnhancementMetadata> GetWeaponEnhancements(int id)
    {
        if (weaponEnhancementDictionary.ContainsKey(id))
        {
            // Returns the indexed list itself, so caller changes alter what later callers see;
            // null, not an empty list, means no enhancements.
            return weaponEnhancementDictionary[id];
        }

        return null;
    }

    public static List<WeaponEntity> GetDefaultWeapons()
    {
        List<WeaponEntity> list = new List<WeaponEntity>();

        foreach (WeaponEntity weapon in weaponDictionary.Values)
        {
            if (weapon.isDefaultWeapon)
            {
                list.Add(weapon);
            }
        }

        return list;
    }

    public static WeaponEntity FindWeaponById(int id)
    {
        if (weaponDictionary.ContainsKey(id))
        {
            return weaponDictionary[id];
        }

        return null;
    }

    public static List<WeaponEntity> GetAll()
    {
        // A new list each call, but the weapon objects are shared with the catalog.
        return new List<WeaponEntity>(weaponDictionary.Values);
    }

    // 강화의 대상이 되는 무기들만 필터링하여 반환합니다.
    public static List<WeaponEntity> GetBaseWeapons()
    {
        // 강화 버전으로 존재하는 무기 ID들을 먼저 수집
        HashSet<int> enhancedWeaponIds = new HashSet<int>();
        // Ids named by some weapon's enhanceFromId; being in this set counts as having an
        // enhancement.
        HashSet<int> enhanceSourceIds = new HashSet<int>();
        foreach (WeaponEntity weapon in weaponDictionary.Values)
        {
            if (weapon.enhanceFromId != -1)
            {
                enhancedWeaponIds.Add(weapon.id);
                enhanceSourceIds.Add(weapon.enhanceFromId);
            }

            if (weapon.standardEnhancements != null)
            {
                foreach (EnhancementMetadata enhancement in weapon.standardEnhancements)
                {
                    if (enhancement.enabled && enhancement.enhanced != null)
                    {
                        enhancedWeaponIds.Add(enhancement.enhanced.id);
                    }
                }
            }
        }

        // 강화 버전이 아닌 무기들만 필터링
        List<WeaponEntity> baseWeapons = new List<WeaponEntity>();
        foreach (WeaponEntity weapon in weaponDictionary.Values)
        {
            // 강화 버전으로 존재하지 않고, 비활성화되지 않은 무기만 포함
            bool isNotEnhancedVersion = !enhancedWeaponIds.Contains(weapon.id);
            // Checked here because Register adds weapons regardless of this flag.
            bool isEnabled = weapon.enabled;
            bool hasEnhancements = enhanceSourceIds.Contains(weapon.id);

            if (weapon.standardEnhancements != null && weapon.standardEnhancements.Count > 0)
            {
                // 배열에 유효한 강화가 하나라도 있는지 확인
                foreach (EnhancementMetadata enhancement in weapon.standardEnhancements)
                {
                    if (enhancement.enabled && enhancement.enhanced != null)
                    {
                        hasEnhancements = true;
                        break;
                    }
                }
            }

            // A weapon qualifies only if no weapon lists it as a standard enhancement and it has
            // no source id, it is enabled and it has at least one usable enhancement.
            if (isNotEnhancedVersion && isEnabled && hasEnhancements)
            {
                // Example: weapon 1 lists weapon 2 as a standard enhancement and weapon 3 has
                // enhanceFromId 1; ids 2 and 3 count as enhanced versions, so only weapon 1 is
                // returned.
                baseWeapons.Add(weapon);
            }
        }

        return baseWeapons;
    }

    // 모드 등에서 무기를 등록합니다.
    // 이미 존재하는 ID가 있으면 경고 후 무시합니다 (Modify 사용 권장).
    public static void Register(WeaponEntity weapon)
    {
        if (weapon == null)
        {
            Debug.LogWarning("[BratavexMod] Weapon Register: weapon is null");
            return;
        }

        if (weaponDictionary.ContainsKey(weapon.id))
        {
            Debug.LogWarning($"[{"BratavexMod"}] Weapon Register: id {weapon.id} already exists, use Modify()");
            return;
        }

        // The enhancement index from Initialize doesn't gain this weapon's enhancements or
        // back-reference.
        weaponDictionary[weapon.id] = weapon;
        Debug.Log($"[{"BratavexMod"}] Weapon registered: {weapon.id}");
    }

    // 기존 무기의 필드를 수정합니다.
    public static void Modify(int id, System.Action<WeaponEntity> modifier)
    {
        if (weaponDictionary.TryGetValue(id, out WeaponEntity weapon))
        {
            try
            {
                // A null modifier also throws here and is logged; changes made before an exception
                // stay, and edits to id or enhancement fields neither re-key the dictionary nor
                // rebuild the index.
                modifier.Invoke(weapon);
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[{"BratavexMod"}] Weapon Modify {id} failed: {e}");
            }
        }
        else
        {
            Debug.LogWarning($"[{"BratavexMod"}] Weapon Modify: id {id} not found");
        }
    }
}
