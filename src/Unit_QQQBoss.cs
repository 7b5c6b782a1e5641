/*
 * Drives a networked boss that changes body type by flying one of its orbiting cores into a
 * socket. On the server, SetBodyType records the request, sets isBodyTransforming and sends an
 * RPC. The enter coroutines then move the core; a Black change also moves the Mud core. When the
 * dive ends, the server commits bodyType, applies the matching stun immunity and clears the flag
 * that WaitUntilBodyReady waits on. The bodyType hook recolors the environment background, flashes
 * the screen, plays FX and toggles the darkness hands on clients. Cores share one orbit angle,
 * ring members are spread evenly around it, and read-only helpers expose fall guys regions and
 * obelisk summoner counts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public partial class Unit_QQQBoss : UnitAvatar, IHardPatternUnit
{
    /// <summary>
    /// When true, both the obelisk summoner alive cap and the per-cast spawn count are raised by
    /// one.
    /// </summary>
    public bool HardPatternActivated { get; set; }

    //==== Body Type Change ====
    [SyncVar] public int dramaticDieState;
    /// <summary>
    /// Until this is assigned, TryGetFallGuysRegionId cannot validate cell indices and returns
    /// false for every cell.
    /// </summary>
    BossEnvironment_QQBoss bossEnvironmentOnServer;

    public void SetBossEnvironmentServer(BossEnvironment_QQBoss environment)
    {
        bossEnvironmentOnServer = environment;
    }

    [SyncVar] public EAnimation currentAction;

    /// <summary>
    /// Writes go through Mirror's sync-var setter with this field's dirty mask so the new value is
    /// replicated; no hook is passed.
    /// </summary>
    public EAnimation NetworkcurrentAction
    {
        get => currentAction;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref currentAction, 562949953421312uL, null);
    }

    Transform patternTarget;

    //==== Core Positioning ====

    [Header("Core")]
    public Transform coreSocket;           // 코어가 모이는 위치. 변신 기준점.
    public GameObject coreSocketFxPrefab;  // 변신 시 Socket에서 생성
    public Transform coreParent;           // 코어들의 부모 (궤도 회전 기준).
    public EventReference coreMoveSoundEvent;

    const string CoreFxSortingLayerName = "FX";

    float coreOrbitAngle;
    bool isBodyTransforming;
    /// <summary>
    /// The enter coroutines compare against this when they finish, so a request replaced mid-flight
    /// by a later SetBodyType does not commit the older body type.
    /// </summary>
    EBodyType requestedBodyType;

    public bool IsBodyTransforming => isBodyTransforming;

    // 변신 연출(코어 이동 포함) 종료까지 대기할 때 사용.
    public IEnumerator WaitUntilBodyReady()
    {
        // Waits for the server to finish the transformation, then adds patternStartDelay when it
        // is positive, so patterns start after the core has landed.
        yield return new WaitWhile(() => isBodyTransforming);
        if (patternStartDelay > 0) yield return new WaitForSeconds(patternStartDelay);
    }

    //==== Animation ====

    [Header("Animation")]
    public Animator2D_Basic auraAnimator;
    /// <summary>
    /// Changes run HookBodyType, which applies the visual side of the new body type.
    /// </summary>
    [SyncVar(hook = nameof(HookBodyType))] public EBodyType bodyType;

    public StudioEventEmitter changeBodyEvent;

    //==== Fast Move ====
    [Header("Fast Move")]
    [SyncVar] public bool fastMoving;

    public bool NetworkfastMoving
    {
        get => fastMoving;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref fastMoving, 2251799813685248uL, null);
    }

    bool isLastPatternFastMoving;
    float fastMoveTimer;
    Action onEndFastMove;

    //==== Circle Attack ====

    Coroutine circleAttackCoroutine;
    Coroutine circleAttackWarningCoroutine;

    public EventReference circleAttackBeginEvent;
    public EventReference circleAttackExplodeEvent;

    //==== Laser Attack ====

    [Header("Laser Attack")]
    public GameObject laserAttackStartFxPrefab;
    public GameObject laserAttackFxPrefab;
    public EventReference laserAttackBeginEvent;

    Coroutine laserAttackCoroutine;

    //==== Issen Attack ====

    public float issenAttackDamageDelay;
    public GameObject issenAttackFxPrefab;
    public StudioEventEmitter issenAttackStartSoundEvent;
    public EventReference issenAttackFxEvent;
    public float issenCheckExtraAttackDelayTime;
    public GameObject issenExtraAttackFxPrefab;
    public EventReference issenExtraAttackFxEvent;

    Coroutine issenAttackCoroutine;
    UI_AOEWarning_Rectangle currentIssenAttackWarning;

    //==== In And Out Attack ====

    [Header("In And Out Attack")]
    public UI_LizardDemonWarning inAndOutOuterWarningPrefab;
    public GameObject inAndOutAttackStartFxPrefab;
    public GameObject inAndOutAttackPillarFxPrefab;
    public QQQBossBlueAttackCircle inAndOutCirclePrefab;
    QQQBossBlueAttackCircle currentInAndOutCircle;
    public float inAndOutSecondAttackDelay;
    public EventReference inAndOutAttackPillarFxEvent;

    Coroutine inAndOutAttackCoroutine;
    UI_AOEWarning inAndOutInnerWarning;
    UI_LizardDemonWarning inAndOutOuterWarning;
    EInAndOutAttackType currentInAndOutAttackType;

    //==== Summon Unit ====

    public Transform summonPoint;

    Coroutine summonUnitCoroutine;

    //==== Darkness ====

    public StudioEventEmitter darknessAreaCallEvent;
    [Header("Darkness - Hand / Attack")]
    public QQQBossDarknessAttack darknessAttackPrefab;
    public QQQBossDarknessHand darknessHandL;
    public QQQBossDarknessHand darknessHandR;
    public GameObject darknessHandFxLPrefab;
    public GameObject darknessHandFxRPrefab;

    QQQBossDarknessArea darknessArea;
    [SyncVar(hook = nameof(HookEnableDarknessArea))] public bool enableDarknessArea;

    /// <summary>
    /// Unlike the other Network properties, this one passes HookEnableDarknessArea to the setter,
    /// so the hook also runs when the server changes the value through it.
    /// </summary>
    public bool NetworkenableDarknessArea
    {
        get => enableDarknessArea;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref enableDarknessArea, 4503599627370496uL, HookEnableDarknessArea);
    }

    Coroutine darknessCoroutine;
    Coroutine darknessOuterDamageCoroutine;
    Coroutine darknessMoveCoroutine;
    UnitAvatar darknessTarget;
    bool darknessStunImmunityApplied;

    /// <summary>
    /// Maps the body type to its background color, with white for unlisted values, and sends it to
    /// the current environment if one exists. The flash, distortion, socket FX and sound play for
    /// any type except None. Darkness hands are shown only for Purple.
    /// </summary>
    void HookBodyType(EBodyType oldValue, EBodyType newValue)
    {
        Color backgroundColor;
        switch (newValue)
        {
            case EBodyType.None: backgroundColor = noneCoreBackgroundColor; break;
            case EBodyType.Black: backgroundColor = blackCoreBackgroundColor; break;
            case EBodyType.DustyBlue: backgroundColor = dustyBlueCoreBackgroundColor; break;
            case EBodyType.Violet: backgroundColor = violetCoreBackgroundColor; break;
            case EBodyType.Blue: backgroundColor = blueCoreBackgroundColor; break;
            case EBodyType.Red: backgroundColor = redCoreBackgroundColor; break;
            case EBodyType.Yellow: backgroundColor = yellowCoreBackgroundColor; break;
            case EBodyType.Green: backgroundColor = greenCoreBackgroundColor; break;
            case EBodyType.Orange: backgroundColor = orangeCoreBackgroundColor; break;
            case EBodyType.Purple: backgroundColor = purpleCoreBackgroundColor; break;
            case EBodyType.Mud: backgroundColor = mudCoreBackgroundColor; break;
            default: backgroundColor = Color.white; break;
        }

        if (BossEnvironment_QQBoss.Current != null)
            BossEnvironment_QQBoss.Current.ChangeQQQBossBGColor(backgroundColor);

        if (newValue != EBodyType.None)
        {
            // The alpha is lowered after the environment already received the full color, so only
            // the screen flash is half transparent.
            backgroundColor.a = 0.5f;
            UIManager.Instance.GetElement<UI_FlashScreen>().Flash(backgroundColor, .5f, EFlashScreenTImeType.SCALED);

            GameCamera.Instance.radialDistortion.Play(transform.position, RadialDistortion.Type.Strong);
            if (coreSocketFxPrefab != null)
                Instantiate(coreSocketFxPrefab, coreSocket.position, Quaternion.identity);
            if (changeBodyEvent) changeBodyEvent.Play();
        }

        UpdateDarknessHandsActive(newValue == EBodyType.Purple);

        // 변신된 코어가 아직 궤도에 남아 있으면 Socket으로 스냅한다
        if (newValue != EBodyType.None && coreMap.TryGetValue(newValue, out var snapCore) &&
            snapCore.motion == ECoreMotion.Orbiting)
        {
            SnapCoreSocketed(newValue);
            if (newValue == EBodyType.Black) SnapCoreSocketed(EBodyType.Mud);
            SnapOrbitPositions();
        }
    }

    void UpdateDarknessHandsActive(bool active)
    {
        if (darknessHandL) darknessHandL.gameObject.SetActive(active);
        if (darknessHandR) darknessHandR.gameObject.SetActive(active);
    }

    //==== Fall Guys ====

    [SyncVar] public int fallGuysAnimationPhase;

    public int NetworkfallGuysAnimationPhase
    {
        get => fallGuysAnimationPhase;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref fallGuysAnimationPhase, 9007199254740992uL, null);
    }

    public GameObject fallGuysFxPrefab;
    public GameObject fallGuysTileCrackPrefab;

    int[,] fallGuysCellRegionMap;
    bool fallGuysGridDetectionEnabled;
    float fallGuysPlayerScanTimer;
    Coroutine fallGuysCoroutine;
    bool fallGuysStunImmunityApplied;
    bool fallGuysShieldApplied;

    [Header("Fall Guys Perimeter Bullet")]
    [Tooltip("패턴 지속 중 외곽에서 필드로 날아오는 탄환 프리팹 (QQBoss 윈드밀 탄환, QQBossBulletHell)")]
    public GameObject fallGuysPerimeterBulletPrefab;

    Coroutine fallGuysPerimeterBulletCoroutine;

    [Header("Obelisk Summoner")]
    public UnitAvatar obeliskSummonerPrefab;
    public GameObject obeliskSummonerPatternStartFxPrefab;
    public GameObject obeliskSummonerSpawnFxPrefab;
    public GameObject obeliskSummonerLinkFxPrefab;
    public EventReference obeliskSummonerSpawnSoundEvent;

    Coroutine obeliskSummonerCoroutine;
    int obeliskSummonerSpawnSerial;

    //==== Last Pattern ====

    [Header("Last Pattern")]
    public GameObject lastPatternLaserFxPrefab;

    //==== Last Pattern One Shot Laser ====

    [Header("Last Pattern One Shot Laser")]
    [Tooltip("타겟 조준 단발 레이저 FX(OnceAndDestroy 자체 소멸)")]
    public GameObject oneShotLaserFxPrefab;
    public EventReference oneShotLaserFxEvent;

    Coroutine lastPatternOneShotLaserCoroutine;

    ShakeCamera lastPatternContinuousCameraShaking;
    bool lastPatternCameraDirty;

    bool lastPatternLaserSpawnBlocked;
    Coroutine lastPatternLaserSpawnCoroutine;
    public EventReference lastPatternLaserFxEvent;
    bool lastPatternStunImmunityApplied;
    bool lastPatternTransformEnded;
    bool isLastPatternReady;

    int receivedDamageIncreaseTotal;
    Coroutine receivedDamageIncreaseCoroutine;

    public void SetLastPatternCameraDirty(bool dirty)
    {
        lastPatternCameraDirty = dirty;
    }

    public bool LastPatternTransformEnded => lastPatternTransformEnded;

    public bool IsLastPatternReady => isLastPatternReady;

    [Server]
    public void SetBodyType(EBodyType newValue)
    {
        if (newValue == EBodyType.None)
        {
            EBodyType previousType = requestedBodyType;
            requestedBodyType = EBodyType.None;
            isBodyTransforming = false;
            bodyType = EBodyType.None;
            ApplyStunImmunity(EBodyType.None);

            if (previousType != EBodyType.None)
                RpcExitCore(previousType);
            return;
        }

        if (newValue == EBodyType.Mud)
        {
            Debug.LogError("Unit_QQQBoss.SetBodyType: Mud로는 변신할 수 없다. (Black 연출 전용 코어)");
            return;
        }

        isBodyTransforming = true;
        requestedBodyType = newValue;

        if (newValue == EBodyType.Black)
            RpcEnterBlackCore();
        else
            RpcEnterCore(newValue);
    }

    [Server]
    void ApplyStunImmunity(EBodyType type)
    {
        if (type == EBodyType.DustyBlue)
            EnablePatternStunImmunity(ref fallGuysStunImmunityApplied);
        else
            DisablePatternStunImmunity(ref fallGuysStunImmunityApplied);

        if (type == EBodyType.Purple)
            EnablePatternStunImmunity(ref darknessStunImmunityApplied);
        else
            DisablePatternStunImmunity(ref darknessStunImmunityApplied);

        if (type == EBodyType.Black)
            EnablePatternStunImmunity(ref lastPatternStunImmunityApplied);
        else
            DisablePatternStunImmunity(ref lastPatternStunImmunityApplied);
    }

    [Server]
    void EnablePatternStunImmunity(ref bool applied)
    {
        if (applied) return;
        applied = true;
        stunImmunity++;
    }

    [Server]
    void DisablePatternStunImmunity(ref bool applied)
    {
        if (!applied) return;
        applied = false;
        stunImmunity = Mathf.Max(0, stunImmunity - 1);
    }

    void HookEnableDarknessArea(bool oldValue, bool newValue)
    {
        if (darknessArea == null)
        {
            SearchablePositionProp prop = SearchablePositionProp.FindByGuid("DarknessArea");
            if (prop)
            {
                darknessArea = prop.GetComponent<QQQBossDarknessArea>();
                darknessArea.gameObject.SetActive(true);
            }
        }

        if (darknessArea)
        {
            darknessArea.SetDarkness(newValue);
            darknessArea.transform.position = transform.position;
            if (newValue)
            {
                darknessAreaCallEvent.Play();
            }
        }
    }

    public int FallGuysRegionCount => fallGuysRegions.Count;

    /// <summary>
    /// Returns false with regionId -1 before the region map is built, before the environment is
    /// set, or for invalid cells. A stored id outside 0..Count-1 also returns false but leaves that
    /// id in regionId, so a cell stored as -1 reads as "no region".
    /// </summary>
    public bool TryGetFallGuysRegionId(int x, int y, out int regionId)
    {
        regionId = -1;
        if (fallGuysCellRegionMap == null || bossEnvironmentOnServer == null ||
            !bossEnvironmentOnServer.IsDiamondCellIndexValid(x, y))
        {
            return false;
        }

        regionId = fallGuysCellRegionMap[x, y];
        return regionId >= 0 && regionId < fallGuysRegions.Count;
    }

    public IReadOnlyList<Vector2Int> GetFallGuysRegionCells(int regionId)
    {
        if (regionId < 0 || regionId >= fallGuysRegions.Count)
            return Array.Empty<Vector2Int>();

        return fallGuysRegions[regionId];
    }

    public bool HasAliveObeliskSummoner => AliveObeliskSummonerCount > 0;

    /// <summary>
    /// Counts summoners that still exist and are not dead; destroyed entries left in the collection
    /// are skipped.
    /// </summary>
    public int AliveObeliskSummonerCount
    {
        get
        {
            int count = 0;
            foreach (UnitAvatar summoner in currentObeliskSummoners)
            {
                if (summoner && !summoner.IsDead)
                {
                    count++;
                }
            }
            return count;
        }
    }

    public int ObeliskSummonerMaxAliveCount => obeliskSummonerMaxAliveCount + (HardPatternActivated ? 1 : 0);

    public int ObeliskSummonerSpawnCountPerCast => obeliskSummonerSpawnCountPerCast + (HardPatternActivated ? 1 : 0);

    /// <summary>
    /// Clamped at zero. For example, with a cap of 3 and 4 alive summoners the result is 0, not -1.
    /// </summary>
    public int ObeliskSummonerFreeSlotCount => Mathf.Max(0, ObeliskSummonerMaxAliveCount - AliveObeliskSummonerCount);

    /// <summary>
    /// Appends to the caller's list without clearing it, so callers must clear it themselves before
    /// reuse.
    /// </summary>
    public void GetAliveObeliskSummonerPositions(List<Vector2> results)
    {
        foreach (UnitAvatar summoner in currentObeliskSummoners)
        {
            if (summoner && !summoner.IsDead)
            {
                results.Add(summoner.transform.position);
            }
        }
    }

    /// <summary>
    /// Dead summoners are not filtered here. Only Unit_QQQBossObeliskSummoner instances add their
    /// occupied obelisk positions, and the list is appended, not cleared.
    /// </summary>
    public void GetOccupiedObeliskPositions(List<Vector2> results)
    {
        foreach (UnitAvatar summoner in currentObeliskSummoners)
        {
            if (!summoner)
            {
                continue;
            }

            if (summoner is Unit_QQQBossObeliskSummoner typedSummoner)
            {
                typedSummoner.GetOccupiedObeliskPositions(results);
            }
        }
    }

    public override void OnStartClient()
    {
        base.OnStartClient();

        SearchablePositionProp prop = SearchablePositionProp.FindByGuid("DarknessArea");
        if (prop)
        {
            darknessArea = prop.GetComponent<QQQBossDarknessArea>();
            darknessArea.SetDarkness(enableDarknessArea);
            darknessArea.gameObject.SetActive(true);
        }
        UpdateDarknessHandsActive(bodyType == EBodyType.Purple);

        //==== Core Positioning ====
        lookAtAimedDir = false;
        coreMap.Clear();
        coreList.Clear();
        foreach (Transform child in coreParent)
        {
            if (Enum.TryParse(child.name, out EBodyType t) && t != EBodyType.None)
            {
                var core = new CoreRuntime
                {
                    type = t,
                    tr = child,
                    renderers = child.GetComponentsInChildren<SpriteRenderer>(true),
                    motion = ECoreMotion.Orbiting,
                };
                coreMap[t] = core;
                child.gameObject.SetActive(true); // 궤도 코어는 기본적으로 활성 상태
            }
        }
        // coreList follows enum declaration order, not child order, and this order sets each
        // core's slot index around the ring.
        foreach (EBodyType t in Enum.GetValues(typeof(EBodyType)))
            if (t != EBodyType.None && coreMap.TryGetValue(t, out var c)) coreList.Add(c);

        coreOrbitAngle = 0f;
        // 이미 변신된 상태면 여기서 스냅
        if (bodyType != EBodyType.None)
        {
            SnapCoreSocketed(bodyType);
            if (bodyType == EBodyType.Black) SnapCoreSocketed(EBodyType.Mud);
        }
        SnapOrbitPositions();
    }

    //==== Core Motion / Body Transform ====

    void SnapCoreSocketed(EBodyType type)
    {
        if (!coreMap.TryGetValue(type, out var core)) return;
        core.motion = ECoreMotion.Socketed;
        core.tr.gameObject.SetActive(false);
    }

    // 궤도 멤버: Orbiting(정상 궤도) 또는 Returning(Socket 복귀 중). Socketed/Entering/Thrown은 제외된다.
    bool IsRingMember(CoreRuntime core)
    {
        return core.motion == ECoreMotion.Orbiting || core.motion == ECoreMotion.Returning;
    }

    int CountRingMembers()
    {
        int n = 0;
        for (int i = 0; i < coreList.Count; i++)
            if (IsRingMember(coreList[i])) n++;
        return n;
    }

    // 궤도 슬롯 로컬 좌표. coreOrbitAngle과 궤도 멤버 순번 기준.
    bool TryGetSlotLocal(CoreRuntime target, out Vector3 local)
    {
        local = Vector3.zero;
        int n = CountRingMembers();
        if (n == 0) return false;

        float step = 360f / n;
        int k = 0;
        for (int i = 0; i < coreList.Count; i++)
        {
            CoreRuntime c = coreList[i];
            if (!IsRingMember(c)) continue;

            if (c == target)
            {
                local = (Vector3)(BratavexUtility.GetVector2FromAngle(coreOrbitAngle + step * k) * coreOrbitRadius);
                return true;
            }
            k++;
        }
        return false;
    }

    void SnapOrbitPositions()
    {
        int n = CountRingMembers();
        if (n == 0) return;

        float step = 360f / n;
        int k = 0;
        for (int i = 0; i < coreList.Count; i++)
        {
            CoreRuntime c = coreList[i];
            if (!IsRingMember(c)) continue;

            c.orbitOffset = step * k;
            c.tr.localPosition = (Vector3)(BratavexUtility.GetVector2FromAngle(coreOrbitAngle + c.orbitOffset) * coreOrbitRadius);
            k++;
        }
    }

    void UpdateCoreOrbit(float deltaTime)
    {
        if (coreList.Count == 0) return;

        coreOrbitAngle += coreOrbitSpeed * deltaTime;

        int n = CountRingMembers();
        if (n == 0) return;

        // 궤도 멤버 수가 바뀌면 코어를 균등 분배 슬롯으로 점진 보정한다.
        float step = 360f / n;
        float maxDelta = coreRedistributeSpeed * deltaTime;
        int k = 0;
        for (int i = 0; i < coreList.Count; i++)
        {
            CoreRuntime c = coreList[i];
            if (!IsRingMember(c)) continue;

            float targetOffset = step * k;

            // Orbiting 코어만 orbitOffset을 추적·재분배한다
            if (c.motion == ECoreMotion.Orbiting)
            {
                c.orbitOffset = Mathf.MoveTowardsAngle(c.orbitOffset, targetOffset, maxDelta);
                // Returning 코루틴이 localPosition을 직접 관리하는 중에는 덮어쓰지 않도록 Orbiting만 갱신한다
                c.tr.localPosition = (Vector3)(BratavexUtility.GetVector2FromAngle(coreOrbitAngle + c.orbitOffset) * coreOrbitRadius);
            }

            k++;
        }
    }

    Vector3 SocketLocal()
    {
        return coreParent.InverseTransformPoint(coreSocket.position);
    }

    static float AngleFromVector(Vector2 v)
    {
        // BratavexUtility.GetVector2FromAngle 의 역변환. 0°(북) 기준 양의 각도는 반시계방향.
        return Mathf.Atan2(-v.x, v.y) * Mathf.Rad2Deg;
    }

    void StartCoreMotion(EBodyType type, IEnumerator routine)
    {
        if (!coreMap.ContainsKey(type)) return;
        if (coreMotionCoroutines.TryGetValue(type, out var old) && old != null) StopCoroutine(old);
        coreMotionCoroutines[type] = StartCoroutine(routine);
    }

    IEnumerator MoveLocalTo(Transform tr, Vector3 targetLocal, float speed)
    {
        while ((tr.localPosition - targetLocal).sqrMagnitude > 0.0001f)
        {
            tr.localPosition = Vector3.MoveTowards(tr.localPosition, targetLocal, speed * Time.deltaTime);
            yield return null;
        }
        tr.localPosition = targetLocal;
    }

    // 미세 진동(끊김)을 없애기 위해 MoveTowards(선형) 대신 지수 감쇠(Exponential Smoothing) 보간 사용
    IEnumerator MoveLocalToEaseOut(Transform tr, Vector3 targetLocal, float sharpness)
    {
        float threshold = 0.0004f; // 목표 도달로 간주할 제곱 거리 (0.02^2)

        while ((tr.localPosition - targetLocal).sqrMagnitude > threshold)
        {
            // 프레임 독립적 지수 감쇠 계수 계산 (Mathf.Exp 활용)
            float t = 1f - Mathf.Exp(-Mathf.Max(0.01f, sharpness) * Time.deltaTime);

            tr.localPosition = Vector3.Lerp(tr.localPosition, targetLocal, t);
            yield return null;
        }
        tr.localPosition = targetLocal;
    }

    //==== Core Transform ====

    IEnumerator EnterCoreCoroutine(EBodyType type)
    {
        CoreRuntime core = coreMap[type];
        core.motion = ECoreMotion.Entering;
        core.tr.gameObject.SetActive(true);

        if (!coreMoveSoundEvent.IsNull)
            RuntimeManager.PlayOneShot(coreMoveSoundEvent, core.tr.position);

        // The rise target is fixed when the move starts, while the dive target is recomputed when
        // the dive begins.
        Vector3 aboveLocal = SocketLocal() + (Vector3)(Vector2.up * coreEnterUpDistance);

        // Socket 위쪽 지점까지 이동(지수 감쇠)
        yield return MoveLocalToEaseOut(core.tr, aboveLocal, coreEnterUpSpeed);

        if (coreEnterWaitTime > 0)
            yield return new WaitForSeconds(coreEnterWaitTime);

        // CoreSocket으로 급강하
        yield return MoveLocalTo(core.tr, SocketLocal(), coreEnterDiveSpeed);

        // 중복 Coroutine 고려 X
        if (isServer && requestedBodyType == type)
        {
            bodyType = type;
            ApplyStunImmunity(type);
            isBodyTransforming = false;
        }

        core.motion = ECoreMotion.Socketed;
        core.tr.gameObject.SetActive(false);
        coreMotionCoroutines.Remove(type);
    }

    IEnumerator EnterBlackCoreCoroutine()
    {
        CoreRuntime black = coreMap[EBodyType.Black];
        CoreRuntime mud = coreMap[EBodyType.Mud];
        black.motion = ECoreMotion.Entering;
        mud.motion = ECoreMotion.Entering;
        black.tr.gameObject.SetActive(true);
        mud.tr.gameObject.SetActive(true);

        if (!coreMoveSoundEvent.IsNull)
            RuntimeManager.PlayOneShot(coreMoveSoundEvent, black.tr.position);

        Vector3 socketLocal = SocketLocal();

        // [1] 블랙은 Socket 위로, 머드는 Socket 아래로 벌어진다
        Vector3 blackDiveLocal = socketLocal + (Vector3)(Vector2.up * blackEnterUpDistance);
        Vector3 mudDiveLocal = socketLocal + (Vector3)(Vector2.down * blackEnterUpDistance);

        Coroutine down = StartCoroutine(MoveLocalToEaseOut(black.tr, blackDiveLocal, blackEnterUpSpeed));
        Coroutine up = StartCoroutine(MoveLocalToEaseOut(mud.tr, mudDiveLocal, blackEnterUpSpeed));

        yield return down;
        yield return up;

        // [2] 두 코어 레이어를 FX로 변경
        SetCoreSortingLayer(black, CoreFxSortingLayerName);
        SetCoreSortingLayer(mud, CoreFxSortingLayerName);

        // [3] 대기
        if (blackEnterWaitTime > 0)
            yield return new WaitForSeconds(blackEnterWaitTime);

        // [4] 블랙 코어 & 머드 코어 CoreSocket으로 급강하
        down = StartCoroutine(MoveLocalTo(black.tr, socketLocal, blackEnterDiveSpeed));
        up = StartCoroutine(MoveLocalTo(mud.tr, socketLocal, blackEnterDiveSpeed));

        // [5] 도착 확인
        yield return down;
        yield return up;

        // 중복 Coroutine 고려 X
        if (isServer && requestedBodyType == EBodyType.Black)
        {
            bodyType = EBodyType.Black;
            ApplyStunImmunity(EBodyType.Black);
            isBodyTransforming = false;
        }

        // [6] 블랙 코어 & 머드 코어 모션 정리
        black.motion = ECoreMotion.Socketed;
        mud.motion = ECoreMotion.Socketed;
        black.tr.gameObject.SetActive(false);
        mud.tr.gameObject.SetActive(false);
        coreMotionCoroutines.Remove(EBodyType.Black);
    }

    void SetCoreSortingLayer(CoreRuntime core, string layerName)
    {
        for (int i = 0; i < core.renderers.Length; i++)
        {
            if (core.renderers[i])
                core.renderers[i].sortingLayerName = layerName;
        }
    }

    IEnumerator ThrowCoreCoroutine(CoreRuntime core)
    {
        core.motion = ECoreMotion.Thrown;

        // 현재 위치 방향으로 날아간다. 위치가 중심과 겹치면 랜덤 방향.
        Vector2 dir = core.tr.localPosition;
        if (dir.sqrMagnitude < 0.0001f) dir = BratavexUtility.GetVector2FromAngle(UnityEngine.Random.Range(0f, 360f));
        dir.Normalize();

        Vector3 targetLocal = core.tr.localPosition + (Vector3)(dir * coreThrowDistance);
        yield return MoveLocalTo(core.tr, targetLocal, coreThrowSpeed);

        core.tr.gameObject.SetActive(false);
        coreMotionCoroutines.Remove(core.type);
    }

    //==== Core Exit ====
}
