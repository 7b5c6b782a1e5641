/*
 * Runs the life cycle of a networked combat unit: Awake and Start cache components, subscribe to
 * falling and create the HP bar, and OnDestroy tears down what they made. Update runs every frame
 * on all peers. Server-only timers for stun, guard, hit stun, regeneration and invulnerability
 * come first, then client-side smoothing of the look point. Last it builds one movement velocity
 * and hands it to TopdownRigidbody only on the peer holding transform authority. The Mirror start
 * and stop callbacks set up faction, hp, mp and starting loot on the server and client visuals on
 * clients. Falling and system damage always end in ApplyDamage on the server.
 */
using Mirror;
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class UnitAvatar : CombatBehaviour, IRandomID
{
    protected override void Awake()
    {
        base.Awake();

        // One reservation slot per entry of golemCharmOffsets, so the two arrays keep the same
        // length.
        golemCharmOffsetReservation = new char[golemCharmOffsets.Length];

        if (unitOverlaySprite)
        {
            unitOverlaySprite.Initialize(this);
        }

        TopdownRigidbody = GetComponent<TopdownRigidbody>();
        TopdownActor = GetComponent<TopdownActorRenderingMetadata>();

        stuckActors = GetComponents<IAvatarStuckModule>();

        if (TopdownRigidbody)
        {
            // Paired with the unsubscribe in OnDestroy, so the rigidbody stops calling
            // OnBeginFalling once this avatar is gone.
            TopdownRigidbody.OnBeginFallingAuthority += OnBeginFalling;
        }
    }

    protected override void Start()
    {
        base.Start();

        CreateHPBar();

        // Stun cooldown and temporary stun immunity start cleared, so a fresh unit can be stunned
        // at once.
        stunCooldownTimer.time = 0;
        tempStunImmunityTimer = 0;
        if(initializeTransitionOnStart && TopdownActor.animator)
        {
            List<FSMTransitionMetadata> transitionList = SetAnimationTransition();
            TopdownActor.animator.SetTransition(transitionList);
        }
    }

    /// <summary>
    /// Keeps an existing bar whose recorded type matches monsterType, otherwise destroys it and
    /// builds a new one. Minibosses get a bar under the "MiniBossHPBarPool" object. Other units get
    /// a hidden bar at their position under "AppWorldUI", and get no bar at all if that object is
    /// not found.
    /// </summary>
    void CreateHPBar()
    {
        if (HPBar != null)
        {
            if (currentHpBarType == monsterType)
            {
                return;
            }
            else
            {
                if (HPBar != null)
                {
                    Destroy(HPBar.gameObject);
                    HPBar = null;
                }
            }
        }
        else
        {
            currentHpBarType = monsterType;
        }

        if (monsterType == EMonsterType.Miniboss)
        {
            GameObject pool = SingletonObject.Find("MiniBossHPBarPool");
            // Each pass through this branch adds another 100 to staggerResist.
            staggerResist += 100;

            HPBar = Instantiate(CombatManager.Instance.minibossHpBarPrefab, Vector3.zero, Quaternion.identity, pool.transform);
            HPBar.SetTarget(this);
        }
        else
        {
            GameObject pool = SingletonObject.Find("AppWorldUI");
            if (pool)
            {
                HPBar = Instantiate(CombatManager.Instance.unitHpBarPrefab, transform.position, Quaternion.identity, pool.transform);
                HPBar.SetTarget(this);
                HPBar.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// The HP bar is parented under a UI pool, not under this object, so it and the other spawned
    /// visuals are destroyed by hand here. The kill delegates are cleared so subscribers are no
    /// longer referenced.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (HPBar)
        {
            Destroy(HPBar.gameObject);
            HPBar = null;
        }

        if (TopdownRigidbody)
        {
            TopdownRigidbody.OnBeginFallingAuthority -= OnBeginFalling;
        }

        
        if (buffStackUIParentInstance)
        {
            Destroy(buffStackUIParentInstance.gameObject);
            buffStackUIParentInstance = null;
        }
        if (protectionPointFxInstance != null)
        {
            Destroy(protectionPointFxInstance);
            protectionPointFxInstance = null;
        }

        DestroyCurrentSpeechBubble();

        OnKillUnit = null;
        OnKillUnitClientside = null;
    }

    protected override void Update()
    {
        base.Update();

        // Corpse fade: every frame that corpseHidingTimer.Update returns true, alpha drops by
        // deltaTime, so from 1 it takes about one second to go below 0. Only the server then
        // destroys the network object, and without an animator it destroys it at once. A client
        // only fades.
        if (IsDead && corpseHiding)
        {
            if (corpseHidingTimer.Update(Time.deltaTime))
            {
                corpseHidingAlpha -= Time.deltaTime;

                if (TopdownActor.animator)
                {
                    Color c = TopdownActor.animator.GetColor();
                    c.a = corpseHidingAlpha;

                    if (c.a < 0)
                    {
                        if (isServer)
                        {
                            NetworkServer.Destroy(gameObject);
                            return;
                        }
                    }
                    else
                    {
                        TopdownActor.animator.SetColor(c);
                    }
                }
                else if (isServer)
                {
                    NetworkServer.Destroy(gameObject);
                    return;
                }
            }
        }

        // Pit fall: once restoreFallingTimer fires, a living unit takes hp as damage, which is
        // lethal. Non-Normal monsters and units led by a PlayerAvatar take a flat 6 instead. The
        // damage is applied directly on the server and sent as a Command from a client.
        if (transformAuthority && TopdownRigidbody && TopdownRigidbody.IsPitFalling)
        {
            if (restoreFallingTimer.Update(Time.deltaTime))
            {
                if (!IsDead)
                {
                    float damage = hp;
                    
                    
                    // 일반 몬스터가 아니거나 플레이어를 따르는 경우 6의 데미지
                    if (monsterType != EMonsterType.Normal || ((NetworkLeader != null) && NetworkLeader is PlayerAvatar))
                    {
                        damage = 6;
                    }
                    // 그 외 몬스터는 슈퍼아머 해제 후 사망
                    else
                    {
                        TurnOffSuperArmor();
                    }

                    if (isServer)
                    {
                        LocalFallingDamage(damage);
                    }
                    else
                    {
                        CmdFallingDamage(damage);
                    }
                }

                // This is checked after the damage. So on the server a unit the fall killed stays
                // where it is, unless it is a player, which is always moved back to its last
                // grounded position.
                if (!IsDead || this is PlayerAvatar)
                {
                    ReqSetPosition(TopdownRigidbody.LastGroundedPosition, false);
                }
            }
        }

        // Everything in this block is server state. Clients see its results only through synced
        // variables and calls.
        if (isServer)
        {
            //다른 로컬함수에서 호출 시 Command로 동기화 안되는 에러 방지
            if (requestUpdateHighestElementalBonus)
            {
                UpdateHighestElementalBonus();
                requestUpdateHighestElementalBonus = false;
            }


            if (stunCooldown && stunCooldownTimer.Update(Time.deltaTime))
            {
                stunCooldown = false;
            }

            if(tempStunImmunityTimer > 0)
            {
                tempStunImmunityTimer -= Time.deltaTime;
                if(tempStunImmunityTimer <= 0)
                {
                    tempStunImmunityTimer = 0;
                }
            }

            // While the guard is broken, the GuardBreak HUD shows the restore timer's ratio. When
            // the timer ends, the guard comes back, listeners are told, and the HUD is removed.
            if (!isAvailableGuard)
            {
                SetEffectHUDFillAmount("GuardBreak", guardAvailabilityRestoreTimer.Ratio);

                if (guardAvailabilityRestoreTimer.Update(Time.deltaTime))
                {
                    isAvailableGuard = true;
                    OnGuardAvailabilityChanged?.Invoke(true);

                    DestroyEffectHUD("GuardBreak");
                }
            }

            if (isInStun)
            {
                if (stunTimer.Update(Time.deltaTime))
                {
                    StopStun();
                }
            }

            // The hit-recovery timer runs at a scaled speed: full speed at hit-stuck level 1, 0.8
            // on the ground or with no rigidbody, and 0 in the air. So a higher-level hit keeps an
            // airborne unit stuck until it lands. Stun also pauses recovery.
            if (hitStuck && IsDead == false)
            {
                float speed;

                if (currentHitStuckLevel == 1)
                {
                    speed = 1;
                }
                else if (TopdownRigidbody == null || TopdownRigidbody.IsGrounded)
                {
                    speed = 0.8f;
                }
                else
                {
                    speed = 0;
                }

                if (!isInStun && hitRestoreTimer.Update(Time.deltaTime * speed))
                {
                    StopHitFeedback();
                }
            }

            // Regen builds up as HPREGEN × 0.1 per second, and 1 hp is healed each time the
            // counter passes 1. For example, HPREGEN 20 heals about one point every 0.5 s. At most
            // one point is healed per frame.
            if (hp < MaxHp)
            {
                float hpregen = GetCustomStatUnsafe("HPREGEN");
                hpRegenCounter += hpregen * 0.1f * Time.deltaTime;

                if (hpRegenCounter > 1)
                {
                    hpRegenCounter--;
                    Heal(1, false, false);
                }
            }

            // The usable mp cap is MaxMp minus reservedMp. Regen runs only while mp is below it
            // and no mp was just spent.
            if (mp < MaxMp - reservedMp)
            {
                //mp 회복 패시브
                if (!mpJustUsed)
                {
                    float mpregen = GetCustomStatUnsafe("MPREGEN");
                    if (!IsInBattle)
                    {
                        // Both values are cast to float to avoid integer division. For example, mp
                        // 20 of maxMp 100 gives a ratio of 0.2, which adds 240, so with MPREGEN 0
                        // mp comes back at 24 per second.
                        float ratio = (float)mp / (float) maxMp;

                        if (ratio < 0.33333f)
                        {
                            mpregen += 240;
                        }
                        else if(ratio < 0.75f)
                        {
                            mpregen += 190;
                        }
                        else
                        {
                            mpregen += 140;
                        }
                    }
                    mpRegenCounter += mpregen * 0.1f * Time.deltaTime;

                    if (mpRegenCounter > 1)
                    {
                        mpRegenCounter--;
                        HealMp(1);
                    }
                }
                else
                {
                    // After mp is spent, regen waits for mpPeaceRegenTimer. It runs at deltaTime ×
                    // (100 + MPRESONANCE), so MPRESONANCE 50 makes the wait pass 1.5 times as fast
                    // as 0 does.
                    float deltaTime = Time.deltaTime * (100 + GetCustomStatUnsafe("MPRESONANCE"));
                    if(mpPeaceRegenTimer.Update(deltaTime))
                    {
                        mpJustUsed = false;
                    }
                }
            }
            else if (mp > MaxMp - reservedMp)
            {
                int availableValue = MaxMp - reservedMp;
                if(availableValue < 0)
                {
                    availableValue = 0;
                }

                Networkmp = availableValue;
            }

            if (isHitInvincibleEnabled)
            {
                invincibleTimer += Time.deltaTime;

                float totalInvincibleTime = invincibleTime;

                // Fall invincibility also covers the fall-restore delay. For example,
                // invincibleTime 0.5 with a restore time of 1 gives 1.5 s.
                if (invincibleType == EInvincibleType.Fall)
                {
                    totalInvincibleTime += restoreFallingTimer.time;
                }

                if (invincibleTimer >= totalInvincibleTime)
                {
                    invincibleTimer = 0;
                    isHitInvincibleEnabled = false;
                }
            }

            if (isReviveInvulnerable)
            {
                if (reviveInvulnerableTimer.Update(Time.deltaTime))
                {
                    isReviveInvulnerable = false;
                }
            }

            if (isTempInvulnerable)
            {
                if (tempInvulnerableTimer.Update(Time.deltaTime))
                {
                    isTempInvulnerable = false;
                }
            }

            // When the parry bonus window ends, the invulnerability it granted ends too.
            if (parrySuccessBonus)
            {
                if (parrySuccessBonusTimer.Update(Time.deltaTime))
                {
                    parrySuccessBonus = false;
                    StopInvulnerable();
                }
            }

            // 기물 주시
            if (this.hitStuck == false && useSteeringAim && steeringSpeed >= 0.05f)
            {
                // The look point keeps the distance to AimedPosition but follows the turn-limited
                // aimedAngle, so it sweeps toward the target instead of jumping to it.
                float myIdealAngle = BratavexUtility.GetAngle((Vector2)AimedPosition, (Vector2)transform.position);
                Vector2 rayDist = AimedPosition - (Vector2)transform.position;

                // 한 프레임 회전각 리미트
                aimedAngle = Mathf.MoveTowardsAngle(aimedAngle, myIdealAngle, BaseAimRotationSpeed * steeringSpeed * Time.deltaTime);
                currentLookingLocalPosition_Server = (BratavexUtility.GetVector3FromAngle(aimedAngle) * rayDist.magnitude);

                // The synced look point is written at most once every 0.08 s, and only if it moved
                // more than 0.01, to limit network updates.
                lookingPositionSyncTimer += Time.deltaTime;
                if (lookingPositionSyncTimer >= 0.08f)
                {
                    lookingPositionSyncTimer = 0;

                    Vector2 diff = currentLookingLocalPosition_Server - currentLookingLocalPosition;
                    if (diff.magnitude > 0.01f)
                    {
                        NetworkcurrentLookingLocalPosition = currentLookingLocalPosition_Server;
                    }
                }
            }



            if (guardStagger)
            {
                if (guardStaggerTimer.Update(Time.deltaTime))
                {
                    guardStagger = false;

                    // Ending the stagger lowers the synced blockMoveByInput count by one. Input
                    // movement below runs only while that count is 0 or less.
                    NetworkblockMoveByInput = (sbyte)(blockMoveByInput - 1);
                }
            }

            if (isGuardEnabled)
            {
                guardStartTimer += Time.deltaTime;
            }

            // Sub-shields orbit at 72 degrees per second, one full turn every 5 s. They are spaced
            // evenly, 360 / count apart (3 shields sit at 0, 120 and 240 plus the turn angle), at
            // 1.5 times the actor's width.
            if (subShieldList.Count > 0)
            {
                subShieldTurnAngle += 72 * Time.deltaTime;

                if (subShieldTurnAngle >= 360)
                {
                    subShieldTurnAngle -= 360;
                }

                for (int i = 0; i < subShieldList.Count; i++)
                {
                    Vector3 position = transform.position + (BratavexUtility.GetVector3FromAngle(360f / subShieldList.Count * i + subShieldTurnAngle) * (TopdownActor.size.x * 1.5f));
                    subShieldList[i].transform.position = position;
                }
            }
        }

        // Clients ease their local look point toward the synced one at a rate of 7 per second. If
        // the squared gap is over 20, a distance of about 4.5, they snap to it instead.
        if (isClient)
        {
            Vector2 deltaPosition = currentLookingLocalPosition - currentLookingLocalPosition_Client;

            if (deltaPosition.sqrMagnitude > 20)
            {
                currentLookingLocalPosition_Client = currentLookingLocalPosition;
            }
            else
            {
                currentLookingLocalPosition_Client += 7 * deltaPosition * Time.deltaTime;
            }

            if (buffStackUIParentInstance)
            {
                buffStackUIParentInstance.transform.position = transform.position;
            }
        }

        // Velocity is built on every peer from attack dash, attack move, input and the dash
        // module, in that order, but only the authority peer passes it to the rigidbody.
        Vector3 velocity = Vector2.zero;

        if (isAttackDashEnabled)
        {
            if (attackDashCurveType == EAttackDashCurveType.Deceleration)
            {
                // With the deceleration curve, the dash slides from defaultAttackDash down to zero
                // over the timer's ratio. A negative moveSpeedMultiplier is treated as 0.
                attackDash = Vector3.Lerp(defaultAttackDash, Vector3.zero, attackDashTimer.Ratio);
            }

            if (attackDashTimer.Update(Time.deltaTime))
            {
                isAttackDashEnabled = false;
                attackDash = Vector3.zero;
            }

            float multiplier = moveSpeedMultiplier >= 0 ? moveSpeedMultiplier : 0;
            velocity += attackDash * multiplier * Time.deltaTime;
        }

        if (isAttackMoveEnabled)
        {
            velocity += attackMoveVelocity * Time.deltaTime;
        }

        // Input movement needs forced movement or CanMove, and also a blockMoveByInput count of 0
        // or less. RunUpdate and then MoveUpdate each take and return the velocity built so far.
        if (forceMoveByInput.IsTrue() || CanMove)
        {
            if (blockMoveByInput <= 0)
            {
                velocity = RunUpdate(velocity);
                velocity = MoveUpdate(velocity);


                if (Input.magnitude > 0.5f)
                    OnMove?.Invoke(Input);


                if (IsInputReceived && TopdownRigidbody != null && TopdownRigidbody.IsGrounded && !IsDead)
                {
                    if (moveFxTimer.Update(Time.deltaTime))
                    {
                        GameObject prefab = GetMoveFxPrefab();

                        if (prefab)
                        {
                            SpriteFx.Pool.Spawn(prefab, transform.position, null).SetTransparentOnMultiplayer(isTransparencyRenderModeTurnedOn, transparencyRenderModeOwnerIndex);
                        }

                    }
                }
            }
        }

        // The circle is split into equal sectors, one per prefab, shifted half a sector so that
        // sector 0 is centred on angle 0. For example, with 4 prefabs an input angle of 100
        // becomes 145, giving index 1, and 350 becomes 395, giving index 4, which wraps to 0.
        if (IsRunning && IsAvailableMoveByInput)
        {
            if (runningFxTimer.Update(Time.deltaTime))
            {
                GameObject[] prefabs = GetRunningFxPrefab();

                if (prefabs != null && prefabs.Length > 0)
                {
                    float rangePerPrefab = 360f / prefabs.Length;

                    float angle = BratavexUtility.GetAngleFromVector(Input) + rangePerPrefab * 0.5f;
                    if (angle < 0)
                        angle += 360;

                    int index = Mathf.FloorToInt(angle / rangePerPrefab);
                    if (index >= prefabs.Length)
                        index = 0;

                    SpriteFx.Pool.Spawn(prefabs[index], transform.position, null);
                }
            }
        }

        // The dash module edits the velocity by reference after every other part is added, so it
        // can override them.
        if (CurrentDashModule != null && CurrentDashModule.IsDashing)
        {
            CurrentDashModule.DashMoveUpdate(ref velocity);
        }

        if (transformAuthority)
        {
            if (TopdownRigidbody != null)
            {
                TopdownRigidbody.RequestMove(velocity);
            }
        }

        PrevVelocity = velocity;

        if (lookAtAimedDir && TopdownRigidbody != null)
        {
            // Direction gets the raw signed horizontal offset to the looking position, not a
            // normalized value.
            TopdownRigidbody.Direction = (CurrentLookingPosition.x - transform.position.x);
        }
    }





    /// <summary>
    /// Subscribes the stat handlers that OnStopServer removes. If no faction is set, it falls back
    /// to the name of defaultFaction and registers only when a faction ends up set. It then fills
    /// hp and mp and adds the nonzero configured stats.
    /// </summary>
    public override void OnStartServer()
    {
        base.OnStartServer();

        customStats.OnChange += OnCustomStatChanged;
        customStatsAmp.OnChange += OnCustomStatAmpChanged;

        if (string.IsNullOrEmpty(faction))
        {
            if (defaultFaction)
            {
                Networkfaction = defaultFaction.name;
            }
        }

        if (string.IsNullOrEmpty(faction) == false)
        {
            CombatManager.Instance.RegisterCreatureToFaction(this);
        }

        Networkhp = MaxHp;

        Networkmp = MaxMp;
        if (mpRegenSpeed != 0)
        {
            AddCustomStat(ECustomStat.MPRegen, mpRegenSpeed);
        }
        if (negotiation != 0)
        {
            AddCustomStat(ECustomStat.Negotiation, negotiation);
        }

        // 랜덤 아이템 획득
        System.Random r = new System.Random(RandomID);

        if (Inventory)
        {
            if(randomlyStartingMoney > 0 && r.NextDouble() >= 0.5)
            {
                AddMoney(randomlyStartingMoney);
            }

            foreach (var starting in randomlyStartingItems)
            {
                // generate works as a chance: 0.25 means a draw below 0.25, so about one in four.
                if ((float)r.NextDouble() < starting.generate)
                {
                    Inventory.AddItem(new ItemMetadata(r.Next(), starting.item.id, 1), 0, true, false);
                }
            }
        }
    }

    public override void OnStopServer()
    {
        base.OnStopServer();

        customStats.OnChange -= OnCustomStatChanged;
        customStatsAmp.OnChange -= OnCustomStatAmpChanged;

        // Clears the leader as the server stops, then takes the unit off its faction under the
        // same condition as registration.
        SetLeader(null, true);

        if (string.IsNullOrEmpty(faction) == false)
        {
            CombatManager.Instance.RemoveCreatureFromFaction(this);
        }
    }

    /// <summary>
    /// Gaining or losing authority re-runs the client start and stop logic, so super armor,
    /// faction, leader and ally-mark visuals are rebuilt.
    /// </summary>
    public override void OnStartAuthority()
    {
        base.OnStartAuthority();

        OnStartClient();
    }

    public override void OnStopAuthority()
    {
        base.OnStopAuthority();

        OnStopClient();
    }

    /// <summary>
    /// Applies the current faction, leader and protection point through their hook methods, so
    /// client visuals match the state this object already has. The protection point hook runs only
    /// when the value is positive.
    /// </summary>
    public override void OnStartClient()
    {
        base.OnStartClient();

        if (InitializedMaxSuperArmor > 0)
        {
            CreateSuperArmorFx();
        }
        else
        {
            DestroySuperArmorFx();
        }
        HookFactionValue("", faction);

        HookLeaderValue(null, NetworkLeader);


        if (protectionPoint > 0)
        {
            HookProtectionPointValue(0, protectionPoint);
        }

        UpdateAllyMark();
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        DestroyAllyMark();
    }

    /// <summary>
    /// FallingDamageReduction is clamped to 0–100 and used as a percentage. For example, 6 damage
    /// with 25 becomes 4.5. Damage that ends up at 0 or less is dropped.
    /// </summary>
    [Command]
    public void CmdFallingDamage(float fallingDamage)
    {
        if (IsDead || IsInvulnerable)
            return;

        int knockResist = Mathf.Clamp(GetCustomStat(ECustomStat.FallingDamageReduction), 0, 100);

        fallingDamage -= fallingDamage * knockResist / 100f;

        if (fallingDamage > 0)
        {
            DamageInstance instance = DamageInstance.GetDamage(null, null, transform.position, BratavexUtility.EveryLayer, fallingDamage, EDamageType.Fall, EDamageFromType.None, Vector2.zero);
            ApplyDamage(instance);
        }
    }

    [Server]
    public void LocalFallingDamage(float fallingDamage)
    {
        int knockResist = Mathf.Clamp(GetCustomStat(ECustomStat.FallingDamageReduction), 0, 100);

        fallingDamage -= fallingDamage * knockResist / 100f;

        if (fallingDamage > 0)
        {
            DamageInstance instance = DamageInstance.GetDamage(null, null, transform.position, BratavexUtility.EveryLayer, fallingDamage, EDamageType.Fall, EDamageFromType.None, Vector2.zero, 0, 0f);
            ApplyDamage(instance);
        }
    }

    /// <summary>
    /// Sends the damage to the server: a client goes through the Command, and the server applies it
    /// directly.
    /// </summary>
    public void ReqApplySystemDamage(float damage)
    {
        if (!isServer)
        {
            CmdApplySystemDamage(damage);
            return;
        }
        LocalApplySystemDamage(damage);
    }

    [Command]
    public void CmdApplySystemDamage(float damage)
    {
        // Client-supplied values that are NaN or negative are rejected before any damage is built.
        if (float.IsNaN(damage) || damage < 0)
            return;

        LocalApplySystemDamage(damage);
    }

    [Server]
    public void LocalApplySystemDamage(float damage)
    {
        // Builds Fall-type damage with no source, the default position and direction, and marks it
        // isSystemDamage before applying it.
        DamageInstance instance = DamageInstance.GetDamage(null, null, default, BratavexUtility.EveryLayer, damage, EDamageType.Fall, EDamageFromType.None, default, 100, 0.5f);
        instance.isSystemDamage = true;

        ApplyDamage(instance);
    }
}
