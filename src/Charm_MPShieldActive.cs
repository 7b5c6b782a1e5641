/*
 * Grants the owning avatar a timed shield when the charm is cast, limited to one charge that comes
 * back after a cooldown. The server runs all shield state in Update. It counts down the shield
 * time, refills the charge from coolDownTimer, and adds or removes the "MPSHIELD" custom stat in
 * matched pairs. The SyncVars carry the charge flag, the activation timestamp and the active flag
 * to clients. Clients use them to compute cooldown progress from network time, and the
 * isShieldActive hook attaches or clears the looping effect.
 */
using UnityEngine;
using Steamworks;
using System.Net.Sockets;
using System;
using Mirror;
using TMPro;
using Cysharp.Threading.Tasks;
using UnityEngine.Rendering.Universal;

public class Charm_MPShieldActive : Charm_Active
{
    /// <summary>
    /// Cooldown length for the single charge. The server ticks it only while the charge is spent.
    /// </summary>
    public Timer coolDownTimer = new Timer(10);
    /// <summary>
    /// Network time when the charge was last spent. Clients measure cooldown progress from it, and
    /// CooldownDecrease moves it back.
    /// </summary>
    [SyncVar] public float estimatedRestoreChanceTime;

    /// <summary>
    /// True while a charge is available. ActivateShield spends it.
    /// </summary>
    [SyncVar] public bool chance = true;
    [SyncVar(hook = nameof(OnShieldActiveChangedClientside))] public bool isShieldActive;

    public float shieldDuration = 4f;
    public GameObject activateFxPrefab;
    public GameObject loopFxPrefab;
    public FMODUnity.EventReference activateSoundEvent;

    [Header("Duration HUD")]
    public string durationHudId = "MPSHIELD";

