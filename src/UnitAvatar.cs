/*
 * Holds the core state of a networked combat unit and the helpers that read it: synced HP, MP,
 * shields, guard, crowd-control flags, faction and leader, plus the events other systems subscribe
 * to. Stats are kept in string-keyed dictionaries (customStats and calculatedBonusStats) and
 * scaled by a per-key percentage amp when read. Reads of the four elemental damage keys also apply
 * the strongest elemental conversion. Mirror SyncVar hooks refresh the HP bar when the synced
 * monster type or bar count changes, and enabling or disabling the component adds or removes the
 * unit from CombatManager.
 */
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using System;
using FMODUnity;
using Random = UnityEngine.Random;
using UnityEngine.Rendering;
using System.Runtime.InteropServices;

public partial class UnitAvatar : CombatBehaviour, IRandomID
{
    public const int RelationValueCannotAttack = 80;
    private const string PlayerHeartHitFxId = "HeartHitFx-PC";
    private const string HeartHitFxId = "HeartHitFx-NPC";
    private const string HitFxId = "CommonHitFx";
    private const string CounterHitFxId = "CounterHitFx";
    private const float BaseAimRotationSpeed = 360f;

    /// <summary>
    /// Returns how much to subtract from damage, not the damage left. Positive defense gives a
    /// logarithmic share, so returns shrink as defense grows: with damage 100 and defense 40, 100 *
    /// ln(2) * 0.445 ≈ 30.8. Negative defense is linear and gives a negative reduction, which adds
    /// damage: defense -20 on 100 gives -20. Zero defense returns 0.
    /// </summary>
    public static float GetDamageReduction(float damage, int defense)
    {
        if (defense > 0)
            return damage * Mathf.Log(defense / 40f + 1f) * 0.445f;
        if (defense < 0)
            return damage * defense / 100f;

        return 0f;
    }

    public event Action<string> OnRemoveShield;
    public event Action OnShieldChanged;
    public event Action OnStartBattle;
    public event Action OnStopBattle;
    public event Action<DamageInstance> OnCalculateDamage;
    public event Action<DamageInstance> OnDamagedServerside;
    public event Action<DamageData> OnDamagedClientside;
    public event Action<int> OnDamagedMP;
    public event Action<DamageInstance> OnDie;
    public event Action OnDieClientside;
    public event Action OnRevive;
    public event Action<UnitAvatar, DamageInstance> OnAttackUnitBeforeOperation;
    public event Action<UnitAvatar, UnitAvatar, DamageInstance> OnAttackUnitBeforeOperation_AsLeader;
    public event Action<UnitAvatar, DamageInstance> OnAttackUnit;
    public event Action<UnitAvatar, UnitAvatar, DamageInstance> OnAttackUnitAsLeader;
    public event Action<UnitAvatar, DamageInstance> OnAttackUnitFailed;
    public event Action OnDodge;
    public event Action<DamageInstance> OnEvade;
    public event Action<DamageInstance> OnCounter;
    public event Action<DamageInstance> OnParry;
    public event Action<DamageInstance, bool> OnGuardSucceeded;
    public event Action OnGuardBroken;
    public event CalculateDurabilityDamage OnCalculateDurabilityDamage;
    public event Action<UnitSubShield> OnAddSubShield;
    public event Action<UnitSubShield> OnRemoveSubShield;
    public event Action<float> OnHpChangedServerside;
    public event Action<int> OnMpUsedServerside;
    public event Action<Vector2> OnMove;
    public event Action<CharacterBuff> OnAddedBuff;
    public event Action<CharacterDebuff> OnAddedDebuff;
    public event Action<CharacterBuff> OnRemovedBuff;
    public event Action<CharacterDebuff> OnRemovedDebuff;
    public event Action<int> OnMoneyChanged;
    public int ClearCount { get; private set; }
    public event Action OnGameCleared;
    public Action<UnitAvatar, DamageInstance> OnKillUnit;
    public Action<UnitKillData> OnKillUnitClientside;
    public Action<BreakableProp, DamageInstance> OnBreakProp;
    public Action<float> OnCurrentGuardPointChanged;
    public Action<float> OnMaxGuardPointChanged;
    public event Action<string, Color> OnWriteLog;
    public event Action<string, float, bool> OnWriteSystemMessage;
    public Action<CharacterDebuff, string> OnAddedDebuffOnTarget;
    public event Action<PotionEffect> OnDrinkPotion;

    private bool bindCombatManager = false;

    public int RandomID => randomID;

    public virtual string Name => Loc._(defaultNameKey);

