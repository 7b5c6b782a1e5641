/*
 * Runs a server-side recharge timer for a charm effect and raises damage events when the charge is
 * spent. Update advances the timer only while an avatar is set, the effect is enabled and no
 * charge is ready. When the timer completes, Update marks the charge available, recomputes the
 * duration, spawns the ready effect and updates the HUD entry that EnableEffect created.
 * ActivateChargingCharm spends the charge, derives elemental and MP damage from Frost Relic stats,
 * raises OnFire and OnFireGlobal, and then calls UpdateChargeTime. UpdateChargeTime copies the
 * duration into SyncVars, which GetChargeTimer reads on clients.
 */
using Mirror;
using System.Collections;
using UnityEngine;

public class ChargingCharm : NetworkBehaviour
{
    public const int MPCost = 4;

    [Header("얼음무구")] private UnitAvatar avatar;
    public string hudId = "???";
    /// <summary>
    /// EnableEffect sets a fresh GUID here. Update, DisableEffect and the HUD calls all address the
    /// HUD entry by this id, so SetAvatar and EnableEffect must run before anything touches the
    /// HUD.
    /// </summary>
    private string enabledEffectHUDId = "???";

    public bool isEffectEnabled = false;
    [Header("비어있으면 알아서 아티팩트 위치에 띄움")] public Transform fxPosition;
    public GameObject chargeCompleteFxPrefab;

    /// <summary>
    /// This stays false until the first UpdateChargeTime call, and until then GetChargeTimer
    /// returns defaultChargeTimer.
    /// </summary>
    [SyncVar] public bool calculatedChargeTimer = false;

    public float defaultChargeTimer = 10f;

    /// <summary>
    /// Clients read this synced copy of chargeTimer.time, because they have no live timer state.
    /// GetChargeTimer reads it off the server.
    /// </summary>
    [SyncVar] public float curChargeTimerClientside = 0f;

    /// <summary>
    /// This duration of 10 applies, whatever defaultChargeTimer holds, until UpdateChargeTime first
    /// overwrites it.
    /// </summary>
    private Timer chargeTimer = new Timer(10);

    /// <summary>
    /// Update sets this when the charge completes, and ActivateChargingCharm clears it. While it is
    /// true, Update stops advancing the timer.
    /// </summary>
    public bool isAvailable = false;

    /// <summary>
    /// These flags choose which haste stats UpdateChargeTime adds. ignoreCooldownBonus overrides
    /// both and forces the total to zero.
    /// </summary>
    public bool airSlashCooldownBonus = false;
    public bool voluspaCooldownBonus = false;
    public bool ignoreCooldownBonus = false;

    public string EnabledEffectHUDId => enabledEffectHUDId;


    [ServerCallback]
    private void Update()
    {
        if (!NetworkServer.active)
        {
            return;
        }

        if (avatar == null)
        {
            return;
        }

        if (!isEffectEnabled)
        {
            return;
        }

        if (!isAvailable)
        {
            var cdr = avatar.GetCustomStatUnsafe("CHARGINGCHARMBONUS");
            // CHARGINGCHARMBONUS speeds up the timer itself as a percentage. With a value of 50
            // and a 0.02 s frame, the timer advances 0.03 s, so a 10 s charge fills in about 6.7
            // s. This is separate from the haste stats, which shorten the duration in
            // UpdateChargeTime.
            var deltaTime = Time.deltaTime * (1 + cdr * 0.01f);

            if (chargeTimer.Update(deltaTime))
            {
                isAvailable = true;
                // The duration is recomputed from the current haste stats, so stat changes made
                // during the charge are picked up.
                UpdateChargeTime();
                RpcAvailable();
                avatar.SetEffectHUDFlash(enabledEffectHUDId);
                avatar.SetEffectHUDFillAmount(enabledEffectHUDId, 0);
            }
            else
            {
                avatar.SetEffectHUDFillAmount(enabledEffectHUDId, 1 - chargeTimer.Ratio);
            }
        }
    }

    public void SetAvatar(UnitAvatar avatar)
    {
        this.avatar = avatar;
    }

    public void EnableEffect()
    {
        isEffectEnabled = true;
        enabledEffectHUDId = System.Guid.NewGuid().ToString();
        avatar.CreateEffectHUD(hudId, enabledEffectHUDId);
    }

    public void DisableEffect()
    {
        isEffectEnabled = false;
        avatar.DestroyEffectHUD(enabledEffectHUDId);
        enabledEffectHUDId = "";
    }

    private void RpcAvailable()
    {
        // The effect spawns at the avatar's position when no fxPosition is assigned.
        var fxPos = avatar.transform.position;
        if (fxPosition != null)
        {
            fxPos = fxPosition.position;
        }

        var spriteFx = SpriteFx.Pool.Spawn(chargeCompleteFxPrefab, fxPos);
        spriteFx.SetBodyYPos(0.33f);
    }

