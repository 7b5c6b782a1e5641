/*
 * Builds and syncs one player's reward chest. Rewards are picked on the server from a seed, so a
 * given seed always yields the same picks. Each instance is owned by one player, and only that
 * player's client shows it and can interact with it. Interacting generates the rewards, either
 * directly on the server or through a command, and then hands the chest to the avatar to acquire.
 * Rerolling spends a free reroll or a die, moves the seed, clears the rewards and generates them
 * again. The synced flags isGenerated and isAcquired stop generation from running twice or after
 * the chest is taken.
 */
using FMODUnity;
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Runtime.InteropServices;

public class Sephirite : NetworkBehaviour
{
    /// <summary>
    /// Every listed value gives 5 base rewards in GenerateItems. TABLET and TABLET_BOSS draw only
    /// tablets. CHARM and BOSS draw only charms. RarityDice has its own odds for BIG and BOSS, and
    /// shared odds for the rest.
    /// </summary>
    public enum Type 
    {
        NORMAL,
        BIG,
        BOSS,
        TABLET,
        CHARM,
        TABLET_BOSS,
    }

    [Header("Sephirite")]
    public Type type;

    public bool isSkipOpenAnimation;
    public StudioEventEmitter interactSoundEvent;
    
    /// <summary>
    /// Assigning through Networkrotation marks dirty bit 1 so Mirror syncs the value, and the hook
    /// fires OnRotationChangedClientside.
    /// </summary>
    [SyncVar(hook = nameof(HookRotation))]
    public int rotation;