    [Header("스텐실 컬러 지정")]
    public SpriteRenderer stencilSolidColor;

    [SyncVar(hook = nameof(HookMonsterType))]
    public EMonsterType monsterType = EMonsterType.None;

    public bool ignoreMiniBossKillCount = false;

    /// <summary>
    /// ※ 보스몹의 경우 에너제틱 강화를 충족했어도
    /// false 가 됩니다
    /// </summary>
    public bool HasEnhancedMiniBossBonus
    {
        // True only for a miniboss while a DungeonManager exists and its hard-mode table has a
        // positive "MIBO" entry. Any other monster type, including bosses, gives false.
        get
        {
            if (monsterType == EMonsterType.Miniboss && DungeonManager.Instance)
            {
                if (DungeonManager.Instance.hardModeEnvironment.TryGetValue("MIBO", out int miboBonus))
                {
                    if (miboBonus > 0)
                        return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Rebuilds the HP bar whenever the synced monster type changes.
    /// </summary>
    private void HookMonsterType(EMonsterType oldValue, EMonsterType newValue)
    {
        CreateHPBar();
    }

    [Header("대화")]
    public ESpeechBubbleType speechBubbleType;

    protected UI_SpeechBubble currentSaying = null;

    [Header("Face Chip")]
    public Sprite faceChipSprite;
    public virtual Sprite FaceChipSprite => faceChipSprite;
    public Sprite tradeChipSprite;
    public virtual Sprite TradeChipSprite => tradeChipSprite;
    public Sprite miniFaceChipSprite;
    public virtual Sprite MiniFaceChipSprite => miniFaceChipSprite;

    [Header("HP Bar")]
    [SyncVar(hook = nameof(HookUnitHPBarEnabledCount))]
    public int showHPBar = 0;
    public UI_UnitHPBar HPBar { get; private set; }
    private EMonsterType currentHpBarType = EMonsterType.None;

    /// <summary>
    /// showHPBar acts as a count rather than a flag: any value of zero or below hides the bar, and
    /// any positive value shows it. Nothing happens until HPBar exists.
    /// </summary>
    private void HookUnitHPBarEnabledCount(int oldValue, int newValue)
    {
        if (HPBar)
        {
            if (newValue <= 0)
            {
                HPBar.Hide(false);
                return;
            }

            HPBar.Show();
        }
    }

    [Header("HP & MP")]
    [SyncVar] public float hp;
    /// <summary>
    /// Shows current hp as a fraction of the effective MaxHp, so curses and percentage bonuses are
    /// already applied.
    /// </summary>
    public float HpRatio { get => hp / MaxHp; }

    [SyncVar] public int mp;
    [SyncVar] public int reservedMp = 0;

    private float hpRegenCounter;
    private float mpRegenCounter;
    private bool mpJustUsed = false;

    private float mpStack = 0;
    public int MP => mp;

    [Header("피해 보호 장갑 (횟수 기반)")]
    [SyncVar(hook = nameof(HookProtectionPointValue))]
    public int protectionPoint;

    /// <summary>
    /// On the server this writes the synced value directly. On a client it goes through
    /// CmdSetProtectionPoint, so the value only changes once the server runs the command and syncs
    /// it back.
    /// </summary>
    public void ReqSetProtectionPoint(int value)
    {
        if (isServer)
        {
            NetworkprotectionPoint = value;
            return;
        }

        CmdSetProtectionPoint(value);
    }

    [Command]
    public void CmdSetProtectionPoint(int value)
    {
        this.NetworkprotectionPoint = value;
    }

    private ProtectionPoint protectionPointFxInstance;

    [SyncVar] public float finalMaxHp;
    [SyncVar] public sbyte isHPCursed = 0;
    [SyncVar] public int cursedMaxHp;

    [SyncVar] public int maxMp;
    [SyncVar] public int attack;
    /// <summary>
    /// Adds up the current shield of every entry in curShieldDatas, so no entries gives 0.
    /// </summary>
    public float Shield
    {
        get
        {
            float amount = 0;

            foreach (ShieldData data in curShieldDatas)
            {
                amount += data.shield;
            }

            return amount;
        }
    }
    public float MaxShield
    {
        get
        {
            float amount = 0;

            foreach (ShieldData data in curShieldDatas)
            {
                amount += data.maxShield;
            }

            return amount;
        }
    }

    /// <summary>
    /// While uncursed, finalMaxHp is a percentage bonus on the base maxHp: base 200 with finalMaxHp
    /// 25 gives 200 + 50 = 250. While isHPCursed is positive, cursedMaxHp replaces the whole
    /// result, and bonuses are ignored.
    /// </summary>
    public float MaxHp
    {
        get
        {
            if (isHPCursed <= 0)
            {
                return maxHp + (finalMaxHp * maxHp / 100f);
            }
            else
            {
                return cursedMaxHp;
            }
        }
    }
    /// <summary>
    /// A positive INFINITYMP stat replaces the max with a keyword constant. Otherwise FinalMP is a
    /// percentage on maxMp, truncated to int: maxMp 100 with FinalMP 20 gives 120.
    /// </summary>
    public int MaxMp
    {
        get
        {
            if (GetCustomStatUnsafe("INFINITYMP") > 0)
                return KeywordDatabase.GetConstValue("infinityMPMax", true);


            return maxMp + (int)(GetCustomStat(ECustomStat.FinalMP) * maxMp / 100f);
        }
    }

    [SyncVar(hook = nameof(HookHighestElementalBonusValue))]
    public int highestElementalBonus;
    private bool requestUpdateHighestElementalBonus = false;

    public GameObject buffStackUIParentInstance;

    #region Custom Stats
    [Header("Custom Stats")]
    private static Dictionary<ECustomStat, string> enumToString;

    public const int BASE_ELEMENTAL_DAMAGE = 20;

    /// <summary>
    /// 원소별 peer(비대상) 원소 이름 고정 순서 — 인덱스 = 원소 id.
    /// 0=PHYSICAL 1=FIRE 2=ICE 3=LIGHTNING. 시도 순서를 결정론적으로
    /// 유지해 두 개 이상 전환 선언이 되어도 값이 안정적.
    /// </summary>
    private static readonly string[] ElementalNames = { "PHYSICAL", "FIRE", "ICE", "LIGHTNING" };
    /// <summary>커스텀 스탯 합계(키는 대문자 고정) — 인덱스 = 원소 id.</summary>
    private static readonly string[] ElementalDamageKeys =
        { "PHYSICALDAMAGE", "FIREDAMAGE", "ICEDAMAGE", "LIGHTNINGDAMAGE" };
    /// <summary>
    /// (src,dst) 쌍의 원본 전환 비율 키 캐시. 정적 초기화 시 한 번 만든다.
    /// 시도 순서는 ElementalNames 고정 순서로 유지한다.
    /// </summary>
    private static readonly string[,] ElementalConversionKeys = BuildElementalConversionKeys();
    private static readonly HashSet<string> ElementalConversionKeySet = BuildElementalConversionKeySet();

    /// <summary>
    /// Fills an element-by-element table of "SRCTODST" stat keys, such as keys[1,2] = "FIRETOICE".
    /// The diagonal stays null because an element never converts into itself.
    /// </summary>
    private static string[,] BuildElementalConversionKeys()
    {
        var keys = new string[ElementalNames.Length, ElementalNames.Length];

        for (int src = 0; src < ElementalNames.Length; src++)
        {
            for (int dst = 0; dst < ElementalNames.Length; dst++)
            {
                if (src != dst)
                    keys[src, dst] = ElementalNames[src] + "TO" + ElementalNames[dst];
            }
        }

        return keys;
    }

    /// <summary>
    /// Collects the 12 non-null keys from the conversion table, skipping the null diagonal.
    /// </summary>
    private static HashSet<string> BuildElementalConversionKeySet()
    {
        var keys = new HashSet<string>();
        foreach (string key in ElementalConversionKeys)
        {
            if (key != null)
                keys.Add(key);
        }
        return keys;
    }

    /// <summary>원소 damage 스탯 키 → 원소 인덱스 (원소가 아니면 -1)</summary>
    private static int ElementalIndexOf(string id)
    {
        switch (id)
        {
            case "PHYSICALDAMAGE": return 0;
            case "FIREDAMAGE": return 1;
            case "ICEDAMAGE": return 2;
            case "LIGHTNINGDAMAGE": return 3;
            default: return -1;
        }
    }

    /// <summary>커스텀 스탯 추가 (자동 대문자 변환)</summary>
    public void AddCustomStat(string id, int value)
    {
        // 인게임으로 작성된 스크립트들은 스탯 이름을 전부 대문자로 입력할 의무가 있습니다.
        id = id.ToUpperInvariant();

        AddCustomStatUnsafe(id, value);
    }
    /// <summary>커스텀 스탯 정보 받아오기 (자동 대문자 변환)</summary>
    public int GetCustomStat(string id)
    {
        // 인게임으로 작성된 스크립트들은 스탯 이름을 전부 대문자로 입력할 의무가 있습니다.
        id = id.ToUpperInvariant();

        return GetCustomStatUnsafe(id);
    }

    /// <summary>커스텀 스탯 추가 (자동 대문자 변환 생략됨)</summary>
    public void AddCustomStatUnsafe(string id, int value)
    {
        if (customStats.ContainsKey(id) == false)
            customStats[id] = 0;

        customStats[id] += value;
    }

    /// <summary>
    /// Adds the permanent and calculated bonus parts, then scales the sum by the key's amp
    /// percentage, truncating toward zero: 30 with amp 50 gives (int)(30 * 150 / 100) = 45. A zero
    /// sum skips the amp lookup.
    /// </summary>
    private int GetRawStatUnsafe(string id)
    {
        int value = customStats.GetValueOrDefault(id, 0) + calculatedBonusStats.GetValueOrDefault(id, 0);

        if (value != 0)
        {
            int amp = GetCustomStatAmp(id);
            value = (int)(value * (100 + amp) / 100f);
        }

        return value;
    }

    /// <summary>커스텀 스탯 정보 받아오기 (자동 대문자 변환 생략됨)</summary>
    public int GetCustomStatUnsafe(string id)
    {
        int elem = ElementalIndexOf(id);
        if (elem >= 0)
            return GetConvertedElementalDamage(elem);

        return GetRawStatUnsafe(id);
    }

    /// <summary>
    /// Finds the destination with the highest positive conversion percent for element src. Because
    /// the comparison is strict, a tie keeps the lower index in ElementalNames order. Returns false
    /// with dst -1 when no percent is above zero.
    /// </summary>
    private bool SelectElementalConversion(int src, out int dst, out int percent)
    {
        dst = -1;
        percent = 0;

        // 시도 순서 = ElementalNames 고정 순서(결정론적 타이브레이커). 여러 specialized Script 가 선언돼도 값이 안정적
        for (int i = 0; i < ElementalNames.Length; i++)
        {
            if (i == src) continue;
            int p = GetRawStatUnsafe(ElementalConversionKeys[src, i]);
            if (p > percent)
            {
                percent = p;
                dst = i;
            }
        }

        return dst >= 0;
    }

    /// <summary>
    /// 이 대상의 원본 src 가 최고 전환 destination 으로 승격(각 원본은 이 함수의 단 한 호출에서만 src)되면 자신의 원본 경로는 필터. 다른 원본의 destination 보너스는 추가
    /// 역방향도 2홉 이상 연쇄하지 않음
    /// src 최고 전환(propagate), destination 으로 오는 모든 원본 누적(receive)
    /// </summary>
    private int GetConvertedElementalDamage(int element)
    {
        int raw = GetRawStatUnsafe(ElementalDamageKeys[element]);
        int total = raw;

        // propagate: 이 대상의 src 가 최고 전환 destination 으로 승격되면 자신의 원본 경로는 필터
        if (raw > BASE_ELEMENTAL_DAMAGE && SelectElementalConversion(element, out int _, out int _))
            total = BASE_ELEMENTAL_DAMAGE;
        // receive: 다른 원본의 destination 보너스 누적
        for (int src = 0; src < ElementalNames.Length; src++)
        {
            if (src == element) continue;
            if (!SelectElementalConversion(src, out int dst, out int percent)) continue;
            if (dst != element) continue;
            // Only the surplus above BASE_ELEMENTAL_DAMAGE converts. A source at or below the base
            // adds nothing.
            int bonus = GetRawStatUnsafe(ElementalDamageKeys[src]) - BASE_ELEMENTAL_DAMAGE;
            if (bonus > 0) total += (int)(bonus * percent / 100f);
        }

        return total;
    }

    /// <summary>커스텀 스탯 추가</summary>
    public void AddCustomStat(ECustomStat id, int value)
    {
        if (enumToString.ContainsKey(id) == false)
            enumToString[id] = (id.ToString().ToUpperInvariant());

        string key = enumToString[id];

        AddCustomStatUnsafe(key, value);
    }
    /// <summary>커스텀 스탯 정보 받아오기</summary>
    public int GetCustomStat(ECustomStat id)
    {
        if (enumToString.ContainsKey(id) == false)
            enumToString[id] = (id.ToString().ToUpperInvariant());

        string key = enumToString[id];

        return GetCustomStatUnsafe(key);
    }

    /// <summary>커스텀 스탯 본래(엘리멘탈 치환 전) 능력치 정보 받아오기 (자동 대문자 변환 생략됨)</summary>
    public int GetCustomBaseStatUnsafe(string id)
    {
        return customStats.GetValueOrDefault(id, 0) + calculatedBonusStats.GetValueOrDefault(id, 0);
    }

    /// <summary>
    /// A follower also gets its leader's FOLLOWERATTACKSPEED stat on top of its own AttackSpeed.
    /// </summary>
    public int GetBonusAttackSpeed()
    {
        int speed = GetCustomStat(ECustomStat.AttackSpeed);

        if (NetworkLeader)
        {
            speed += NetworkLeader.GetCustomStatUnsafe("FOLLOWERATTACKSPEED");
        }

        return speed;
    }

    #region amp
    /// <summary>커스텀 스탯 Amp 증가량(양수)만큼 증가</summary>
    public void AddCustomStatAmp(string id, int value)
    {
        id = id.ToUpperInvariant();
        if (customStatsAmp.ContainsKey(id) == false)
            customStatsAmp[id] = 0;

        customStatsAmp[id] += value;
    }

    /// <summary>커스텀 스탯용 Amp 정보가 존재하는지 체크하고 Amp 정보를 반환</summary>
    public int GetCustomStatAmp(string id)
    {
        id = id.ToUpperInvariant();

        if (customStatsAmp.TryGetValue(id, out int amp))
            return amp;
        else
            return 0;
    }

    /// <summary>
    /// Does no uppercasing, so the id must already be uppercase to match entries stored by
    /// AddCustomStatAmp.
    /// </summary>
    public int GetCustomStatAmpUnsafe(string id)
    {
        if (customStatsAmp.TryGetValue(id, out int amp))
            return amp;
        else
            return 0;
    }
    #endregion

    #region OrphanedStatusInstance
    /// <summary>
    /// Status 인스턴스에 대상을 자동으로 지정하지 않고<br/>
    /// Status 인스턴스를 수동으로 적용 · 지워줘야 함
    /// </summary>
    [Server]
    public void AddOrphanedStatusInstance(StatusInstance instance)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void UnitAvatar::AddOrphanedStatusInstance(StatusInstance)' called when server was not active");
            return;
        }
        orphanedStatusInstancesServerside.Add(instance);

        instance.SetTarget(this);
        instance.ApplyStatus(true);
    }

    [Server]
    public void ClearOrphanedStatusInstance()
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void UnitAvatar::ClearOrphanedStatusInstance()' called when server was not active");
            return;
        }
        for (int i = 0; i < orphanedStatusInstancesServerside.Count; i++)
        {
            orphanedStatusInstancesServerside[i].RemoveStatus();
            orphanedStatusInstancesServerside[i].ClearTarget();
        }

        orphanedStatusInstancesServerside.Clear();
    }

