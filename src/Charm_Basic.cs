/*
 * Implements the networked base for a charm item placed in a grid inventory. The server connects
 * it to an avatar, reads the inventory's level, disable and criteria matrices to decide whether
 * its effect is on, and mirrors that state to clients through Mirror SyncVars. Enabling and
 * disabling call virtual hooks that subclasses override, and also manage the HUD icon,
 * weapon-equip and flame-ground side effects. Damage bonuses are summed by a breadth-first walk
 * over inventory charm dependencies. Arrangement bonuses travel as one sorted, newline-joined
 * SyncVar key that each side diffs into apply and remove callbacks.
 */
using Mirror;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using System.Runtime.InteropServices;

public class Charm_Basic : NetworkBehaviour
{
    public const string AllArrow = "→";

    [Header("Level")]
    public int maxLevel = 5;

    [Header("Weapon Related Charm?")]
    public bool isWeaponRelatedCharm = false;
    public EWeaponType relatedWeapon;

    /// <summary>
    /// Grid cell of this charm in the owner's inventory; the pair (xIdx, yIdx) is the key into
    /// levelMatrix, disableMatrix, ignoreCriteriaMatrix and the dependency lookup.
    /// </summary>
    [Header("Inventory")]
    [SyncVar]
    public sbyte xIdx;

