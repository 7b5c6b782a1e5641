/*
 * An ice bow charm floats after its avatar, stocks arrows on the server over time, and fires them
 * in bursts when its charging charm fires. The server adds one arrow per reload period while no
 * burst is running, up to arrowReloadLimit, and syncs the count, the firing flag and the aiming
 * angle to clients. FireCastingServer checks readiness, picks a target point and activates
 * chargingCharm; Fire, subscribed to chargingCharm.OnFire while the effect is enabled, starts
 * FireCoroutine, which spends the stock one arrow at a time through FireArrow. Clients play bow
 * animations from ClientRpc triggers and rotate the bow from the synced angle.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using TMPro;
using System;
using System.Linq;
using System.Runtime.InteropServices;
public class Charm_IceBow : Charm_Active, IAttackableCharm
{
    [Header("Bow")]
    public Animator2D_Basic bowAnimator;
    public Animator2D_Basic bowAnimator_Flame;
    public GameObject bulletPrefab;
    public GameObject bulletPrefab_Flame;
    public float defaultDamage = 10;
    /// <summary>
    /// Percent of the avatar's ice bow (or flame) damage stat added per level index. GetDamage and
    /// BuildKeywords scale that stat by it.
    /// </summary>
    public float[] damagePercentByLevel = new float[] { 30, 60, 90, 120, 150 };
    public string damageId = "Charm_IceBow";
    public float fireInterval = 0.1f;
    public float arrowReloadTime = 0.5f;
    public int arrowReloadLimit = 6;

    [SyncVar]
    public bool arrowFiring = false;

    /// <summary>
    /// Property setters go through GeneratedSyncVarSetter with a separate dirty bit per field.
    /// Server code assigns these Network properties instead of the raw fields so that the change is
    /// replicated.
    /// </summary>
    public bool NetworkarrowFiring
    {
        get => arrowFiring;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref arrowFiring, 65536uL, null);
    }

    /// <summary>
    /// The hook runs when the value changes, keeping the UI text and the server-side effect HUD in
    /// line with the stock.
    /// </summary>
    [SyncVar(hook = nameof(HookReadyArrowCount))]
    public int readyArrowCount = 0;

    public int NetworkreadyArrowCount
    {
        get => readyArrowCount;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref readyArrowCount, 131072uL, HookReadyArrowCount);
    }

    Timer arrowReloadTimer = new Timer(0.5f);
    /// <summary>
    /// Arrow count at the start of the last full burst, read by the non-retrigger path of
    /// FireCoroutine to know how many arrows to fire again.
    /// </summary>
    int previousReadyArrowCount = 0;
    
    [SyncVar]
    public short arrowAimingAngle = 0;

    public short NetworkarrowAimingAngle
    {
        get => arrowAimingAngle;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref arrowAimingAngle, 262144uL, null);
    }

    /// <summary>
    /// Only written on the server, in FireCastingServer; the bow aims at it during a burst.
    /// </summary>
    Vector3 arrowAnimingTargetPos = Vector3.zero;

    [Header("UI")]
    public TMP_Text arrowCountText;

    [Header("Charging Charm")]
    public ChargingCharm chargingCharm;

    public Trigger fireAnimationTrigger = new Trigger();
    public Trigger fireEndAnimationTrigger = new Trigger();

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string percentText;
        if (showAllLevel)
            percentText = damagePercentByLevel.SafeRandomAccess(0, ArrayExtensions.ERandomAccessType.Clamp).ToString() + "→" + damagePercentByLevel.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp).ToString();
        else
            percentText = damagePercentByLevel.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp).ToString();
        // With an avatar, the damage uses the fire or ice stat depending on FROSTRELICFLAME.
        // Example: defaultDamage 10, stat 50, level index 0 (30%) gives 10 + 50 × 0.3 = 25.
        // FROSTRELICDAMAGE is not applied here, unlike GetDamage. The "#" format renders a zero
        // value as an empty string.
        if (avatar && !ignoreAvatarStatus)
        {
            bool isFlame = (avatar.GetCustomStatUnsafe("FROSTRELICFLAME") > 0);
            float final = defaultDamage + avatar.GetCustomStat(isFlame ? ECustomStat.IceBowFlameAddDamagePercent : ECustomStat.IceBowAddDamagePercent) * (damagePercentByLevel.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp) / 100f);
            return new Loc.KeywordValue[] { new Loc.KeywordValue("PERCENT", percentText, GetPositiveColor(virtualLevelOffset)),
            new Loc.KeywordValue("ELEMENTALDAMAGE", isFlame ? "<tag=FireDamage>" : "<tag=IceDamage>"),
            new Loc.KeywordValue("DEF_DMG", defaultDamage.ToString("#.#")),
            new Loc.KeywordValue("DAMAGE", final.ToString("#"), GetPositiveColor(virtualLevelOffset)),
            new Loc.KeywordValue("RELOADTIME", arrowReloadTime.ToString("0.0")),
            new Loc.KeywordValue("MAX", arrowReloadLimit.ToString())};
        }
        else
        {
            return new Loc.KeywordValue[] { new Loc.KeywordValue("PERCENT", percentText, GetPositiveColor(virtualLevelOffset)), 
                new Loc.KeywordValue("ELEMENTALDAMAGE", "<tag=IceDamage>"),
                new Loc.KeywordValue("DEF_DMG", defaultDamage.ToString("#.#")),
                new Loc.KeywordValue("DAMAGE", defaultDamage.ToString("#"), GetPositiveColor(virtualLevelOffset)),
            new Loc.KeywordValue("RELOADTIME", arrowReloadTime.ToString("0.0")),
            new Loc.KeywordValue("MAX", arrowReloadLimit.ToString())};
        }
    }
    protected override Loc.KeywordValue[] BuildActiveKeywords(int level, int virtualLevelOffset)
    {
        // Adds reload time and maximum arrow count to the base keywords.
        return new List<Loc.KeywordValue>(base.BuildActiveKeywords(level, virtualLevelOffset)) { new Loc.KeywordValue("RELOADTIME", arrowReloadTime.ToString("0.0")), new Loc.KeywordValue("MAX", arrowReloadLimit.ToString()) }.ToArray();
    }

    void Start()
    {
        // One transition list drives both the ice and the flame animator, so either bow follows
        // the same IDLE → READY → FIRE → FIRE_END cycle. READY falls back to IDLE only when no
        // burst is running and the stock is empty.
        var transitions = new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "READY", new FSMTransitionCriteria(() => { return readyArrowCount > 0; }), false),
            new FSMTransitionMetadata("READY", "FIRE", new FSMTransitionCriteria(() => { return fireAnimationTrigger.IsTriggered(); }), false),
            new FSMTransitionMetadata("READY", "FIRE_END", new FSMTransitionCriteria(() => { return fireEndAnimationTrigger.IsTriggered(); }), false),
            new FSMTransitionMetadata("FIRE", "FIRE", new FSMTransitionCriteria(() => { return fireAnimationTrigger.IsTriggered(); }), false),
            new FSMTransitionMetadata("FIRE", "FIRE_END", new FSMTransitionCriteria(() => { return fireEndAnimationTrigger.IsTriggered(); }), false),
            new FSMTransitionMetadata("FIRE", "READY", new FSMTransitionCriteria(() => { return true; }), true),
            new FSMTransitionMetadata("FIRE_END", "IDLE", new FSMTransitionCriteria(() => { return true; }), true),
            new FSMTransitionMetadata("READY", "IDLE", new FSMTransitionCriteria(() => { return !arrowFiring && readyArrowCount == 0; }), false)
        };
        bowAnimator.SetTransition(transitions);
        bowAnimator_Flame.SetTransition(transitions);
    }
    protected override void OnConnected(int instanceID)
    {
        base.OnConnected(instanceID);
        chargingCharm.SetAvatar(NetworkAvatar);
    }
    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        // Places the bow at a random point within one unit of the avatar; OnUpdate then pulls it
        // into position.
        transform.position = NetworkAvatar.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle;
        // The handlers added here are removed in OnDisabledEffect, so enable and disable must
        // alternate or Fire and the teleport handler would run twice.
        NetworkAvatar.OnSetPositionServerside += OnSetPositionServerside;
        arrowReloadTimer.time = arrowReloadTime;
        arrowReloadTimer.Ratio = 0;
        
        chargingCharm.EnableEffect();
        chargingCharm.OnFire += Fire;

        // Shows the bow that matches the avatar's current element; Update_Client switches it later
        // if the stat changes.
        var isFlame = (NetworkAvatar.GetCustomStatUnsafe("FROSTRELICFLAME") > 0);
        bowAnimator.gameObject.SetActive(!isFlame);
        bowAnimator_Flame.gameObject.SetActive(isFlame);
    }
    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        // Parks the bow far outside the play area while disabled.
        transform.position = new Vector3(-9999, -9999, 0);
        NetworkAvatar.OnSetPositionServerside -= OnSetPositionServerside;

        chargingCharm.DisableEffect();
        chargingCharm.OnFire -= Fire;

    }
    public override void OnCharmEffectRefreshed()
    {
        base.OnCharmEffectRefreshed();

        if (isServer)
        {
            chargingCharm.UpdateChargeTime();
        }
    }

    /// <summary>
    /// Only teleports snap the bow next to the avatar. Ordinary moves are followed smoothly in
    /// OnUpdate.
    /// </summary>
    void OnSetPositionServerside(Vector3 position, bool teleport)
    {
        if (teleport)
        {
            transform.position = position + (Vector3)UnityEngine.Random.insideUnitCircle;
        }
    }
    protected override void OnUpdate()
    {
        base.OnUpdate();

        // The target point sits one avatar-scale unit opposite its x scale. Moving by gap × 5 ×
        // deltaTime closes about 8% of the gap per frame at 60 fps. This part runs on server and
        // clients alike.
        var currentPos = NetworkAvatar.transform.position - transform.position + new Vector3(-NetworkAvatar.transform.localScale.x, 0, 0);
        transform.position += currentPos * 5.0f * Time.deltaTime;
        
        if (!isServer)
            return;

        if (!arrowFiring)
        {
            // Reloading pauses during a burst and stops at arrowReloadLimit.
            if (readyArrowCount < arrowReloadLimit)
            {
                // A positive charging bonus shortens the reload. Example: 0.5 s with bonus 25
                // becomes 0.5 / 1.25 = 0.4 s. Negative bonuses leave the base time.
                var charmBonus = NetworkAvatar.GetCustomStatUnsafe("CHARGINGCHARMBONUS");
                if (charmBonus >= 0)
                    arrowReloadTimer.time = arrowReloadTime / (1.0f + charmBonus * 0.01f);
                else
                    arrowReloadTimer.time = arrowReloadTime;
                var timerOver = arrowReloadTimer.Update(Time.deltaTime);
                if (timerOver)
                    NetworkreadyArrowCount = readyArrowCount + 1;
            }
        }
    }
    void Fire(int fireCount, float damageMultiplier, float mpBonus, float mpDamage_MaxMP, bool canRetrigger, string parameter)
    {
        StartCoroutine(FireCoroutine(fireCount, damageMultiplier, mpBonus, mpDamage_MaxMP, canRetrigger, parameter));
    }
    IEnumerator FireCoroutine(int fireCount, float damageMultiplier, float mpBonus, float mpDamage_MaxMP, bool canRetrigger, string parameter)
    {
        int arrowCount;
        // The true path spends the whole stock. Example with 3 arrows and fireInterval 0.1: shots
        // at 0, 0.1 and 0.2 s, the count goes 3 → 2 → 1 → 0, and the last shot sends the fire-end
        // animation instead of the fire animation. With 0 arrows nothing is fired and no animation
        // is sent.
        if (canRetrigger)
        {
            NetworkarrowFiring = true;
            arrowCount = readyArrowCount;
            previousReadyArrowCount = readyArrowCount;
            // Restarts the reload progress so the stock rebuilds from zero after the burst.
            arrowReloadTimer.Ratio = 0;

            for (int i =0; i< arrowCount; ++i) 
            {
                if(i != 0)
                    yield return new WaitForSeconds(fireInterval);

                FireArrow(fireCount, damageMultiplier, mpBonus, mpDamage_MaxMP, arrowAnimingTargetPos);
                chargingCharm.ResetTimer();

                if (i == arrowCount - 1)
                    RpcFireEndAnimation();
                else
                    RpcFireAnimation();
                
                NetworkreadyArrowCount = readyArrowCount - 1;
            }
            yield return new WaitForSeconds(0.1f);
            // The count is forced to zero after a short pause, whatever the loop left, before
            // reloading resumes.
            NetworkreadyArrowCount = 0;
            NetworkarrowFiring = false;

            if (canRetrigger)
            {
                yield return chargingCharm.CalculateRetriggerCoroutine(damageMultiplier);
            }
        }
        else
        {
            // 화살 연발 도중 중복 발동 처리
            var mousePos = NetworkAvatar.AimedPosition;
            // Target search: nearest target within 16 of the aimed point, otherwise nearest within
            // 16 of the avatar, otherwise the aimed point itself.
            var targetPos = (Vector3)mousePos;
            var targetTransform = PlayerInputController.SearchTargetNearestPoint(NetworkAvatar, mousePos, 16.0f);
            if (targetTransform != null)
            {
                targetPos = targetTransform.transform.position;
            }
            else
            {
                targetTransform = PlayerInputController.SearchTargetNearestPoint(NetworkAvatar, NetworkAvatar.transform.position, 16.0f);
                if (targetTransform != null)
                {
                    targetPos = targetTransform.transform.position;
                }
            }
            arrowCount = 0;
            // Fires as many arrows as the last full burst held, independent of the current stock,
            // and sends no animation RPCs.
            while (arrowCount < previousReadyArrowCount)
            {
                if (arrowCount != 0)
                    yield return new WaitForSeconds(fireInterval);

                FireArrow(fireCount, damageMultiplier, mpBonus, mpDamage_MaxMP, targetPos);
                chargingCharm.ResetTimer();
                // Decrements per arrow but never below zero, since the count may already have
                // been reset when the burst ended.
                NetworkreadyArrowCount = Mathf.Max(0, readyArrowCount - 1);
                arrowCount++;
            }
        }
    }
    void FireArrow(int fireCount, float damageMultiplier, float mpBonus, float mpDamage_MaxMP, Vector3 targetPosition)
    {
        // Per-arrow damage is the base multiplied by damageMultiplier and mpBonus, with the max-MP
        // damage added afterwards as a flat amount.
        var damage = CalculateDamage(this);
        damage *= damageMultiplier;
        damage *= mpBonus;
        damage += mpDamage_MaxMP;
        var arrowVector = targetPosition - bowAnimator.transform.position;
        var arrowAngle = BratavexUtility.GetAngle(arrowVector);
        var bulletLength = arrowVector.magnitude;
        // Spreads fireCount arrows 10 degrees apart starting half the total range below the aim
        // angle. Example: fireCount 3 and angle 90 give 75, 85 and 95. Each target point keeps the
        // firer-to-target distance along its own angle.
        var totalRange = fireCount * 10;

        var isFlame = (NetworkAvatar.GetCustomStatUnsafe("FROSTRELICFLAME") > 0);
        // Element, prefab and bullet element type follow FROSTRELICFLAME at the moment of firing.
        // The fire point is the ice bow's transform in both cases.
        var prefab = isFlame ? bulletPrefab_Flame : bulletPrefab;
        for (int i = 0; i < fireCount; ++i)
        {
            var degree = arrowAngle - totalRange * 0.5f + i * 10;
            var firePoint = bowAnimator.transform.position;
            var targetPoint = firePoint + BratavexUtility.GetVector3FromAngle(degree) * bulletLength;
            var bullet = Bullet.Pool.Spawn(prefab, firePoint, true, EDamageFromType.None, damageId, damage, 25, 2f, NetworkAvatar, NetworkAvatar.GetHostileFactionLayers(EDamageFromType.None), 0f, (Vector2)firePoint, (Vector2)targetPoint, null, null, 0f, isFlame ? EDamageElementalType.Fire : EDamageElementalType.Ice, true);
            bullet.swingId = "FROSTRELIC";
        }
    }

    public float GetDamage(UnitAvatar avatar)
    {
        var isFlame = (avatar.GetCustomStatUnsafe("FROSTRELICFLAME") > 0);
        // Same base formula as BuildKeywords at the current level, then FROSTRELICDAMAGE is
        // applied as a percent. Example: base 25 with stat 20 gives 25 + 25 × 20 / 100 = 30.
        var add = defaultDamage + avatar.GetCustomStat(isFlame? ECustomStat.IceBowFlameAddDamagePercent : ECustomStat.IceBowAddDamagePercent) * (damagePercentByLevel.SafeRandomAccess(CurrentLevelToIdx(), ArrayExtensions.ERandomAccessType.Clamp) / 100f);
        return add + add * avatar.GetCustomStatUnsafe("FROSTRELICDAMAGE") / 100.0f;
    }
    protected override void Update_Client()
    {
        base.Update_Client();

        if (!IsEffectEnabled)
            return;

        var isFlame = (NetworkAvatar.GetCustomStatUnsafe("FROSTRELICFLAME") > 0);
        // The bow being hidden is reset to its entry state, so it does not resume a half-played
        // animation when shown again.
        if (bowAnimator.gameObject.activeSelf && isFlame)
        {
            bowAnimator.SetEntryState();
            bowAnimator.gameObject.SetActive(false);
            bowAnimator_Flame.gameObject.SetActive(true);
        }
        else if (bowAnimator_Flame.gameObject.activeSelf && !isFlame)
        {
            bowAnimator_Flame.SetEntryState();
            bowAnimator_Flame.gameObject.SetActive(false);
            bowAnimator.gameObject.SetActive(true);
        }

        // The server aims at the avatar's looking position when idle and at the stored burst
        // target while firing, then syncs the angle as a short, which drops the fractional
        // degrees. Clients just apply that synced angle.
        if (!arrowFiring)
        {
            if (isServer)
            {
                var pos = ((Vector3)NetworkAvatar.CurrentLookingPosition - bowAnimator.transform.position).normalized;
                bowAnimator.transform.eulerAngles = new Vector3(0, 0, BratavexUtility.GetAngle(pos));
                bowAnimator_Flame.transform.eulerAngles = new Vector3(0, 0, BratavexUtility.GetAngle(pos));
                NetworkarrowAimingAngle = (short)BratavexUtility.GetAngle(pos);
            }
            else
            {
                bowAnimator.transform.eulerAngles = new Vector3(0, 0, arrowAimingAngle);
                bowAnimator_Flame.transform.eulerAngles = new Vector3(0, 0, arrowAimingAngle);
            }
        }
        else
        {
            if (isServer)
            {
                var pos = (arrowAnimingTargetPos - bowAnimator.transform.position).normalized;
                bowAnimator.transform.eulerAngles = new Vector3(0, 0, BratavexUtility.GetAngle(pos));
                bowAnimator_Flame.transform.eulerAngles = new Vector3(0, 0, BratavexUtility.GetAngle(pos));
                NetworkarrowAimingAngle = (short)BratavexUtility.GetAngle(pos);
                
            }
            else
            {
                bowAnimator.transform.eulerAngles = new Vector3(0, 0, arrowAimingAngle);
                bowAnimator_Flame.transform.eulerAngles = new Vector3(0, 0, arrowAimingAngle);
            }
        }
    }

    [ClientRpc]
    public void RpcFireAnimation()
    {
        // Sets the trigger on each client; the READY/FIRE transitions built in Start consume it.
        fireAnimationTrigger.SetValue(true);
    }
    [ClientRpc]
    public void RpcFireEndAnimation()
    {
        fireEndAnimationTrigger.SetValue(true);
    }

    public override float GetCooldownRatio()
    {
        // Zero marks the charm as usable. The server also requires chargingCharm.isAvailable,
        // which clients do not check, so a client may show ready slightly before the server
        // accepts a cast.
        if (isServer)
        {
            if (!arrowFiring && readyArrowCount > 0 && chargingCharm.isAvailable)
                return 0;
            else
                return 1;
        }
        if (!arrowFiring && readyArrowCount > 0)
            return 0;
        else
            return 1;
    }

    /// <summary>
    /// Empty: readiness depends on the arrow stock, so outside cooldown reductions have no effect.
    /// </summary>
    public override void CooldownDecrease(float ratio){ }
    protected override void FireCastingServer(Vector3 aimedPosition, UnitAvatar aimedTarget)
    {
        base.FireCastingServer(aimedPosition, aimedTarget);

        // Check if Can Fire
        if (arrowFiring || readyArrowCount <= 0 || !chargingCharm.isAvailable)
            return;

        // Same search order as the non-retrigger path in FireCoroutine, but the result is stored
        // for the bow's aim during the burst.
        var targetTransform = PlayerInputController.SearchTargetNearestPoint(NetworkAvatar, aimedPosition, 16.0f);
        if (targetTransform != null)
        {
            arrowAnimingTargetPos = targetTransform.transform.position;
        }
        else
        {
            targetTransform = PlayerInputController.SearchTargetNearestPoint(NetworkAvatar, NetworkAvatar.transform.position, 16.0f);
            if (targetTransform != null)
            {
                arrowAnimingTargetPos = targetTransform.transform.position;
            }
            else
            {
                arrowAnimingTargetPos = aimedPosition;
            }
        }

        chargingCharm.ActivateChargingCharm(1.0f, true, "");
    }
    void HookReadyArrowCount(int oldCount, int newCount)
    {
        // Runs on every instance that receives the change; only the server writes the HUD value
        // for the avatar.
        if (arrowCountText)
            arrowCountText.text = newCount.ToString();

        if (isServer)
            NetworkAvatar.SetEffectHUDValue(chargingCharm.EnabledEffectHUDId, newCount.ToString());
    }
}