    #endregion OrphanedStatusInstance
    #endregion Custom Stats

    #region Custom Turnkey
    [Header("Custom Stats")]
    public bool isForcedChaosDamage = false;
    #endregion
    #region Battle
    [Header("전투중")]
    [SyncVar] public sbyte isInBattle = 0;

    /// <summary>
    /// isInBattle is a count, so battle lasts while any source still holds it above zero.
    /// </summary>
    public bool IsInBattle => isInBattle > 0;

    public Action OnEndSpawnerBattle = null;
    #endregion

    #region Buff & Debuff
    public IEnumerable<CharacterBuff> Buffs => buffs.Values;
    public IEnumerable<CharacterDebuff> Debuffs => debuffs;
    #endregion

    #region Invulnerabilities
    [Header("무적")]
    private int invulnerableCount = 0;
    /// <summary>
    /// Any one of the counter or the two flags is enough to make the unit invulnerable.
    /// </summary>
    public bool IsInvulnerable => invulnerableCount > 0 || isTempInvulnerable || isReviveInvulnerable;

    private bool isTempInvulnerable = false;
    private bool isReviveInvulnerable = false;

    [Header("보호됨 (Block)")]
    public StudioEventEmitter protectedSoundEvent;
    private int protectCount;
    public bool IsProtected => protectCount > 0;