    /// <summary>
    /// Server-side seconds left on the shield. Each activation resets it to shieldDuration, so
    /// recasting while active refreshes the duration.
    /// </summary>
    private float shieldRemainTime;
    /// <summary>
    /// Per-activation id of the duration HUD. It is empty while no HUD exists.
    /// </summary>
    private string activeEffectHUDId = "";
    private SpriteFx curLoopFx;

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        return new Loc.KeywordValue[] {
            new Loc.KeywordValue("TIME", shieldDuration.ToString("0.#")),
            new Loc.KeywordValue("COOLTIME", coolDownTimer.time.ToString("0.#"))
        };
    }

    protected override void Update()
    {
        base.Update();

        // This runs on server and clients alike, so a loop effect that is missing while the shield
        // is flagged active is spawned again.
        if (isShieldActive && curLoopFx == null)
            AttachLoopFx();

        if (!isServer)
            return;

        // The cooldown advances only while the charge is spent. The charge returns when the
        // timer's Update reports completion.
        if (!chance && coolDownTimer.Update(Time.deltaTime))
            chance = true;

        if (isShieldActive)
        {
            shieldRemainTime -= Time.deltaTime;

            if (shieldRemainTime <= 0f)
            {
                DeactivateShield();
                // Returning here skips the HUD fill, because deactivation has just cleared the HUD
                // id.
                return;
            }

            // The fill rises as time runs out. With a 4 s duration and 1 s left it is 1 - 0.25 =
            // 0.75.
            if (NetworkAvatar && !string.IsNullOrEmpty(activeEffectHUDId))
                NetworkAvatar.SetEffectHUDFillAmount(activeEffectHUDId, 1f - Mathf.Clamp01(shieldRemainTime / shieldDuration));
        }
    }

    public override float GetCooldownTime(out bool changeByLevel, int level, int virtualLevelOffset)
    {
        changeByLevel = false;
        return coolDownTimer.time;
    }

    public override float GetCooldownRatio()
    {
        // The server reads the timer directly. Clients have only the synced timestamp.
        if (isServer)
            return chance ? 0f : 1f - coolDownTimer.Ratio;

        if (chance)
            return 0f;

        // Example with a 10 s cooldown spent at time 100 and now at 103: elapsed is 3, so the
        // ratio is 1 - 0.3 = 0.7.
        float elapsed = (float)NetworkTime.time - estimatedRestoreChanceTime;
        return 1f - Mathf.Clamp01(elapsed / coolDownTimer.time);
    }

    public override void CooldownDecrease(float ratio)
    {
        float usedRatio = ratio;

        // usedRatio is the part of the decrease that fits before the timer completes. With Ratio
        // 0.8 and ratio 0.5 it is 0.3, so a 10 s cooldown shifts the client estimate back 3 s.
        if (coolDownTimer.Ratio + ratio > 1f)
            usedRatio -= (coolDownTimer.Ratio + ratio - 1f);

        coolDownTimer.Ratio += ratio;
        estimatedRestoreChanceTime -= usedRatio * coolDownTimer.time;
    }

    protected override void FireCastingServer(Vector3 aimedPosition, UnitAvatar aimedTarget)
    {
        base.FireCastingServer(aimedPosition, aimedTarget);
        ActivateShield();
    }

    private void ActivateShield()
    {
        if (!chance || NetworkAvatar == null || NetworkAvatar.IsDead)
            return;

        chance = false;
        estimatedRestoreChanceTime = (float)NetworkTime.time;

        // The stat and HUD are added only when the shield turns on. A refresh while active keeps
        // the stat at a single +1, which DeactivateShield removes.
        if (!isShieldActive)
        {
            isShieldActive = true;
            NetworkAvatar.AddCustomStatUnsafe("MPSHIELD", 1);
            AttachLoopFx();

            activeEffectHUDId = Guid.NewGuid().ToString();
            NetworkAvatar.CreateEffectHUD(durationHudId, activeEffectHUDId);
        }

        shieldRemainTime = shieldDuration;
        // Plays the burst effect and sound on clients on every activation, including refreshes.
        RpcActivateFx();
    }

    private void DeactivateShield()
    {
        // This guard keeps the stat decrement paired with the earlier increment.
        if (!isShieldActive)
            return;

        isShieldActive = false;
        shieldRemainTime = 0f;

        if (NetworkAvatar)
            NetworkAvatar.AddCustomStatUnsafe("MPSHIELD", -1);

        ClearLoopFx();

        if (NetworkAvatar && !string.IsNullOrEmpty(activeEffectHUDId))
            NetworkAvatar.DestroyEffectHUD(activeEffectHUDId);

        activeEffectHUDId = "";
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();

        // Only the server owns the shield state. Clients follow through the isShieldActive hook.
        if (isServer)
            DeactivateShield();
    }

    [ClientRpc]
    public void RpcActivateFx()
    {
        if (NetworkAvatar == null)
            return;

        if (!activateSoundEvent.IsNull)
            FMODUnity.RuntimeManager.PlayOneShot(activateSoundEvent, NetworkAvatar.transform.position);

        if (activateFxPrefab)
            SpriteFx.Pool.Spawn(activateFxPrefab, NetworkAvatar.transform.position + Vector3.down * 0.0001f);
    }

    /// <summary>
    /// Mirror calls this on clients when the synced isShieldActive value changes.
    /// </summary>
    private void OnShieldActiveChangedClientside(bool oldValue, bool newValue)
    {
        if (newValue)
            AttachLoopFx();
        else
            ClearLoopFx();
    }

    private void AttachLoopFx()
    {
        if (!loopFxPrefab || NetworkAvatar == null)
            return;

        // Clearing first keeps at most one loop effect per charm.
        ClearLoopFx();

        curLoopFx = SpriteFx.Pool.Spawn(loopFxPrefab, NetworkAvatar.transform.position);
        if (curLoopFx)
        {
            curLoopFx.SetParent(NetworkAvatar.transform);
            curLoopFx.SetBodyYPos(NetworkAvatar.TopdownActor ? NetworkAvatar.TopdownActor.CenterYPos : 0f);
        }
    }

    private void ClearLoopFx()
    {
        // Only an instance still reported as spawned is despawned. The reference is dropped in
        // either case.
        if (curLoopFx && curLoopFx.IsSpawned)
            curLoopFx.Despawn();

        curLoopFx = null;
    }
}
