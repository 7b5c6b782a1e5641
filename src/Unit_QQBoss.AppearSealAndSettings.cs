using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public partial class Unit_QQBoss : UnitAvatar, IHardPatternUnit
{
    Trigger openingShoutTrigger = new Trigger();
    Trigger openingShoutEndTrigger = new Trigger();

    /// <summary>
    /// Only the server instance forwards this to its RPC, so the effect reaches clients through the
    /// network. A call on a client does nothing. The same guard is used by the three wrappers
    /// below.
    /// </summary>
    public void PlayRabbitDive()
    {
        if (isServer)
        {
            RpcPlayRabbitDive();
        }
    }


    public void CreateOpeningPillarFx()
    {
        if (isServer)
        {
            RpcCreateOpeningPillarFx();
        }
    }
    public void PlayOpeningShout()
    {
        if (isServer)
        {
            RpcPlayOpeningShout();
        }
    }

    public void EndOpeningShout()
    {
        if (isServer)
        {
            RpcEndOpeningShout();
        }
    }

    /// <summary>
    /// This is invoked from an animation event, not from the server wrappers, so it runs on
    /// whichever instance plays the animation. It keeps the sprite renderer and coroutine handle in
    /// fields so that other code can reach the shout effect after it is spawned.
    /// </summary>
    [AnimatorEvent("샤우트 Fx 생성")]
    public void CreateOpeningShout()
    {
        openingShoutInstance = Object.Instantiate(openingShoutPrefab, openingShoutPoint.position, Quaternion.identity).GetComponent<SpriteRenderer>();
        opeingShoutFxCoroutine = StartCoroutine(CreateOpeningShoutCoroutine(1, 2f));
    }

    /// <summary>
    /// Starts a continuous vertical camera shake (amplitude 3/16 units) that lasts shakeTime and
    /// eases out over endTime. After shakeTime it fades the sprite's alpha linearly to zero over
    /// endTime. With the (1, 2f) call above, the shake holds for 1s, then at 1s into the fade the
    /// alpha is half its starting value.
    /// </summary>
    IEnumerator CreateOpeningShoutCoroutine(float shakeTime, float endTime)
    {
        openingShoutShake = GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Continous, Vector2.up * 3f / 16f, shakeTime, 1f);
        openingShoutShake.SetSmoothEnd(endTime);

        yield return new WaitForSeconds(shakeTime);

        float elapsed = 0f;
        Color startColor = openingShoutInstance.color;
        while (elapsed < endTime)
        {
            elapsed += Time.deltaTime;
            float alpha = Mathf.Lerp(startColor.a, 0f, elapsed / endTime);
            openingShoutInstance.color = new Color(startColor.r, startColor.g, startColor.b, alpha);
            yield return null;
        }
        // Forces full transparency even when endTime is zero or negative, in which case the loop
        // body never runs.
        openingShoutInstance.color = new Color(startColor.r, startColor.g, startColor.b, 0f);
    }

    /// <summary>
    /// Returns null without showing anything when no opening rabbit exists. Otherwise it despawns
    /// whatever bubble currentSaying holds, so only one bubble from this unit is tracked at a time.
    /// </summary>
    public UI_SpeechBubble CreateSpeechBubbleOpeningRabbit(string context, string name, bool showName, float time, bool hasPoint = true)
    {
        if (openingRabbitInstance == null)
        {
            return null;
        }

        if (currentSaying)
        {
            currentSaying.Despawn();
        }
        currentSaying = CreateSpeechBubble(speechBubbleType, openingRabbitInstance.transform, openingRabbitInstance.topdownActor, name, context, showName, time, hasPoint);
        return currentSaying;
    }

    /// <summary>
    /// Only state 1 rewinds both the front and back lock effect animators to their entry state.
    /// Other values just record the state.
    /// </summary>
    public void SetDramaticDieLionFxState(int state)
    {
        dramaticDieLionFxState = state;
        if (state == 1)
        {
            crystalLionLockFxAnimator.SetEntryState();
            crystalLionLockFxAnimator_Back.SetEntryState();
        }
    }

    Trigger dramaticDieLockedTrigger = new Trigger(), dramaticDieDamagedTrigger = new Trigger(), dramaticDieHideTrigger = new Trigger();

    public void TriggerDramaticDieLocked()
    {
        dramaticDieLockedTrigger.SetValue(true);
    }
    public void TriggerDramaticDieDamaged()
    {
        dramaticDieDamagedTrigger.SetValue(true);
    }

    public void TriggerDramaticDieHide()
    {
        dramaticDieHideTrigger.SetValue(true);
    }

    // ===========================================
    // === Seal ==================================
    // ===========================================

    [Header("Seal")]
    [Tooltip("게이지 최대치(N). Ratio = sealGauge / sealGaugeMax.")]
    public float sealGaugeMax = 100f;
    [Tooltip("Seal() 1회 호출당 게이지 상승량(1인 기준).")]
    public float sealIncrementPerCall = 10f;
    [Tooltip("동시 봉인 인원수(1~4인)별 총 상승 배율. 전원 동시 입력 시 이 배율에 도달한다. 예: 2인=1.2면 각자 0.6씩 기여.")]
    public float[] sealTeamMultipliers = new float[] { 1f, 1.2f, 1.3f, 1.4f };
    [Tooltip("초반(봉인 시작 시) 초당 게이지 감소량. 시간이 지나며 sealDecayEndPerSecond로 줄어든다(점점 쉬워짐).")]
    public float sealDecayPerSecond = 20f;
    [Tooltip("램프 종료 시 도달하는 초당 게이지 감소량(최소 감소량).")]
    public float sealDecayEndPerSecond = 1f;
    [Tooltip("감소량이 시작값(sealDecayPerSecond)에서 종료값(sealDecayEndPerSecond)에 도달하기까지 걸리는 시간(초).")]
    public float sealDecayRampTime = 20f;
    [Tooltip("봉인 단계 분할 수. 스택은 0 ~ 이 값 범위.")]
    public int sealStageCount = 10;
    [Tooltip("1단계 도달에 필요한 게이지 비율(0~1). 이후 단계 경계는 sealStageBias에 따라 후반으로 갈수록 촘촘해진다.")]
    [Range(0f, 0.9f)]
    public float sealStageFirstRatio = 0.1f;
    [Tooltip("후반 치우침 강도. 1이면 1단계 지점부터 균등 분배(FirstRatio=1/단계수면 기존 선형과 동일), 클수록 후반 단계가 몰린다.")]
    [Min(0.1f)]
    public float sealStageBias = 2f;

    /// <summary>
    /// Yields 0 instead of dividing when sealGaugeMax is zero or negative. Otherwise the gauge
    /// fraction is clamped to 0..1.
    /// </summary>
    public float SealRatioServer => sealGaugeMax > 0f ? Mathf.Clamp01(sealGauge / sealGaugeMax) : 0f;
    public int SealStageStack => sealStageStack;
    /// <summary>
    /// Both flags come from the stage stack, not the raw gauge. IsSealing turns on at stage 1, and
    /// IsFullySealed turns on once the stack reaches sealStageCount.
    /// </summary>
    public bool IsSealing => sealStageStack > 0;
    public bool IsFullySealed => sealStageStack >= sealStageCount;

    public QQBossSealLightChain[] sealLightChainPrefabs = new QQBossSealLightChain[0];
    List<QQBossSealLightChain> sealLightChainInstances = new List<QQBossSealLightChain>();

    public int sealLightChainCreateCount_Min = 1, sealLightChainCreateCount_Max = 4;
    public float sealLightChainCreateRadius_Min = 8f, sealLightChainCreateRadius_Max = 12f;
    public float sealLightChainCreateInterval_Min = 0.05f, sealLightChainCreateInterval_Max = 0.2f;

    /// <summary>
    /// Each call adds one player's share of the team increase and then re-derives the stage. Calls
    /// are ignored off-server and after full sealing. Setting sealStarted starts the decay ramp
    /// clock in UpdateSealServer.
    /// </summary>
    public void Seal()
    {
        if (!isServer)
        {
            return;
        }

        if (IsFullySealed)
        {
            return;
        }

        sealStarted = true;

        // Treats an empty player list as one player, so the divisor below is never zero.
        int count = Mathf.Max(1, PlayerSpawner.MultiplayerList.Count);

        float teamMultiplier = 1f;
        int multiplierIndex = count;
        if (sealTeamMultipliers != null && sealTeamMultipliers.Length > 0)
        {
            // Player counts beyond the array reuse its last entry. With 2 players and {1, 1.2,
            // 1.3, 1.4}, the index is 2, the multiplier 1.2 and the share 0.6, so each call adds 6
            // and two simultaneous calls add 12. With 6 players, the index is capped at 4, giving
            // a share of 1.4/4 = 0.35. With a null or empty array, the multiplier stays 1 and the
            // share is 1/count.
            multiplierIndex = Mathf.Min(count, sealTeamMultipliers.Length);
            teamMultiplier = sealTeamMultipliers[multiplierIndex - 1];
        }

        float perUserShare = teamMultiplier / multiplierIndex;
        sealGauge = Mathf.Min(sealGauge + sealIncrementPerCall * perUserShare, sealGaugeMax);

        RefreshSealState();
    }

    [Server]
    void UpdateSealServer(float deltaTime)
    {
        if (IsFullySealed)
        {
            return;
        }

        if (sealStarted)
        {
            sealDecayElapsed += deltaTime;
        }

        if (sealGauge > 0f)
        {
            // A non-positive ramp time jumps straight to the end rate. With 20 → 1 over 20s, decay
            // at 10s elapsed is 10.5 per second, and from 20s on it is 1 per second. The gauge is
            // floored at 0.
            float t = sealDecayRampTime > 0f ? Mathf.Clamp01(sealDecayElapsed / sealDecayRampTime) : 1f;
            float decayPerSecond = Mathf.Lerp(sealDecayPerSecond, sealDecayEndPerSecond, t);
            sealGauge = Mathf.Max(sealGauge - decayPerSecond * deltaTime, 0f);
        }
    }

    [Server]
    void RefreshSealState()
    {
        float ratio = SealRatioServer;
        int newStack;

        float range = 1f - sealStageFirstRatio;
        // Falls back to an even split when the curve cannot be formed: a single stage, a first
        // ratio of 1 or more, or a non-positive bias.
        if (sealStageCount <= 1 || range <= 0f || sealStageBias <= 0f)
        {
            // The 0.0001 nudge keeps a ratio that lands a float error under an exact stage
            // boundary from flooring one stage short. The same nudge is used in the curved branch.
            newStack = Mathf.FloorToInt(ratio * sealStageCount + 0.0001f);
        }
        else
        {
            // Works from the distance to full. With 10 stages, first ratio 0.1 and bias 2: ratio
            // 0.1 gives normalized 1 and stage 1. Ratio 0.55 gives sqrt(0.5)≈0.707, so 10−6.36
            // floors to 3. Stage 9 needs a ratio of at least about 0.989. Ratio 0 gives about
            // 1.054, which floors to 0.
            float deficit = Mathf.Max(0f, 1f - ratio);
            float normalized = Mathf.Pow(deficit / range, 1f / sealStageBias);
            newStack = Mathf.FloorToInt(sealStageCount - (sealStageCount - 1) * normalized + 0.0001f);
        }

        newStack = Mathf.Clamp(newStack, 0, sealStageCount);

        // The stack only ever rises, so gauge decay never removes a reached stage. The write goes
        // through NetworksealStageStack, the synced property, rather than the field.
        if (newStack > sealStageStack)
        {
            NetworksealStageStack = newStack;
        }
    }

    /// <summary>
    /// Reacts only to increases, and only when prefabs and an anchor point exist. A jump of several
    /// stages spawns one batch sized by the new stage alone.
    /// </summary>
    void HookSealStageStack(int oldValue, int newValue)
    {
        if (sealLightChainPrefabs == null || sealLightChainPrefabs.Length == 0 || sealLightChainPoint == null)
        {
            return;
        }

        if (newValue <= oldValue)
        {
            return;
        }

        // Spreads stages 1..count over 0..1. With min 1, max 4 and 10 stages: stage 1 spawns 1
        // chain, stage 5 gives t=4/9, so 2.33 rounds to 2, and stage 10 spawns 4.
        float t = sealStageCount > 1 ? Mathf.Clamp01(((float)newValue - 1) / (sealStageCount - 1)) : 1f;
        int createCount = Mathf.RoundToInt(Mathf.Lerp(sealLightChainCreateCount_Min, sealLightChainCreateCount_Max, t));
        // Keeps the count at or above the minimum even when the maximum is configured below it.
        createCount = Mathf.Max(createCount, sealLightChainCreateCount_Min);
        CreateSealLightChain(createCount);
    }

    /// <summary>
    /// Picks a random prefab and points it at sealLightChainPoint with the given shake strength. It
    /// records the instance so AllClearSealLightChain can remove it.
    /// </summary>
    public void CreateSealLightChain(Vector2 createPosition, float cameraShakePower)
    {
        QQBossSealLightChain instance = Object.Instantiate(sealLightChainPrefabs[Random.Range(0, sealLightChainPrefabs.Length)], createPosition, Quaternion.identity);
        instance.Initialize(sealLightChainPoint.position, cameraShakePower);
        sealLightChainInstances.Add(instance);
    }
    /// <summary>
    /// Destroys every tracked chain object and empties the list, so later spawns start from an
    /// empty record.
    /// </summary>
    public void AllClearSealLightChain()
    {
        foreach (QQBossSealLightChain instance in sealLightChainInstances)
        {
            Object.Destroy(instance.gameObject);
        }
        sealLightChainInstances.Clear();
    }

    public void CreateSealLightChain(int createCount, bool isImmediate = false)
    {
        StartCoroutine(CreateSealLightChainRoutine(createCount, isImmediate));
    }
    /// <summary>
    /// The immediate variant plays one shared sound, uses the full circle, adds no shake and waits
    /// only a frame between spawns. The normal variant spans −160..160, leaving a 40° gap centered
    /// on ±180, and plays a sound per chain.
    /// </summary>
    IEnumerator CreateSealLightChainRoutine(int createCount, bool isImmediate = false)
    {
        if (isImmediate && !sealLightChainCreateImmediateSoundEvent.IsNull)
        {
            RuntimeManager.PlayOneShot(sealLightChainCreateImmediateSoundEvent, sealLightChainPoint.position);
        }

        Vector2 center = sealLightChainPoint.position;

        float minAngle = isImmediate ? -180f : -160f;
        float maxAngle = isImmediate ? 180f : 160f;



        // Gives each chain its own equal sector. With 4 normal chains, the sectors are 80° wide:
        // −160..−80, −80..0, 0..80 and 80..160.
        float sectorSize = (maxAngle - minAngle) / createCount;

        int[] sectorOrder = new int[createCount];
        for (int stepIndex = 0; stepIndex < createCount; stepIndex++)
        {
            sectorOrder[stepIndex] = stepIndex;
        }
        // A Fisher–Yates shuffle, so sectors are visited in random order while each sector still
        // gets exactly one chain.
        for (int swapStepIndex = createCount - 1; swapStepIndex > 0; swapStepIndex--)
        {
            int swapWithStepIndex = Random.Range(0, swapStepIndex + 1);
            int temp = sectorOrder[swapStepIndex];
            sectorOrder[swapStepIndex] = sectorOrder[swapWithStepIndex];
            sectorOrder[swapWithStepIndex] = temp;
        }

        for (int step = 0; step < createCount; step++)
        {
            int sectorIndex = sectorOrder[step];
            float sectorStart = minAngle + sectorSize * sectorIndex;
            float minAngleFinal = sectorStart;
            float maxAngleFinal = sectorStart + sectorSize;

            float angle = Random.Range(minAngleFinal, maxAngleFinal);
            float distance = Random.Range(sealLightChainCreateRadius_Min, sealLightChainCreateRadius_Max);
            Vector2 position = center + (BratavexUtility.GetVector2FromAngle(angle) * distance);

            // The shake fades to zero across the first half of the batch. With 4 chains, steps 0
            // to 3 get 1, 0.5, 0 and 0.
            float cameraShakePower = Mathf.Lerp(1f, 0f, (float)step / createCount * 2f);
            if (isImmediate)
            {
                cameraShakePower = 0f;
            }

            CreateSealLightChain(position, cameraShakePower);

            if (!isImmediate && !sealLightChainCreateSoundEvent.IsNull)
            {
                RuntimeManager.PlayOneShot(sealLightChainCreateSoundEvent, position);
            }

            // No wait follows the final chain, so the coroutine ends right after the last spawn.
            if (step < createCount - 1)
            {
                if (isImmediate)
                    yield return null;
                else
                    yield return new WaitForSeconds(Random.Range(sealLightChainCreateInterval_Min, sealLightChainCreateInterval_Max));
            }
        }
    }

    /// <summary>
    /// Draws the inner and outer spawn radii around the chain anchor. It reads sealLightChainPoint
    /// without a null check.
    /// </summary>
    void DrawSealLightChainGizmos()
    {
        Gizmos.color = Color.cyan;
        Gizmos.DrawWireSphere(sealLightChainPoint.position, sealLightChainCreateRadius_Max);
        Gizmos.DrawWireSphere(sealLightChainPoint.position, sealLightChainCreateRadius_Min);
    }

    Trigger meleeAttackAnimationTrigger = new Trigger();
    Trigger satelliteAttackAnimationTrigger = new Trigger();
    List<QQBossSatellite> satelliteList = new List<QQBossSatellite>();

    public Timer windmillBulletHellStartTimer = new Timer(1f);
    public Timer windmillBulletHellTimer = new Timer(0.05f);
    public float windmillBulletHellRotationAngleOffset = 10f;
    public int[] windmillBulletHellRotationScenario = new int[] { 0, 0, 0, 5, 5 };
    public float windmillBulletHellVelocityDirection = 1f;
    List<QQBossBulletHell> windmillBulletHellInstances = new List<QQBossBulletHell>();
    [Tooltip("탄막 발사 중 본체 주변에서 밀어내는 반경")]
    public float windmillBulletHellPushRadius = 3f;
    public float windmillBulletHellPushForce = 3f;
    TopdownRigidbody[] rigidbodies = new TopdownRigidbody[10];

    [Header("Perimeter Bullet")]
    [Tooltip("풍차 탄막 종료 후 외곽 탄환 시작까지 대기 시간")]
    public float perimeterBulletStartDelay = 3f;
    [Tooltip("외곽 탄환이 계속 날아오는 시간")]
    public float perimeterBulletDuration = 12f;
    public float perimeterBulletIntervalMin = 0.15f;
    public float perimeterBulletIntervalMax = 0.6f;
    [Tooltip("맵 중앙(BossZoneCenter) 기준 외곽 스폰 반경(x축). y축은 아이소메트릭 비율로 절반이 적용된다.")]
    public float perimeterBulletSpawnRadius = 22f;
    [Tooltip("조준점 분산 반경. 중앙 한 점이 아니라 중앙 주변 이 반경 안의 랜덤 지점을 조준한다.")]
    public float perimeterBulletAimRadius = 5f;
    List<QQBossBulletHell> perimeterBulletInstances = new List<QQBossBulletHell>();

    [Header("Diamond Explosion")]
    [Tooltip("십자 팔 길이(중심 셀 제외, 방향당 셀 수). 그리드 축 정렬 십자라 화면상 45도 기운 십자로 보인다.")]
    public int diamondExplosionArmLength = 2;
    public float diamondExplosionDamageMultiplier = 0.5f;
    [Tooltip("타겟 플레이어 위치 주변에서 폭발 중심을 뽑을 반경(x축 기준, y는 아이소메트릭 비율로 절반)")]
    public float diamondExplosionTargetRadius = 2.5f;
    [Tooltip("경고 표시 후 폭발까지 시간")]
    public float diamondExplosionWarningTime = 1.5f;
    List<Coroutine> diamondExplosionCoroutines = new List<Coroutine>();

    Vector2 blinkTargetPosition = Vector2.zero;
    Trigger blinkHideAnimationTrigger = new Trigger();
    Trigger blinkShowAnimationTrigger = new Trigger();

    /// <summary>
    /// These SyncVar fields replicate the server's attack box and safe point to clients.
    /// </summary>
    [SyncVar]
    public Vector2 foxAttackSize = new Vector2(1f, 1f);
    [SyncVar]
    public Vector2 foxAttackPosition = Vector2.zero;
    Trigger foxAttackAnimationTrigger = new Trigger();
    Trigger foxAttackEndAnimationTrigger = new Trigger();
    public Timer foxAttackFxTimer = new Timer(0.1f);
    public Timer foxAttackTimer = new Timer(0.2f);
    [SyncVar]
    public Vector3 foxAttackSafePosition = Vector3.zero;
    /// <summary>
    /// The fields below are tuning values for the safe spot. foxAttackSafeRadius is the radius
    /// around it, foxAttackSafePositionDistance a distance, and foxAttackSafePositionTryCount a
    /// count of attempts.
    /// </summary>
    public float foxAttackSafeRadius = 3f;
    public float foxAttackSafePositionDistance = 8f;
    public int foxAttackSafePositionTryCount = 20;
    /// <summary>
    /// A set, so each combatant appears at most once no matter how many times it is added.
    /// </summary>
    readonly HashSet<CombatBehaviour> foxAttackProtectedSet = new HashSet<CombatBehaviour>();

    /// <summary>
    /// Coroutines and warning handles are keyed by an int, so each key holds at most one running
    /// attack and one warning.
    /// </summary>
    Dictionary<int, Coroutine> lineGroundAreaAttackCoroutines = new Dictionary<int, Coroutine>();
    Dictionary<int, LineWarningHandle> lineWarningHandles = new Dictionary<int, LineWarningHandle>();

    Trigger powerCrystalAnimationTrigger = new Trigger();
    Trigger powerCrystalSuccessAnimationTrigger = new Trigger();
    Trigger powerCrystalFailAnimationTrigger = new Trigger();
    /// <summary>
    /// The values below are tuning for the power crystal attacks. The success attack repeats
    /// powerCrystalSuccessAttackCount times, 30 by default, at powerCrystalSuccessAttackInterval,
    /// 0.5s by default.
    /// </summary>
    public float powerCrystalExplosionTime = 8f;
    [SyncVar]
    public Vector2 powerCrystalSuccessAttackSize = new Vector2(1f, 1f);
    [SyncVar]
    public Vector2 powerCrystalSuccessAttackPosition = Vector2.zero;
    public float powerCrystalSuccessAttackDamageMultiplier = 0.5f;
    public int powerCrystalSuccessAttackCount = 30;
    public float powerCrystalSuccessAttackInterval = 0.5f;
    public int defaultCrystalCount = 2;
    public float powerCrystalMinDistance = 5f;
    public float powerCrystalSpacingDistance = 6f;
    [Tooltip("파워크리스탈 패턴 중 받는 피해 % 감소량 (ReceivedDamageReduction, 90=90% 감소)")]
    public int crystalLionDamageReduction = 90;
    List<QQBossPowerCrystal> powerCrystalList = new List<QQBossPowerCrystal>();
    List<Coroutine> powerCrystalSuccessAttackServerCoroutines = new List<Coroutine>();

    public float mouseOrbSpawnMinDistance = 4f;
    public float mouseOrbSpawnMaxDistance = 8f;
    public float mouseOrbBossExcludeDistance = 3f;
    public int mouseOrbSpawnPositionTryCount = 20;
    public int requiredMouseOrbStack = 3;
    public float mouseSlashAttackDelay = 0.25f;
    public float mouseSlashSelfDamageMaxHpRatio = 0.1f;

    /// <summary>
    /// lastActivatedSpearProgressIndex starts at −1, before the first index of the list above it.
    /// </summary>
    List<QQBossSpearProgress> powerCrystalSpearProgressList = new List<QQBossSpearProgress>();
    int lastActivatedSpearProgressIndex = -1;
    List<QQBossAreaCrack> tileCrackList = new List<QQBossAreaCrack>();

    [Header("Melee Attack Tile Crack")]
    [Tooltip("근접 공격 1회당 주 공격 지점 주변에 뿌릴 타일 크랙 수.")]
    public int meleeAttackCrackCount = 10;
    [Tooltip("근접 공격 주 공격 지점 주변 크랙 타원의 X 반경.")]
    public float meleeAttackCrackRadiusX = 2.5f;
    [Tooltip("근접 공격 주 공격 지점 주변 크랙 타원의 Y 반경.")]
    public float meleeAttackCrackRadiusY = 1.8f;
    [Tooltip("크랙이 시작되는 안쪽 반경 비율(0~1). 0이면 중심부터, 값이 클수록 가장자리에 몰린다.")]
    [Range(0f, 1f)]
    public float meleeAttackCrackInnerRadius = 0.25f;

    public int maxTentacleCount = 3;
    [Tooltip("촉수 최대 체력 = 보스 MaxHp * 이 비율. 보스 MaxHp가 인원수 스케일된 값이라 멀티 HP 보너스를 자동 상속한다(오벨리스크 소환수와 동일 방식).")]
    public float tentacleMaxHpRatio = 0.05f;
    List<Unit_QQBossTentacle> summonedTentacles = new List<Unit_QQBossTentacle>();
    Dictionary<Unit_QQBossTentacle, System.Action<DamageInstance>> summonedTentacleDieHandlers = new Dictionary<Unit_QQBossTentacle, System.Action<DamageInstance>>();
    /// <summary>
    /// Keyed by grid cell, so at most one crack is recorded per cell.
    /// </summary>
    Dictionary<Vector2Int, QQBossAreaCrack> tileCrackSpawnedList = new Dictionary<Vector2Int, QQBossAreaCrack>();

    [Header("Received Damage Increase")]
    [Tooltip("전투 시작 후 받는 피해가 증가하는 주기(초)")]
    public float receivedDamageIncreaseInterval = 40f;
    [Tooltip("주기마다 증가하는 받는 피해 %p (10=받는 피해 +10%)")]
    public int receivedDamageIncreaseAmount = 10;
    [Tooltip("받는 피해 증가 누적 상한 %p. 도달하면 더 이상 오르지 않는다")]
    public int receivedDamageIncreaseMax = 500;

    /// <summary>
    /// Cached wait objects with fixed 0.06s and 0.5s delays. They are not derived from
    /// powerCrystalSuccessAttackInterval, so changing that field leaves them unchanged.
    /// </summary>
    WaitForSeconds powerCrystalSuccessAttackIntervalWfs = new WaitForSeconds(0.06f);
    WaitForSeconds powerCrystalSuccessAttackWarningWaitWfs = new WaitForSeconds(0.5f);

}