    public int Networkrotation
    {
        get => rotation;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref rotation, 1uL, HookRotation);
    }

    /// <summary>
    /// Set once the reward list is filled. GenerateItems returns early while this is true, so
    /// LocalReroll clears it before regenerating.
    /// </summary>
    [SyncVar]
    public bool isGenerated;

    public bool NetworkisGenerated
    {
        get => isGenerated;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isGenerated, 2uL, null);
    }

    /// <summary>
    /// Set just before the object is destroyed, so GenerateItems will not refill a chest that has
    /// been taken.
    /// </summary>
    [SyncVar]
    public bool isAcquired;

    public bool NetworkisAcquired
    {
        get => isAcquired;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isAcquired, 4uL, null);
    }

    /// <summary>
    /// Seed for every random choice in GenerateItems. The spawner sets it to its own RandomID plus
    /// the player's RandomID, and each reroll adds 10000.
    /// </summary>
    public int CurrentSeed { get; private set; }

    private Interactable interactable;
    private TopdownActorRenderingMetadata topdownActor;

    /// <summary>
    /// Counts free rerolls used on this chest. LocalReroll compares it with the avatar's
    /// FREEITEMREROLL stat.
    /// </summary>
    [SyncVar(hook = nameof(HookFreeRerollCount))]
    public int freeRerolledCounter;

    public int NetworkfreeRerolledCounter
    {
        get => freeRerolledCounter;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref freeRerolledCounter, 8uL, HookFreeRerollCount);
    }

    public event Action<int> OnRotationChangedClientside;
    public event Action<int> OnFreeRerollCountChanged;

    /// <summary>
    /// Mirror SyncList, so rewards added on the server appear on clients.
    /// </summary>
    public readonly SyncList<SephiriteRewardMetadata> rewards = new SyncList<SephiriteRewardMetadata>();
    public IList<SephiriteRewardMetadata> Rewards { get => rewards; }
    /// <summary>
    /// Ids of recent picks from this chest, oldest first. GenerateItems skips any id still in here,
    /// so items shown in recent rolls do not come back on a reroll.
    /// </summary>
    public Queue<int> appearedItems = new Queue<int>();
    /// <summary>
    /// Default length of appearedItems. A weakened TABLET_BOSS trims it to 2 instead.
    /// </summary>
    public int appearLimit = 10;
    [Header("Minimap Element")]
    public string minimapElementName = "Sephirite";

    private void Awake()
    {
        topdownActor = GetComponent<TopdownActorRenderingMetadata>();

        interactable = GetComponent<Interactable>();
        interactable.OnInteraction += HandleInteraction;
    }
    /// <summary>
    /// Unhooks the interaction handler and removes the minimap icon that OnStartAuthority added.
    /// </summary>
    private void OnDestroy()
    {
        interactable.OnInteraction -= HandleInteraction;

        if (UIManager.Instance)
        {
            UIManager.Instance.GetElement<UI_MapPanel>().RemoveIcon(transform);
        }
    }
    /// <summary>
    /// Every client receives this object, but only the owner should see or use it. Other clients
    /// disable interaction and hide the body renderer here, and OnStartAuthority turns both back on
    /// for the owner.
    /// </summary>
    public override void OnStartClient()
    {
        base.OnStartClient();

        if (!isOwned)
        {
            interactable.enabled = false;

            if (topdownActor && topdownActor.bodyRenderer)
            {
                topdownActor.bodyRenderer.enabled = false;
            }
        }
    }
    public override void OnStartAuthority()
    {
        base.OnStartAuthority();

        interactable.enabled = true;

        if (topdownActor && topdownActor.bodyRenderer)
        {
            topdownActor.bodyRenderer.enabled = true;
        }

        // The icon is added only on the owning client, and an empty minimapElementName skips it.
        if (UIManager.Instance && !string.IsNullOrEmpty(minimapElementName))
        {
            UIManager.Instance.GetElement<UI_MapPanel>().AddIcon(transform, minimapElementName);
        }
    }
    /// <summary>
    /// Must be called before the first GenerateItems, since the seed decides every pick.
    /// </summary>
    public void Initialize(int seed)
    {
        CurrentSeed = seed;
    }
    /// <summary>
    /// The host runs the reroll directly. A client sends it as a command, which the server checks
    /// against ownership.
    /// </summary>
    public void Reroll(GameObject actor)
    {
        if (isServer)
            LocalReroll(actor);
        else
            CmdReroll(actor);
    }

    [Command]
    void CmdReroll(GameObject actor)
    {
        if (!IsOwnerActor(actor)) return;
        LocalReroll(actor);
    }

    /// <summary>
    /// True only when the actor's connection is the same one that owns this chest. This stops a
    /// client from acting on the chest through another player's avatar.
    /// </summary>
    private bool IsOwnerActor(GameObject actor)
    {
        return actor != null
            && actor.TryGetComponent(out NetworkIdentity identity)
            && identity.connectionToClient == connectionToClient;
    }

    [Server]
    void LocalReroll(GameObject actor)
    {
        //only server can run this function
        bool isSuccessReroll = false;

        // Without a PlayerAvatar nothing is spent, isSuccessReroll stays false and nothing
        // changes.
        PlayerAvatar avatar = actor.GetComponent<PlayerAvatar>();

        if (avatar)
        {
            //Look up free reroll count first
            int freeItemRerollCount = avatar.GetCustomStatUnsafe("FREEITEMREROLL");

            // Free rerolls are used before dice. For example, with FREEITEMREROLL at 2, the first
            // two rerolls only raise the counter to 1 and then 2, and the third takes a die.
            if (freeRerolledCounter < freeItemRerollCount)
            {
                NetworkfreeRerolledCounter = freeRerolledCounter + 1;
                isSuccessReroll = true;
            }
            //If run out of FreeReroll count, lookup rerollDice
            else if (avatar.rerollDice > 0)
            {
                avatar.AddDice(-1);
                isSuccessReroll = true;
            }
        }

        if (isSuccessReroll)
        {
            Debug.Log("Reroll Sephirite Reward");

            // isGenerated is cleared first so the GenerateItems guard lets it run again. The seed
            // shift gives a new draw that is still fixed for each reroll number.
            NetworkisGenerated = false;
            rewards.Clear();
            CurrentSeed += 10000;
            GenerateItems(actor);
        }

    }
    [Command]
    public void CmdGenerateItemForOpen(GameObject actor)
    {
        if (!IsOwnerActor(actor)) return;
        GenerateItems(actor);
    }
    [Server]
    public void GenerateItems(GameObject actor)
    {
        //only server can run this function
        if (isGenerated) return;
        if (isAcquired) return;
        Debug.Log($"Sephirite Seed : {CurrentSeed}");

        // All draws below take turns from this one generator, so they must stay in the same order
        // to reproduce a seed's result.
        System.Random rand = new System.Random(CurrentSeed);

        UnitAvatar avatar = actor.GetComponent<UnitAvatar>();
        PlayerSpawner spawner = actor.GetComponent<PlayerSpawner>();

        //get base reward count
        int rewardCount = 3;

        switch (type)
        {
            case Type.NORMAL:
                rewardCount = 5;
                break;
            case Type.BIG:
                rewardCount = 5;
                break;
            case Type.BOSS:
                rewardCount = 5;
                break;
            case Type.TABLET:
                rewardCount = 5;
                break;
            case Type.CHARM:
                rewardCount = 5;
                break;
            case Type.TABLET_BOSS:
                rewardCount = 5;
                break;
        }

        //if has hard mode dizziness, then lower reward count
        if (DungeonManager.Instance && DungeonManager.Instance.hardModeEnvironment.TryGetValue("DIZZINESS", out int dizzinessLevel))
        {
            rewardCount -= dizzinessLevel;
        }

        //if avatar has buff to get more reward count (SephVest)
        if (avatar)
        {
            rewardCount += avatar.GetCustomStatUnsafe("EXTRAITEMCHOICES");
        }

        //get currentWeaponController
        WeaponControllerSimple weaponController = 
            avatar ? avatar.GetComponent<WeaponControllerSimple>() : null;

        //check if avatar has 봉인의도판 stat
        //if has, force reward tablet item instead of charm
        bool hasTablet = avatar ? avatar.GetCustomStat(ECustomStat.TABLET) > 0 : false;


        Dictionary<EItemRarity, WeightedItemSelector> rewardidicts = new Dictionary<EItemRarity, WeightedItemSelector>();

        // New rule (exclusive banding)
        double dice = rand.NextDouble();

        if (type == Type.TABLET || type == Type.TABLET_BOSS)
        {
            dice = 1.0; //Tablet Sephirite only reward tablet items. 
        }
        else if (!hasTablet || type == Type.CHARM || type == Type.BOSS)
        {
            dice = 0.0; //Normal chest only reward charms. hasTablet == false : can't choose StoneTablet
        }

        float luck = avatar ? (float)avatar.GetCustomStat(ECustomStat.Luck) / 100 : 0f;

        List<ItemEntity> connectedUniqueItems = new List<ItemEntity>();
        List<ItemEntity> exclusiveItemList = new List<ItemEntity>();

        //if(dice < 0.9 or 0.7 & hasTablet (when sephirite type is != tablet) prioritize charm.
        if (dice < 0.9)
        {
            // Loops over a copy of unlockedCharms. A charm is skipped if its id is in
            // appearedItems, or if it has no Charm_Basic on its prefab.
            foreach (int charmID in new List<int>(spawner.unlockedCharms))
            {
                //Entity check
                ItemEntity item = ItemDatabase.FindItemById(charmID);
                if (!item) continue;

                Charm_Basic charmClass;


                //0. Already appeared by this limit algorithm
                if (appearedItems.Contains(item.id))
                    continue;

                //0-1.Category base charm check
                if (item.isDual)
                {
                    bool isCategoryOpening = false;

                    foreach(string category in item.categories)
                    {
                        if (avatar)
                        {
                            var combo = avatar.Inventory.FindComboEffect(category);
                            if(combo && combo.isEnabled && combo.lastAppliedComboEffectCount > 0)
                            {
                                isCategoryOpening = true;
                                break;
                            }
                        }
                    }

                    if (isCategoryOpening == false)
                    {
                        Debug.Log($"{item} 거름 : 연결된 카테고리 조건을 충족하지 못함");
                        continue;
                    }
                }

                //1. Player has Item -> Does it have pass condition
                //1.1 Player has Unique Item -> continue
                if (item.resourcePrefab && item.resourcePrefab.TryGetComponent(out charmClass))
                {
                    //searching Player's item
                    if(avatar && avatar.Inventory.HasItem(item, out sbyte _, out sbyte _, out sbyte _))
                    {
                        //1.1 Player has Unique Item -> continue
                        if (charmClass.isUniqueEffect && charmClass.connectedUniqueItems.Count > 0)
                        {
                            connectedUniqueItems.AddRange(charmClass.connectedUniqueItems);
                        }

                        //#1.2 Player has 항아리 -> All Active items are Reward Candidates
                        if (avatar.Inventory.uniquePairCount > 0)
                        {
                            Charm_Basic charm = null;
                            foreach (var playerCharm in avatar.Inventory.charms.Values)
                            {
                                if (!playerCharm) continue;
                                if (playerCharm.Item == null) continue;
                                if (playerCharm.Item.EntityID == item.id)
                                {
                                    charm = playerCharm;
                                    break;
                                }
                            }

                            if (charm && charm.DisplayedLevel >= charm.maxLevel)
                                continue;
                        }
                        else if (charmClass.isUniqueEffect)
                        {
                            continue;
                        }
                    }

                    //2. Cannot be reward item by its own configuration
                    if(item.cannotBeReward == false)
                    {
                        //3. Get Weighted Item Dictionary to fit luck register to weight calc
                        int weight = avatar.Inventory.GetItemDropWeight(item);

                        //4. common charm or same weapon type charm
                        if (!charmClass.isWeaponRelatedCharm || 
                            weaponController && weaponController.currentWeapon && charmClass.relatedWeapon == weaponController.currentWeapon.weaponType)
                        {
                            //5. category reward register
                            if (!rewardidicts.ContainsKey(item.rarity))
                                rewardidicts.Add(item.rarity, new WeightedItemSelector());
                            // Pools are kept by rarity. RarityDice picks the rarity first, then a
                            // weighted draw picks within that rarity's pool.
                            rewardidicts[item.rarity].AddItem(new WeightedItem(item, weight));

                            if (item.isExtraDamage)
                            {
                                exclusiveItemList.Add(item);
                            }
                        }
                    }
                }
            }
        }

        // Only one extra-damage charm may stay. One is picked with rand and the rest are taken out
        // of their rarity pools.
        if(exclusiveItemList.Count > 0)
        {
            //Select one item from exclusiveItemList
            ItemEntity randomSelected = exclusiveItemList.GetRandom(rand);

            //Delete others
            foreach(ItemEntity itemEntity in exclusiveItemList)
            {
                if(itemEntity != randomSelected)
                {
                    if (rewardidicts.ContainsKey(itemEntity.rarity))
                        rewardidicts[itemEntity.rarity].RemoveItem(itemEntity.id);
                }
            }
        }

        // Connected items of owned unique charms are removed even if they were added above.
        foreach (ItemEntity itemEntity in connectedUniqueItems)
        {
            Debug.LogWarning($"연결된 유니크템 풀에서 안나오게 : {itemEntity}");
            if (rewardidicts.ContainsKey(itemEntity.rarity))
                rewardidicts[itemEntity.rarity].RemoveItem(itemEntity.id);
        }

        //Add stone tablet items
        if (type == Type.TABLET || type == Type.TABLET_BOSS || 
            (dice > 0.7 & hasTablet)) //when normal chest, chance to spawn tablet, not 100%
        {
            foreach (int stoneTabletID in spawner.unlockedStoneTablets)
            {
                //Entity check
                ItemEntity item = ItemDatabase.FindItemById(stoneTabletID);
                if (!item) continue;

                if (appearedItems.Contains(item.id))
                {
                    Debug.Log($"{item} 거름 : 이전 10개템 목록에 포함되기 때문에");
                    continue;
                }

                if (!rewardidicts.ContainsKey(item.rarity))
                    rewardidicts.Add(item.rarity, new WeightedItemSelector());
                // Tablets all share the constant defaultItemDropWeight instead of a per-item
                // weight.
                rewardidicts[item.rarity].AddItem(new WeightedItem(item, KeywordDatabase.GetConstValue("defaultItemDropWeight", true)));
            }
        }

        for (int i = 0; i < rewardCount; ++i)
        {
            // Stops as soon as every pool is empty, so the result can hold fewer than rewardCount
            // items.
            if (!rewardidicts.Values.Any(d => d.HasItems())) break;
            int appearLimit = this.appearLimit;
            EItemRarity rarity;
            //get random rarity with luck by actor

            if (type == Type.TABLET_BOSS)
            {
                if(DungeonManager.Instance && DungeonManager.Instance.hardModeEnvironment.TryGetValue("WEAKBOSSTABLET", out int bossPrizeLevel))
                {
                    appearLimit = 2;
                    if(bossPrizeLevel == 2)
                        rarity = EItemRarity.Common; // common
                    else
                        rarity = EItemRarity.Uncommon; // uncommon
                    if (!rewardidicts.ContainsKey(rarity) || rewardidicts[rarity].HasItems() == false) break;
                }
                else
                {
                    rarity = RarityDice(type, rand, luck);
                    // When the rolled rarity has no items, i-- retries the slot. Only successful
                    // picks count toward rewardCount.
                    if (!rewardidicts.ContainsKey(rarity) || rewardidicts[rarity].HasItems() == false) { i--; continue; }
                }
            }
            else
            {
                rarity = RarityDice(type, rand, luck);
                if (!rewardidicts.ContainsKey(rarity) || rewardidicts[rarity].HasItems() == false) { i--; continue; }
            }

            //get the selected item from category dict
            WeightedItem selectedEntity = rewardidicts[rarity].GetRandom(rand);
            // Removing the pick from its pool stops the same item from appearing twice in one
            // generation.
            rewardidicts[rarity].RemoveItem(selectedEntity.item.id);

            // The instance id also comes from rand, so it is also fixed by the seed.
            rewards.Add(new SephiriteRewardMetadata(ItemDatabase.GenerateInstanceID(rand), selectedEntity.item.id));

            //Save Appeared Items for duplication control
            appearedItems.Enqueue(selectedEntity.item.id);
            // Keeps only the most recent appearLimit ids. For a weakened TABLET_BOSS, appearLimit
            // is 2, so each pick leaves only the last two.
            if(appearedItems.Count > appearLimit)
            {
                appearedItems.Dequeue();
            }
        }

        NetworkisGenerated = true;
    }

    /// <summary>
    /// The host destroys the object directly. A client asks the server through a command that does
    /// not require authority.
    /// </summary>
    public void Destroy()
    {
        if(isServer)
            NetworkServer.Destroy(gameObject);
        else
            CmdDestroy();
    }
    [Command(requiresAuthority = false)]
    void CmdDestroy()
    {
        NetworkServer.Destroy(gameObject);
    }
    /// <summary>
    /// Same route as Destroy. The hook then raises the rotation event on clients.
    /// </summary>
    public void Rotate(int rotation)
    {
        if (isServer)
            Networkrotation = rotation;
        else
            CmdRotate(rotation);
    }
    [Command(requiresAuthority = false)]
    void CmdRotate(int rotation)
    {
        Networkrotation = rotation;
    }

    [Server]
    public void AcquireAndDestroy()
    {
        NetworkisAcquired = true;

        NetworkServer.Destroy(gameObject);
    }

    /// <summary>
    /// Ignores avatars owned by another connection. If rewards are not generated yet, it generates
    /// them (on the server directly, otherwise through a command) before calling
    /// AcquireSephiriteReward.
    /// </summary>
    void HandleInteraction(GameObject actor)
    {
        if (actor.TryGetComponent(out PlayerAvatar avatar))
        {
            if (avatar.connectionToClient != connectionToClient)
            {
                return;
            }

            if (isGenerated)
            {
                avatar.AcquireSephiriteReward(this);
            }
            else
            {
                if(isServer)
                {
                    GenerateItems(actor);
                    avatar.AcquireSephiriteReward(this);
                }
                else
                {
                    CmdGenerateItemForOpen(actor);
                    avatar.AcquireSephiriteReward(this);
                }
            }
        }
    }

    void HookRotation(int oldValue, int newValue)
    {
        OnRotationChangedClientside?.Invoke(newValue);
    }

    void HookFreeRerollCount(int oldValue, int newValue)
    {
        OnFreeRerollCountChanged?.Invoke(newValue);
    }

    /// <summary>
    /// The chest type picks the base numbers passed to ItemDatabase.CalculateLuck together with
    /// luck, which is the Luck stat divided by 100. The three values it returns set the odds for
    /// GetRandomRarity. NORMAL, TABLET, CHARM and TABLET_BOSS share the default numbers.
    /// </summary>
    public static EItemRarity RarityDice(Sephirite.Type type, System.Random rand, float luck)
    {
        //Selecting item rarity
        float newCommon;
        float newUncommon;
        float newRare;

        //By sephirite type, get base value
        switch (type)
        {
            case Sephirite.Type.BIG:
                ItemDatabase.CalculateLuck(luck,
                    0.17f,0.52f,0.30f,
                    0.08f,0.27f,0.53f,
                    .015f,
                    .03f,.1f,
                    out newCommon, out newUncommon, out newRare);
                break;
            case Sephirite.Type.BOSS:
                ItemDatabase.CalculateLuck(luck,
                    0.21f,0.48f,0.30f,
                    0.1f,0.28f,0.56f,
                    .02f,
                    .07f,.13f,
                    out newCommon, out newUncommon, out newRare);
                break;
            default:
                ItemDatabase.CalculateLuck(luck,
                    0.33f, 0.43f, 0.55f,
                    0.02f, 0.08f, 0.18f,
                    0, 0.005f, 0.03f,
                    out newCommon, out newUncommon, out newRare);
                break;
        }

        //Get Rarity by Calculated Float
        EItemRarity newRarity = ItemDatabase.GetRandomRarity(rand, newCommon, newUncommon, newRare);

        return newRarity;
    }
}