    /// <summary>
    /// Each generated setter passes its own bit (1, 2, 4 … 256) so Mirror can tell which SyncVar
    /// changed; writes on the server should go through these Network* properties rather than the
    /// raw fields.
    /// </summary>
    public sbyte NetworkxIdx
    {
        get => xIdx;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref xIdx, 1uL, null);
    }

    [SyncVar]
    public sbyte yIdx;

    public sbyte NetworkyIdx
    {
        get => yIdx;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref yIdx, 2uL, null);
    }

    [Header("Effect")]
    public LocalizedString[] effectsString = new LocalizedString[1]
    {
        new LocalizedString("Charm_XXXX_Effect"),
    };
    public List<ItemEntity> connectedUniqueItems = new List<ItemEntity>();

    [Header("Unique Effect")]
    public bool isUniqueEffect = false;
    [SyncVar]
    public bool IsEffectEnabled = false;

    public bool NetworkIsEffectEnabled
    {
        get => IsEffectEnabled;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref IsEffectEnabled, 4uL, null);
    }

    /// <summary>
    /// Raw level last applied by the server, which may exceed maxLevel; its hook forwards changes
    /// to OnEffectEnabledLevelChangedClientside.
    /// </summary>
    [SyncVar(hook = nameof(HookEffectEnabledLevel))]
    public int EffectEnabledLevel = 0;

    public int NetworkEffectEnabledLevel
    {
        get => EffectEnabledLevel;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref EffectEnabledLevel, 8uL, HookEffectEnabledLevel);
    }

    /// <summary>
    /// EffectEnabledLevel clamped to maxLevel while enabled and reset to 0 on disable;
    /// CurrentLevelToIdx reads this value.
    /// </summary>
    [HideInInspector, SyncVar]
    public int limitedEffectEnabledLevel = 0;

    public int NetworklimitedEffectEnabledLevel
    {
        get => limitedEffectEnabledLevel;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref limitedEffectEnabledLevel, 16uL, null);
    }

    [SyncVar]
    public bool IsPenaltyEnabled = false;

    public bool NetworkIsPenaltyEnabled
    {
        get => IsPenaltyEnabled;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref IsPenaltyEnabled, 32uL, null);
    }

    [SyncVar]
    public bool IsUniqueEffectRegistered = false;

    public bool NetworkIsUniqueEffectRegistered
    {
        get => IsUniqueEffectRegistered;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref IsUniqueEffectRegistered, 64uL, null);
    }

    /// <summary>
    /// Set in Connect and used only to form the per-instance HUD ID.
    /// </summary>
    private int itemInstanceID;

    [Header("Arrangement Bonus")]
    [SyncVar(hook = nameof(HookArrangementBonusKeyChanged))]
    private string arrangementBonusKey = "";

    public string NetworkarrangementBonusKey
    {
        get => arrangementBonusKey;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref arrangementBonusKey, 128uL, HookArrangementBonusKeyChanged);
    }

    /// <summary>
    /// Local decoded copy of arrangementBonusKey; within this class only
    /// SetArrangementBonusesFromKey changes its contents, so it follows the synced key on server
    /// and clients.
    /// </summary>
    public readonly List<string> arrangementBonusIDs = new List<string>();
    private const string ArrangementBonusIDSeparator = "\n";

    public Action<Charm_Basic, int> OnEffectEnabledLevelChangedClientside;

    #region Calculator

    public LocalizedString damageAmplifyString = new LocalizedString("UI_CharmDamageAmplify");

    /// <summary>
    /// Returns 0 for objects without a live network identity; non-attackable charms start at 0, so
    /// only the bonus scaling applies. Example: base damage 100 with a bonus of 25 gives 100 + 100
    /// * 25 / 100 = 125.
    /// </summary>
    public static float CalculateDamage(Charm_Basic charm)
    {
        // 차원의 틈 객체에 대한 방어 코드
        if (charm.netIdentity == null || charm.netIdentity.netId == 0) return 0f;

        float damage = 0f;

        if(charm is IAttackableCharm atk && atk.IsAttackableCharm())
        {
            damage = atk.GetDamage(charm.NetworkAvatar);
        }

        // CHARMDAMAGEBONUS 보정 계산
        int bonus = charm.RequestCharmDamageBonusOnRoot();
        damage += damage * bonus / 100.0f;

        return damage;
    }

    /// <summary>
    /// With ColorblindMode 1 the green is replaced by a fixed alternative colour. A positive sign
    /// keeps the colour at alpha 0.4, and a negative sign hands off to GetNegativeColor, which also
    /// dims.
    /// </summary>
    public static Color GetPositiveColor(int sign = 0)
    {
        Color color = Color.green;

        var optionsBinding = OptionsBinding.Instance;
        if (optionsBinding && optionsBinding.Options != null)
        {
            var colorblindMode = optionsBinding.Options.GetInt("ColorblindMode", 0);

            if (colorblindMode == 1) color = new Color(15f / 255, 147f / 255, 1f, 1f);
        }

        if (sign > 0)
        {
            color.a = 0.4f;
        }
        else if (sign < 0)
        {
            color = GetNegativeColor(sign);
        }

        return color;
    }

    /// <summary>
    /// Any non-zero sign dims the colour to alpha 0.4; sign 0 keeps it opaque.
    /// </summary>
    public static Color GetNegativeColor(int sign = 0)
    {
        Color color = Color.red;

        var optionsBinding = OptionsBinding.Instance;
        if (optionsBinding && optionsBinding.Options != null)
        {
            var colorblindMode = optionsBinding.Options.GetInt("ColorblindMode", 0);

            if (colorblindMode == 1) color = new Color(248f / 255, 244f / 255, 17f / 255, 1f);
        }

        if (sign != 0)
        {
            color.a = 0.4f;
        }

        return color;
    }

    public virtual ECharmCalculationOrder Order => ECharmCalculationOrder.Default;

    /// <summary>
    /// Falls back to 0 when there is no connected avatar or no levelMatrix entry for this cell.
    /// </summary>
    public int DisplayedLevel
    {
        get
        {
            int level = 0;
            if(Inventory && Inventory.levelMatrix.TryGetValue(new ItemPosition(xIdx, yIdx), out var displayLevel))
            {
                level = displayLevel;
            }
            return level;
        }
    }

    public event Func<int> EvRequestCharmDamageBonus;

    /// <summary>
    /// Sums the bonus over this charm and every charm reachable through inventory dependencies. The
    /// visited set stops cycles and counts each charm once. Each subscriber runs in its own try so
    /// one throwing handler does not drop the others. Example: an event subscriber returning 10, a
    /// neighbour override returning 5 and an avatar stat of 7.9 give 10 + 5 + 7 = 22, since the
    /// cast truncates.
    /// </summary>
    public int RequestCharmDamageBonusOnRoot()
    {
        // 차원의 틈 객체에 대한 방어 코드
        if (netIdentity == null || netIdentity.netId == 0) return 0;

        int charmDamageBonus = 0;
        // Always the starting charm; each visited node is asked about the bonus it grants to this
        // root, not to itself.
        var curr = this;

        var queue = new Queue<Charm_Basic>();
        var visited = new HashSet<Charm_Basic>{ this };
        queue.Enqueue(this);

        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            // 차원의 틈(groundItem) 처럼 차림도 없고, 소유자도 없는 객체에 대해서는 의존성을 타지 않는다.
            if (!node.netIdentity || node.netIdentity.netId == 0) continue;

            if (node.EvRequestCharmDamageBonus != null)
            {
                foreach (Func<int> subscriber in node.EvRequestCharmDamageBonus.GetInvocationList())
                {
                    try
                    {
                        charmDamageBonus += subscriber();
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"Error in Event RequestCharmDamageBonus: {e.Message}");
                        Debug.LogException(e);
                    }
                }
            }

            try
            {
                charmDamageBonus += node.OnRequestCharmDamageBonus(curr);
            }
            catch(Exception e)
            {
                Debug.LogError($"Error in Inner RequestCharmDamageBonus: {e.Message}");
                Debug.LogException(e);
            }

            // 이 차림은 의존성이 충족되지 않은 차림이라 무시
            if (node is IDependencyConditionCharm depNode && !depNode.IsDependencyValid(curr)) continue;

            // 차림 의존성을 내포한 것이 아닌 경우 Null Reference 보정
            if (node.Inventory)
            {
                foreach (var neighbor in node.Inventory.GetCharmDependencies(new ItemPosition(node.xIdx, node.yIdx)))
                {
                    if (visited.Add(neighbor))
                    {
                        queue.Enqueue(neighbor);
                    }
                }
            }
        }

        if (NetworkAvatar != null)
        {
            charmDamageBonus += (int)NetworkAvatar.GetCustomStatUnsafe("CHARMDAMAGEBONUS");
        }

        return charmDamageBonus;
    }

    /// <summary>
    /// Subclasses return the bonus this charm contributes to rootCharm's damage; the base adds
    /// nothing.
    /// </summary>
    protected virtual int OnRequestCharmDamageBonus(Charm_Basic rootCharm)
    {
        return 0;
    }

    #endregion

    /// <summary>
    /// Yields an empty sequence when the charm is unconnected, has no item, or the item ID is not
    /// in the database.
    /// </summary>
    public virtual IEnumerable<string> GetItemCategory()
    {
        if(NetworkAvatar && Item != null)
        {
            var itemEntity = ItemDatabase.FindItemById(Item.EntityID);
            if (itemEntity)
                return itemEntity.categories;
        }

        return new string[] { };
    }

    public virtual IEnumerable<string> GetPossibleCategory(ItemEntity baseEntity)
    {
        if (baseEntity)
        {
            return baseEntity.categories;
        }
        return new string[] { };
    }

    /// <summary>
    /// An empty effectHUD_ID disables the icon. Create and remove use the same GetCharmHUDID value,
    /// so each enable/disable pair addresses one icon, e.g. instance 42 gives "Charm_42".
    /// </summary>
    public virtual void CreateEffectHUD()
    {
        if (string.IsNullOrEmpty(effectHUD_ID)) return;
        NetworkAvatar.CreateEffectHUD(effectHUD_ID, GetCharmHUDID());
    }

    public void RemoveEffectHUD()
    {
        if (string.IsNullOrEmpty(effectHUD_ID)) return;
        NetworkAvatar.DestroyEffectHUD(GetCharmHUDID());
    }

    public virtual string GetCharmHUDID()
    {
        return $"Charm_{itemInstanceID}";
    }
    public GridInventory Inventory
    {
        get
        {
            if (!NetworkAvatar) return null;
            return NetworkAvatar.Inventory;
        }
    }

    /// <summary>
    /// Looks up the inventory item stored at this charm's cell.
    /// </summary>
    public NewItemOwnInstance Item
    {
        get
        {
            return NetworkAvatar.Inventory.FindItem(xIdx, yIdx);
        }
    }
    public WeaponControllerSimple WeaponController { get; private set; }

    public virtual WeaponSkillEntity ContainsWeaponSkill => null;

    #region NetworkBehaviour

    /// <summary>
    /// The server-side OnUpdate runs only while the effect is enabled; Update_Client runs every
    /// frame on every instance, server included.
    /// </summary>
    protected virtual void Update()
    {
        if (isServer && IsEffectEnabled)
        {
            OnUpdate();
        }

        Update_Client();
    }

    /// <summary>
    /// Drops client listeners so they no longer reference this destroyed charm.
    /// </summary>
    private void OnDestroy()
    {
        OnEffectEnabledLevelChangedClientside = null;
    }

    protected virtual void Update_Client()
    {
    }

    protected virtual void OnUpdate() { }

    /// <summary>
    /// Must run before any enable, refresh or damage query, because Inventory and WeaponController
    /// are derived from the avatar set here.
    /// </summary>
    [Server]
    public void Connect(UnitAvatar avatar, int instanceID)
    {
        NetworkAvatar = avatar;
        WeaponController = NetworkAvatar.GetComponent<WeaponControllerSimple>();
        itemInstanceID = instanceID;

        OnConnected(instanceID);
    }

    protected virtual void OnConnected(int instanceID) { }

    [Server]
    public void Disconnect()
    {
        DisableEffect(0, false);
        if (IsPenaltyEnabled)
        {
            OnDisabledPenalty();
            NetworkIsPenaltyEnabled = false;
        }

        OnDisconnected();

        WeaponController = null;
        NetworkAvatar = null;
    }

    /// <summary>
    /// Decides between enable and disable. The global flag sets the default, and a per-cell
    /// disableMatrix entry overrides it. Example: globalActiveValue 0 with a cell entry of 0 leaves
    /// the charm active. A negative level, failed criteria (unless ignoreCriteria is set for the
    /// cell) or the wrong equipped weapon also disables it.
    /// </summary>
    public virtual void RefreshCharm()
    {
        int level = DisplayedLevel;
        bool isDisabled = Inventory.globalActiveValue <= 0;
        
        if (Inventory.disableMatrix.TryGetValue(new ItemPosition(xIdx, yIdx), out var disableFlag))
        {
            isDisabled = disableFlag > 0;
        }

        bool ignoreCriteria = false;
        if (Inventory.ignoreCriteriaMatrix.TryGetValue(new ItemPosition(xIdx, yIdx), out var ignoreCriteriaFlag))
        {
            ignoreCriteria = ignoreCriteriaFlag > 0;
        }

        bool isCorrectWeapon = !isWeaponRelatedCharm || 
            (WeaponController && WeaponController.currentWeapon && WeaponController.currentWeapon.weaponType == relatedWeapon);

        if (isDisabled || level < 0
            || (!ignoreCriteria && criteria != null && !criteria.GetCriteria(this))
            || !isCorrectWeapon)
        {
            // Uses the default penalty flag, so a charm that fails its conditions starts its
            // penalty.
            DisableEffect(level);
            return;
        }
                
        EnableEffect();
    }

    protected virtual void OnDisconnected() { }

    protected virtual void OnEnabledEffect() { }
    protected virtual void OnDisabledEffect() { }
    protected virtual void OnUpdatedLevel(int oldLevel, int newLevel) { }
    protected virtual void OnEnabledPenalty() { }
    protected virtual void OnDisabledPenalty() { }

    [Server]
    public void EnableEffect()
    {
        if (!IsEffectEnabled)
        {
            if (isUniqueEffect)
            {
                if (!Inventory.RegisterUniqueEffect(this))
                {
                    return;
                }
                NetworkIsUniqueEffectRegistered = true;
            }
            // Set before ActivateWeapon runs, because ActivateWeapon only forwards to
            // OnWeaponActivated while IsEffectEnabled is true.
            NetworkIsEffectEnabled = true;
            int limitedEffectLevel = Mathf.Min(maxLevel, DisplayedLevel);
            NetworklimitedEffectEnabledLevel = limitedEffectLevel;
            NetworkEffectEnabledLevel = DisplayedLevel;

            if (WeaponController)
            {
                ActivateWeapon(WeaponController.currentWeapon);
                // Re-applies the weapon effect on every later equip; DisableEffect removes this
                // subscription.
                WeaponController.OnWeaponEquippeedServerside += ActivateWeapon;
            }

            if (flameGround)
            {
                NetworkAvatar.CreateFlameGround();
            }

            CreateEffectHUD();
                        
            // Saved run data is loaded before OnEnabledEffect so subclasses start from restored
            // state.
            LoadItemOnServer(SaveManager.CurrentRun);
            OnEnabledEffect();

            if (IsPenaltyEnabled)
            {
                OnDisabledPenalty();
                NetworkIsPenaltyEnabled = false;
            }
        }
        else if (DisplayedLevel != EffectEnabledLevel)
        {
            int limitedEffectLevel = Mathf.Min(maxLevel, DisplayedLevel);
            var clsLevel = limitedEffectEnabledLevel;
            NetworkEffectEnabledLevel = DisplayedLevel;
            NetworklimitedEffectEnabledLevel = limitedEffectLevel;

            // Receives the previous and new clamped levels, which may be equal. With maxLevel 5,
            // going from 6 to 7 calls OnUpdatedLevel(5, 5).
            OnUpdatedLevel(clsLevel, limitedEffectLevel);
        }
    }

    [Server]
    public void DisableEffect(int level, bool enablePenalty = true)
    {
        if (IsEffectEnabled)
        {
            if (isUniqueEffect)
            {
                NetworkIsUniqueEffectRegistered = false;
                Inventory.RemoveUniqueEffect(this);
            }
            RemoveEffectHUD();
            OnDisabledEffect();

            if (WeaponController)
            {
                WeaponController.OnWeaponEquippeedServerside -= ActivateWeapon;
            }

            if (flameGround)
            {
                NetworkAvatar.DestroyFlameGround();
            }

            NetworkIsEffectEnabled = false;
            NetworkEffectEnabledLevel = level;
            NetworklimitedEffectEnabledLevel = 0;
        }

        if (enablePenalty && !IsPenaltyEnabled)
        {
            OnEnabledPenalty();
            NetworkIsPenaltyEnabled = true;
        }
    }

    /// <summary>
    /// 해당 Action은 DamagePacket에 대한 처리가 끝난 이후 적용되어야 함.
    /// </summary>
    public virtual void OnCharmEffectRefreshed() { }

    /// <summary>
    /// 해당 PreSet은 DamagePacket 계산이 시작되기 전에 적용되어야 함.
    /// </summary>
    public virtual void OnPreSetEffectRefreshed() { }
    
    #endregion

    [Header("Effect Icon")]
    public string effectHUD_ID = "";

    public virtual Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        return null;
    }

    public virtual int GetEffectStringCount()
    {
        return effectsString.Length;
    }

    /// <summary>
    /// The base version ignores the level arguments; idx must lie within effectsString.
    /// </summary>
    public virtual string GetEffectString(int idx, int level, int virtualLevelOffset, bool showAllLevel = false)
    {
        return KeywordDatabase.Convert(effectsString[idx].ToString(), false, true, true);
    }

    protected virtual void AppendElementalString(StringBuilder builder, string bullet, string endl, int level, int virtualLevelOffset, bool showAllLevel)
    {
    }

    /// <summary>
    /// Builds the tooltip text. Elemental lines come first, then one bullet line per non-empty
    /// effect string, with keywords substituted when BuildKeywords returns any. AppendLine adds
    /// endl plus a newline. Attackable charms with a non-zero bonus get an extra line; the format
    /// shows 15 as "+15%" and -10 as "-10%". The whole text is trimmed before the final keyword
    /// conversion.
    /// </summary>
    public virtual string BuildEffectString(UnitAvatar avatar, string bullet, string endl, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        var keywords = BuildKeywords(avatar, level, virtualLevelOffset, showAllLevel, ignoreAvatarStatus);

        var builder = new StringBuilder();

        AppendElementalString(builder, bullet, endl, level, virtualLevelOffset, showAllLevel);
        
        int effectCount = GetEffectStringCount();
        for (int i = 0; i < effectCount; i++)
        {
            var text = GetEffectString(i, level, virtualLevelOffset, showAllLevel);
            if(text == null || text == "")
                continue;
            builder.Append(bullet);

            if (keywords != null)
            {
                builder.Append(Loc.Convert(text, keywords));
            }
            else
            {
                builder.Append(text);
            }

            builder.AppendLine(endl);
        }

        if (this is IAttackableCharm atk && atk.IsAttackableCharm())
        {
            int bonus = RequestCharmDamageBonusOnRoot();
            if (bonus != 0)
            {
                builder.Append(bullet);

                builder.Append(string.Format("{0}{1}<color=yellow>{2:+0;-#}%</color>",
                    damageAmplifyString, Loc._("#Colon"), bonus));
                builder.AppendLine(endl);
            }
        }

        return KeywordDatabase.Convert(builder.ToString().Trim(), false, true, true);
    }

    public virtual string GetPenaltyString()
    {
        return "";
    }

    [Header("Criteria")]
    public CharmActivateCriteria criteria;

    [Header("Activate Stat Category")]
    public bool darkCloud = false;
    public bool flameGround = false;

    [SyncVar]
    public UnitAvatar Avatar;

    public UnitAvatar NetworkAvatar
    {
        get => Avatar;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref Avatar, 256uL, null);
    }

    public bool itemUpdateDirtyBit;

    #region Weapon & Others

    /// <summary>
    /// Subclasses that override this should keep the enabled check, since the equip event can fire
    /// at any time while subscribed.
    /// </summary>
    protected virtual void ActivateWeapon(WeaponSimple weapon)
    {
        if(IsEffectEnabled)
            OnWeaponActivated(weapon);
    }

    protected virtual void OnWeaponActivated(WeaponSimple weapon)
    {
    }

    #endregion

    public virtual void LoadItemOnServer(ISaveData saveData)
    {
    }

    public virtual void SaveItemOnServer(ISaveData saveData)
    {
    }
    
    public int CurrentLevelToIdx()
    {
        return LevelToIdx(limitedEffectEnabledLevel);
    }

    /// <summary>
    /// Clamps into 0..maxLevel; with maxLevel 5, -1 gives 0, 7 gives 5, and 3 stays 3.
    /// </summary>
    public int LevelToIdx(int level)
    {
        int idx = level;
        if (idx < 0) idx = 0;
        if (idx > maxLevel) idx = maxLevel;

        return idx;
    }

    public virtual CharmConnectionData[] GetConnectedCharmPositions()
    {
        return null;
    }

    public virtual Sprite GetCustomIcon(ItemPosition pos, bool isIsntance)
    {
        return null;
    }

    public virtual int GetSubIconCount()
    {
        return 0;
    }

    public virtual Sprite GetSubIconImage(ItemPosition pos, bool isInstance, int index)
    {
        return null;
    }

    public virtual Vector2 GetSubIconImageOffset(int index)
    {
        return Vector2.zero;
    }

    /// <summary>
    /// Mirror calls this when EffectEnabledLevel changes, passing the raw, unclamped level to
    /// listeners.
    /// </summary>
    private void HookEffectEnabledLevel(int oldLevel, int newLevel)
    {
        OnEffectEnabledLevelChangedClientside?.Invoke(this, newLevel);
    }
    #region targetRPCs

    /// <summary>
    /// Runs only on the client behind conn and raises the local icon-refresh flag.
    /// </summary>
    [TargetRpc]
    protected void TargetItemIconDirty(NetworkConnectionToClient conn)
    {
        itemUpdateDirtyBit = true;
    }

    #endregion
    #region Arrangement Bonus

    [Server]
    public void ApplyArrangementBonus(string activeBonusID)
    {
        if (string.IsNullOrEmpty(activeBonusID))
            return;

        if (arrangementBonusIDs.Contains(activeBonusID))
            return;

        var nextIDs = new List<string>(arrangementBonusIDs) { activeBonusID };
        ApplyArrangementBonuses(nextIDs);
    }

    [Server]
    public void ApplyArrangementBonuses(IEnumerable<string> activeBonusIDs)
    {
        // Comparing normalized keys means a reordered or duplicated list with the same members
        // changes nothing.
        string key = BuildArrangementBonusKey(activeBonusIDs);

        if (arrangementBonusKey == key)
            return;

        // The callbacks diff the set already applied against the new key. Applying that diff here
        // covers the server, where the hook may not fire for its own change; when it did fire, the
        // applied set already matches and nothing is repeated.
        NetworkarrangementBonusKey = key;
        SetArrangementBonusesFromKey(BuildArrangementBonusKey(arrangementBonusIDs), arrangementBonusKey);
    }

    /// <summary>
    /// Drops empty and duplicate IDs and sorts the rest so equal sets give equal keys. Example:
    /// ["b", "a", "b", ""] becomes "a\nb".
    /// </summary>
    private static string BuildArrangementBonusKey(IEnumerable<string> activeBonusIDs)
    {
        List<string> cleaned = new List<string>();
        foreach (var id in activeBonusIDs)
        {
            if (string.IsNullOrEmpty(id))
                continue;
            if (cleaned.Contains(id))
                continue;
            cleaned.Add(id);
        }

        cleaned.Sort();
        return string.Join(ArrangementBonusIDSeparator, cleaned);
    }

    private void HookArrangementBonusKeyChanged(string oldValue, string newValue)
    {
        SetArrangementBonusesFromKey(oldValue, newValue);
    }

    /// <summary>
    /// Removal callbacks run while arrangementBonusIDs still holds the old set. Apply callbacks run
    /// after it holds the new set, so HasArrangementBonus reports the new state during them.
    /// Example: old "a\nb" and new "b\nc" remove a, store [b, c], then apply c.
    /// </summary>
    private void SetArrangementBonusesFromKey(string oldKey, string newKey)
    {
        var oldIDs = ParseArrangementBonusKey(oldKey);
        var newIDs = ParseArrangementBonusKey(newKey);

        foreach (var oldID in oldIDs)
        {
            if (!newIDs.Contains(oldID))
            {
                OnRemoveArrangementBonus(oldID);
            }
        }

        arrangementBonusIDs.Clear();
        arrangementBonusIDs.AddRange(newIDs);

        foreach (var newID in newIDs)
        {
            if (!oldIDs.Contains(newID))
            {
                OnApplyArrangementBonus(newID);
            }
        }
    }

    /// <summary>
    /// An empty or null key yields an empty list, and RemoveEmptyEntries skips blank segments.
    /// </summary>
    private static List<string> ParseArrangementBonusKey(string key)
    {
        List<string> result = new List<string>();
        if (string.IsNullOrEmpty(key))
            return result;

        result.AddRange(key.Split(new[] { ArrangementBonusIDSeparator }, System.StringSplitOptions.RemoveEmptyEntries));
        return result;
    }

    protected virtual void OnRemoveArrangementBonus(string activeBonusID) { }

    /// <summary>
    /// Reads the local decoded list, so it answers the same on server and clients once the key has
    /// synced.
    /// </summary>
    public bool HasArrangementBonus(string activeBonusID)
    {
        if (string.IsNullOrEmpty(activeBonusID))
            return false;

        return arrangementBonusIDs.Contains(activeBonusID);
    }

    protected virtual void OnApplyArrangementBonus(string activeBonusID) { }

    #endregion

    #region Data

    [System.Serializable]
    public class CharmConnectionData
    {
        public Sprite sprite;
        public Vector2Int position;

        public CharmConnectionData()
        {
            sprite = null;
            position = new Vector2Int();
        }

        public CharmConnectionData(Sprite sprite, Vector2Int position)
        {
            this.sprite = sprite;
            this.position = position;
        }
    }
    #endregion
}
