/*
 * Holds one magic skill and casts it, spending ammo charges that refill on a cooldown and paying
 * MP per creation. OnConnected sets the maximum ammo and the first cycle length. OnUpdate then
 * adds one charge per cycle and recomputes the cycle from the cooldown recovery speed stat.
 * FireCasting passes through CanCast, takes one ammo, spends MP, and creates the magic: directly,
 * or through a coroutine that creates one every 0.15 s when multiple cast is above 1. It then
 * applies an optional dash. cooldownTimerLocal drives the refill, while the synced
 * cooldownStartTime and cooldownTimeInThisCycle feed CooldownRatio for display. Every timestamp
 * uses NetworkTime when more than one player is listed, and Time.time otherwise.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Steamworks;
using System.Net.Sockets;
using System;
using Mirror;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine.Rendering.Universal;

public class Charm_Magic : Charm_Basic, IMagicCharm, IAttackableCharm
{
    public event Action<IMagicCharm, ActiveSkill> OnCreateMagic;

    [Header("마법 장착 정보")]
    public ActiveSkillEntity skill;

    /// <summary>
    /// Set from the magic's ammo value on connect and whenever a cast starts a new cycle.
    /// </summary>
    [SyncVar] public int maxAmmo = 1;
    [SyncVar] public int currentAmmo;
    /// <summary>
    /// Start of the current refill cycle on the shared time base. It is used only for the displayed
    /// ratio.
    /// </summary>
    [SyncVar] public float cooldownStartTime;
    /// <summary>
    /// Refill cycle length after recovery speed is applied.
    /// </summary>
    [SyncVar] public float cooldownTimeInThisCycle;
    /// <summary>
    /// Local refill accumulator that is not synced. OnUpdate adds one charge each time it reaches
    /// the cycle length.
    /// </summary>
    private float cooldownTimerLocal;

    [SyncVar] public int additionalcooldownRecoverySpeedSynced;
    [Header("마법서 보너스 스탯")]
    [SyncVar] public int additionalCost;

    /// <summary>
    /// Cached delay between the creations in MultipleCreateMagic.
    /// </summary>
    private WaitForSeconds waitForSeconds = new WaitForSeconds(0.15f);

    [Header("Icons")]
    public Sprite bookSprite;

    public ActiveSkillEntity ContainedMagic => skill;

    public int AdditionalcooldownRecoverySpeed
    {
        get => additionalcooldownRecoverySpeedSynced;
        set => additionalcooldownRecoverySpeedSynced = value;
    }

    public float CooldownRatio
    {
        get
        {
            // With full ammo no cooldown is shown.
            if (currentAmmo >= maxAmmo)
                return 0f;

            // Uses the same time base that every write to cooldownStartTime uses, so the
            // difference stays consistent.
            float elapsedTime = (((PlayerSpawner.MultiplayerList.Count > 1) ? (float)NetworkTime.time : Time.time) - cooldownStartTime);

            if (elapsedTime <= 0)
                return 0f;

            // Example: a cycle of 8 s with 2 s elapsed gives 1 - 2/8 = 0.75.
            return 1 - elapsedTime / cooldownTimeInThisCycle;
        }
    }

    public int AdditionalCost
    {
        get => additionalCost;
        set => additionalCost = value;
    }

    public float AdditionalCoolTime { get; set; }

    public override void OnStartServer()
    {
        base.OnStartServer();

        // Mirror sends changes to these SyncVars at most every 0.1 s.
        this.syncInterval = 0.1f;

    }

    public bool IsAttackableCharm()
    {
        return CheckMagicIsAttackable();
    }

    private bool CheckMagicIsAttackable()
    {
        if (ContainedMagic && ContainedMagic.magicPrefab.GetComponent<ActiveSkill>().IsAttackMagic())
            return true;

        return false;
    }

    /// <summary>
    /// Example: recovery speed 25 with a base cooldown of 10 gives a multiplier of 1.25. The result
    /// is 8 s, with decreaseCooldownTime 2 and originalCooldownTime 10.
    /// </summary>
    public float CalculateCooldownTime(UnitAvatar avatar, out float decreaseCooldownTime, out float originalCooldownTime)
    {
        int percentage = avatar.GetCustomStat(ECustomStat.CooldownRecoverySpeed) + AdditionalcooldownRecoverySpeed;
        float mul = (100 + percentage) * 0.01f;

        originalCooldownTime = ContainedMagic.cooldownTime;
        float cooldownTime = originalCooldownTime / mul;

        decreaseCooldownTime = originalCooldownTime - cooldownTime;

        return cooldownTime;
    }

    public float GetDamage(UnitAvatar avatar)
    {
        // Returns a constant 1 whatever the avatar is.
        return 1;
    }

    protected override void OnUpdate()
    {
        base.OnUpdate();

        // Refill pauses while the effect is disabled or the ammo is full.
        if (IsEffectEnabled && currentAmmo < maxAmmo)
        {
            cooldownTimerLocal += Time.deltaTime;
            // A charge is added when the accumulator reaches the cycle. The accumulator resets to
            // 0 instead of carrying the excess.
            if (cooldownTimerLocal >= cooldownTimeInThisCycle)
            {
                cooldownTimerLocal = 0f;
                // Restarts the display clock so that CooldownRatio measures the new cycle.
                cooldownStartTime = ((PlayerSpawner.MultiplayerList.Count > 1) ? (float)NetworkTime.time : Time.time);
                currentAmmo++;
                if (ContainedMagic)
                {
                    // Recomputed every cycle, so a change to the recovery stat applies from the
                    // next cycle on. The formula matches CalculateCooldownTime.
                    int percentage = NetworkAvatar.GetCustomStat(ECustomStat.CooldownRecoverySpeed) + AdditionalcooldownRecoverySpeed;
                    float mul = (100 + percentage) * 0.01f;

                    cooldownTimeInThisCycle = ContainedMagic.cooldownTime / mul;
                }
                else
                {
                    // A 10 s fallback cycle when no magic is contained.
                    cooldownTimeInThisCycle = 10;
                }
            }

        }
    }

    protected override void OnConnected(int instanceID)
    {
        base.OnConnected(instanceID);

        if (ContainedMagic)
        {
            maxAmmo = ContainedMagic.ammo;

            int percentage = NetworkAvatar.GetCustomStat(ECustomStat.CooldownRecoverySpeed) + AdditionalcooldownRecoverySpeed;
            float mul = (100 + percentage) * 0.01f;

            cooldownTimeInThisCycle = ContainedMagic.cooldownTime / mul;
        }
        else
        {
            cooldownTimeInThisCycle = 10;
        }

        cooldownTimerLocal = 0f;
        // Cached here so FireCasting can ask for the multiple cast count.
        skillController = NetworkAvatar.GetComponent<SkillController>();

        cooldownStartTime = ((PlayerSpawner.MultiplayerList.Count > 1) ? (float)NetworkTime.time : Time.time);
    }

    protected override void OnDisconnected()
    {
        base.OnDisconnected();

        if (skillController)
            skillController = null;
    }

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        Loc.KeywordValue[] keywords = {
            new Loc.KeywordValue("LV", level.ToString(), Charm_Basic.GetPositiveColor(virtualLevelOffset)),
            new Loc.KeywordValue("CLASS", ActiveSkillDatabase.GetMagicTypeName(skill.GetMajorClass()).ToString()),
            new Loc.KeywordValue("MAGICNAME", "<color=#" + ColorUtility.ToHtmlStringRGBA(skill.magicLabelColor) + ">" + skill.Name + "</color>")
        };

        return keywords;
    }

    [Header("컴포넌트")]
    private SkillController skillController;

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
    }

    public ECanUseSkillResult CanCast(UnitAvatar avatar, bool useCooldown, bool useMp)
    {
        if (!IsEffectEnabled)
            return ECanUseSkillResult.Failed_Common;

        // useCooldown false skips the ammo check and useMp false skips the mana check. Both flags
        // are passed on to FireCasting.
        if (useCooldown && currentAmmo <= 0)
            return ECanUseSkillResult.Failed_NotYet;

        // GetCost returns 0 under NOMAGICCOST, so that avatar passes the mana check at any MP.
        int cost = GetCost(avatar, CurrentLevelToIdx());

        if (useMp && cost > 0 && avatar.MP < cost)
            return ECanUseSkillResult.Failed_NotEnoughMana;

        return ECanUseSkillResult.Succeeded;
    }

    public void FireCasting(Vector3 motionFrom, Vector3 motionTo, float height, int chargingTier, bool useCooldown, bool useMp, ISkillCreatedCallback skillCreatedCallback)
    {
        FireCasting(motionFrom, motionTo, height, chargingTier, useCooldown, useMp, skillCreatedCallback, null);
    }

    public void FireCasting(Vector3 motionFrom, Vector3 motionTo, float height, int chargingTier, bool useCooldown, bool useMp, ISkillCreatedCallback skillCreatedCallback, Action<ActiveSkill> onCreatedBeforeStart)
    {
        if (CanCast(NetworkAvatar, useCooldown, useMp) != ECanUseSkillResult.Succeeded)
            return;

        if (useCooldown)
        {
            // Ammo is taken once per cast, even when multiple cast creates several magics.
            currentAmmo--;

            if (currentAmmo < 0)
                currentAmmo = 0;
        }

        // An accumulator at 0 means no refill is in progress, so this cast starts the cycle and
        // refreshes the max ammo. Otherwise the running cycle keeps its start time.
        if (cooldownTimerLocal <= 0)
        {
            cooldownStartTime = ((PlayerSpawner.MultiplayerList.Count > 1) ? (float)NetworkTime.time : Time.time);


            if (ContainedMagic)
            {
                maxAmmo = ContainedMagic.ammo;

                int percentage = NetworkAvatar.GetCustomStat(ECustomStat.CooldownRecoverySpeed) + AdditionalcooldownRecoverySpeed;
                float mul = (100 + percentage) * 0.01f;

                cooldownTimeInThisCycle = ContainedMagic.cooldownTime / mul;
            }
            else
            {
                cooldownTimeInThisCycle = 10;
            }
        }

        int mutipleCast = 1;

        if (skillController != null)
        {
            mutipleCast = skillController.GetMultipleCastCount();
        }

        // Each creation in the coroutine pays its own MP. The coroutine carries on after this
        // method returns.
        if (mutipleCast > 1)
        {
            StartCoroutine(MultipleCreateMagic(mutipleCast, motionFrom, motionTo, height, chargingTier, useMp, onCreatedBeforeStart, skillCreatedCallback));
        }
        else
        {
            int cost = 0;
            // Under NOMAGICCOST, cost stays 0 and is passed to CreateMagic.
            if (useMp && NetworkAvatar.GetCustomStatUnsafe("NOMAGICCOST") <= 0)
            {
                cost = GetCost(NetworkAvatar, CurrentLevelToIdx());

                NetworkAvatar.UseMp(cost);
            }

            ActiveSkill createdMagic = CreateMagic(motionFrom, motionTo, height, chargingTier, cost, onCreatedBeforeStart);

            OnCreateMagic?.Invoke(this, createdMagic);

            if (skillCreatedCallback != null)
                skillCreatedCallback.OnSkillCreated(createdMagic);
        }

        // The dash starts at once, even while the coroutine is still creating casts. Casts that
        // skip the cooldown never dash.
        if (ContainedMagic.magicDashSpeed > 0 && useCooldown)
        {
            bool move = true;
            float finalAngle = ContainedMagic.magicDashAngle;

            switch (ContainedMagic.magicDashDirectionType)
            {
                case EAttackDashDirectionType.AimedDirection:
                    // The aimed dash adds the angle that GetAngle derives from the two motion
                    // points to the configured offset.
                    finalAngle += BratavexUtility.GetAngle(motionTo, motionFrom);
                    break;
                case EAttackDashDirectionType.InputDirection:
                    // With no input received the dash is cancelled. The angle is still computed
                    // but goes unused.
                    if (!NetworkAvatar.IsInputReceived)
                        move = false;
                    finalAngle += BratavexUtility.GetAngleFromVector(NetworkAvatar.Input);
                    break;
            }

            if (move)
            {
                Vector3 dashVector = BratavexUtility.GetVector3FromAngle(finalAngle) * ContainedMagic.magicDashSpeed;
                NetworkAvatar.SetAttackDash(dashVector, ContainedMagic.magicDashCurveType, ContainedMagic.magicDashTime);
            }
        }
    }

    private IEnumerator MultipleCreateMagic(int multipleCast, Vector3 motionFrom, Vector3 motionTo, float height, int chargingTier, bool useMp, Action<ActiveSkill> onCreatedBeforeStart, ISkillCreatedCallback skillCreatedCallback)
    {

        for (int i = 0; i < multipleCast; i++)
        {
            // An exception in one creation is swallowed, so the later casts still run. The wait
            // still follows each iteration.
            try
            {
                int cost = 0;
                if (useMp && NetworkAvatar.GetCustomStatUnsafe("NOMAGICCOST") <= 0)
                {
                    cost = GetCost(NetworkAvatar, CurrentLevelToIdx());

                    NetworkAvatar.UseMp(cost);
                }

                var createdMagic = CreateMagic(motionFrom, motionTo, height, chargingTier, cost, onCreatedBeforeStart);

                OnCreateMagic?.Invoke(this, createdMagic);

                if (skillCreatedCallback != null)
                    skillCreatedCallback.OnSkillCreated(createdMagic);
            }
            catch (Exception)
            { }

            yield return waitForSeconds;
        }
    }

    public ActiveSkill CreateMagic(Vector3 motionFrom, Vector3 motionTo, float height, int chargingTier, int cost, Action<ActiveSkill> onCreatedBeforeStart)
    {
        float damageFinalValue;

        // Non-attack magic gets a damage value of 1.
        if (CheckMagicIsAttackable())
            damageFinalValue = CalculateDamage(this);
        else
            damageFinalValue = 1;


        ActiveSkill magic = ActiveSkill.Pool.Spawn(ContainedMagic.magicPrefab, motionFrom);
        // The avatar's MPSKILLDAMAGE stat is passed into the magic with the other cast parameters.
        int mpSkillDamage = NetworkAvatar.GetCustomStatUnsafe("MPSKILLDAMAGE");
        magic.CreateMagic(this, ContainedMagic, CurrentLevelToIdx(), cost, chargingTier, NetworkAvatar, motionFrom, motionTo, height, mpSkillDamage, damageFinalValue);

        // The callback runs after CreateMagic and before StartMagic. Its exceptions are swallowed
        // so the magic still starts.
        try
        {
            onCreatedBeforeStart?.Invoke(magic);
        }
        catch (Exception e)
        { }

        magic.StartMagic();

        return magic;
    }

    public void AddCooldownBonus(float bonusRatio)
    {
        // With full ammo there is nothing to shorten.
        if (currentAmmo >= maxAmmo)
            return;

        // Example: an 8 s cycle with bonusRatio 0.25 gives 2 s. With the accumulator at 7 the
        // result caps at 8, so diff is 1. The start time moves back 1 s so the displayed ratio
        // agrees, and the next OnUpdate adds the charge.
        float bonusTime = cooldownTimeInThisCycle * bonusRatio;

        float after = Mathf.Min(cooldownTimerLocal + bonusTime, cooldownTimeInThisCycle);
        float diff = after - cooldownTimerLocal;
        cooldownTimerLocal = after;

        cooldownStartTime -= diff;
    }

    public override int GetSubIconCount()
    {
        return 1;
    }

    public override Sprite GetSubIconImage(ItemPosition pos, bool isInstance, int index)
    {
        return ContainedMagic.icon;
    }

    public override Vector2 GetSubIconImageOffset(int index)
    {
        return new Vector2(0f, 2.5f);
    }

    [Header("퀵슬롯 바인딩 관련")]
    public bool autoBindQuickSlotClientside = true;

    public int GetCost(UnitAvatar avatar, int idx, bool ignoreAvatarStatus = false)
    {
        // AdditionalCost is a percentage added to the base cost.
        int percentage = AdditionalCost;
        // The level index is clamped into the per-level cost array.
        float original = ContainedMagic.mpCostsByLevel.SafeRandomAccess(idx, ArrayExtensions.ERandomAccessType.Clamp);

        if (avatar && !ignoreAvatarStatus)
        {
            if (avatar.GetCustomStatUnsafe("NOMAGICCOST") > 0)
                return 0;

            if (avatar.GetCustomStatUnsafe("PARTYBUFF") > 0)
            {
                if (ContainedMagic.magicPrefab.GetComponent<ActiveSkill_Buff>())
                {
                    // Under PARTYBUFF, buff magics cost 50% more.
                    original = original + original * 0.5f;
                }
            }

            int decreased = avatar.GetCustomStatUnsafe("MAGICCOSTREDUCE");
            if (decreased != 0)
                percentage -= decreased;  //-= 100이면 0이됨
        }

        // A total of -100% or lower makes the cast free.
        if (percentage <= -100)
            return 0;

        // Example: base 20 with AdditionalCost 10 and MAGICCOSTREDUCE 30 gives -20%, so the cost
        // is 20 - 4 = 16.
        return Mathf.RoundToInt(original + original * (percentage / 100f));
    }

}
