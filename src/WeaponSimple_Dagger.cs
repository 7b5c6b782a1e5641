/*
 * Runs a dagger weapon's networked combat: basic attacks that repeat while the button is held, a
 * mana-costed parry on the sub button, and a "fury" counter that is spent on a special animation.
 * Fury is earned from parries, evades, a random roll on hits, or a timed evasion charge. The
 * server-side part of Update ages the parry lockout, the refund window, the evasion charge and the
 * fury expiry. The client-side part only moves and fills the dagger bar from SyncVars plus locally
 * estimated elapsed times. OnInitialized wires the controller and avatar events to the handlers
 * that call AddFury and restart the timers, and SyncVar hooks refresh visuals when the server
 * changes fury state.
 */
using System;
using Mirror;
using UnityEngine;

public class WeaponSimple_Dagger : WeaponSimple
{
    /// <summary>
    /// Controller passed to OnInitialized; it owns every event subscription made here, so it is
    /// unsubscribed before being replaced.
    /// </summary>
    WeaponControllerSimple parry;

    [Header("UI")]
    public UI_DaggerBar daggerBarPrefab;

    /// <summary>
    /// Instance created as a child in Awake and destroyed in OnDestroy; OnInitialized activates it
    /// only for an owned controller.
    /// </summary>
    UI_DaggerBar daggerBar;

    [Header("Hold To Attack")]
    bool isAttackButtonDown = false;

    [Header("Fury Invincible")]
    float defaultFuryInvincibleTime = 0.18f; // 백스탭 무적 시간

    [Header("Parry Cost")]
    public bool parryReserved;
    float parryReservedTime = 0;
    /// <summary>
    /// After the parry cost is paid, costPaid stays true until this 0.5 s timer runs out; a parry
    /// landing in that window refunds half the cost in HandleParry.
    /// </summary>
    Timer payDisableTimer = new Timer(0.5f);
    bool costPaid = false;

    /// <summary>
    /// Base 2.8 s charge for evasion fury; Update advances it faster than real time by the evasion
    /// multiplier.
    /// </summary>
    Timer evasionFuryTimer = new Timer(2.8f);

    [Header("Throw Dagger")]
    public bool throwDagger = false; // 단검 던지기
    [Header("Wide Parry")]
    public bool wideParry = false; // 와이드 패리
    [Header("Free Parry")]
    public bool freeParry = false; // 프리 패리
    [Header("Heal Parry")]
    public bool healParry = false; // 치유 패리
    [Header("Easy Parry")]
    public bool easyParry = false; // 이지 패리
    [Header("Evade Fury")]
    public bool evadeFury = false;

    /// <summary>
    /// Easy parry takes precedence over free parry, which costs 0 and skips the reduction. The stat
    /// is a percent: with base 6 and a reduction of 25, 6 - 1.5 = 4.5, which the int cast truncates
    /// to 4. A reduction above 100 would go negative, so it is clamped to 0.
    /// </summary>
    public int ParryCost
    {
        get
        {
            float cost;
            if (easyParry) cost = 4;
            else if (freeParry) cost = 0;
            else cost = 6;

            if (cost > 0)
            {
                cost = cost - (cost * (owner.unitAvatar.GetCustomStatUnsafe("SPECIALATTACKCOSTREDUCTION") / 100f));
                if (cost < 0) cost = 0;
            }

            return (int)cost;
        }
    }

    /// <summary>
    /// Reads the override fury parameter as comma-separated key=value pairs, and the first "MP"
    /// entry that resolves is the mana cost. "[name]" is looked up as a keyword constant, "ALL"
    /// means the whole current MP, and otherwise an integer is parsed. Entries that resolve to
    /// nothing are skipped, and with no override addon or no usable entry the cost is 0.
    /// </summary>
    public int FuryCost
    {
        get
        {
            if (overrideFuryAddon)
            {
                foreach (var ex in this.changedFuryParameter.Split(','))
                {
                    var split = ex.Split('=');
                    if (split.Length == 2)
                    {
                        // split[0] = 파라미터 종류
                        // split[1] = 파라미터 값
                        if (split[0] == "MP")
                        {
                            // 숫자 혹은 스탯으로 읽음
                            if (split[1].StartsWith("["))
                            {
                                // Substring(1, Length - 2) drops the first and last characters, so
                                // "[ABC]" looks up "ABC".
                                return KeywordDatabase.GetConstValue(split[1].Substring(1, split[1].Length - 2));
                            }


                            if (split[1] == "ALL")
                            {
                                // With "ALL", the MP check in SubAttackButtonDown cannot fail,
                                // since MP is never below itself.
                                return owner.unitAvatar.MP;
                            }

                            if (int.TryParse(split[1], out int mp))
                            {
                                return mp;
                            }
                        }
                    }
                }
            }

            return 0;
        }
    }