    [Header("히트 후 무적시간")]
    public bool hasHitInvincible = false;
    private float invincibleTimer;
    private bool isHitInvincibleEnabled = false;
    private EInvincibleType invincibleType;

    [Header("행동에 따른 무적")]
    public GameObject dodgeInvincibleFeedbackFxPrefab;
    public StudioEventEmitter dodgeInvincibleFeedbackSoundEvent;

    private bool isLifeInvincibleApplied = false;
    public bool IsLifeInvincibleApplied => isLifeInvincibleApplied;

    private NestedBoolean isDodgeInvincibleApplied = new NestedBoolean(false);

    [SyncVar(hook = nameof(HookCounterInvincibleValue))]
    public sbyte isCounterInvincibleApplied = 0;

    [Header("패리")]
    public GameObject parryFxPrefab;
    public StudioEventEmitter parryFeedbackSoundEvent;
    [SyncVar(hook = nameof(HookParryInvincibleValue))]
    public sbyte parryInvincibleApplied = 0;
    private bool parrySuccessBonus = false;
    private GameObject parryFxInstance;
    #endregion Invulnerabilities

    #region Inventory
    [Header("Inventory")]
    public GridInventory Inventory;
    public DroppedInventory DroppedInventory { get; private set; }

    [SyncVar(hook = nameof(HandleMoneyChanged))]
    public int currentMoney = 0;
    public int Money => currentMoney;
    public int randomlyStartingMoney = 0;

