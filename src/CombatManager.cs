/*
 * Scene singleton for combat-wide state, reached through Instance; a second copy destroys itself
 * in Awake. Awake resolves layer indices and masks, Start builds elemental damage colours from
 * keyword entries, and the class keeps the creature registry with per-faction lists. It also
 * tracks peace mode and the per-player costume unlock trackers. SetCurrentPlayer clones the unlock
 * entities that Update polls on a timer outside training floors, and ClearCurrentPlayer destroys
 * them. AttackEvent broadcasts each hit and applies the blood festival heal to non-player
 * attackers that damage players.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using FMODUnity;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using XNode;



/// <summary>
/// Per-hit record passed to OnAttackEvent. HP, shield and MP shield amounts are separate, and each
/// counts as dealt only when above zero, so zero or negative values report as not damaged.
/// </summary>
[System.Serializable]
public struct DamageData
{
    public EDamageType damageType;
    public EDamageElementalType elementalType;
    public float damage;
    public Vector3 position;
    public float shieldDamage;
    public float mpShieldDamage;

    public bool IsHPDamaged { get {return damage > 0f;} }
    public bool IsShieldDamaged { get {return shieldDamage > 0f;} }
    public bool IsMPShieldDamaged { get {return mpShieldDamage > 0f;} }

    /// <summary>
    /// Both shield amounts default to 0, so their flags read false unless given.
    /// </summary>
    public DamageData(EDamageType damageType , EDamageElementalType elementalType , float damage , Vector3 position, float shieldDamage=0f, float mpShieldDamage=0f)
    {
        this.damageType = damageType;
        this.elementalType = elementalType;
        this.damage = damage;
        this.position = position;
        this.shieldDamage = shieldDamage;
        this.mpShieldDamage = mpShieldDamage;
    }
}

[System.Serializable]
public class HardBattleData
{
    /// <summary>
    /// Matched by FindHardBattleData against this id.
    /// </summary>
    public string id = "MORE_HP";
    public LocalizedString text = new LocalizedString("");
}


public class CombatManager : MonoBehaviour
{
    /// <summary>
    /// Set only on the instance that becomes Instance, so OnDestroy of a rejected duplicate leaves
    /// the singleton untouched.
    /// </summary>
    bool isInitialized = false;

    [System.Serializable]
    public class ItemLevelData
    {
        public Sprite[] sprite;
    }

    /// <summary>
    /// Signature of OnCreatureApplyDamage, which SendCreatureApplyDamage raises.
    /// </summary>
    public delegate void UnitCombatAction(UnitAvatar unit, DamageInstance damage);

    public UI_UnitHPBar unitHpBarPrefab;
    public UI_UnitHPBar minibossHpBarPrefab;

    public UI_PropHPBar propHpBarPrefab;
    public GameObject destinyQuestAcceptMarkerPrefab;

    [Header("Weapon Type Names")]
    public LocalizedString[] weaponTypeNames = new LocalizedString[0];

    [Header("Item Levels")]
    public ItemLevelData[] itemLevelData = new ItemLevelData[0];

    [Header("Ally Mark")]
    public GameObject allyMarkPrefab;

    [Header("Flame Ground")]
    public GameObject elementalGroundFireFxPrefab;
    public GameObject elementalGroundFireFadeFxPrefab;

    [Header("Snare")]
    public GameObject snarePrefab;

    [Header("Buff Stack UI")]
    public GameObject buffStackUIPrefab;
    
    [Header("Combat")]
    public Dictionary<EDamageElementalType, Color> elementalColors = new Dictionary<EDamageElementalType, Color>();

    public GameObject darkCloudPrefab;
    public GameObject elementalPrefabDarkCloud;
    public GameObject elementalPrefabFlameGround;
    public GameObject elementalPrefabFlameSword;


    [Header("Super Armor")]
    public GameObject superArmorFxPrefab;
    
    public GameObject parryFxPrefab;
    
    [Header("Protection Point")]
    public GameObject protectionPointFxPrefab;
    public EventReference protectionPointAbsorbSoundEvent;
    
    [Header("Behaviour Outline Materials")]
    public Color friendlyBehaviourColor;
    public Color hostileBehaviourColor;
    public Color neutralBehaviourColor;
    
    [Header("Shield Outline Materials")]
    public Material shieldMaterial;

    [Header("Party Member FX")]
    public Material spriteLitMaterial;

    [Header("Blood Festival Heal FX")]
    public GameObject bloodFestivalHealFxPrefab;


    public CharacterDebuff burnDebuffPrefab;
    public CharacterDebuff frostbiteDebuffPrefab;
    public CharacterDebuff electricDebuffPrefab;
    /// <summary>
    /// Returns the live registry list rather than a copy, so changes made through it alter the
    /// registry.
    /// </summary>
    public List<UnitAvatar> AllCreatures { get{return allCreatures;} }

    public event System.Action<UnitAvatar> OnAddedCreature;
    public event System.Action<UnitAvatar> OnRemovedCreature;
    public event System.Action<UnitAvatar , UnitAvatar , DamageData> OnAttackEvent;
    public event UnitCombatAction OnCreatureApplyDamage;

    int peaceMode = 0;
    bool peaceModeInSession = false;
    /// <summary>
    /// The setter counts: true increments and false decrements, so nested callers must pair them.
    /// The mode is on while the count is above zero or the session flag is set. Example: true,
    /// true, false leaves the count at 1, so the mode stays on; an unpaired false takes it below
    /// zero, and one later true then only brings it back to 0.
    /// </summary>
    public bool PeaceMode { get {return peaceMode > 0 || peaceModeInSession;} set {if(value) peaceMode++; else peaceMode --;} }
    /// <summary>
    /// Independent of the counter and cleared by ResetSession.
    /// </summary>
    public void SetPeaceModeInSession(bool value)
    {
        peaceModeInSession = value;
    }
    
    public PlayerAvatar CurrentPlayer { get; private set; }
    /// <summary>
    /// Set by the first instance in Awake and cleared in its OnDestroy.
    /// </summary>
    public static CombatManager Instance { get; private set; }

    /// <summary>
    /// These static layer values are filled in Awake; read before that they are 0.
    /// </summary>
    public static int DefaultLayer { get; private set; }
    public static int TileLayer { get; private set; }
    public static int TileLayerMask { get; private set; }
    public static int CliffLayerMask { get; private set; }
    public static int BlockableLayer { get; private set; }
    public static int BlockableLayerMask { get; private set; }
    public static int PitLayerMask { get; private set; }
    public static int PitWaterLayer { get; private set; }
    public static int BlockCharacterLayerMask { get; private set; }
    public static int OnewayTileLayerMask { get; private set; }
    public static int PathfindingObstacleLayerMask { get; private set; }
    public static int ClickableLayerMask { get; private set; }

    public static int TopdownWorldLayer { get; private set; }
    public static int TopdownHiddenLayer { get; private set; }
    public static int TopdownCorpseLayer { get; private set; }
    /// <summary>
    /// Computed on each read by shifting the layer index, so layer 9 gives 1 &lt;&lt; 9 = 512.
    /// </summary>
    public static int TopdownCorpseLayerMask { get{return 1 << TopdownCorpseLayer;} }
    public static int Topdown1FLayer { get; private set; }
    public static int Topdown1FLayerMask { get{return 1 << Topdown1FLayer;} }
    public static int Topdown1HalfFLayer { get; private set; }
    public static int Topdown2FLayer { get; private set; }
    public static int Topdown2HalfFLayer { get; private set; }
    public static int Topdown3FLayer { get; private set; }

    public static int PropsLayer { get; private set; }
    
    [Header("Combat")]
    private Dictionary<string, List<UnitAvatar>> creaturesByFaction = new Dictionary<string, List<UnitAvatar>>();

    
    private List<UnitAvatar> allCreatures = new List<UnitAvatar>();
    /// <summary>
    /// maxLevel indexes itemLevelData from 1, so maxLevel 3 reads entry 2, while currentLevel
    /// indexes that entry's sprites from 0. A zero or negative maxLevel returns null before any
    /// lookup.
    /// </summary>
    public Sprite GetItemLevelMiniSprite(int maxLevel , int currentLevel)
    {
        if(maxLevel <= 0) return null;
        return itemLevelData.SafeRandomAccess(maxLevel - 1).sprite.SafeRandomAccess(currentLevel);
    }

    void Awake()
    {
        // A duplicate destroys its GameObject and returns before touching the statics or
        // isInitialized.
        if(Instance != null)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        isInitialized = true;

        DefaultLayer = LayerMask.NameToLayer("Default");
        TileLayer = LayerMask.NameToLayer("Tile");
        TileLayerMask = LayerMask.GetMask(new string[]{"Tile"});
        CliffLayerMask = LayerMask.GetMask(new string[]{"Cliff"});
        BlockableLayer = LayerMask.NameToLayer("Blockable");
        BlockableLayerMask = LayerMask.GetMask(new string[]{"Blockable"});
        // This mask covers both pit layers, while PitWaterLayer keeps the single index of the
        // water layer.
        PitLayerMask = LayerMask.GetMask(new string[]{"Pit" ,"Pit_Water"});
        PitWaterLayer = LayerMask.NameToLayer("Pit_Water");
        OnewayTileLayerMask = LayerMask.GetMask(new string[]{"OnewayTile"});
        BlockCharacterLayerMask = LayerMask.GetMask(new string[]{"Tile", "Cliff" , "Pit" , "Pit_Water"});
        PathfindingObstacleLayerMask = LayerMask.GetMask(new string[]{"Blockable" , "Tile", "Pit" , "Pit_Water", "Cliff"});
        ClickableLayerMask = LayerMask.GetMask(new string[]{ "Clickable" });

        // Despite the Layer suffix this is a GetMask bitmask of five floor layers, and
        // IsCollideable tests against it as a mask.
        TopdownWorldLayer = LayerMask.GetMask(new string[]{"TopdownWorld_1F", "TopdownWorld_1.5F", "TopdownWorld_2F", "TopdownWorld_2.5F", "TopdownWorld_3F"});
        TopdownHiddenLayer = LayerMask.NameToLayer("TopdownWorld_Hidden");
        TopdownCorpseLayer = LayerMask.NameToLayer("TopdownWorld_Corpse");
        Topdown1FLayer = LayerMask.NameToLayer("TopdownWorld_1F");
        Topdown1HalfFLayer = LayerMask.NameToLayer("TopdownWorld_1.5F");
        Topdown2FLayer = LayerMask.NameToLayer("TopdownWorld_2F");
        Topdown2HalfFLayer = LayerMask.NameToLayer("TopdownWorld_2.5F");
        Topdown3FLayer = LayerMask.NameToLayer("TopdownWorld_3F");
    }
    void Start()
    {
        // Physical is always white. Each elemental entry is set only when its keyword entity
        // exists, otherwise the lookup falls back to white.
        elementalColors[EDamageElementalType.Physical] = Color.white;
        KeywordEntity fireDamageText = KeywordDatabase.GetEntity("FireDamage");
        if (fireDamageText) { elementalColors[EDamageElementalType.Fire] = fireDamageText.textColor; }
        KeywordEntity iceDamageText = KeywordDatabase.GetEntity("IceDamage");
        if (iceDamageText) { elementalColors[EDamageElementalType.Ice] = iceDamageText.textColor; }
        KeywordEntity lightningDamageText = KeywordDatabase.GetEntity("LightningDamage");
        if (lightningDamageText) { elementalColors[EDamageElementalType.Lightning] = lightningDamageText.textColor; }

        // Separated Elemental Damage (compound) entities
        KeywordEntity icenlightningDamageText = KeywordDatabase.GetEntity("Elemental_IceAndLightning");
        if (icenlightningDamageText) { elementalColors[EDamageElementalType.IceAndLightning] = icenlightningDamageText.textColor; }

        KeywordEntity flamenlightningDamageText = KeywordDatabase.GetEntity("Elemental_FireAndLightning");
        if (flamenlightningDamageText) { elementalColors[EDamageElementalType.FireAndLightning] = flamenlightningDamageText.textColor; }

        KeywordEntity fireniceDamageText = KeywordDatabase.GetEntity("Elemental_FireAndIce");
        if (fireniceDamageText) { elementalColors[EDamageElementalType.FireAndIce] = fireniceDamageText.textColor; }
            
    }
    /// <summary>
    /// Only the instance that passed Awake clears the creature list and releases the singleton.
    /// </summary>
    private void OnDestroy()
    {
        if(isInitialized)
        {
            Instance.allCreatures.Clear();
            Instance = null;
        }
    }

    [Header("Status Description")]
    public LocalizedString statCategoryAddedText = new ("UI_StatsCategoryAdded");

    public LocalizedString darkCloudCategoryText = new ("UI_StatsCategory_DarkCloud");
    public LocalizedString flameGroundCategoryText = new ("UI_StatsCategory_FlameGround");
    public LocalizedString flameSwordCategoryText = new ("UI_StatsCategory_FlameSword");
    [Header("Damage ID Category Text")]
    public LocalizedString[] damageIdCategoryText = new LocalizedString[]{new ("DamageId_Category_Unknown")};

    [Header("Unlock Costume")]

    public List<CostumeUnlockEntity> unlockables = new List<CostumeUnlockEntity>();

    /// <summary>
    /// Constructed with 2f and used in Update to gate both the unlock checks and the Steam error
    /// popup.
    /// </summary>
    private Timer unlockCostumeIntervalCheckingTimer = new Timer(2f);

    void Update()
    {
        // Nothing runs until SetCurrentPlayer has assigned a player.
        if(CurrentPlayer)
        {
            // check costume unlock progress
            bool isContainFloorGenerator = false;
            // Any training floor present suspends both the unlock checks and the error messages.
            foreach (FloorGenerator floorGenerator in FloorGenerator.FloorGenerators)
            {
                if(floorGenerator && floorGenerator.isTrainingFloor)
                {
                    isContainFloorGenerator = true;
                    break;
                }
            }
            if(!isContainFloorGenerator && unlockCostumeIntervalCheckingTimer.Update(Time.deltaTime))
            {                
                // Only trackers not flagged checkOnClear are polled here; the rest wait for
                // RefreshAllUnlockables with onClear true.
                foreach (CostumeUnlockEntity element in unlockables)
                {
                    if(element && !element.checkOnClear)
                        element.UpdateCheck();
                }

                // Exceptions from the UI lookups are logged, and Update returns normally on later
                // frames.
                try {
                  // A Steam error is shown only when the screen is fully clear, no loading screen
                  // is active (-1) and no UI control stack is open. One message is dequeued per
                  // tick and the rest wait for later ticks.
                  if (ScreenFader.Instance && ScreenFader.Instance.FadingState == ScreenFader.EFadeState.Clear && ScreenFader.Instance.currentLoadingScreenType == -1){
                    if (UIManager.Instance && UIManager.Instance.CurrentControlStack == null && SteamInvitation.SteamInitializationErrorQueue.Count > 0)
                    {
                      string errorMessage = SteamInvitation.SteamInitializationErrorQueue.Dequeue();
                      UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYes(errorMessage);
                    }
                  }
                }
                
                catch (Exception ex)
                {
                    Debug.LogError(ex);
                }
            }
        }
    }
    /// <summary>
    /// With onClear false only the trackers that Update polls are checked; with true every tracker
    /// is checked.
    /// </summary>
    public void RefreshAllUnlockables(bool onClear = true)
    {
        foreach (CostumeUnlockEntity element in unlockables)
        {
            if(!element) continue;
            if(!element.checkOnClear) element.UpdateCheck();
            else
            {
                if(onClear) element.UpdateCheck();
            }
        }
    }
    public string creatureGroup = "Creature";

    public string PropTag = "Prop";

    public Color GetElementalDamageColor(EDamageElementalType elemental)
    {
        Color elementalColor;
        if(elementalColors.TryGetValue(elemental, out elementalColor))
        {
            return elementalColor;
        }
        return Color.white;
    }

    /// <summary>
    /// Reads CurrentPlayer.faction, so a current player must be set.
    /// </summary>
    public bool CheckAttackWarningVisible(UnitAvatar avatar)
    {
        return ContainsAttackableFaction(avatar.GetHostileFactionLayers(EDamageFromType.None), CurrentPlayer.faction);
    }
    public bool CheckAttackWarningVisible(long hostileLayers)
    {
        return ContainsAttackableFaction(hostileLayers, CurrentPlayer.faction);
    }


    /// <summary>
    /// Reverse checking whether Monster want player as its target or having team
    /// </summary>
    /// <param name="attackableLayers"></param>
    /// <param name="faction"></param>
    /// <returns></returns>
    public static bool ContainsAttackableFaction(long attackableLayers, string faction)
    {
        // Faction layers are bit flags, and a match is any shared bit: 0b0110 & 0b0100 is nonzero,
        // so the result is true.
        return ((attackableLayers & RuntimeFactionManager.Instance.FindFactionLayer(faction)) != 0);
    }

    public bool IsTile(GameObject obj)
    {
        // The object's layer becomes one bit, so layer 8 gives 256, which is tested against the
        // tile mask.
        return (TileLayerMask & (1 << obj.layer)) != 0;
    }

    public bool IsCollideable(GameObject obj)
    {
        return (TopdownWorldLayer & (1 << obj.layer)) != 0;
    }

    
    #region Manager Feature
    /// <summary>
    /// Holding creatures per faction. Faction is a property of each Stats.
    /// </summary>
    /// <param name="faction"></param>
    /// <returns></returns>
    public List<UnitAvatar> GetAllCreatureInFaction(string faction)
    {
        // The indexer throws KeyNotFoundException for a faction that was never registered or
        // removed.
        return creaturesByFaction[faction];
    }
    /// <summary>
    /// No Contains check here, unlike faction registration, so a creature added twice appears
    /// twice.
    /// </summary>
    public void AddCreature(UnitAvatar creature)
    {
        allCreatures.Add(creature);
        OnAddedCreature?.Invoke(creature);
    }
    public void RemoveCreature(UnitAvatar creature)
    {
        // The event fires before removal, so listeners still find the creature in AllCreatures.
        OnRemovedCreature?.Invoke(creature);
        allCreatures.Remove(creature);
    }
    public void SendCreatureApplyDamage(UnitAvatar unit , DamageInstance damage)
    {
        OnCreatureApplyDamage?.Invoke(unit, damage);
    }
    
    #endregion
    #region Faction
    /// <summary>
    /// The list is created on first use and duplicates are skipped, so repeated registration leaves
    /// one entry.
    /// </summary>
    public void RegisterCreatureToFaction(UnitAvatar creature)
    {
        if(!creaturesByFaction.ContainsKey(creature.faction))
        {
            creaturesByFaction.Add(creature.faction, new List<UnitAvatar>());
        }
        if(!creaturesByFaction[creature.faction].Contains(creature))
        {
            creaturesByFaction[creature.faction].Add(creature);
        }
    }
    /// <summary>
    /// Keys on the creature's current faction, and creates an empty list for an unknown one, so
    /// later GetAllCreatureInFaction calls for it succeed.
    /// </summary>
    public void RemoveCreatureFromFaction(UnitAvatar creature)
    {
        if(!creaturesByFaction.ContainsKey(creature.faction))
        {
            creaturesByFaction.Add(creature.faction, new List<UnitAvatar>());
        }
        if(creaturesByFaction[creature.faction].Contains(creature))
        {
            creaturesByFaction[creature.faction].Remove(creature);
        }
    }
    #endregion

    public void SetCurrentPlayer(PlayerAvatar player)
    {
        CurrentPlayer = player;
        // Entities already unlocked in the save are unlocked at once and get no tracker. The rest
        // are cloned, so per-player target and progress live on the copy and not on the database
        // asset.
        foreach (CostumeUnlockEntity entity in CostumeDatabase.GetAllUnlockEntities())
        {
            if(SaveManager.Current.GetBool("Costume_Unlocked_" + entity.unlockCostume.id, false))
            {
                CostumeDatabase.UnlockCostume(entity.unlockCostume.id);
                continue;
            }
            CostumeUnlockEntity entity2 = Instantiate(entity);
            entity2.SetTarget(CurrentPlayer.GetComponent<PlayerSpawner>());
            unlockables.Add(entity2);
        }
    }
    /// <summary>
    /// Destroys the clones made by SetCurrentPlayer. SetCurrentPlayer appends without clearing, so
    /// this must run before a new player is set or old trackers stay in the list.
    /// </summary>
    public void ClearCurrentPlayer()
    {
        foreach (CostumeUnlockEntity element in unlockables)
        {
            if(!element) continue;
            element.ClearTarget();
            Destroy(element);
        }
        unlockables.Clear();
        CurrentPlayer = null;
    }
    /// <summary>
    /// Keeps the player and trackers but resets their session progress and the session peace flag;
    /// the peace counter is untouched.
    /// </summary>
    public void ResetSession()
    {
        foreach (CostumeUnlockEntity element in unlockables)
        {
            if(!element) continue;
            element.ResetSession();        
        }
        peaceModeInSession = false;
    }

    [Header("Hard Battle")]
    public HardBattleData[] hardBattleData = new HardBattleData[0];

    /// <summary>
    /// Linear search that returns the first matching id, or null when none matches.
    /// </summary>
    public HardBattleData FindHardBattleData(string id)
    {
        foreach(HardBattleData data in hardBattleData)
        {
            if(data.id == id) return data;
        }
        return null;
    }

    [Header("Credit")]
    public GameObject creditPrefab_Normal;
    public GameObject creditPrefab_Hard;
    private bool creditOpened = false;

    /// <summary>
    /// Does nothing outside the full release phase, and once opened later calls are ignored unless
    /// allowReOpen is true. The flag is set only after a prefab is instantiated, so a missing
    /// prefab leaves room for a retry; the prefab spawns far from the origin.
    /// </summary>
    public void OpenCredit(bool normal = true, bool allowReOpen = false)
    {
        if(!DungeonManager.IsFullReleasePhase) return;

        if(!allowReOpen && creditOpened) return;

        GameObject prefab = normal ? creditPrefab_Normal : creditPrefab_Hard;

        if(prefab)
        {
            Instantiate(prefab, new Vector3(-1000, -1000), Quaternion.identity);
            creditOpened = true;
        }
    }

    /// <summary>
    /// Listeners are always notified first. The heal logic sits in a try, so its failures are
    /// logged without affecting listeners that have already run.
    /// </summary>
    public void AttackEvent(UnitAvatar unit , UnitAvatar attacker , DamageData damage)
    {
        OnAttackEvent?.Invoke(unit , attacker , damage);

        try {

        // Elemental effect damage never triggers the heal.
        if(DungeonManager.Instance && damage.damageType != EDamageType.ElementalEffectDamage)
        {
            int bloodFestivalCount = 0;

            // A missing BLOODFESTIVAL entry leaves the count at 0, which disables the heal.
            if(DungeonManager.Instance.hardModeEnvironment.TryGetValue("BLOODFESTIVAL", out int v)) bloodFestivalCount = v;

            // Only a non-player attacker hitting a player is healed.
            if(bloodFestivalCount > 0 && attacker is not PlayerAvatar && unit is PlayerAvatar)
            {
                float healRate = 1f;
                // The rate shrinks with party size: 1 for one player, 0.66 for two, 0.5 for three,
                // 0.33 for four and 0.25 for five or more.
                if(PlayerSpawner.MultiplayerList.Count == 2) healRate = 0.66f;
                else if(PlayerSpawner.MultiplayerList.Count == 3) healRate = 0.5f;
                else if(PlayerSpawner.MultiplayerList.Count == 4) healRate = 0.33f;
                else if(PlayerSpawner.MultiplayerList.Count >= 5) healRate = 0.25f;


                int healPercent = 0;

                // Bosses and minibosses read a separate constant from ordinary attackers.
                if(attacker.monsterType == EMonsterType.Boss || attacker.monsterType == EMonsterType.Miniboss)
                    healPercent = KeywordDatabase.GetConstValue("hardModeBloodFestivalHealBossAndMiniboss");
                else
                    healPercent = KeywordDatabase.GetConstValue("hardModeBloodFestivalHeal");


                // Example: with a constant of 4, a count of 2 and three players, the heal is 4 * 2
                // * 0.5 = 4 percent.
                attacker.HealPercent(healPercent * bloodFestivalCount * healRate, true , false);
                attacker.RpcBloodFestivalHealFx();
            }
        }
        }
        catch(Exception e) { Debug.LogError(e); }
    }

}