    [Header("Atkspd Fury")]
    [SyncVar(hook = nameof(HookFuryCounting))]
    public bool evasionFuryCounting = false;
    /// <summary>
    /// Client-side time since evasion charging last started, reset by HookFuryCounting; compared
    /// against evasionFuryTime, the total charge duration the server computed and synced.
    /// </summary>
    public float evasionFuryEstimatedTime = 0f;
    [SyncVar]
    public float evasionFuryTime = 0f;

    [Header("Fury")]
    [SyncVar(hook = nameof(HookFuryValueChanged))]
    public int currentFury = 0;
    /// <summary>
    /// Base cap for AddFury; critFury replaces it with the "critFuryStack" constant.
    /// </summary>
    public int maxFury = 1;
    public GameObject furyTrailFx;
    // 모바일에서는 HP & MP Bar Updater 때문에 Rpc 처리가 불가능.
    // SyncVar로 해도 결국 호출 빈도가 높으면 문제가 생김. 그냥 로컬에서 예상값 이용해야함.
    public float furyDisableEstimatedTime = 0;

    /// <summary>
    /// Ten-second fury expiry, restarted whenever fury is gained; it is not aged while the
    /// EVASIONFURY stat is active, so in that mode fury lasts until spent.
    /// </summary>
    public Timer furyDisableTimer = new Timer(10);

    [Header("Pass Fury")]
    public bool passFury; // 전진 분노
    /// <summary>
    /// Added to the damage percent of special attacks 0 and 4 when passFury is set.
    /// </summary>
    public int passFuryDamageBonus = 0; // 전진 분노 증폭 비율

    [Header("Double Fury")]
    public bool doubleFury; // 파괴자

    [Header("Crit Fury")]
    public bool critFury; // 더블 분노
    /// <summary>
    /// Once a roll happens, critFuryRoll blocks further rolls until this 0.05 s timer runs out in
    /// server Update, so several hit events in the same moment roll only once.
    /// </summary>
    Timer critFuryRollTimer = new Timer(0.05f);
    bool critFuryRoll;

    [Header("Lightning Fury")]
    public bool lightningFury; // 스파크 스텝

    [Header("Basic Attack Final")]
    public CharacterBuff basicAttackFinalBuffPrefab; // 난무: 날카로운 원형 베기
    public bool basicAttackFinal = false; // 난무는 나머지 기본 공격을 비활성화하고 나머지 기본 공격을 합친 하나의 공격권만 허용

    [Header("Enhanced Dash Attack")]
    public bool enhancedDashAttack = false;
    /// <summary>
    /// Returned by GetDashAttack instead of the base dash attack while enhancedDashAttack is on and
    /// the dash cost was paid.
    /// </summary>
    public NewWeaponFireData dashAttackFireData_BladeZone;
    /// <summary>
    /// Set from the server dash event and cleared in OnDashAttackCreated, so each paid dash yields
    /// one blade-zone attack.
    /// </summary>
    [SyncVar]
    public bool isDashCostPaid;

    [Header("New Basic Attack")]
    public bool newBasicAttack = false;

    [SyncVar]
    public WeaponAddon overrideFuryAddon;

    [SyncVar]
    public string changedFuryParameter = "";

    /// <summary>
    /// Only slot 0, the fury attack, is replaced by the override addon's "FURY" fire data; other
    /// slots come from the base weapon.
    /// </summary>
    public override NewWeaponFireData GetSpecialAttack(int idx)
    {
        if (idx == 0 && overrideFuryAddon)
        {
            return overrideFuryAddon.GetFireData("FURY", 0);
        }

        return base.GetSpecialAttack(idx);
    }

    public override NewWeaponFireData GetDashAttack(int idx)
    {
        if (enhancedDashAttack)
        {
            if (isDashCostPaid)
            {
                return dashAttackFireData_BladeZone;
            }
            else
            {
                return base.GetDashAttack(idx);
            }
        }
        else
        {
            return base.GetDashAttack(idx);
        }
    }