    private static Vector2[] golemCharmOffsets;
    private char[] golemCharmOffsetReservation;
    #endregion

    #region Stats
    [Header("기본 커스텀 능력치 (싱크필요x)")]
    public int negotiation = 50;

    public int mpRegenSpeed = 4;
    #endregion

    #region Life

    [Header("Life")]
    [SyncVar] public sbyte additionalLife = 0;
    [SyncVar] public sbyte additionalLifeUsed = 0;
    #endregion

    #region Crowd Control

    #region Stun
    [Header("Stun")]
    [SyncVar(hook = nameof(HookStunValue))]
    public bool isInStun = false;
    private SpriteFx stunFx = null;
    public bool stunCooldown = false;
    public int stunImmunity = 0;
    private float tempStunImmunityTimer = 0;
    /// <summary>
    /// Overwrites the remaining timer instead of adding to it, so a shorter call cuts a longer
    /// immunity short.
    /// </summary>
    public void StartTempStunImmunity(float time)
    {
        tempStunImmunityTimer = time;
    }
    #endregion Stun

    #region Snare (Move Block)
    [Header("Snare")]
    [SyncVar(hook = nameof(HookSnareValue))]
    public bool isSnared;
    [SyncVar(hook = nameof(HookShowingSnaredFxValue))]
    public bool isShowingSnaredFx;
    private GameObject snareObject;

