/*
 * Runs a charged ice or flame hammer, or scythe, that trails the owning avatar and throws
 * projectiles at the nearest hostile unit. OnUpdate keeps the charm following the avatar and moves
 * attackState from idle to wind-up once chargingCharm reports it is available. A server-side dash
 * then spends that charge and resets the state, and chargingCharm's OnFire event calls Hammer,
 * whose coroutine spawns one bullet per fire count. The FROSTRELICFLAME and ICEHAMMERSCYTHE custom
 * stats pick both the visible model and the bullet prefab.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;
using Mirror;
using System.Runtime.InteropServices;

public class Charm_IceHammer : Charm_StatusInstance, IAttackableCharm
{
    public ChargingCharm chargingCharm;

    [Header("Damage")]
    public string damageId = "Charm_IceHammer";
    public float defaultDamage = 10;
    public float[] damagePercentByLevel = { 30, 60, 90, 120, 150, 190, 230, 280, 330, 400 };

    /// <summary>
    /// Only 0 and 1 are written here: OnUpdate sets 1 when idle and charged, and OnBeginDash sets 0
    /// after a charged activation. Write through NetworkattackState so the change replicates and
    /// HookAttackState runs.
    /// </summary>
    [SyncVar(hook = nameof(HookAttackState))] public int attackState; // 0: Idle, 1: ChargeCompleted Wind up, Ready to throw the hammer, 2: Throw the hammer

    /// <summary>
    /// Routes writes through Mirror's sync var setter, which records the change for replication and
    /// invokes HookAttackState; assigning attackState directly would skip both.
    /// </summary>
    public int NetworkattackState
    {
        get => attackState;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref attackState, 65536uL, HookAttackState);
    }

    public GameObject hammerBody;
    public StudioEventEmitter throwSound;

    /// <summary>
    /// Direction of the latest server-side dash. HammerCoroutine aims at startPos plus this vector
    /// when no target is found, so before any dash a targetless throw aims at its own start
    /// position.
    /// </summary>
    private Vector2 lastDashDirection = Vector2.zero;

    /// <summary>
    /// Static, so every instance shares this 15-slot buffer for SearchTarget's box query; the
    /// returned count bounds how many slots are read.
    /// </summary>
    private static Collider2D[] cachedSearchHits = new Collider2D[15];

    [Header("Hammer")]
    public GameObject hammer;
    public GameObject hammer_Flame;
    public GameObject bulletPrefab;
    public GameObject bullet75Prefab;
    public GameObject bulletPrefab_Flame;
    public GameObject bullet75Prefab_Flame;

    [Header("Scythe")]
    public GameObject scythe;
    public GameObject scythe_Flame;
    public GameObject bulletPrefab_Scythe;
    public GameObject bulletPrefab_Scythe_Flame;

    [Header("Bullet Update")]
    public Timer bulletUpdateTimer = new Timer(0.2f);
    private List<Bullet> activeBullets = new List<Bullet>();

    /// <summary>
    /// With an avatar and status not ignored, DAMAGE is the real value: defaultDamage plus the
    /// frost or flame damage stat times the level percent. For example, stat 40 at level index 2
    /// (90%) gives 10 + 40 × 0.9 = 46. Otherwise DAMAGE shows defaultDamage, the element is ice and
    /// TIME uses the default charge time.
    /// </summary>
    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string iceDamageString;
        if (!showAllLevel)
            iceDamageString = damagePercentByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("#.#");
        else
            iceDamageString = damagePercentByLevel.SafeRandomAccess(0).ToString("#.#") + "→" + damagePercentByLevel.SafeRandomAccess(maxLevel).ToString();

        if (avatar && !ignoreAvatarStatus)
        {
            bool isFlame = avatar.GetCustomStatUnsafe("FROSTRELICFLAME") > 0;

            float realDamage = defaultDamage + avatar.GetCustomStat(isFlame ? ECustomStat.FrostRelicFlameDamage : ECustomStat.FrostRelicDamage) * (damagePercentByLevel.SafeRandomAccess(LevelToIdx(level)) / 100f);
            return new[]
            {
                new Loc.KeywordValue("ELEMENTALDAMAGE", isFlame ? "<tag=FireDamage>" : "<tag=IceDamage>"),
                new Loc.KeywordValue("TIME", chargingCharm.GetChargeTimer().ToString("0.#")),
                new Loc.KeywordValue("DEF_DMG", defaultDamage.ToString("#.#")),
                new Loc.KeywordValue("ICE_DMG", iceDamageString, Charm_Basic.GetPositiveColor(virtualLevelOffset)),
                new Loc.KeywordValue("DAMAGE", realDamage.ToString("#"), Charm_Basic.GetPositiveColor(virtualLevelOffset)),
            };
        }
        else
        {
            return new[]
            {
                new Loc.KeywordValue("ELEMENTALDAMAGE", "<tag=IceDamage>"),
                new Loc.KeywordValue("TIME", chargingCharm.defaultChargeTimer.ToString("0.#")),
                new Loc.KeywordValue("DEF_DMG", defaultDamage.ToString("#.#")),
                new Loc.KeywordValue("ICE_DMG", iceDamageString, Charm_Basic.GetPositiveColor(virtualLevelOffset)),
                new Loc.KeywordValue("DAMAGE", defaultDamage.ToString("#"), Charm_Basic.GetPositiveColor(virtualLevelOffset)),
            };
        }
    }

    protected override void OnUpdate()
    {
        base.OnUpdate();

        // hommingUpdate
        if (bulletUpdateTimer.Update(Time.deltaTime))
        {
            var isScythe = NetworkAvatar.GetCustomStatUnsafe("ICEHAMMERSCYTHE") > 0;
            // Iterates backwards so RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = activeBullets.Count - 1; i >= 0; i--)
            {
                if (activeBullets[i] == null)
                {
                    activeBullets.RemoveAt(i);
                    continue;
                }
                if (isScythe)
                {
                    // Scythe bullets home on where the avatar is looking, refreshed at the timer
                    // rate rather than every frame.
                    activeBullets[i].HomingTargetPos = NetworkAvatar.CurrentLookingPosition;
                }
            }
        }

        // Follow Charm Mover
        Vector3 diff = NetworkAvatar.transform.position - transform.position + new Vector3(NetworkAvatar.transform.localScale.x, 0, 0);
        // Eases toward a point offset sideways by the avatar's x scale, closing 5 × deltaTime of
        // the gap per frame; at 60 fps that is about 8% of the remaining distance each frame.
        transform.position += diff * 5f * Time.deltaTime;

        // Idle plus a ready charge enters wind-up, which shows the hammer body through the hook;
        // the state stays 1 until a dash spends the charge.
        if (attackState == 0 && chargingCharm.isAvailable)
        {
            NetworkattackState = 1;
        }
    }

    protected override void Update_Client()
    {
        base.Update_Client();

        if (!IsEffectEnabled) return;

        // While the hammer body is visible the variant is re-picked every frame, so a change in
        // the flame or scythe stat shows at once.
        if (hammerBody.activeSelf)
        {
            RefreshWeaponVisual();
        }
    }

    protected override void OnConnected(int instanceID)
    {
        base.OnConnected(instanceID);

        chargingCharm.SetAvatar(NetworkAvatar);
    }
    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();

        // Starts at a random point within one unit of the avatar; OnUpdate's follow step takes
        // over from there.
        transform.position = NetworkAvatar.transform.position + (Vector3)Random.insideUnitCircle;

        chargingCharm.EnableEffect();

        // Each subscription has a matching removal in OnDisabledEffect; keeping them paired stops
        // Hammer or OnBeginDash from running twice per event after a re-enable.
        chargingCharm.OnFire += Hammer;

        NetworkAvatar.OnDashServerside += OnBeginDash;
        NetworkAvatar.OnSetPositionServerside += OnSetPositionServerside;

        if (WeaponController)
        {
            WeaponController.OnBeginDashAttackAnimation += OnBeginDashAttackAnimation;
        }

        RefreshWeaponVisual();
    }

    /// <summary>
    /// Exactly one of four models is shown: neither flag gives hammer, flame only gives
    /// hammer_Flame, scythe only gives scythe, both give scythe_Flame.
    /// </summary>
    private void RefreshWeaponVisual()
    {
        if (NetworkAvatar == null) return;

        var isFrostRelicFlame = NetworkAvatar.GetCustomStatUnsafe("FROSTRELICFLAME") > 0;
        var isScythe = NetworkAvatar.GetCustomStatUnsafe("ICEHAMMERSCYTHE") > 0;

        hammer.gameObject.SetActive(!isScythe && !isFrostRelicFlame);
        hammer_Flame.gameObject.SetActive(!isScythe && isFrostRelicFlame);
        scythe.gameObject.SetActive(isScythe && !isFrostRelicFlame);
        scythe_Flame.gameObject.SetActive(isScythe && isFrostRelicFlame);
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        chargingCharm.DisableEffect();

        chargingCharm.OnFire -= Hammer;

        NetworkAvatar.OnDashServerside -= OnBeginDash;
        NetworkAvatar.OnSetPositionServerside -= OnSetPositionServerside;
        if (WeaponController)
        {
            WeaponController.OnBeginDashAttackAnimation -= OnBeginDashAttackAnimation;
        }
    }

    public override void OnCharmEffectRefreshed()
    {
        base.OnCharmEffectRefreshed();

        // Charge time is recomputed only on the server.
        if (isServer)
        {
            chargingCharm.UpdateChargeTime();
        }
    }

    private void OnSetPositionServerside(Vector3 position, bool teleport)
    {
        // 텔레포트일 경우에만 위치를 재정의합니다.
        if (teleport)
        {
            transform.position = position + (Vector3)Random.insideUnitCircle;
        }
    }

    void OnBeginDashAttackAnimation()
    {

    }

    void Hammer(int fireCount, float damageMultiplier, float mpBonus, float mpDamage_MaxMP, bool canRetrigger, string parameter)
    {
        StartCoroutine(HammerCoroutine(fireCount, damageMultiplier, mpBonus, mpDamage_MaxMP, canRetrigger, parameter));
    }

    IEnumerator HammerCoroutine(int fireCount, float damageMultiplier, float mpBonus, float mpDamage_MaxMP, bool canRetrigger, string parameter)
    {
        // Both flags are read once, so a stat change during the sequence does not change the
        // prefab of the remaining shots.
        var isFameRelic = NetworkAvatar.GetCustomStatUnsafe("FROSTRELICFLAME") > 0;
        var isScythe = NetworkAvatar.GetCustomStatUnsafe("ICEHAMMERSCYTHE") > 0;
        for (var i = 0; i < fireCount; ++i)
        {
            var startPos = transform.position;

            // Each shot searches again, so later shots can switch to whichever hostile is nearest
            // at that moment.
            var target = SearchTarget();
            var targetPos = target ? (Vector2)target.transform.position : ((Vector2)startPos + lastDashDirection);

            // Per shot: base × multiplier × mpBonus + mpDamage_MaxMP; base 30, multiplier 1,
            // mpBonus 1.2 and flat 5 give 30 × 1.2 + 5 = 41.
            float realDamage = Charm_Basic.CalculateDamage(this);
            realDamage *= damageMultiplier;
            realDamage *= mpBonus;
            realDamage += mpDamage_MaxMP;

            GameObject prefabToUse;

            if (isScythe)
            {
                prefabToUse = isFameRelic ? bulletPrefab_Scythe_Flame : bulletPrefab_Scythe;
            }
            else
            {
                prefabToUse = isFameRelic ? bulletPrefab_Flame : bulletPrefab;
                // The 75 prefab applies only to non-scythe throws at multiplier 0.75 or below; 0.6
                // qualifies, 1 does not.
                if (damageMultiplier <= 0.75f)
                {
                    prefabToUse = isFameRelic ? bullet75Prefab_Flame : bullet75Prefab;
                }
            }

            var bullet = Bullet.Pool.Spawn(prefabToUse, startPos, true, EDamageFromType.None, damageId, realDamage, 25, 2, NetworkAvatar,
                NetworkAvatar.GetHostileFactionLayers(), 0.5f, startPos, targetPos, null, null, 0, isFameRelic ? EDamageElementalType.Fire : EDamageElementalType.Ice, true);

            bullet.swingId = "FROSTRELIC";
            activeBullets.Add(bullet);

            // Throw sound plays on clients once per bullet.
            RpcCreateHammer();

            // 0.25 s between throws, so fireCount 3 takes 0.75 s before any retrigger.
            yield return new WaitForSeconds(0.25f);
        }

        if (canRetrigger)
        {
            yield return chargingCharm.CalculateRetriggerCoroutine(damageMultiplier);
        }
    }

    /// <summary>
    /// Trace: defaultDamage 10 plus frost stat 50 at level index 0 (30%) gives 25; FROSTRELICDAMAGE
    /// 20 adds 20% for 30; the scythe stat then halves it to 15.
    /// </summary>
    public float GetDamage(UnitAvatar avatar)
    {
        bool isFameRelic = avatar.GetCustomStatUnsafe("FROSTRELICFLAME") > 0;

        // iceDamage
        float damage = defaultDamage + avatar.GetCustomStat(isFameRelic ? ECustomStat.FrostRelicFlameDamage : ECustomStat.FrostRelicDamage) * (damagePercentByLevel.SafeRandomAccess(CurrentLevelToIdx()) / 100f);

        // statModDamage
        damage += damage * avatar.GetCustomStatUnsafe("FROSTRELICDAMAGE") / 100;

        // scythe penalty
        var isScythe = avatar.GetCustomStatUnsafe("ICEHAMMERSCYTHE") > 0;
        if (isScythe)
            damage -= damage * 0.5f;

        return damage;
    }

    [ClientRpc]
    private void RpcCreateHammer()
    {
        throwSound.Play();
    }

    /// <summary>
    /// Server-side dash handler. With DASHATTACKICEHAMMER and a paid dash, the charm jumps to the
    /// weapon's swing point and fires an uncounted activation at 0.6. Separately, a ready full
    /// charge is spent at 1 and attackState returns to idle; without one the state is left as is.
    /// </summary>
    void OnBeginDash(Vector2 direction, bool isDashCostPaid)
    {
        lastDashDirection = direction;

        if (NetworkAvatar.GetCustomStatUnsafe("DASHATTACKICEHAMMER") > 0)
        {
            if (isDashCostPaid)
            {
                transform.position = WeaponController.shoulder.swingPoint.position;
                chargingCharm.ActivateChargingCharmNoCount(0.6f, true);
            }
        }

        if (!chargingCharm.isAvailable) return;

        chargingCharm.ActivateChargingCharm(1f, true);

        NetworkattackState = 0;
    }

    UnitAvatar SearchTarget()
    {
        Vector2 boxSize = new Vector2(18, 18);

        // The 18 × 18 box is centred on the avatar, reaching 9 units along each axis.
        int cnt = BratavexPhysics2D.OverlapBox(NetworkAvatar.transform.position, boxSize, 0f, cachedSearchHits, CombatManager.Topdown1FLayerMask);

        UnitAvatar closestTarget = null;

        for (int i = 0; i < cnt; i++)
        {
            if (cachedSearchHits[i] == null) continue;

            var hitbox = cachedSearchHits[i].GetComponent<Hitbox>();
            if (hitbox == null) continue;

            var unit = hitbox.GetCombatBehaviour() as UnitAvatar;
            if (unit == null) continue;
            if (unit.IsDead) continue;
            if (unit == NetworkAvatar) continue;

            // Only units the avatar's faction can attack are kept; equal distances keep the
            // earlier hit because the comparison is strict.
            if (CombatManager.ContainsAttackableFaction(unit.GetHostileFactionLayers(), NetworkAvatar.faction))
            {
                if (closestTarget == null)
                {
                    closestTarget = unit;
                }
                else
                {
                    var prevDist = Vector3.Distance(closestTarget.transform.position, NetworkAvatar.transform.position);
                    var newDist = Vector3.Distance(unit.transform.position, NetworkAvatar.transform.position);

                    if (newDist < prevDist)
                        closestTarget = unit;
                }
            }
        }

        return closestTarget;
    }

    private void HookAttackState(int oldState, int newState)
    {
        // The hammer body is visible only in wind-up (state 1); the model variant is then
        // refreshed.
        hammerBody.gameObject.SetActive(newState == 1);
        RefreshWeaponVisual();
    }
}
