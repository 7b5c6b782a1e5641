using System;
using Mirror;
using UnityEngine;

/// <summary>
/// The weaver's SyncVar hook delegates of UnitAvatar, and short forms of its calls that callers
/// use without every argument.
/// </summary>
public partial class UnitAvatar : CombatBehaviour, IRandomID
{
    #region SyncVar Hooks

    // The weaver's hook delegates the Network<field> setters hand to GeneratedSyncVarSetter.
    public Action<EMonsterType, EMonsterType> _Mirror_SyncVarHookDelegate_monsterType;

    public Action<int, int> _Mirror_SyncVarHookDelegate_showHPBar;

    public Action<int, int> _Mirror_SyncVarHookDelegate_protectionPoint;

    public Action<int, int> _Mirror_SyncVarHookDelegate_highestElementalBonus;

    public Action<string, string> _Mirror_SyncVarHookDelegate_faction;

    public Action<float, float> _Mirror_SyncVarHookDelegate_InitializedMaxSuperArmor;

    public Action<sbyte, sbyte> _Mirror_SyncVarHookDelegate_isCounterInvincibleApplied;

    public Action<sbyte, sbyte> _Mirror_SyncVarHookDelegate_parryInvincibleApplied;

    public Action<int, int> _Mirror_SyncVarHookDelegate_currentMoney;

    public Action<bool, bool> _Mirror_SyncVarHookDelegate_isInStun;

    public Action<bool, bool> _Mirror_SyncVarHookDelegate_isSnared;

    public Action<bool, bool> _Mirror_SyncVarHookDelegate_isShowingSnaredFx;

    public Action<float, float> _Mirror_SyncVarHookDelegate_moveSpeedMultiplier;

    public Action<bool, bool> _Mirror_SyncVarHookDelegate_isGuardEnabled;

    public UnitAvatar()
    {
        _Mirror_SyncVarHookDelegate_monsterType = HookMonsterType;
        _Mirror_SyncVarHookDelegate_showHPBar = HookUnitHPBarEnabledCount;
        _Mirror_SyncVarHookDelegate_protectionPoint = HookProtectionPointValue;
        _Mirror_SyncVarHookDelegate_highestElementalBonus = HookHighestElementalBonusValue;
        _Mirror_SyncVarHookDelegate_faction = HookFactionValue;
        _Mirror_SyncVarHookDelegate_InitializedMaxSuperArmor = HookMaxSuperArmorValue;
        _Mirror_SyncVarHookDelegate_isCounterInvincibleApplied = HookCounterInvincibleValue;
        _Mirror_SyncVarHookDelegate_parryInvincibleApplied = HookParryInvincibleValue;
        _Mirror_SyncVarHookDelegate_currentMoney = HandleMoneyChanged;
        _Mirror_SyncVarHookDelegate_isInStun = HookStunValue;
        _Mirror_SyncVarHookDelegate_isSnared = HookSnareValue;
        _Mirror_SyncVarHookDelegate_isShowingSnaredFx = HookShowingSnaredFxValue;
        _Mirror_SyncVarHookDelegate_moveSpeedMultiplier = HookMoveSpeedMulValue;
        _Mirror_SyncVarHookDelegate_isGuardEnabled = HookGuardEnabledValue;
    }

    #endregion

    /// <summary>
    /// The side the unit looks to: 1 for right, -1 for left (straight up or down counts as right).
    /// </summary>
    public float CurrentLookingDirX => Mathf.Sign(CurrentLookingPosition.x - transform.position.x);

    /// <summary>
    /// A stun of the default length, one second (the length stunTimer is made with).
    /// </summary>
    [Server]
    public bool StartStun()
    {
        return StartStun(1f);
    }

    public long GetHostileFactionLayers()
    {
        return GetHostileFactionLayers(EDamageFromType.None);
    }

    public long CalculateHostileFactionLayers(string faction)
    {
        return CalculateHostileFactionLayers(faction, EDamageFromType.None);
    }

    /// <summary>
    /// Moves the unit as a teleport, so it is placed without travelling the distance.
    /// </summary>
    public void ReqSetPosition(Vector3 position)
    {
        ReqSetPosition(position, true);
    }

    /// <summary>
    /// Stops running at once, dropping the run speed as a forced stop does.
    /// </summary>
    public void StopRun()
    {
        StopRun(true);
    }

    [Client]
    public void ShowDamageParticle(Vector2 position, string msg)
    {
        ShowDamageParticle(position, msg, damageParticleColor);
    }

    /// <summary>
    /// Death with no damage source (for example a player giving up): the killer rewards are
    /// skipped, but OnDie and the death presentation run as for any lethal hit.
    /// </summary>
    [Server]
    public void Die()
    {
        Die(5, null);
    }

    /// <summary>
    /// Death with no damage source, with the given hit reaction level.
    /// </summary>
    [Server]
    public void Die(int hitLevel)
    {
        Die(hitLevel, null);
    }

    /// <summary>
    /// The context argument only tells the sender's situation; listeners receive the message and
    /// parameter.
    /// </summary>
    public void SendUniversalBattleCallback(string message, int param, object context)
    {
        SendUniversalBattleCallback(message, param);
    }

    /// <summary>
    /// With applyModifiers false the stat is the plain sum of own and bonus values, before amp
    /// and elemental conversion.
    /// </summary>
    public int GetCustomStat(ECustomStat id, bool applyModifiers)
    {
        if (applyModifiers)
        {
            return GetCustomStat(id);
        }

        if (enumToString.ContainsKey(id) == false)
            enumToString[id] = (id.ToString().ToUpperInvariant());

        return GetCustomBaseStatUnsafe(enumToString[id]);
    }
}