    public event Action<bool> OnSnaredClientside;
    public event Action<float> OnMoveSpeedValueChangedClientside;
    public event Action<string> OnCustomMessageReceivedClientside;
    public event Action<string, int> OnUniversalBattleCallback;

    [SyncVar]
    public float frostbiteMoveSpeedMultiplier = 0f;

    /// <summary>
    /// Movement from input needs live input with a positive speed multiplier, CanMove, and no input
    /// block count.
    /// </summary>
    public virtual bool IsAvailableMoveByInput => IsInputReceived && CanMove && blockMoveByInput == 0;
    #endregion Snare (Move Block)

    #region Move Block
    [SyncVar] public sbyte blockMoveByInput = 0;
    public NestedBoolean forceMoveByInput = new NestedBoolean(false);
    [SyncVar] public bool isInputReceived = false;
    [SyncVar] public sbyte canMoveCount = 0;
    /// <summary>
    /// A balanced count: the unit can move while canMoveCount is zero or higher. Each false
    /// decrements it and each true increments it, so the two must be paired. Stop only runs on the
    /// step from 0 to -1, when movement actually becomes blocked.
    /// </summary>
    public bool CanMove
    {
        get => canMoveCount >= 0;
        set
        {
            if (value)
            {
                NetworkcanMoveCount = (sbyte)(canMoveCount + 1);
            }
            else
            {
                if (canMoveCount == 0)
                    Stop();
                NetworkcanMoveCount = (sbyte)(canMoveCount - 1);
            }
        }
    }
    #endregion Move Block
    #endregion Crowd Control

    #region Movement
    public GameObject moveFxPrefab;
    private GameObject customMoveFxPrefab;

    private Vector3 rv;
    public Vector3 PrevVelocity { get; private set; }
    protected virtual Vector3 GetRunningVelocity() => rv;
    public virtual void SetRunningVelocity(Vector3 velocity) => rv = velocity;
    public bool isRunning = false;
    public virtual bool IsRunning => isRunning;
    private GameObject[] customRunningFxByDirection = null;

