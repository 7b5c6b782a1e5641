/*
 * Runs a countdown in OnUpdate, scaled by the CHARGINGCHARMBONUS stat, which HandleAttackUnit
 * shortens on shock hits. When the countdown reaches zero and a valid target exists, it restarts
 * and starts the SpawnWaves coroutine. Each wave picks targets with FindTargetsInRange and calls
 * RpcCreateGuillotine per target, which instantiates an IceGuillotine on every client and passes
 * it this charm, the isServer flag and the damage. ComputeDamage backs both the tooltip and
 * GetDamage, and SendCooldownHUDFill mirrors the countdown to the HUD.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

// 시간 비례 차저: 기본 주기 triggerCooldown(초) 지난 뒤 웨이브 시작. 감전이 터질 때마다
// 남은 대기시간만 shockCooldownReduction만큼 감소(반복 감전 = 쌓임).
// 웨이브: 주변 적 최대 bladeTargetCount명의 발끝에 차례로 칼날 낙하.
// 칼날끼리는 bladeInterval(초) 스태거 → 여러 발이 단일 폭발로 뭉쳐 보이지 않게.
// 데미지: 원속성 + 낮은 원소의 lowElementalDamageRatio% (Mathf.Max+Min×ratio), 캐릭터 계수 %.
// 화염 유물(FROSTRELICFLAME) 활성 시 화염 기준, FROSTRELICDAMAGE% 보너스.
public class Charm_Guillotine : Charm_Basic, IAttackableCharm
{
    [Header("Damage")]
    public string damageId = "Charm_Guillotine";
    /// <summary>
    /// A flat amount added before the level percent is applied. It is also the DAMAGE tooltip value
    /// when no avatar is given.
    /// </summary>
    public float defaultDamage = 0f;
    /// <summary>
    /// Percents applied to elemental damage, so 150 means ×1.5.
    /// </summary>
    public float[] damagePercentByLevel = new float[] { 150f, 200f, 250f };

    [Header("Trigger (주기 + 감전 가속)")]
    [Tooltip("기본 발동 주기(초).")]
    public float triggerCooldown = 6f;
    [Tooltip("감전(flag DEBUFF_ELECTRIC) 피해 감지 1회당 남은 대기시간 감소량(초).")]
    public float shockCooldownReduction = 1f;

    [Header("Spawn")]
    [Tooltip("떨굴 작두날 오브젝트 프리팹.")]
    public IceGuillotine guillotinePrefab;
    [Tooltip("한 웨이브에서 떨굴 칼날 수(= 노릴 주변 적 수).")]
    public int bladeTargetCount = 4;
    [Tooltip("타겟 탐색 반경.")]
    public float searchRadius = 9f;
    [Tooltip("웨이브 사이 대기 간격(초).")]
    public float fireInterval = 0.18f;
    [Tooltip("한 웨이브 안에서 칼날끼리의 순차 생성 간격(초). 0이면 동시.")]
    public float bladeInterval = 0.06f;
    [Tooltip("한 웨이브의 칼날 스태거 총합 상한(초). 타겟이 많아도 마지막 칼날이 이 시간 안에는 떨어짐.")]
    public float maxWaveStagger = 0.4f;

    /// <summary>
    /// Shared by OnUpdate and HandleAttackUnit. Shock hits can push it below zero.
    /// </summary>
    float remainingCooldown;
    /// <summary>
    /// Starts at -1, which lies outside the 0 to 1 fill range, so the first fill is always sent.
    /// </summary>
    float lastSentHudFill = -1f;

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string valueFormat;
        if (!showAllLevel)
            valueFormat = damagePercentByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("#.#");
        else
            valueFormat = damagePercentByLevel.SafeRandomAccess(0).ToString("#.#") + "→" + damagePercentByLevel.SafeRandomAccess(maxLevel).ToString();

        // With an avatar, the tooltip shows the computed damage for the previewed level and
        // switches the element tags when the fire relic stat is positive.
        if (avatar && !ignoreAvatarStatus)
        {
            bool isFireRelic = avatar.GetCustomStatUnsafe("FROSTRELICFLAME") > 0;
            float damage = ComputeDamage(avatar, LevelToIdx(level));
            return new Loc.KeywordValue[]
            {
                new Loc.KeywordValue("PERCENT", valueFormat, GetPositiveColor(virtualLevelOffset)),
                new Loc.KeywordValue("ELEMENTALDAMAGE", isFireRelic?"<tag=FireDamage>":"<tag=IceDamage>"),
                new Loc.KeywordValue("BLADEELEMENTAL", isFireRelic ? "<tag=Elemental_Fire>+<tag=Elemental_Lightning>" : "<tag=Elemental_Ice>+<tag=Elemental_Lightning>"),
                new Loc.KeywordValue("TIME", triggerCooldown.ToString("0.#")),
                new Loc.KeywordValue("REDUCETIME", shockCooldownReduction.ToString("0.#")),
                new Loc.KeywordValue("TARGETS", bladeTargetCount.ToString()),
                new Loc.KeywordValue("DAMAGE", damage.ToString("#"), GetPositiveColor(virtualLevelOffset)),
            };
        }
        else
        {
            return new Loc.KeywordValue[]
            {
                new Loc.KeywordValue("PERCENT", valueFormat, GetPositiveColor(virtualLevelOffset)),
                new Loc.KeywordValue("ELEMENTALDAMAGE", "<tag=IceDamage>"),
                new Loc.KeywordValue("BLADEELEMENTAL", "<tag=Elemental_Ice>+<tag=Elemental_Lightning>"),
                new Loc.KeywordValue("TIME", triggerCooldown.ToString("0.#")),
                new Loc.KeywordValue("REDUCETIME", shockCooldownReduction.ToString("0.#")),
                new Loc.KeywordValue("TARGETS", bladeTargetCount.ToString()),
                new Loc.KeywordValue("DAMAGE", defaultDamage.ToString("#"), GetPositiveColor(virtualLevelOffset)),
            };
        }
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        // Each equip starts a full cycle.
        remainingCooldown = triggerCooldown;
        lastSentHudFill = -1f;
        NetworkAvatar.OnAttackUnit += HandleAttackUnit;
        SendCooldownHUDFill(); // 장착 직후 풀로 채워서 시작
    }
    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        NetworkAvatar.OnAttackUnit -= HandleAttackUnit;
        remainingCooldown = 0;
        // Stops any wave still in progress. The coroutine also checks IsEffectEnabled between
        // blades.
        StopAllCoroutines();
    }

    protected override void OnUpdate()
    {
        base.OnUpdate();
        if (NetworkAvatar == null || NetworkAvatar.IsDead) return;

        float charmBoostPercent = NetworkAvatar.GetCustomStatUnsafe("CHARGINGCHARMBONUS");
        // CHARGINGCHARMBONUS is a percent speed-up. A value of 50 gives ×1.5, so a 6 s cycle
        // finishes in 4 s.
        remainingCooldown -= Time.deltaTime * (1f + charmBoostPercent * 0.01f);

        if (remainingCooldown <= 0)
        {
            // 타겟이 없어 발동되지 않는 라운드는
            // 쿨을 소모하지 않고 다음 프레임에 재시도.
            if (FindTargetsInRange(1).Count == 0)
            {
                remainingCooldown = 0;
            }
            else
            {
                remainingCooldown = triggerCooldown;

                // CHARGINGCHARMAMPLIFY adds extra waves. A value of 2 gives three waves.
                int fireCount = 1 + NetworkAvatar.GetCustomStatUnsafe("CHARGINGCHARMAMPLIFY");
                StartCoroutine(SpawnWaves(fireCount));
            }
        }

        // HUD 원형게이지: 대기시간 잔여 비율(0~1) 전달.
        SendCooldownHUDFill();
    }

    // 대기 잔여 비율은 값이 변할 때만 전송.
    void SendCooldownHUDFill()
    {
        // A zero triggerCooldown gives 0 instead of dividing by zero. Otherwise 3 s left of 6
        // gives 0.5, and a negative remainder clamps to 0.
        float fill = triggerCooldown > 0 ? Mathf.Clamp01(remainingCooldown / triggerCooldown) : 0f;
        if (Mathf.Approximately(fill, lastSentHudFill)) return;
        lastSentHudFill = fill;
        NetworkAvatar.SetEffectHUDFillAmount(GetCharmHUDID(), fill);
    }

    // 감전 "발동 시도 피해"(flag DEBUFF_ELECTRIC 포함)로 대기시간 감소.
    // 1회당 shockCooldownReduction초 감소 누적(반복 감전 = 쌓임).
    void HandleAttackUnit(UnitAvatar target, DamageInstance instance)
    {
        if (!IsEffectEnabled || NetworkAvatar == null || NetworkAvatar.IsDead) return;
        if (target == null || target.IsDead) return;
        if (!IsShockApplyingHit(instance)) return;

        // Can drive the countdown negative. From 0.4 s with a 1 s reduction it reaches -0.6, so
        // the next OnUpdate fires and resets to the full triggerCooldown without carrying the
        // extra time over.
        remainingCooldown -= shockCooldownReduction;
    }

    bool IsShockApplyingHit(DamageInstance instance)
    {
        // A null instance or an empty flag never counts. Otherwise any flag string containing the
        // substring matches.
        if (instance == null || string.IsNullOrEmpty(instance.flag)) return false;
        return instance.flag.Contains("DEBUFF_ELECTRIC");
    }

    IEnumerator SpawnWaves(int waveCount)
    {
        for (int w = 0; w < waveCount; w++)
        {
            if (!IsEffectEnabled || NetworkAvatar == null || NetworkAvatar.IsDead)
                yield break;

            bool isFireRelic = NetworkAvatar.GetCustomStatUnsafe("FROSTRELICFLAME") > 0;
            // Damage and element are read once per wave, so a stat change in the middle of a wave
            // takes effect from the next wave.
            float damage = CalculateDamage(this);
            // Targets are chosen again for each wave, so later waves can hit different units.
            List<UnitAvatar> targets = FindTargetsInRange(bladeTargetCount);

            // Spreads the blades evenly but caps the whole wave at maxWaveStagger. With 4 targets,
            // min(0.06, 0.4/3) gives 0.06 s. With 11 targets, 0.4/10 gives 0.04 s.
            float interval = targets.Count > 1
                ? Mathf.Min(bladeInterval, maxWaveStagger / (targets.Count - 1))
                : 0f;

            for (int i = 0; i < targets.Count; i++)
            {
                if (!IsEffectEnabled || NetworkAvatar == null || NetworkAvatar.IsDead)
                    yield break;

                UnitAvatar target = targets[i];
                // A target can die during a stagger wait. Its blade is skipped, but the wait still
                // runs.
                if (target && !target.IsDead)
                    RpcCreateGuillotine(target, target.transform.position, damage, isFireRelic);

                // No wait after the last blade, so the wave gap is only fireInterval.
                if (interval > 0f && i < targets.Count - 1)
                    yield return new WaitForSeconds(interval);
            }

            if (w < waveCount - 1)
                yield return new WaitForSeconds(fireInterval);
        }
    }

    // 떨어지는 모습은 다른 클라에도 보여야 하므로 칼날 생성은 모든 클라에서 실행.
    [ClientRpc]
    void RpcCreateGuillotine(UnitAvatar target, Vector3 pos, float damage, bool isFireRelic)
    {
        if (!guillotinePrefab) return;

        // Runs on each client that receives the RPC, and the Initialize call tells each copy
        // through isServer whether it is running on the server.
        IceGuillotine spawned = Instantiate(guillotinePrefab, pos, Quaternion.identity);
        spawned.Initialize(this, isServer, target, pos, damage, isFireRelic);
    }

    /// <summary>
    /// Returns the first qualifying units in AllCreatures order, up to count. They are not sorted
    /// by distance, and a count of 0 returns an empty list.
    /// </summary>
    List<UnitAvatar> FindTargetsInRange(int count)
    {
        List<UnitAvatar> targets = new List<UnitAvatar>();
        if (CombatManager.Instance == null) return targets;

        foreach (UnitAvatar unit in CombatManager.Instance.AllCreatures)
        {
            if (targets.Count >= count) break;
            if (!unit) continue;
            if (unit.IsDead) continue;
            if (unit == NetworkAvatar) continue;
            if (unit.canBeTarget.IsFalse()) continue;
            if (!unit.gameObject.activeSelf) continue;
            if (unit.TopdownActor.YPos > 5f) continue; // 천장(바위정령의 천장 무쌍)=떨구는 이펙트 절대 생성 금지
            // Keeps only units whose hostile factions include this avatar's faction.
            if (!CombatManager.ContainsAttackableFaction(unit.GetHostileFactionLayers(EDamageFromType.None), NetworkAvatar.faction)) continue;
            if (Vector3.Distance(unit.transform.position, NetworkAvatar.transform.position) > searchRadius) continue;

            targets.Add(unit);
        }
        return targets;
    }

    /// <summary>
    /// For example, lightning 100 and ice 60 with a constant of 50 give 100 + 60×0.5 = 130. At 200
    /// percent with defaultDamage 0 that is 260, and a FROSTRELICDAMAGE of 20 adds 52, for 312 in
    /// total.
    /// </summary>
    float ComputeDamage(UnitAvatar avatar, int levelIdx)
    {
        bool isFireRelic = avatar.GetCustomStatUnsafe("FROSTRELICFLAME") > 0;
        float lightningDamage = avatar.GetCustomStat(ECustomStat.LightningDamage);
        float primaryElementalDamage = isFireRelic
            ? avatar.GetCustomStat(ECustomStat.FireDamage)
            : avatar.GetCustomStat(ECustomStat.IceDamage);

        // The constant is stored as a percent and divided down to a ratio here.
        float lowElementalDamageRatio = KeywordDatabase.GetConstValue("guillotineLowElementalDamageRatio", true) / 100f;
        float elementalDamage = Mathf.Max(lightningDamage, primaryElementalDamage)
            + Mathf.Min(lightningDamage, primaryElementalDamage) * lowElementalDamageRatio;
        float baseDamage = defaultDamage + elementalDamage
            * (damagePercentByLevel.SafeRandomAccess(levelIdx) / 100f);

        return baseDamage + baseDamage * avatar.GetCustomStatUnsafe("FROSTRELICDAMAGE") / 100f;
    }

    public float GetDamage(UnitAvatar avatar)
    {
        return ComputeDamage(avatar, CurrentLevelToIdx());
    }
}
