/*
 * Describes one acquirable miracle: it builds its tooltip text from localized effect strings,
 * applies and undoes its effect on an owning unit, and rolls the reward item it grants. Subclasses
 * supply keyword values through CreateEffectKeyword and stat changes through SetOwnerInner and
 * DestroyInner. SetOwner runs the apply step and OnStopServer runs the undo step, so a miracle's
 * changes stay in place until its server object stops. GetItems does not depend on ownership: it
 * picks from a unit's unlocked charms with a generator seeded by the instance ID, so the same ID
 * yields the same pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mirror;
using UnityEngine;
using XNode;

public class Miracle : NetworkBehaviour, ITooltip
{
    [Header("Unit Elemental Effect")]
    public bool unitElemental_DarkCloud;

    public Sprite miracleImage;



    /// <summary>
    /// One line of the tooltip; effectType picks the colour that GetEffectString wraps around
    /// effectString.
    /// </summary>
    [Serializable]
    public class Effect
    {
        public EEffectType effectType;
        public LocalizedString effectString = new LocalizedString("Miracle_NO_Effect");
    }

    /// <summary>
    /// GiveItem rolls one charm from the unlocked pool, GiveItemManually gives every entry of
    /// manuallyGivenItems, and NotGiveItem makes GetItems return null.
    /// </summary>
    public enum EItemGiveType
    {
        GiveItem,
        NotGiveItem,
        GiveItemManually
    }

    public enum ETier
    {
        Prologue,
        Tier1,
    }
    public bool isEnabled = true;
    public string id = "Sans";
    public ETier tier = ETier.Tier1;
    public LocalizedString aName = new LocalizedString("Miracle_0000_Name");

    public string Name
    {
        get { return aName.ToString(); }
    }


    /// <summary>
    /// Starts with one default entry; Context reads index 0, so the array must not be left empty.
    /// </summary>
    public Effect[] effects = new Effect[]
    {
        new Effect()
    };

    public string Context
    {
        get { return BuildEffectString(0); }
    }

    /// <summary>
    /// 고유한 키워드 테이블 생성
    /// </summary>
    /// <returns></returns>
    public virtual Loc.KeywordValue[] CreateEffectKeyword()
    {
        return null;
    }

    /// <summary>
    /// 특정 Effect에 대한 툴팁 생성
    /// </summary>
    /// <param name="idx"></param>
    /// <returns></returns>
    public virtual string BuildEffectString(int idx)
    {
        // When a subclass supplies keywords, they are substituted into the localized text first;
        // KeywordDatabase.Convert then runs on the result with the same flags in both branches.
        Loc.KeywordValue[] keyword;
        keyword = CreateEffectKeyword();
        if (keyword != null)
            return KeywordDatabase.Convert(Loc.Convert(effects[idx].effectString.ToString(), keyword), false, true, true);
        else
            return KeywordDatabase.Convert(effects[idx].effectString.ToString(), false, true, true);
    }

    /// <summary>
    /// 모든 Effect에 대한 툴팁 생성
    /// </summary>
    /// <returns></returns>
    public virtual string GetEffectString()
    {
        StringBuilder builder = new StringBuilder();

        for (int i = 0; i < effects.Length; i++)
        {
            // The empty tags leave any effect type other than the three below uncoloured.
            string start = "";
            string end = "";

            if (effects[i].effectType == EEffectType.Positive)
            {
                start = "<color=green>";
                end = "</color>";
            }
            else if (effects[i].effectType == EEffectType.Negative)
            {
                start = "<color=red>";
                end = "</color>";
            }
            else if (effects[i].effectType == EEffectType.Neutral)
            {
                start = "<color=yellow>";
                end = "</color>";
            }

            // Each effect becomes one dash-prefixed, indented line; for example, a Negative effect
            // is wrapped in red tags.
            builder.AppendLine("-" + Loc._("#SeparatorSpace") + start + "<indent=10>" + BuildEffectString(i) + "</indent>" + end);
        }

        // Trim drops the newline that AppendLine leaves after the last effect.
        return builder.ToString().Trim();
    }


    [Header("Build Categories")] public EItemGiveType giveItem;
    public UnitAvatar Owner { get; private set; }

    public override void OnStopServer()
    {
        base.OnStopServer();
        // Only a miracle that was given an owner undoes its effect, and clearing Owner stops the
        // undo from running a second time.
        if (Owner)
        {
            DestroyInner();
            Owner = null;
        }
    }

    public void SetOwner(UnitAvatar owner)
    {
        // Owner is set before the subclass hook, so overrides can read Owner as well as the
        // parameter.
        Owner = owner;
        SetOwnerInner(owner);
    }

    /// <summary>
    /// 미라클 획득시 추가 로직
    /// </summary>
    /// <param name="owner"></param>
    protected virtual void SetOwnerInner(UnitAvatar owner)
    {
    }

    /// <summary>
    /// 미라클 파괴시 추가 로직
    /// </summary>
    protected virtual void DestroyInner()
    {
    }

    /// <summary>
    /// An empty array lets GetItems accept any category; otherwise a charm needs at least one
    /// category string in common with this list.
    /// </summary>
    public string[] categories = new string[0];

    public ItemEntity[] manuallyGivenItems = new ItemEntity[0];

    public readonly SyncList<ItemMetadata> Items = new SyncList<ItemMetadata>();

    public ItemMetadata[] GetItems(bool generateInstanceID, MiracleController identity, int instanceID)
    {
        // This null, like the one for a missing PlayerSpawner, differs from the empty array
        // returned when no charm qualifies.
        if (giveItem == EItemGiveType.NotGiveItem) return null;

        // Seeding with instanceID makes every draw below repeatable for the same ID.
        System.Random random = new System.Random(instanceID);
        List<ItemMetadata> itemList = new List<ItemMetadata>();

        if (giveItem == EItemGiveType.GiveItemManually)
        {
            foreach (ItemEntity item in manuallyGivenItems)
            {
                // Each manual item gets the next seeded number as its instance ID and a count of
                // 1.
                itemList.Add(new ItemMetadata(random.Next(), item, 1));
            }
        }
        else
        {
            UnitAvatar avatar = identity.GetComponent<UnitAvatar>();
            WeaponControllerSimple weaponController = identity.GetComponent<WeaponControllerSimple>();

            PlayerSpawner spawner = identity.GetComponent<PlayerSpawner>();
            if (!spawner) return null;

            SyncList<int> unlocked = spawner.unlockedCharms;
            Dictionary<EItemRarity, List<ItemEntity>> map = new Dictionary<EItemRarity, List<ItemEntity>>();

            // 부적 리스트 완성시키기
            foreach (int L in unlocked)
            {
                ItemEntity entity = ItemDatabase.FindItemById(L);
                // Dual, extra-damage and non-reward items never enter the pool, and neither do IDs
                // the database cannot find.
                if (entity == null || entity.isDual || entity.isExtraDamage || entity.cannotBeReward)
                    continue;

                bool hasResource = false;

                if (categories.Length == 0)
                {
                    hasResource = true;
                }
                else
                {
                    foreach (string c in entity.categories)
                    {
                        foreach (string w in categories)
                        {
                            if (c == w)
                            {
                                hasResource = true;
                                break;
                            }
                        }
                    }
                }

                if (!hasResource)
                    continue;

                // Only charms whose resource prefab carries a Charm_Basic component can be
                // offered.
                if (!entity.resourcePrefab)
                    continue;

                if (!entity.resourcePrefab.TryGetComponent(out Charm_Basic charm))
                    continue;

                // 유니크 아이템 -> 필요 부적을 이미 갖고있으면 제외
                if (charm.isUniqueEffect && charm.connectedUniqueItems.Count > 0)
                {
                    // A unique charm with linked items is skipped as soon as the avatar holds any
                    // one of those linked items.
                    bool isContainAll = false;
                    foreach (var unique in charm.connectedUniqueItems)
                    {
                        if (avatar.Inventory.HasItem(unique, out _, out _, out _))
                        {
                            isContainAll = true;
                            break;
                        }
                    }
                    if (isContainAll) continue;
                }

                // A unique charm the avatar already holds is not offered again; non-unique charms
                // can repeat.
                if (avatar && avatar.Inventory.HasItem(entity, out _, out _, out _) && charm.isUniqueEffect)
                    continue;

                // 특정 스타트업 아이템이 필요한 부적인 경우
                bool requireStartupItem = false;
                // If any of the charm's categories needs a start-up item the avatar lacks, the
                // flag lets only StartUp-behaviour charms pass the check below.
                foreach (string h in entity.categories)
                {
                    ItemCategoryEntity itemCategory = ItemDatabase.FindItemCategory(h);
                    if (itemCategory.requireStartUpItem && avatar)
                        if (!avatar.Inventory.HasStartUpItem(itemCategory))
                            requireStartupItem = true;
                }

                // && binds tighter than ||, so a weapon-related charm passes only when a weapon
                // controller exists and its current weapon type equals relatedWeapon.
                bool isApproved = !charm.isWeaponRelatedCharm || weaponController && charm.relatedWeapon == weaponController.currentWeapon.weaponType;
                bool isApproved2 = !requireStartupItem || entity.itemBehaviour == ItemEntity.EItemBehaviour.StartUp;

                // 해금된 부적이 무기 관련 부적일 경우, 캐릭터와 맞는 부적인 지 검사
                if (!isApproved || !isApproved2) continue;

                // Candidates are grouped by rarity so a rarity can be rolled first and an item
                // picked within it.
                if (!map.ContainsKey(entity.rarity))
                {
                    map.Add(entity.rarity, new List<ItemEntity>());
                }
                map[entity.rarity].Add(entity);
            }

            // 하나라도 찾았으면 => 부적이 0개 발견되면 제외해야됨
            if (map.Count > 0)
            {
                // Luck is divided by 100, so a Luck stat of 25 gives 0.25; with no avatar there is
                // no luck bonus.
                float luckAdder = avatar ? avatar.GetCustomStat(ECustomStat.Luck) / 100f : 0;

                // 등급 계산하기
                float n = 0.33f;    // 1등급 확률
                float e = 0.45f;    // 2등급 확률
                float u = 0.50f;    // 3등급 확률
                float r = 0.02f;    // 4등급 확률
                float l = 0.10f;    // 5등급 확률
                float w = 0.33f;    // 6등급 확률
                float a = 0;        // 7등급 확률
                float t = 0;        // 8등급 확률
                float z = 0;        // 9등급 확률

                // The nine base values and the luck bonus go through CalculateLuck, whose three
                // outputs drive the seeded rarity roll.
                ItemDatabase.CalculateLuck(luckAdder, n, e, u, r, l, w, a, t, z, out float chance1, out float chance2, out float chance3);
                EItemRarity selectedRarity = ItemDatabase.GetRandomRarity(random, chance1, chance2, chance3);

                int rarityCount = System.Enum.GetNames(typeof(EItemRarity)).Length;
                int index = -1;
                // If the rolled rarity has no candidates, the roll moves up one step and wraps to
                // the first rarity after the last; for example, with five rarities a missing index
                // 4 tries 0 next. The loop runs once per rarity, so each rarity is tried at most
                // once.
                for (int i2 = 0; i2 < rarityCount; i2++)
                {
                    if (map.ContainsKey(selectedRarity))
                    {
                        index = random.Next(0, map[selectedRarity].Count);
                        break;
                    }
                    else
                    {
                        selectedRarity = (EItemRarity)(((int)selectedRarity + 1) % rarityCount);
                        Debug.Log("등급 상향 조정 : " + selectedRarity);
                    }
                }


                // 뽑기
                if (index != -1)
                {
                    // 클라이언트 계산을 위해 instanceID를 포함하여 메타데이터를 작성
                    if (generateInstanceID)
                    {
                        // The instance ID comes from the same seeded generator, so it is
                        // repeatable too; without generateInstanceID the item carries -1.
                        itemList.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(random), map[selectedRarity][index], 1));
                    }
                    else
                    {
                        itemList.Add(new ItemMetadata(-1, map[selectedRarity][index], 1));
                    }
                }
                else
                {
                    Debug.LogError("관련 아이템을 찾을 수 없음");
                }
            }
            else
            {
                Debug.LogError("관련 아이템을 찾을 수 없음");
            }
        }

        // Holds at most one rolled charm, or every manual item, and may be empty.
        return itemList.ToArray();
    }

}