    /// <summary>
    /// Frostbite can only slow the unit, and by at most 0.66: with a base of 1 and frostbite -0.9,
    /// the result is 1 - 0.66 = 0.34. A positive frostbite value is clamped to 0.
    /// </summary>
    public virtual float GetMoveSpeedMultiplier() => moveSpeedMultiplier + Mathf.Clamp(frostbiteMoveSpeedMultiplier, -0.66f, 0);

    public virtual Vector2 Input => input;
    /// <summary>
    /// Input counts as received only while the unit can actually move. The
    /// ...WithoutMoveSpeedMultiplier variant reports raw input even at zero speed.
    /// </summary>
    public virtual bool IsInputReceived => isInputReceived && GetMoveSpeedMultiplier() > 0;

    public virtual bool IsInputReceivedWithoutMoveSpeedMultiplier => isInputReceived;
    #endregion Movement

    #region Attack - Dash

    [Header("Attack Dash")]
    private bool isAttackDashEnabled = false;
    private EAttackDashCurveType attackDashCurveType = EAttackDashCurveType.Uniform;

    #endregion Attack

    #region Attack - Move
    [Header("Attack Move")]
    private bool isAttackMoveEnabled = false;
    #endregion Attack

    public CharacterDash CurrentDashModule = null;
    public Action<Vector2, bool> OnDashServerside;
    public Action OnDashEndServerside;

    #region Guard
    [Header("Guard")]
    [SyncVar(hook = nameof(HookGuardEnabledValue))]
    public bool isGuardEnabled;
    [SyncVar] public float guardAngle = 60f;
    [SyncVar] public float guardAngleOffset = 0f;