    /// <summary>
    /// Because this event is static, subscribers hear every avatar's charm fire. The instance event
    /// OnFire carries this charm's damage parameters.
    /// </summary>
    public static event System.Action<UnitAvatar> OnFireGlobal;

    public event System.Action<int /* MP Cost */, float /* DMG Multiplier */, float /* (Elemental) DMG Multiplier */,
        float /* MP DMG */, bool /* CanRetriggerFrostRelic */, string /* parameter */> OnFire;


    [Server]
    public void ActivateChargingCharm(float damageMultiplier = 1f, bool canRetrigger = true, string parameter = "")
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void ChargingCharm::ActivateChargingCharm(System.Single,System.Boolean,System.String)' called when server was not active");
            return;
        }

        // Only a fully charged charm fires here. The NoCount variant skips this check.
        if (!isAvailable)
        {
            return;
        }

        if (avatar.IsDead)
        {
            return;
        }

        float elementalDamageMultiplier = 1;

        // The Frost Relic MP bonus spends MPCost and compounds two percentages. With
        // FROSTRELICMPDAMAGE 30 and MPSKILLDAMAGE 20, the multiplier goes from 1 to 1.3, then to
        // 1.3 × 1.2 = 1.56. Without enough MP, the multiplier stays 1 and no MP is spent.
        var frostRelicMP = avatar.GetCustomStatUnsafe("FROSTRELICMPDAMAGE");
        if (frostRelicMP > 0)
        {
            if (avatar.MP >= MPCost)
            {
                avatar.UseMp(MPCost);
                elementalDamageMultiplier += elementalDamageMultiplier * (frostRelicMP * 0.01f);

                // MP Skill Damage가 Frost Relic 얼음/번개 추가 데미지에 추가로!
                var mpSkillDamage = avatar.GetCustomStatUnsafe("MPSKILLDAMAGE");
                elementalDamageMultiplier += elementalDamageMultiplier * (mpSkillDamage * 0.01f);
            }
        }

        float mpDamage = 0;
        // This is a second, independent MP spend, so with both stats present one fire costs 2 ×
        // MPCost. The MP check here sees the value after the first spend: with 6 MP, the first
        // block spends 4 and this block is skipped.
        var frostRelicMPMaxMPDamage = avatar.GetCustomStatUnsafe("FROSTRELICMPMAXMPDAMAGE");
        if (frostRelicMPMaxMPDamage > 0)
        {
            if (avatar.MP >= MPCost)
            {
                avatar.UseMp(MPCost);
                int basicMP = KeywordDatabase.GetConstValue("PLAYERDEFAULTMP"); // 플레이어 MP 기본 값
                // Only MP above the player default counts. For example, MaxMp 80 over a default of
                // 50 gives 30, and MPSKILLDAMAGE 20 raises that to 36. A MaxMp below the default
                // clamps to 0.
                var remaining = avatar.MaxMp - basicMP;
                if (remaining < 0)
                {
                    remaining = 0;
                }

                mpDamage = remaining;

                var mpSkillDamage = avatar.GetCustomStatUnsafe("MPSKILLDAMAGE");
                mpDamage += mpDamage * (mpSkillDamage * 0.01f);
            }
        }

        // The value 1 + CHARGINGCHARMAMPLIFY is passed as OnFire's first int argument.
        var chargingCharmAmplify = 1 + avatar.GetCustomStatUnsafe("CHARGINGCHARMAMPLIFY");

        // The charge is cleared before the events are raised. A handler that calls
        // ActivateChargingCharm again therefore returns at the availability check instead of
        // firing twice.
        isAvailable = false;
        OnFire?.Invoke(chargingCharmAmplify, damageMultiplier, elementalDamageMultiplier, mpDamage, canRetrigger, parameter);
        OnFireGlobal?.Invoke(avatar);
        UpdateChargeTime();
    }

    #region look

    /// <summary>
    /// This sends the same payload as ActivateChargingCharm, but it neither checks nor clears
    /// isAvailable. CalculateRetriggerCoroutine uses it for retriggers.
    /// </summary>
    [Server]
    public void ActivateChargingCharmNoCount(float damageMultiplier, bool canRetrigger = true, string parameter = "")
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void ChargingCharm::ActivateChargingCharmNoCount(System.Single,System.Boolean,System.String)' called when server was not active");
            return;
        }

        if (avatar.IsDead)
        {
            return;
        }

        float elementalDamageMultiplier = 1;

        var frostRelicMP = avatar.GetCustomStatUnsafe("FROSTRELICMPDAMAGE");
        if (frostRelicMP > 0)
        {
            if (avatar.MP >= MPCost)
            {
                avatar.UseMp(MPCost);
                elementalDamageMultiplier += elementalDamageMultiplier * (frostRelicMP * 0.01f);

                // MP Skill Damage가 Frost Relic 얼음/번개 추가 데미지에 추가로!
                var mpSkillDamage = avatar.GetCustomStatUnsafe("MPSKILLDAMAGE");
                elementalDamageMultiplier += elementalDamageMultiplier * (mpSkillDamage * 0.01f);
            }
        }

        float mpDamage = 0;
        var frostRelicMPMaxMPDamage = avatar.GetCustomStatUnsafe("FROSTRELICMPMAXMPDAMAGE");
        if (frostRelicMPMaxMPDamage > 0)
        {
            if (avatar.MP >= MPCost)
            {
                avatar.UseMp(MPCost);

                // The base MP here is the literal 50, not the PLAYERDEFAULTMP constant that
                // ActivateChargingCharm reads.
                var remaining = avatar.MaxMp - 50;
                if (remaining < 0)
                {
                    remaining = 0;
                }

                mpDamage = remaining;

                var mpSkillDamage = avatar.GetCustomStatUnsafe("MPSKILLDAMAGE");
                mpDamage += mpDamage * (mpSkillDamage * 0.01f);
            }
        }

        // Charm Effect Amplify
        var chargingCharmAmplify = 1 + avatar.GetCustomStatUnsafe("CHARGINGCHARMAMPLIFY");

        OnFire?.Invoke(chargingCharmAmplify, damageMultiplier, elementalDamageMultiplier, mpDamage, canRetrigger, parameter);
        OnFireGlobal?.Invoke(avatar);
        UpdateChargeTime();
    }

    [Server]
    public IEnumerator CalculateRetriggerCoroutine(float damageMultiplier)
    {
        // The roll waits 0.22 s, so a retrigger lands after the original fire. Callers run this as
        // a coroutine.
        yield return new WaitForSeconds(0.22f);

        var retriggerAttackSpeedRatio = avatar.GetCustomStatUnsafe("CHARGINGCHARMRETRIGGERBYATTACKSPEED");
        if (retriggerAttackSpeedRatio > 0)
        {
            var attackSpeed = avatar.GetCustomStatUnsafe("ATTACKSPEED");
            if (attackSpeed > 0)
            {
                var denom = KeywordDatabase.GetConstValue("chargingCharmRetriggerByAttackSpeed");
                // The arithmetic is integer. Attack speed 150 with a denominator of 100 and a
                // ratio of 20 gives 150 / 100 = 1, times 20 = 20, which is a 20% chance. Any
                // attack speed below the denominator gives 0.
                int chance = attackSpeed / denom * retriggerAttackSpeedRatio;
                // The int overload excludes 100, so rolls run from 0 to 99, and a chance of 100 or
                // more always triggers.
                int randomValue = Random.Range(0, 100);

                if (randomValue < chance)
                {
                    // The echo fires with canRetrigger set to false.
                    ActivateChargingCharmNoCount(damageMultiplier, false);
                }
            }
        }
    }

    [Server]
    public void AddTimer(float t)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void ChargingCharm::AddTimer(System.Single)' called when server was not active");
            return;
        }

        chargeTimer.AddTimer(t);
    }

    [Server]
    public void ResetTimer()
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void ChargingCharm::ResetTimer()' called when server was not active");
            return;
        }

        // This sets the timer's ratio to 0 and leaves the duration and isAvailable unchanged.
        chargeTimer.Ratio = 0f;
    }

    [Server]
    public void UpdateChargeTime()
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void ChargingCharm::UpdateChargeTime()' called when server was not active");
            return;
        }

        // Haste stats add together. AIRSLASHHASTE 25 plus VOLUSPAHASTE 25 gives 50, which turns a
        // 10 s default into 10 / 1.5 ≈ 6.67 s. A negative total lengthens the charge: -50 gives 20
        // s.
        var cdr = 0;

        if (airSlashCooldownBonus)
        {
            cdr += avatar.GetCustomStatUnsafe("AIRSLASHHASTE");
        }

        if (voluspaCooldownBonus)
        {
            cdr += avatar.GetCustomStatUnsafe("VOLUSPAHASTE");
        }

        if (ignoreCooldownBonus)
        {
            cdr = 0;
        }

        if (cdr != 0)
        {
            chargeTimer.time = defaultChargeTimer / (1f + cdr * 0.01f);
        }
        else
        {
            chargeTimer.time = defaultChargeTimer;
        }


        // This lower bound keeps large haste values from pushing the duration below 0.1 s.
        if (chargeTimer.time < 0.1f)
        {
            chargeTimer.time = 0.1f;
        }

        // Setting both SyncVars switches clients from defaultChargeTimer to the computed value.
        calculatedChargeTimer = true;
        curChargeTimerClientside = chargeTimer.time;
    }

    public float GetChargeTimer()
    {
        if (!calculatedChargeTimer)
        {
            return defaultChargeTimer;
        }

        if (isServer)
        {
            return chargeTimer.time;
        }
        else
        {
            return curChargeTimerClientside;
        }
    }

    #endregion
}