    protected override void Awake()
    {
        base.Awake();

        if (!daggerBar && daggerBarPrefab)
        {
            // Parented to the weapon so it follows its lifetime; it stays inactive until
            // OnInitialized sees an owned controller.
            daggerBar = Instantiate(daggerBarPrefab, transform);
            daggerBar.gameObject.SetActive(false);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (daggerBar)
        {
            Destroy(daggerBar.gameObject);
            daggerBar = null;
        }
    }

    private void Update()
    {
        if (isServer)
        {
            // Time-based release of the parry reservation, so a reservation that no animation
            // consumed cannot block the sub button for more than about 4 seconds.
            if (parryReserved)
            {
                parryReservedTime += Time.deltaTime;
                if (parryReservedTime > 4)
                {
                    parryReserved = false;
                    parryReservedTime = 0;
                }
            }

            if (critFuryRoll)
            {
                // Ends the crit-roll lockout set in CritFuryCheck.
                if (critFuryRollTimer.Update(Time.deltaTime))
                {
                    critFuryRoll = false;
                }
            }

            // 회피 분노 업데이트
            if (currentFury <= 0 && owner.unitAvatar.GetCustomStatUnsafe("EVASIONFURY") > 0)
            {
                // Evasion charging runs only while fury is empty and the EVASIONFURY stat is
                // active. Example: EVASION 2000 gives 0.2. Without EVASIONFURY_NEXT the value is
                // capped at 0.33; with it, the value becomes 0.25 and has no cap.
                float evasionStat = owner.unitAvatar.GetCustomStatUnsafe("EVASION") * 0.0001f;
                if (owner.unitAvatar.GetCustomStatUnsafe("EVASIONFURY_NEXT") <= 0)
                {
                    if (evasionStat > 0.33f) evasionStat = 0.33f;
                }
                else
                {
                    evasionStat *= 1.25f;
                }

                float plusMultiplier = 1 + evasionStat;

                // The first frame only marks counting and publishes the expected duration, e.g.
                // 2.8 / 1.2 ≈ 2.33 s; the timer itself advances from the next frame.
                if (!evasionFuryCounting)
                {
                    evasionFuryCounting = true;
                    evasionFuryTime = evasionFuryTimer.time / plusMultiplier;
                }
                else
                {
                    // Feeding a scaled delta makes the 2.8 s timer finish sooner without changing
                    // its length.
                    if (evasionFuryTimer.Update(Time.deltaTime * plusMultiplier))
                    {
                        AddFury(1);

                        furyDisableTimer.SetTimer();

                        owner.unitAvatar.CreateEffectHUD("IMMERSION", "DaggerImmersion");

                        // Clearing the flag lets a new charge start, but only after fury is spent
                        // back to zero.
                        evasionFuryCounting = false;
                        
                        // 분노 충전은 출력 이펙트 보여줌
                        if (connectionToClient == null)
                        {
                            // When there is no client connection, the particle is spawned directly
                            // here; otherwise the owning client is told to spawn it.
                            CreateFuryChargedParticle(new Color(0.176f, 1f, 0.616f));
                        }
                        else
                        {
                            TargetFuryChargedMessage_Evasion(connectionToClient);
                        }
                    }
                }
            }

            // 비용 스킬
            // 사용하면 일정 시간동안 다시 사용 안됨
            if (costPaid)
            {
                // Closes the half-cost refund window opened when the parry cost was paid.
                if (payDisableTimer.Update(Time.deltaTime))
                {
                    costPaid = false;
                }
            }

            if (currentFury > 0)
            {
                if (owner.unitAvatar.GetCustomStatUnsafe("EVASIONFURY") <= 0)
                {
                    // When the expiry runs out, all held fury is dropped at once, not one point at
                    // a time.
                    if (furyDisableTimer.Update(Time.deltaTime))
                    {
                        currentFury = 0;

                        owner.unitAvatar.DestroyEffectHUD("DaggerImmersion");
                    }
                    else
                    {
                        // Keeps the HUD effect's fill in step with the remaining expiry time.
                        owner.unitAvatar.SetEffectHUDFillAmount("DaggerImmersion", furyDisableTimer.Ratio);
                    }
                }
            }
        }

        if (isClient)
        {
            // The bar is driven only for the locally owned owner; on all other instances it is
            // parked off-screen.
            if (daggerBar && owner && owner.isOwned)
            {
                // 로컬 플레이어
                if (owner.unitAvatar.GetCustomStatUnsafe("EVASIONFURY") > 0)
                {
                    if (currentFury > 0)
                    {
                        // In evasion mode, the bar shows charge progress and stays full while fury
                        // is held.
                        daggerBar.immersionRatio = 1;
                    }
                    else
                    {
                        if (isServer)
                        {
                            // A host can read the server timer directly.
                            daggerBar.immersionRatio = evasionFuryTimer.Ratio;
                        }
                        else
                        {
                            if (!evasionFuryCounting)
                            {
                                daggerBar.immersionRatio = 0;
                            }
                            else
                            {
                                // A remote client estimates progress locally. Example: with
                                // evasionFuryTime 2.33 s, after 1.165 s the bar reads 0.5.
                                evasionFuryEstimatedTime += Time.deltaTime;
                                float evasionRatio = Mathf.Clamp01(evasionFuryEstimatedTime / evasionFuryTime);
                                daggerBar.immersionRatio = evasionRatio;
                            }
                        }                        
                    }

                    daggerBar.transform.position = owner.transform.position;
                }
                else
                {
                    if (currentFury > 0)
                    {
                        daggerBar.transform.position = owner.transform.position;

                        if (isServer)
                        {
                            // Outside evasion mode, the bar shows the fury time remaining.
                            daggerBar.immersionRatio = 1 - furyDisableTimer.Ratio;
                        }
                        else
                        {
                            // The estimate restarts when HookFuryValueChanged sees a positive fury
                            // value. After 2.5 s of a 10 s timer, the bar reads 0.75.
                            furyDisableEstimatedTime += Time.deltaTime;
                            float immRatio = Mathf.Clamp01(1 - (furyDisableEstimatedTime / furyDisableTimer.time));
                            daggerBar.immersionRatio = immRatio;
                        }
                    }
                    else
                    {
                        daggerBar.immersionRatio = 0;
                        // The bar is hidden by moving it far off-screen rather than by
                        // deactivating it.
                        daggerBar.transform.position = new Vector3(-1000, 0);
                    }
                }

                return;
            }
            else if (daggerBar)
            {
                daggerBar.transform.position = new Vector3(-1000, 0);
            }
        }
    }

    // 서버는 계속 순차 검증 중(RPC)
    // 하고 있다가 실행.
    // 이 코드 없으면 어글 아래서 쓰는 근접 공격이 중간중간 씹힘
    private void LateUpdate()
    {
        // Held-button attacks are re-triggered only on the server, where the attack state is
        // checked.
        if (!isServer) return;

        // The trigger is skipped while a dash attack is the allowed buffered input, so a held
        // attack button does not replace it.
        if (isAttackButtonDown && owner.currentWeaponSwing == -1)
        {
            if (!owner.allowedInputBufferName.Equals("DashAttack", StringComparison.OrdinalIgnoreCase))
            {
                if (owner.unitAvatar.CanMove)
                {
                    // 공격
                    owner.attackDirection = owner.aimedPositionClientside - owner.transform.position;

                    if (newBasicAttack)
                    {
                        owner.SetAnimationTrigger(AnimHashContainer.Instance.SweepHash);
                    }
                    else
                    {
                        owner.SetAnimationTrigger(AnimHashContainer.Instance.AttackHash);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Unsubscribing from the previous controller before subscribing to the new one keeps handlers
    /// from firing twice if initialization repeats. CritFuryCheck is attached to basic, dash and
    /// special attack hits.
    /// </summary>
    protected override void OnInitialized(WeaponControllerSimple controller)
    {
        if (parry)
        {
            parry.unitAvatar.OnDashServerside -= OnBeginDashServerside;

            parry.OnBeginSpecialAttackAnimation -= HandleBeginAnimation;
            parry.OnBeginDashAttackAnimation -= HandleBeginDashAnimation;
            parry.OnSpecialAttack -= HandleSpecialAttack;
            parry.OnDashAttack -= HandleDashAttack;
            parry.OnBasicAttack -= CritFuryCheck;
            parry.OnDashAttack -= CritFuryCheck;
            parry.OnSpecialAttack -= CritFuryCheck;

            parry.unitAvatar.OnParry -= HandleParry;
            parry.unitAvatar.OnEvade -= HandleEvade;
        }

        parry = controller as WeaponControllerSimple;

        if (parry)
        {
            parry.unitAvatar.OnDashServerside += OnBeginDashServerside;

            parry.OnBeginSpecialAttackAnimation += HandleBeginAnimation;
            parry.OnBeginDashAttackAnimation += HandleBeginDashAnimation;
            parry.OnSpecialAttack += HandleSpecialAttack;
            parry.OnDashAttack += HandleDashAttack;
            parry.OnBasicAttack += CritFuryCheck;
            parry.OnDashAttack += CritFuryCheck;
            parry.OnSpecialAttack += CritFuryCheck;

            parry.unitAvatar.OnParry += HandleParry;
            parry.unitAvatar.OnEvade += HandleEvade;
        }

        // Only the owning player's instance shows the bar.
        if (daggerBar)
        {
            if (parry && parry.isOwned)
            {
                daggerBar.gameObject.SetActive(true);
            }
            else
            {
                daggerBar.gameObject.SetActive(false);
            }
        }
    }

    void OnBeginDashServerside(Vector2 direction, bool isDashCostPaid)
    {
        // Without enhancedDashAttack, the flag is left unchanged.
        if (enhancedDashAttack)
        {
            this.isDashCostPaid = isDashCostPaid;
        }
    }

    protected override void OnDashAttackCreated(int idx, ProjectileBase projectile)
    {
        base.OnDashAttackCreated(idx, projectile);

        if (enhancedDashAttack)
        {
            // Consumes the paid dash once its attack projectile exists, so the next dash attack
            // falls back to the base one unless paid again.
            isDashCostPaid = false;
        }
    }

    public override void OnStopServer()
    {
        base.OnStopServer();

        if (owner.unitAvatar)
        {
            // Removes the immersion HUD effect so it does not outlive the server-side weapon.
            owner.unitAvatar.DestroyEffectHUD("DaggerImmersion");
        }
    }

    public override void OnStopClient()
    {
        base.OnStopClient();

        if (owner)
        {
            if (owner.unitAvatar)
            {
                // Detaches handlers through owner rather than the stored controller.
                owner.unitAvatar.OnParry -= HandleParry;
                owner.unitAvatar.OnEvade -= HandleEvade;
            }

            owner.OnBeginSpecialAttackAnimation -= HandleBeginAnimation;
            owner.OnBeginDashAttackAnimation -= HandleBeginDashAnimation;
            owner.OnDashAttack -= HandleDashAttack;
            owner.OnSpecialAttack -= HandleSpecialAttack;
            owner.OnBasicAttack -= CritFuryCheck;
            owner.OnDashAttack -= CritFuryCheck;
        }
    }

    public override void CancelWeaponAction()
    {
        base.CancelWeaponAction();

        // Clears the held-attack and parry-reservation state, so the next press after a cancel is
        // accepted immediately.
        isAttackButtonDown = false;

        parryReserved = false;
        parryReservedTime = 0;
    }

    void HandleEvade(DamageInstance damage)
    {
        Debug.Log("회피 콜백");
        // Evade fury grants fury and restarts expiry like a parry, but without a refund or dark
        // cloud step.
        if (evadeFury)
        {
            AddFury(1);
            furyDisableTimer.SetTimer();
            owner.unitAvatar.CreateEffectHUD("IMMERSION", "DaggerImmersion");
        }
    }

    /// <summary>
    /// Order of steps: addon callbacks, refund if the parry was paid within the last 0.5 s, dark
    /// cloud stacks, then fury unless the basic attack final mode is on.
    /// </summary>
    void HandleParry(DamageInstance damage)
    {
        Debug.Log("패리 콜백");

        // 어드온 이벤트
        foreach (var addon in this.addons)
        {
            if (addon) addon.OnParry(damage);
        }

        // 비용 스킬 발동
        if (costPaid)
        {
            // Refunds half of the current ParryCost rather than the amount paid. Mathf.RoundToInt
            // rounds halves to even: a cost of 6 refunds 3, and a cost of 5 refunds 2.
            owner.unitAvatar.HealMp(Mathf.RoundToInt(ParryCost / 2f));
            costPaid = false;
        }

        // 어둠 구름 발동
        int darkcloudStat = owner.unitAvatar.GetCustomStatUnsafe("DARKCLOUDPARRY");
        if (darkcloudStat > 0 && owner.unitAvatar.Inventory != null)
        {
            var combo = owner.unitAvatar.Inventory.FindComboEffect("DARKCLOUD");
            if (combo != null && combo.isEnabled)
            {
                var dkcloud = combo as ComboEffect_DarkCloud;
                if (dkcloud != null)
                {
                    // Adds as many clouds as the stat's value.
                    dkcloud.AddCloud(darkcloudStat);
                }
            }
        }

        // With basicAttackFinal, parries grant no fury.
        if (basicAttackFinal) return;

        AddFury(1);
        furyDisableTimer.SetTimer();

        owner.unitAvatar.CreateEffectHUD("IMMERSION", "DaggerImmersion");
    }

    void AddFury(int f)
    {
        // Trance bonus and doubleFury add to every gain, and the same bonuses raise the cap.
        // Example: f 1, trance 1 and doubleFury make a gain of 3; with maxFury 1 the cap is also
        // 3, so one parry fills fury from empty.
        int total = f +
             owner.unitAvatar.GetCustomStatUnsafe("DAGGERTRANCEBONUS") +
             (doubleFury ? 1 : 0);

        // Writing the SyncVar sends the new value to clients, where HookFuryValueChanged updates
        // the bar and blade renderer.
        currentFury = currentFury + total;



        int maxFury = this.maxFury;
        if (critFury)
        {
            maxFury = KeywordDatabase.GetConstValue("critFuryStack");
        }

        // 초기 총 지급 분노 = maxFury + trance + DOUBLE
        int totalMax = maxFury + owner.unitAvatar.GetCustomStatUnsafe("DAGGERTRANCEBONUS") + (doubleFury ? 1 : 0);

        if (currentFury > totalMax)
        {
            currentFury = totalMax;
        }
    }

    /// <summary>
    /// 평타 : 서버측에서 공격 버튼이 눌려있는 것처럼 별도 연산한다.
    /// 서버측 공격 횟수를 증가시키고 불러올 애니메이션 결정하는 코드가 존재함
    /// </summary>
    public override void AttackButtonDown(int dashAttack)
    {
        base.AttackButtonDown(dashAttack);

        // The held flag lets LateUpdate keep attacking after this first press.
        isAttackButtonDown = true;


        // 대시 공격 입력
        if (dashAttack > 0)
        {
            // 현재 진행 중인 swing이 없거나, 예약 버퍼에 의해 진행 제한 중이라면
            if (owner.currentWeaponSwing == -1 || owner.allowedInputBufferName.Equals("Attack", StringComparison.OrdinalIgnoreCase))
            {
                // 마음대로 움직일 수 있고 인풋블록 안되어 있다면
                if (owner.unitAvatar.CanMove && owner.unitAvatar.blockMoveByInput <= 0)
                {
                    // Both dash variants use the dash attack trigger; FuryNum 3 selects the
                    // enhanced form, and -1 the plain one.
                    if (enhancedDashAttack)
                    {
                        owner.SetAnimationTrigger(AnimHashContainer.Instance.DashAttackHash);
                        owner.SetAnimationInt(AnimHashContainer.Instance.FuryNumHash, 3);
                        // A dash attack that starts here ends the press, so no basic attack is
                        // queued with it.
                        return;
                    }

                    owner.SetAnimationTrigger(AnimHashContainer.Instance.DashAttackHash);
                    owner.SetAnimationInt(AnimHashContainer.Instance.FuryNumHash, -1);
                    return;
                }
            }
        }

        // 평타 입력
        if (owner.currentWeaponSwing == -1 || owner.allowedInputBufferName.Equals("Attack", StringComparison.OrdinalIgnoreCase))
        {
            // 공격
            if (newBasicAttack)
            {
                // A basic attack is triggered only when no swing is running or the "Attack" input
                // buffer is open.
                owner.SetAnimationTrigger(AnimHashContainer.Instance.SweepHash);
            }
            else
            {
                owner.SetAnimationTrigger(AnimHashContainer.Instance.AttackHash);
            }
        }
    }

    /// <summary>
    /// 평타 : 버튼 뗏을 때 연결됨
    /// </summary>
    public override void AttackButtonUp()
    {
        // Stops LateUpdate from repeating basic attacks.
        isAttackButtonDown = false;
    }

    /// <summary>
    /// 특수 : 버튼이 눌렸을 때는, 패리가 계속해서 눌렸다고 간주하기 때문에 극안 or 난무 다르게 처리할 필요 없다.
    /// 패리
    /// </summary>
    public override void SubAttackButtonDown()
    {
        // A pending reservation swallows the press until the animation starts, the action is
        // cancelled, or the 4 s timeout passes.
        if (parryReserved)
        {
            return;
        }

        // 분노가 쌓여있는 상태로 버튼을 누르면?
        // 난무와 극안의 우선순위는 난무가 더 높음
        if (currentFury > 0 && !basicAttackFinal)
        {
            // 마나 비용 소모
            int cost = FuryCost;
            // Mana is only checked here; it is spent in StartSpecialAttackAnimation for index 20.
            // A cost of 0 skips the check.
            if (cost > 0 && owner.unitAvatar.MP < cost)
            {
                if (connectionToClient == null)
                {
                    UIManager.Pool.Spawn<UI_DamageParticle>(owner.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle).SetDamage("Low MP!", Color.gray);
                }
                else
                {
                    TargetMpWarning(connectionToClient);
                }


                return;
            }

            // Fury reuses the dash attack trigger, with FuryNum 0 or -2 for lightning fury, and
            // takes priority over parry whenever fury is held and basicAttackFinal is off.
            owner.SetAnimationTrigger(AnimHashContainer.Instance.DashAttackHash);
            owner.SetAnimationInt(AnimHashContainer.Instance.FuryNumHash, lightningFury ? -2 : 0);
            parryReserved = true;
            parryReservedTime = 0;
            return;
        }

        // 크릿 분노 사용 가능일 때는 패리 비활성화
        if (critFury)
        {
            // With critFury, the sub button can only spend fury, never parry.
            return;
        }

        // 회피 분노 발동 중일때는 패리가 불가능
        if (owner.unitAvatar.GetCustomStatUnsafe("EVASIONFURY") > 0)
        {
            return;
        }

        // 최대 공격 횟수에 도달했다면 불가능
        if (owner.currentWeaponSwing >= 10)
        {
            // A swing value of 10 or more, the value used for the parry swing, blocks a new parry.
            return;
        }

        // 마나가 모자르면 패리 안됨
        if (owner.unitAvatar.MP < ParryCost)
        {
            // The warning appears locally without a client connection, otherwise on the owning
            // client.
            if (connectionToClient == null)
            {
                UIManager.Pool.Spawn<UI_DamageParticle>(owner.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle).SetDamage("Low MP!", Color.gray);
            }
            else
            {
                TargetMpWarning(connectionToClient);
            }


            return;
        }

        // Variant precedence when several flags are set: throw dagger, then easy, heal, wide, and
        // finally the default parry.
        if (throwDagger)
            owner.SetAnimationInt(AnimHashContainer.Instance.ParryNumHash, 10);
        else if (easyParry)
            owner.SetAnimationInt(AnimHashContainer.Instance.ParryNumHash, 3);
        else if (healParry)
            owner.SetAnimationInt(AnimHashContainer.Instance.ParryNumHash, 2);
        else if (wideParry)
            owner.SetAnimationInt(AnimHashContainer.Instance.ParryNumHash, 1);
        else
            owner.SetAnimationInt(AnimHashContainer.Instance.ParryNumHash, 0);

        owner.SetAnimationTrigger(AnimHashContainer.Instance.ParryHash);

        // 패리가 연속으로 쓰이지 않도록
        parryReserved = true;
        // Blocks a second parry trigger before this one's animation starts.
        parryReservedTime = 0;
    }

    public override void StartSpecialAttackAnimation(int idx)
    {
        base.StartSpecialAttackAnimation(idx);

        // Starting any special animation releases the reservation set by the sub-button press.
        parryReserved = false;
        parryReservedTime = 0;

        // 패리
        if (idx == 10)
        {
            // The parry cost is recomputed and paid when the animation starts, not at the press,
            // and opens the 0.5 s refund window.
            var useMana = ParryCost;
            owner.unitAvatar.UseMp(useMana);
            owner.SetMpConsumedAttackTriggerFromAnimationValue(useMana);

            payDisableTimer.SetTimer();
            costPaid = true;
        }

        // 난무
        if (idx == 20)
        {
            // The fury animation pays its parsed mana cost; a cost of 0 spends nothing.
            var useMana = FuryCost;
            if (useMana > 0)
            {
                owner.unitAvatar.UseMp(useMana);
                owner.SetMpConsumedAttackTriggerFromAnimationValue(useMana);
            }
        }
    }

    /// <summary>
    /// Releasing the sub button has no effect; parry and fury act on the press alone.
    /// </summary>
    public override void SubAttackButtonUp()
    {

    }

    public override int GetAdditionalSpecialAttackDamagePercent(int idx)
    {
        // Dark cloud adds 2 percent per cloud, capped at 70: 40 clouds give 80, which becomes 70.
        // The pass fury bonus is added after the cap, so the total can exceed 70.
        if (idx == 0 || idx == 4) // 칼날 또는 낙뢰
        {
            int damage = 0;

            int darkcloudStat = owner.unitAvatar.GetCustomStatUnsafe("DARKCLOUDPARRY");
            if (darkcloudStat > 0 && owner.unitAvatar.Inventory != null)
            {
                var combo = owner.unitAvatar.Inventory.FindComboEffect("DARKCLOUD");
                if (combo != null && combo.isEnabled)
                {
                    var dkcloud = combo as ComboEffect_DarkCloud;
                    if (dkcloud != null)
                    {
                        int _damage = dkcloud.darkCloud * 2;
                        if (_damage > 70) _damage = 70; // 최대 70퍼 배율

                        damage += _damage;
                    }
                }
            }

            // 전진 분노 효과
            if (passFury)
            {
                damage += passFuryDamageBonus;
            }

            return damage;
        }

        return base.GetAdditionalSpecialAttackDamagePercent(idx);
    }

    protected override void OnServerReceivedMessage(string message)
    {
        base.OnServerReceivedMessage(message);

        // A "FuryFx" message from the client is relayed back as the trail effect.
        if (message == "FuryFx")
        {
            RpcCreateFuryFx();
        }
    }

    [TargetRpc]
    void RpcCreateFuryFx()
    {
        // Spawns the trail at the owner's position, rotated to match the shoulder.
        if (furyTrailFx)
        {
            var particle = SpriteFx.Pool.Spawn(furyTrailFx, owner.transform.position, null);
            particle.SetRotation(owner.shoulder.transform.eulerAngles);
        }
    }

    [TargetRpc]
    void TargetMpWarning(NetworkConnectionToClient conn)
    {
        // Same warning particle that SubAttackButtonDown spawns directly when there is no client
        // connection.
        UIManager.Pool.Spawn<UI_DamageParticle>(owner.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle).SetDamage("Low MP!", Color.gray);
    }

    void CritFuryCheck(CombatBehaviour arg1, DamageInstance arg2, ProjectileBase arg3)
    {
        if (critFury && !critFuryRoll)
        {
            // The roll is 0–100 against the "critFuryPercent" constant, and only hits on a
            // UnitAvatar can succeed. The lockout is set even on a miss or a non-unit hit, so only
            // one roll happens per window.
            float roll = UnityEngine.Random.Range(0f, 100f);
            float critRatio = KeywordDatabase.GetConstValue("critFuryPercent");

            // 유닛 스킬에 의해
            if (arg1 is UnitAvatar && roll < critRatio)
            {
                if (connectionToClient == null)
                {
                    CreateFuryChargedParticle(new Color(1f, 0.412f, 0.176f));
                }
                else
                {
                    TargetFuryChargedMessage(connectionToClient);
                }


                AddFury(1);

                furyDisableTimer.SetTimer();

                owner.unitAvatar.CreateEffectHUD("IMMERSION", "DaggerImmersion");
            }

            critFuryRoll = true;
        }
    }

    [TargetRpc]
    void TargetFuryChargedMessage_Evasion(NetworkConnectionToClient conn)
    {
        CreateFuryChargedParticle(new Color(0.176f, 1f, 0.616f));
    }

    [TargetRpc]
    void TargetFuryChargedMessage(NetworkConnectionToClient conn)
    {
        CreateFuryChargedParticle(new Color(1f, 0.412f, 0.176f));
    }

    void CreateFuryChargedParticle(Color color)
    {
        // Shows the "FURY CHARGED!" text at a random offset within one unit of the owner; the
        // color marks the source.
        UIManager.Pool.Spawn<UI_DamageParticle>(owner.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle).SetDamage("FURY CHARGED!", color);
    }

    private void HandleDashAttack(CombatBehaviour arg1, DamageInstance arg2, ProjectileBase arg3)
    {
        
    }

    void HandleSpecialAttack(CombatBehaviour arg1, DamageInstance arg2, ProjectileBase arg3)
    {
        if (!owner)
        {
            return;
        }

        // A kill by the heal parry swing (value 10) heals 1. A hit on a living target by the
        // "FURY" swing fires a flame sword when that stat and combo are active.
        UnitAvatar target = arg1 as UnitAvatar;
        if (target != null)
        {
            if (target.IsDead)
            {
                if (healParry && owner.currentWeaponSwing == 10)
                {
                    owner.unitAvatar.Heal(1, false, false);
                }
            }
            else
            {
                if (arg3 && arg3.swingId == "FURY" && owner.unitAvatar.GetCustomStatUnsafe("FLAMESWORDFURY") > 0)
                {
                    var combo = owner.unitAvatar.Inventory.FindComboEffect("FLAMESWORD");
                    if (combo != null && combo.isEnabled)
                    {
                        var dkcloud = combo as ComboEffect_FlameSword;
                        if (dkcloud != null)
                        {
                            dkcloud.ServerFireSword(owner.transform.position, false, false, dkcloud.currentSword, true);
                        }
                    }
                }
            }
        }
    }

    private void HandleBeginDashAnimation()
    {
        // 난무. 원향 베기 사용하면 피해량 증가 + 이속 증가 버프
        if (isServer && owner)
        {
            // With basicAttackFinal, each dash attack animation applies the buff for 1 second.
            if (basicAttackFinal)
            {
                Debug.Log("막 콤보 버프");
                owner.unitAvatar.ApplyBuff(basicAttackFinalBuffPrefab, 1f, null, true);
            }
        }
    }

    void HandleBeginAnimation(int fireId)
    {
        // 원향 베기 분노 소모 패킷
        if (fireId == 20)
        {
            // 원향 베기 시작될 시 fury -1 이벤트
            if (isServer)
            {
                currentFury = currentFury - 1;

                if (currentFury <= 0)
                {
                    owner.unitAvatar.DestroyEffectHUD("DaggerImmersion");
                }

                // 무적 시작 요청
                owner.StartFuryInvincible(defaultFuryInvincibleTime);

                // Raised on the server each time a fury point is spent.
                OnUseFury?.Invoke();
            }
        }
    }

    /// <summary>
    /// Raised from HandleBeginAnimation after fury is decremented.
    /// </summary>
    public event Action OnUseFury;

    private void HookFuryValueChanged(int oldValue, int newValue)
    {
        // 예상 남은 시간 리셋 (서버가 먼저 갱신했기 때문에 예상 시간 리셋해도 무방)
        if (newValue > 0)
        {
            // The server has just restarted the expiry, so the client's estimate restarts from
            // zero too.
            furyDisableEstimatedTime = 0;

            if (mainWeaponBody && mainWeaponBody.bladeAddOnRenderer)
            {
                mainWeaponBody.bladeAddOnRenderer.enabled = true;
            }
        }
        else
        {
            if (mainWeaponBody && mainWeaponBody.bladeAddOnRenderer)
            {
                mainWeaponBody.bladeAddOnRenderer.enabled = false;
            }
        }

        if (daggerBar)
        {
            // The bar always shows the latest synced count.
            daggerBar.SetFury(newValue);
        }
    }

    private void HookFuryCounting(bool oldValue, bool newValue)
    {
        // Resets on both transitions, so the estimate restarts with each new charge.
        evasionFuryEstimatedTime = 0;
    }

    public override void ChangeWeaponActionFromServer(string actionName, WeaponAddon addon, string newActionParameter)
    {
        base.ChangeWeaponActionFromServer(actionName, addon, newActionParameter);

        // Case-insensitive match; other actions only reach the base class.
        if (actionName.ToUpper() == "FURY")
        {
            overrideFuryAddon = addon;
            changedFuryParameter = newActionParameter;
        }
    }

    public override void ResetWeaponActionFromServer(string actionName)
    {
        base.ResetWeaponActionFromServer(actionName);

        if (actionName.ToUpper() == "FURY")
        {
            // Clearing both fields returns special attack 0 and FuryCost to their defaults, a base
            // fire data and a cost of 0.
            overrideFuryAddon = null;
            changedFuryParameter = "";
        }
    }
}