    public float NetworkguardAngleOffset
    {
        get => guardAngleOffset;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref guardAngleOffset, 4398046511104uL, null);
    }

    private UI_ShieldDefenseRange guardAngleUI;
    private bool isPerfectGuardAvailable;
    private bool ignoreExternalPowerOnGuard;
    private float perfectGuardLatencyBonus = 0f;
    public float perfectGuardTime = 0.1f;
    public float additionalPerfectGuardTime = 0 ;
    /// <summary>
    /// The base perfect guard window plus any bonus time: the defaults give 0.1 seconds.
    /// </summary>
    public float PerfectGuardTime => perfectGuardTime + additionalPerfectGuardTime;
    private float guardStartTimer;
    public bool IsAvailableGuard => isAvailableGuard;

    public event Action<bool> OnGuardAvailabilityChanged;
    [Header("Guard Stop")]
    private bool guardStagger;
    #endregion

    #region Guard FX, Sound
    public StudioEventEmitter guardSoundEvent;
    public StudioEventEmitter perfectGuardSoundEvent;

    [Header("Guard Break Fx")]
    public GameObject guardBreakFxPrefab;
    public StudioEventEmitter guardBreakSoundEvent;

    [Header("Restore Guard Fx")]
    public GameObject restoreGuardFxPrefab;
    public StudioEventEmitter restoreGuardSoundEvent;
    #endregion

    private float subShieldTurnAngle;
    private float aimedAngle;

    [Header("Current Looking Position")]
    public float lookingPositionSyncTimer = 0;
    /// <summary>
    /// Server and client keep separate local offsets, so each side reads its own copy, added to the
    /// current transform position.
    /// </summary>
    public virtual Vector2 CurrentLookingPosition
    {
        get
        {
            if (isServer)
                return (Vector2)transform.position + currentLookingLocalPosition_Server;
            else
                return (Vector2)transform.position + currentLookingLocalPosition_Client;
        }
    }

    public UnitOverlaySprite unitOverlaySprite;

    #region Get Stuck
    [Header("Get Stuck")]
    private IAvatarStuckModule[] stuckActors;
    [SyncVar] public bool hitStuck = false;
    [SyncVar] public int currentHitStuckLevel = 0;
    #endregion Get Stuck

    [Header("Ally Mark")]
    private GameObject allyMarkInstance;
    private static readonly bool AllowAllyMark;

    [Header("죽음")]
    public StudioEventEmitter dieSoundEvent;
    public GameObject dieFxPrefab;
    [SyncVar] public bool IsDead;
    public bool hideCorpseAfterDead;
    private bool corpseHiding = false;
    private float corpseHidingAlpha = 0;

    [Header("내 부하들 관련 정보")]
    [SyncVar(hook = nameof(HookLeaderValue))]
    public UnitAvatar Leader;

    /// <summary>
    /// Setting the leader through this property marks it dirty for sync and runs HookLeaderValue.
    /// Assigning Leader directly does neither.
    /// </summary>
    public UnitAvatar NetworkLeader
    {
        get => Leader;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref Leader, 17592186044416uL, HookLeaderValue);
    }

    public int FollowersCount => followers.Count;
    public IEnumerable<UnitAvatar> Followers => followers;

    public event Action<UnitAvatar> OnFollowerAddedServerside;
    public event Action<UnitAvatar> OnFollowerRemovedServerside;

    #region Animator
    [Header("Transparency")]
    private bool isTransparencyRenderModeTurnedOn = false;
    public bool IsTransparencyRenderModeTurnedOn => isTransparencyRenderModeTurnedOn;
    private int transparencyRenderModeOwnerIndex;
    public int TransparencyRenderModeOwnerIndex => transparencyRenderModeOwnerIndex;
    #endregion

    public event Action<string, string> OnEffectHUDCreated;
    public event Action<string> OnEffectHUDDestroyed;
    public event Action<string, string> OnEffectHUDSetValue;
    public event Action<string, float> OnEffectHUDSetFillAmount;
    public event Action<string> OnEffectHUDFlash;

    public event Action<string> OnTradeBeginServerside;

    [Header("Elemental")]

    [SyncVar] public UnitElemental_FlameGround flameGround;

    public UnitElemental_FlameGround NetworkflameGround
    {
        get => flameGround;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref flameGround, 35184372088832uL, null);
    }

    private int flameGroundReferenceCount = 0;

    public TopdownRigidbody TopdownRigidbody { get; private set; }
    public TopdownActorRenderingMetadata TopdownActor { get; private set; }

    #region Faction
    [Header("속한 진영")]
    public Faction defaultFaction = null;
    [SyncVar(hook = nameof(HookFactionValue))]
    public string faction;
    #endregion

    #region Super Armor
    [Header("Super Armor")]
    [SyncVar] public float remainingSuperArmor;
    [SyncVar(hook = nameof(HookMaxSuperArmorValue))]
    public float InitializedMaxSuperArmor;
    private GameObject superArmorFxInstance;
    #endregion

    public int damageFontSize = -1;
    public int damageFontSize_PerfectGuard = -1;
    public int damageFontSize_GuardBreak = -1;
    public int damageFontSize_ArmorBreak = -1;
    public bool useRealHitPositionFx;

    #region Buff
    /// <summary>
    /// Ignores a bullet that is already listed, so each bullet appears at most once.
    /// </summary>
    public void AddBulletList(Bullet bullet)
    {
        if (createdBulletList.Contains(bullet) == false)
            createdBulletList.Add(bullet);
    }

    public void RemoveBulletList(Bullet bullet)
    {
        if (createdBulletList.Contains(bullet) == true)
            createdBulletList.Remove(bullet);
    }

    /// <summary>
    /// Loops over a snapshot array, so changes to createdBulletList while bullets are destroyed
    /// cannot break the loop. Null entries are skipped.
    /// </summary>
    public void DespawnAllBullet()
    {
        foreach (Bullet bullet in createdBulletList.ToArray())
        {
            if(bullet != null)
                bullet.DestroySelf(true);
        }
    }
    #endregion

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();
        if (Application.isPlaying)
        {
            Gizmos.color = Color.cyan;
            GizmosExtensions.DrawArrowLine(transform.position, CurrentLookingPosition);
        }
    }

    public int minStaggerResponseCut;
    public int staggerResist;
    [SyncVar] public float receivedDamage;

    /// <summary>
    /// Shares the bindCombatManager guard with OnDisable, so the unit is removed from CombatManager
    /// at most once per enable.
    /// </summary>
    private void OnApplicationQuit()
    {
        if (bindCombatManager)
        {
            if (CombatManager.Instance)
                CombatManager.Instance.RemoveCreature(this);
            bindCombatManager = false;
        }
    }

    /// <summary>
    /// The flag is set even when no CombatManager exists yet. A later disable then removes the unit
    /// only if an instance exists by that time.
    /// </summary>
    protected virtual void OnEnable()
    {
        bindCombatManager = true;
        if (CombatManager.Instance)
        {
            CombatManager.Instance.AddCreature(this);
        }
    }

    /// <summary>
    /// Hides the HP bar first, then removes the unit from CombatManager only if OnEnable bound it,
    /// and clears the flag so a later quit does not remove it again.
    /// </summary>
    protected virtual void OnDisable()
    {
        if (HPBar)
        {
            HPBar.Hide(false);
        }

        if (bindCombatManager)
        {
            if (CombatManager.Instance)
                CombatManager.Instance.RemoveCreature(this);
            bindCombatManager = false;
        }
    }
}
