/*
 * Resolves one incoming hit on the server and returns how it ended. ApplyDamage first drops hits
 * outright when this instance is not the server, the damage is null, peace mode is on, or the unit
 * is dead, invulnerable or pit-falling. It then runs a chain of avoidance checks: same-side
 * attacker, protection points, the Protected state, counter, parry, hit invincibility, dash dodge,
 * guard, calculation listeners and a random evasion roll. Each check runs only while the result is
 * still Success. A hit that gets through is scaled by attacker, leader and victim stats, reduced
 * by armor, shield, MP shield and super armor, written to hp, and followed by events, debuffs,
 * steals, revive or death, thorns and hit effects. The static isReflectingThorns flag is shared by
 * all units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Febucci.UI;
using FMODUnity;
using Mirror;
using Random = UnityEngine.Random;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

public partial class UnitAvatar : CombatBehaviour, IRandomID
{
    #region << 공격 >>

        /// <summary>
        /// Static, so one flag covers every UnitAvatar. It is true only while a thorns counter-hit
        /// is being applied to an attacker, and while it is true no unit reflects thorns. This
        /// keeps two units that both have Thorns from bouncing damage back and forth without end.
        /// </summary>
        private static bool isReflectingThorns;

        /// <summary>
        /// 서버측에서만 호출되는 함수입니다.
        /// </summary>
        [Server]
        public override EApplyDamageResult ApplyDamage(DamageInstance damage)
        {
            // Explicit server check on top of the attribute, so a call on a non-server instance
            // exits with Fail_Absolute before any state is read or changed.
            if (base.isServer == false)
            {
                return EApplyDamageResult.Fail_Absolute;
            }
            
            if (damage == null)
            {
                return EApplyDamageResult.Fail_Absolute;
            }

            // Peace mode cancels all damage except to Dummy monsters, so Dummy targets can still
            // be hit while combat is paused.
            if (monsterType != EMonsterType.Dummy && CombatManager.Instance.PeaceMode)
            {
                return EApplyDamageResult.Fail_Absolute;
            }

            // These early exits (dead, invulnerable, life-invincible) send no feedback to clients,
            // so the hit just vanishes with no floating text.
            if (IsDead)
            {
                return EApplyDamageResult.Fail_Absolute;
            }

            if (IsInvulnerable)
            {
                return EApplyDamageResult.Fail_Absolute;
            }
            
            if (isLifeInvincibleApplied)
            {
                return EApplyDamageResult.Fail_Absolute;
            }
            
            // While the rigidbody is falling into a pit, only Fall damage is accepted. Every other
            // hit is ignored.
            if (TopdownRigidbody && TopdownRigidbody.IsPitFalling && damage.damageType != EDamageType.Fall)
            {
                return EApplyDamageResult.Fail_Absolute;
            }
            
            // From here on, result starts as Success and each later check runs only while it is
            // still Success, so the first check that fails decides the outcome. messageInfos
            // collects the floating-text entries that are sent to clients in one RPC.
            EApplyDamageResult result = EApplyDamageResult.Success;
            List<DamageFeedback> messageInfos = new List<DamageFeedback>();
            
            // bOwner holds the attacker only when the damage origin is a UnitAvatar. For any other
            // origin it stays null, and every attacker-side bonus, event, debuff roll, steal and
            // thorns reply below is skipped.
            UnitAvatar bOwner = null;

            UnitAvatar avatar = damage.origin as UnitAvatar;
            if (avatar is object)
            {
                bOwner = avatar;
            }

            // Stores the victim on the DamageInstance before any listener or nested call sees it.
            damage.victim = this;

            // EVASIONDISABLE above zero switches off both the dash-dodge check and the random
            // evasion roll further down. Counter, parry and guard are not affected.
            bool bIsEvasionDisabled = GetCustomStatUnsafe("EVASIONDISABLE") > 0 ? true : false;
            
            if (bOwner)
            {
                // A unit can't be hurt by its own leader or by one of its followers. Both cases
                // are absolute failures with no feedback.
                if (result == EApplyDamageResult.Success && NetworkLeader == bOwner)
                {
                    result = EApplyDamageResult.Fail_Absolute;
                }

                if (result == EApplyDamageResult.Success && followers.Contains(bOwner))
                {
                    result = EApplyDamageResult.Fail_Absolute;
                }

                // Unless this unit is a Dummy, the damage must list this unit's faction among its
                // target factions. Otherwise it counts as friendly fire and fails.
                if (result == EApplyDamageResult.Success && monsterType != EMonsterType.Dummy && CombatManager.ContainsAttackableFaction(damage.targetFactionLayers, faction) == false)
                {
                    result = EApplyDamageResult.Fail_Absolute;
                }
                
                // 데미지가 성공했다면, 무시무시한 침식 스킬은 데미지 색상 변경
                if (result == EApplyDamageResult.Success && bOwner.isForcedChaosDamage)
                {
                    damage.SetCustomColor(true, chaosDamageColor);
                }
            }
            
            // Each protection point absorbs one whole non-system hit, whatever its size. With 2
            // points, the next two hits are blocked and the count drops to 1, then 0. System
            // damage neither triggers nor spends the points.
            if (result == EApplyDamageResult.Success && !damage.isSystemDamage)
            {
                if (protectionPoint > 0)
                {
                    NetworkprotectionPoint = protectionPoint - 1;
                    result = EApplyDamageResult.Fail_Block;
                }
            }

            if (result == EApplyDamageResult.Success)
            {
                // 트랩 공격에 대한 저항
                if (damage.fromType == EDamageFromType.Trap)
                {
                    // Trap damage is reduced by TrapDamageReduction percent. For example, 40
                    // damage with a stat of 25 becomes 40 - 40 * 0.25 = 30. The change is written
                    // back into damage.damage, so every later step sees the reduced base.
                    damage.damage -= damage.damage * (GetCustomStat(ECustomStat.TrapDamageReduction) / 100f);
                }

                // The before-operation events fire before guard, dodge and evasion are checked, so
                // a listener sees and may change the damage even for hits that are later blocked.
                // The attacker's leader gets its own event that also receives the attacker.
                if (bOwner)
                {
                    // 데미지 계산 직전에 일어나는 이벤트 보냄
                    bOwner.OnAttackUnitBeforeOperation?.Invoke(this, damage);
                    if (bOwner.NetworkLeader)
                    {
                        bOwner.NetworkLeader.OnAttackUnitBeforeOperation_AsLeader?.Invoke(bOwner, this, damage);
                    }
                }

                // 화상, 빙결 같은 상태이상 대미지가 아닌 경우에만
                if (damage.damageType != EDamageType.ElementalEffectDamage && IsProtected)
                {
                    // A Protected unit blocks every hit except elemental status ticks. This branch
                    // shows a Block text, plays the protected sound, and returns at once.
                    messageInfos.Add(new DamageFeedback(
                        transform.position,
                        DamageFeedback.EMsgType.Block,
                        0,
                        new Color(1, 0, 1, 1.0f),
                        0,
                        true,
                        this,
                        bOwner
                    ));
                    if (protectedSoundEvent)
                    {
                        protectedSoundEvent.Play();
                    }
                    // The list is sent here because the return below skips the RPC at the end of
                    // the method.
                    RpcShowAllDamageParticles(messageInfos.ToArray());
                    return EApplyDamageResult.Fail_Block;
                }
            }

            // Counter, parry, hit invincibility, dash dodge, guard and random evasion apply only
            // to ordinary hits. Elemental status ticks and Fall damage skip this whole block and
            // go straight to the damage path.
            if (result == EApplyDamageResult.Success && damage.damageType != EDamageType.ElementalEffectDamage && damage.damageType != EDamageType.Fall)
            {
                // During a counter window the hit is blocked and OnCounter fires. Projectiles also
                // play the dodge effect and fire OnDodge. Both branches end with Fail_Block.
                if (result == EApplyDamageResult.Success && isCounterInvincibleApplied > 0)
                {
                    messageInfos.Add(new DamageFeedback(
                        transform.position,
                        DamageFeedback.EMsgType.Block,
                        0,
                        new Color(0.796f, 0.894f, 0.251f, 1.0f),
                        0,
                        true,
                        this,
                        bOwner
                    ));
                    OnCounter?.Invoke(damage);
                    if (damage.damageType != EDamageType.Projectile)
                    {
                        result = EApplyDamageResult.Fail_Block;
                    }
                    else
                    {
                        RpcDodgeInvincibleFeedback(transform.position, TopdownActor ? TopdownActor.CenterYPos : 0);
                        OnDodge?.Invoke();
                        result = EApplyDamageResult.Fail_Block;
                    }
                }
                
                // A parry shows its effect, fires OnParry and restarts parrySuccessBonusTimer.
                // Invulnerability starts only when parrySuccessBonus is still false, and the flag
                // is then set, so further parries don't start it again.
                if (result == EApplyDamageResult.Success && parryInvincibleApplied > 0)
                {
                    RpcCreateParryFx(damage.damagePoint, damage.direction.GetAngleFromVector());
                    OnParry?.Invoke(damage);
                    parrySuccessBonusTimer.SetTimer(0);

                    if (parrySuccessBonus == false)
                    {
                        parrySuccessBonus = true;
                        StartInvulnerable();
                    }

                    result = EApplyDamageResult.Fail_Block;
                }

                // isHitInvincibleEnabled is switched on near the end of this method after a landed
                // hit. Later ordinary hits are rejected silently with Fail_Absolute while it stays
                // on.
                if (result == EApplyDamageResult.Success && isHitInvincibleEnabled)
                {
                    result = EApplyDamageResult.Fail_Absolute;
                }

                // A dash dodge always plays the dodge effect, but it shows Evade text and fires
                // OnEvade only when DASHEVASION is above zero. EVASIONDISABLE cancels the dodge
                // entirely, and the hit then goes on to the guard and evasion checks.
                if (result == EApplyDamageResult.Success && isDodgeInvincibleApplied.IsTrue() && !bIsEvasionDisabled)
                {
                    RpcDodgeInvincibleFeedback(transform.position, TopdownActor ? TopdownActor.CenterYPos : 0);

                    if (GetCustomStatUnsafe("DASHEVASION") > 0)
                    {
                        messageInfos.Add(new DamageFeedback(transform.position,
                            DamageFeedback.EMsgType.Evade,
                            0,
                            new Color(0.4882f, 1f, 0.7411f, 1),
                            damageFontSize_ArmorBreak,
                            true,
                            this,
                            bOwner
                        ));
                        OnEvade?.Invoke(damage);
                    }

                    result = EApplyDamageResult.Fail_Dodge;
                }

                // The guard only stops hits that come from inside the cone set by guardAngle
                // around the guard facing. A guarded hit costs MP instead of HP and always ends as
                // Fail_Block.
                if (result == EApplyDamageResult.Success && isGuardEnabled)
                {
                    Vector2 guardDirection = GetGuardDirection();

                    // 플레이어 가드 발동 각도 수정
                    if (Mathf.Abs(guardAngleOffset) > float.Epsilon)
                    {
                        // guardAngleOffset rotates the guard facing before the cone test. Rotation
                        // is skipped when the offset is effectively zero.
                        guardDirection = (guardDirection.normalized.GetAngleFromVector() + guardAngleOffset).GetVector2FromAngle();
                    }

                    // guardDot is the cosine between the guard facing and the hit's travel
                    // direction. guardAngleConverted is the dot with a direction turned half of
                    // guardAngle away from the reverse facing, which equals minus the cosine of
                    // half the guard angle. A hit travelling straight at the guarded face points
                    // against the facing and gives a dot near -1, so it passes the test below.
                    float guardDot = Vector2.Dot(guardDirection.normalized, damage.direction.normalized);
                    float guardAngleConverted =
                        Vector2.Dot(
                            guardDirection.normalized,
                            ((-guardDirection.normalized).GetAngleFromVector() + guardAngle * 0.5f).GetVector2FromAngle()
                        );

                    // 가드가 작동하는 방식
                    // guardDot이 guardAngleConverted보다 작다는 뜻이다
                    if (damage.direction.sqrMagnitude < 0.02f || guardDot < guardAngleConverted)
                    {
                        // The MP cost of a guarded hit starts at a flat 10 and is lowered by
                        // GuardResist percent; a stat of 30 gives 10 - 3 = 7, and a resist above
                        // 100 is clamped to 0. A hit whose direction is almost zero (sqrMagnitude
                        // under 0.02) is guarded whatever its angle.
                        float damageAmount = 10f;
                        damageAmount -= damageAmount * GetCustomStat(ECustomStat.GuardResist) / 100f;

                        if (damageAmount < 0)
                        {
                            damageAmount = 0;
                        }

                        // 퍼펙트 가드가 가능하며 실제 퍼펙트 가드 시간 내 공격을 막음
                        // 퍼펙트 가드는 레이턴시 때문에, perfectGuardLatencyBonus을 빼줌
                        bool isPerfectGuarded = isPerfectGuardAvailable && guardStartTimer - perfectGuardLatencyBonus < PerfectGuardTime;
                        if (isPerfectGuarded)
                        {
                            // A perfect guard halves the MP cost, so 7 becomes 3.5. It also moves
                            // guardStartTimer back to minus half of perfectGuardTime, further from
                            // the PerfectGuardTime limit tested just above.
                            guardStartTimer = -perfectGuardTime * 0.5f;
                            damageAmount *= 0.5f;
                        }
                        
                        // Marks the instance as blocked, so OnGuardSucceeded and
                        // OnAttackUnitFailed listeners can read the failure reason.
                        damage.failed = EDamageFailType.Block;

                        // Guard pushback moves units of mass up to 10 along the hit direction by
                        // externalForcePower divided by mass. For example, force 20 on mass 4
                        // gives 5. Heavier units are not moved, and ignoreExternalPowerOnGuard
                        // skips both the pushback and the guard stagger below.
                        if (TopdownRigidbody)
                        {
                            if (!ignoreExternalPowerOnGuard)
                            {
                                float pushbackMass = TopdownRigidbody.GetMass();

                                // 무게가 너무 무거우면 밀지 않는다.
                                if (pushbackMass <= 10f)
                                {
                                    TopdownRigidbody.SetExternalForce(damage.direction * damage.externalForcePower / pushbackMass, false);
                                }
                            }
                        }
                        
                        OnGuardSucceeded?.Invoke(damage, isPerfectGuarded);

                        if (isPerfectGuarded)
                        {
                            messageInfos.Add(new DamageFeedback(
                                transform.position,
                                DamageFeedback.EMsgType.PerfectGuard,
                                0,
                                new Color(0, 1, 1, 1),
                                damageFontSize_PerfectGuard,
                                true,
                                this,
                                bOwner
                            ));
                            
                            RpcPerfectGuardFx(damage.damagePoint, damage.direction.GetAngleFromVector());
                        }
                        else
                        {
                            RpcGuardFx(damage.damagePoint, damage.direction.GetAngleFromVector());
                        }

                        // Each durability handler is called in turn, in subscription order, with
                        // the previous handler's result, so the handlers chain. Invoking the
                        // multicast delegate directly would return only the last handler's value.
                        // For example, a handler that halves followed by one that subtracts 1
                        // turns 10 into 4.
                        if (OnCalculateDurabilityDamage != null)
                        {
                            foreach (CalculateDurabilityDamage temp in OnCalculateDurabilityDamage.GetInvocationList().Cast<CalculateDurabilityDamage>())
                            {
                                damageAmount = temp(damageAmount);
                            }
                        }

                        // The cast truncates, so a perfect-guard cost of 3.5 spends 3 MP.
                        UseMp((int)damageAmount);
                        
                        // 무한 MP가 아니고 mp가 떨어졌다면
                        if (GetCustomStatUnsafe("INFINITYMP") <= 0 && mp <= 0)
                        {
                            // Guard break: the guard is marked unavailable, listeners are told,
                            // and guardAvailabilityRestoreTimer is restarted. The unit gets
                            // StartTempInvulnerable(0.5f), break effects and sound, and a red
                            // GuardBreak text, and then the guard is switched off.
                            isAvailableGuard = false;
                            OnGuardAvailabilityChanged?.Invoke(false);
                            guardAvailabilityRestoreTimer.SetTimer(0f);
                            CreateEffectHUD("GUARDBREAK", "GuardBreak");
                            
                            if (guardBreakFxPrefab != null)
                            {
                                SpriteFx realFx = SpriteFx.Pool.Spawn(guardBreakFxPrefab, transform.position);
                                if (realFx)
                                {
                                    realFx.SetBodyYPos(TopdownActor ? TopdownActor.CenterYPos : 0);
                                }
                            }

                            if (guardBreakSoundEvent)
                            {
                                guardBreakSoundEvent.Play();
                            }

                            StartTempInvulnerable(0.5f);
                            OnGuardBroken?.Invoke();
                            messageInfos.Add(new DamageFeedback(
                                transform.position,
                                DamageFeedback.EMsgType.GuardBreak,
                                0,
                                Color.red,
                                damageFontSize_GuardBreak,
                                true,
                                this,
                                bOwner
                            ));
                            InactivateGuard();
                        }
                        
                        // Guard stagger length grows with the hit's staggeringLevel. Up to 10
                        // gives 0.2, 11 to 30 gives 0.33, and above 30 gives 0.46, so level 25
                        // gives 0.33. The timer restarts on every guarded hit.
                        guardStaggerTimer.SetTimer(0);

                        if (damage.staggeringLevel <= 10)
                        {
                            guardStaggerTimer.time = 0.2f;
                        }
                        else if (damage.staggeringLevel <= 30)
                        {
                            guardStaggerTimer.time = 0.33f;
                        }
                        else
                        {
                            guardStaggerTimer.time = 0.46f;
                        }

                        // The blockMoveByInput counter is raised only when a stagger begins. A
                        // second guarded hit during the same stagger only restarts the timer and
                        // doesn't add another block.
                        if (guardStagger == false)
                        {
                            if (!ignoreExternalPowerOnGuard)
                            {
                                guardStagger = true;
                                NetworkblockMoveByInput = (sbyte)(blockMoveByInput + 1);
                            }
                        }

                        if (bOwner)
                        {
                            bOwner.OnAttackUnitFailed?.Invoke(this, damage);
                        }
                        
                        result = EApplyDamageResult.Fail_Block;
                    }
                }

                // 결과가 Fail이 아니라면,
                if (result == EApplyDamageResult.Success)
                {
                    // OnCalculateDamage listeners may set damage.failed. Any value other than None
                    // cancels the hit and is mapped to a result: Dodge gives Fail_Dodge, Deny
                    // gives Fail_Absolute, and anything else gives Fail_Block. The attacker is
                    // told through OnAttackUnitFailed.
                    OnCalculateDamage?.Invoke(damage);
                    if (damage.failed != EDamageFailType.None)
                    {
                        if (bOwner)
                        {
                            bOwner.OnAttackUnitFailed?.Invoke(this, damage);
                        }

                        if (damage.failed == EDamageFailType.Dodge)
                        {
                            result = EApplyDamageResult.Fail_Dodge;
                        }
                        else if (damage.failed == EDamageFailType.Deny)
                        {
                            result = EApplyDamageResult.Fail_Absolute;
                        }
                        else
                        {
                            result = EApplyDamageResult.Fail_Block;
                        }
                    }
                }

                if (result == EApplyDamageResult.Success)
                {
                    // The MP shield counts as active only while MPSHIELD is set, the unit has MP
                    // and no Shield is left. While it is active, the random evasion roll can't
                    // succeed, so the MP shield absorbs the hit instead.
                    bool isMpShieldEnabled = GetCustomStatUnsafe("MPSHIELD") > 0 && mp > 0 && Shield <= 0;
                    
                    // Evasion is capped at 10000 and mapped onto a log curve: percent = 100 ×
                    // ln(evasion / 6200 + 1) × 0.8. For example, 6200 evasion gives 80 × ln 2 ≈
                    // 55.5%, and the 10000 cap gives about 76.8%.
                    float evasion = GetCustomStat(ECustomStat.Evasion);
                    if (evasion > 10000f)
                    {
                        evasion = 10000f;
                    }
                    float evasionPercent = (100 * Mathf.Log(evasion / 6200 + 1) * 0.8f);

                    // 회피 관련 스탯 적용
                    evasionPercent += GetCustomStatUnsafe("ABSOLUTEEVASION") + damage.absoluteEvasionPercent;
                    // ABSOLUTEEVASION and the hit's absoluteEvasionPercent have already been added
                    // as flat percentage points on top of the curve. A negative total is clamped
                    // to 0 here.
                    if (evasionPercent < 0)
                    {
                        evasionPercent = 0;
                    }

                    // 회피 무시
                    if (bOwner)
                    {
                        // The attacker's IGNOREEVASION removes that percent of the chance. For
                        // example, 50% evasion with 40 ignore becomes 50 - 20 = 30%.
                        int ignoreEvasion = bOwner.GetCustomStatUnsafe("IGNOREEVASION");
                        if (ignoreEvasion > 0)
                        {
                            float reducedEvasionPercent = evasionPercent * (ignoreEvasion / 100f);
                            evasionPercent -= reducedEvasionPercent;
                        }
                    }
                    
                    // 데미지 회피
                    if (evasionPercent >= Random.Range(0f, 100f) && !bIsEvasionDisabled && !isMpShieldEnabled)
                    {
                        // The hit is evaded when the chance is at least a roll in [0, 100], so a
                        // chance of 100 or more always evades. An evaded hit results in
                        // Fail_Block, not Fail_Dodge.
                        Color evasionColor;

                        // Text colour: players use one green. For other units, the text is red
                        // when the camera observer's faction is one this unit is hostile to, and a
                        // slightly different green otherwise.
                        if (this is PlayerAvatar)
                        {
                            evasionColor = new Color(0.4882f, 1f, 0.7411f, 1);
                        }
                        else
                        {
                            if (GameCamera.Instance && GameCamera.Instance.Observer && CombatManager.ContainsAttackableFaction(GetHostileFactionLayers(EDamageFromType.None), GameCamera.Instance.Observer.faction))
                            {
                                evasionColor = Color.red;
                            }
                            else
                            {
                                evasionColor = new Color(0.486f, 1f, 0.682f, 1f);
                            }
                        }

                        messageInfos.Add(new DamageFeedback(transform.position,
                            DamageFeedback.EMsgType.Evade,
                            0,
                            evasionColor,
                            damageFontSize_ArmorBreak,
                            true,
                            this,
                            bOwner
                        ));
                        OnEvade?.Invoke(damage);
                        result = EApplyDamageResult.Fail_Block;
                    }
                }
            }

            // 지금 공격이 막히는 것이 아니라면
            if (result == EApplyDamageResult.Success)
            {
                // From here the hit lands. finalDamage starts as the base damage times this unit's
                // finalDamageMultiplier and is then adjusted in a fixed order: attacker and leader
                // bonuses, critical, defense conversion, received-damage modifiers, elemental
                // defense, armor, true damage, toughness, shield, MP shield and super armor.
                float finalDamage = damage.damage * finalDamageMultiplier;

                int trueDamage = 0;
                // criticalRate is a percent chance, rolled against Random.Range(0f, 100f) below.
                // ignoreDefense starts from the hit's own value, and attacker and leader stats are
                // added to it.
                float criticalRate = damage.criticalChancePercent;
                int ignoreDefense = damage.ignoreDefense;
                int criticalToFollowerPercent = 0;

                if (bOwner)
                {
                    // AllDamageBonus: 전체 데미지 퍼센테이지 증폭 (소유자)
                    int allDamageBonusPercent = bOwner.GetCustomStat(ECustomStat.AllDamageBonus);
                    float damageBonusByFollower;
                    float negotiationBonus;

                    // An attacker that has a leader also draws on the leader's stats: extra crit,
                    // a share of the leader's CRITICAL, FOLLOWERDAMAGE and Negotiation bonuses.
                    // The leader's AllDamageBonus, TRUEDAMAGE and IGNOREDEFENSE are added to the
                    // attacker's own values.
                    if (bOwner.NetworkLeader)
                    {
                        criticalRate += bOwner.NetworkLeader.GetCustomStat("FOLLOWERCRITICAL") / 100f;

                        criticalToFollowerPercent = bOwner.NetworkLeader.GetCustomStatUnsafe("FOLLOWERCRITICALCONTRIBUTE");
                        if (criticalToFollowerPercent > 0)
                        {
                            // 팔로워 스탯 --> 팔로워 크리티컬 추가 (플레이어 크리티컬 스탯의 criticalToFollowerPercent%)
                            float criticalRateByFollower = (bOwner.NetworkLeader.GetCustomStatUnsafe("CRITICAL") * criticalToFollowerPercent * 0.01f / 100f);
                            if (Mathf.Abs(criticalRateByFollower) > Mathf.Epsilon)
                            {
                                Debug.Log($"플레이어 스탯 일부 반영되어 추가된 크리티컬 보너스 (%) : {criticalRateByFollower}");
                            }

                            criticalRate += criticalRateByFollower;
                        }

                        // "파수대" : 팔로워 몹 공격력 증가
                        damageBonusByFollower = damage.damage * bOwner.NetworkLeader.GetCustomStatUnsafe("FOLLOWERDAMAGE") / 100f;

                        // 솔직한 협박 스킬 적용
                        if (bOwner.NetworkLeader.GetCustomStat(ECustomStat.ADVANCED_NEGOTIATION) >= 1)
                        {
                            // The Negotiation bonus counts only when the leader has
                            // ADVANCED_NEGOTIATION. It is a percent of the unscaled damage.damage.
                            negotiationBonus = damage.damage * (bOwner.NetworkLeader.GetCustomStat(ECustomStat.Negotiation) / 100f);
                        }
                        else
                        {
                            negotiationBonus = 0;
                        }

                        allDamageBonusPercent += bOwner.NetworkLeader.GetCustomStat(ECustomStat.AllDamageBonus);
                        trueDamage += bOwner.NetworkLeader.GetCustomStatUnsafe("TRUEDAMAGE");
                        ignoreDefense += bOwner.NetworkLeader.GetCustomStatUnsafe("IGNOREDEFENSE");
                    }
                    else
                    {
                        damageBonusByFollower = 0;
                        negotiationBonus = 0;
                    }

                    // "전체 데미지 %보너스" , allDamageBonus: 전체 데미지 퍼센테이지 증폭
                    float allDamageBonus = damage.damage * (allDamageBonusPercent / 100f);
                    float addedDamageByEliteMonster = 0;

                    //엘리트 몬스터 대상으로 증뎀
                    if (monsterType == EMonsterType.Boss || monsterType == EMonsterType.Miniboss)
                    {
                        addedDamageByEliteMonster += damage.damage * bOwner.GetCustomStatUnsafe("ELITEDAMAGE") / 100f;
                    }

                    // Direct attacks gain WEAPONDAMAGEBONUSBYDASHCOUNT percent for each DASHCOUNT,
                    // applied to the current finalDamage. For example, 5 per dash with 3 dashes is
                    // 15%, so 150 becomes 172.5.
                    if (damage.fromType == EDamageFromType.DirectAttack)
                    {
                        int weapondamagebonusbydashcount = bOwner.GetCustomStatUnsafe("WEAPONDAMAGEBONUSBYDASHCOUNT");
                        int dashcount = bOwner.GetCustomStatUnsafe("DASHCOUNT");

                        int percentage = weapondamagebonusbydashcount * dashcount;
                        float dashbonus = finalDamage * (percentage / 100f);
                        finalDamage += dashbonus;
                    }
                    // These bonuses are percentages of the unscaled damage.damage, not of
                    // finalDamage, so they are simply added up and don't compound with each other
                    // or with finalDamageMultiplier. For example, base 100 with multiplier 1.5, no
                    // dash bonus, AllDamageBonus 20 and ELITEDAMAGE 10 against a boss gives 150 +
                    // 20 + 10 = 180.
                    finalDamage += allDamageBonus + damageBonusByFollower + negotiationBonus + addedDamageByEliteMonster;

                    // For elemental status ticks, DEBUFFDAMAGE and then POISONDEBUFFDAMAGEBONUS
                    // are each applied to the value already raised, so 20% and then 10% on 100
                    // give 120, then 132. The code applies the second bonus to every
                    // ElementalEffectDamage hit, whatever its element.
                    if (damage.damageType == EDamageType.ElementalEffectDamage)
                    {
                        // 속성(상태이상) 피해 증가 (0보다 높은 값)
                        float debuffdamageincrease = finalDamage * bOwner.GetCustomStatUnsafe("DEBUFFDAMAGE") / 100f;
                        finalDamage += debuffdamageincrease;

                        // 맹독(중독) 전용 피해 증가
                        float debuffdamageincrease_poison = finalDamage * bOwner.GetCustomStatUnsafe("POISONDEBUFFDAMAGEBONUS") / 100f;
                        finalDamage += debuffdamageincrease_poison;
                    }

                    // * 플레이어 스탯 반영 * - "황금손" , "황금손_무제한" 
                    if (bOwner.GetCustomStatUnsafe("GOLDHAND") > 0)
                    {
                        // GOLDHAND adds one percent for each full GOLDHANDLEAF of the attacker's
                        // gold (integer division). The bonus is capped at GOLDHANDMAX unless
                        // GOLDHANDUNLIMIT is set. For example, 2500 gold with a leaf of 100 gives
                        // 25%, which multiplies the current finalDamage.
                        int userGold = bOwner.Money;

                        int GOLDHANDLEAF = KeywordDatabase.GetConstValue("GOLDHANDLEAF");
                        int goldhandbonus = userGold/ GOLDHANDLEAF;

                        if (bOwner.GetCustomStatUnsafe("GOLDHANDUNLIMIT") <= 0)
                        {
                            int GOLDHANDMAX = KeywordDatabase.GetConstValue("GOLDHANDMAX");
                            goldhandbonus = Mathf.Min(goldhandbonus, GOLDHANDMAX);
                        }

                        float addition = finalDamage * (goldhandbonus/100f);
                        finalDamage += addition;
                    }

                    // * 팔로워 스탯 반영 * '황금손' , '황금손_무제한'
                    if (bOwner.NetworkLeader && bOwner.NetworkLeader.GetCustomStatUnsafe("GOLDHAND") > 0)
                    {
                        // The leader's own GOLDHAND applies on top, using the leader's money, and
                        // compounds on any bonus the attacker's gold already gave.
                        int leaderGold = bOwner.NetworkLeader.Money;

                        int GOLDHANDLEAF = KeywordDatabase.GetConstValue("GOLDHANDLEAF");
                        int followergoldhandbonus = leaderGold / GOLDHANDLEAF;

                        if (bOwner.NetworkLeader.GetCustomStatUnsafe("GOLDHANDUNLIMIT") <= 0)
                        {
                            int GOLDHANDMAX = KeywordDatabase.GetConstValue("GOLDHANDMAX");
                            followergoldhandbonus = Mathf.Min(followergoldhandbonus, GOLDHANDMAX);
                        }

                        float followeradddamage = finalDamage * (followergoldhandbonus/ 100f);
                        finalDamage += followeradddamage;
                    }

                    // The attacker's own TRUEDAMAGE and IGNOREDEFENSE are added to any leader
                    // values gathered above. Both are used only in the armor step further down.
                    trueDamage += bOwner.GetCustomStatUnsafe("TRUEDAMAGE");
                    ignoreDefense += bOwner.GetCustomStatUnsafe("IGNOREDEFENSE");
                }

                // Critical resolution runs only for a positive rate. CRITICALRESIST is clamped to
                // [-100, 100] and scales the rate: a rate of 60 with 25 resist becomes 45, and
                // with -50 resist it becomes 90.
                if (criticalRate > 0)
                {
                    // 크리티컬 저항 효과
                    int criticalResist = Mathf.Clamp(GetCustomStatUnsafe("CRITICALRESIST"), -100, 100);

                    criticalRate -= criticalRate * (criticalResist / 100f);

                    // EXECUTION eligibility comes from the attacker. When the attacker passes crit
                    // on as a follower, it comes from the leader's EXECUTION instead.
                    bool bEligibleForFinalStrikeExecution = false;
                    if (bOwner != null)
                    {
                        bEligibleForFinalStrikeExecution = bOwner.GetCustomStat(ECustomStat.EXECUTION) > 0;
                        
                        if (criticalToFollowerPercent > 0)
                        {
                            bEligibleForFinalStrikeExecution = bOwner.NetworkLeader && bOwner.NetworkLeader.GetCustomStat(ECustomStat.EXECUTION) > 0;
                        }
                    }

                    if (bEligibleForFinalStrikeExecution)
                    {
                        // Execution uses only the part of the crit rate above 100, capped at 100.
                        // For example, a rate of 130 gives a 30% execution roll. If execution
                        // misses, the normal crit roll still runs, and any rate above 100 then
                        // always crits.
                        float criticalExecutionRate = Mathf.Clamp(criticalRate - 100f, 0f, 100f);

                        if (Random.Range(0f, 100f) < criticalExecutionRate)
                        {
                            damage.isExecutionAttack = true;
                        }
                    }

                    if (damage.isExecutionAttack == false && Random.Range(0f, 100f) < criticalRate)
                    {
                            damage.isCriticalAttack = true;
                    }
                }

                // 크리티컬 데미지 증가
                int criticalDamagePercent = damage.criticalDamageRate;

                // 크리티컬 특성 사용
                if (bOwner != null && criticalToFollowerPercent > 0)
                {
                    // Followers receive the leader's CriticalDamageBonus scaled by
                    // criticalToFollowerPercent. For example, 80 at 50% adds 40 after truncation
                    // to int.
                    float damageBonusByFollower = bOwner.NetworkLeader ? bOwner.NetworkLeader.GetCustomStat(ECustomStat.CriticalDamageBonus) * criticalToFollowerPercent * 0.01f : 0f;
                    if (Mathf.Abs(damageBonusByFollower) > Mathf.Epsilon)
                    {
                        Debug.Log($"플레이어 스탯 일부 반영되어 추가된 크리티컬 대미지 보너스 (%) : {damageBonusByFollower}");
                    }
                    
                    criticalDamagePercent += (int)damageBonusByFollower;
                }

                // 크리티컬 치명타 배율이 유니티 에디터에서 오버라이드됐다면
                if (damage.criticalDamageMultiplier != 1)
                {
                    // A multiplier other than 1 rescales the whole crit percent, follower share
                    // included, rounded to an int. For example, 90 × 1.5 gives 135.
                    criticalDamagePercent = Mathf.RoundToInt(criticalDamagePercent * damage.criticalDamageMultiplier);
                }

                // A crit adds criticalDamagePercent of finalDamage, and an execution adds it
                // twice. With 50%, 200 becomes 300 on a crit and 400 on an execution.
                if (damage.isExecutionAttack)
                {
                    finalDamage += finalDamage * (criticalDamagePercent / 100f) * 2;
                }
                else if (damage.isCriticalAttack)
                {
                    finalDamage += finalDamage * (criticalDamagePercent / 100f);
                }

                // 방어력 % 만큼 직접 피해 증폭
                if (bOwner != null && bOwner.GetCustomStatUnsafe("DEFENSETOATTACK") > 0)
                {
                    // The attacker's DEFENSETOATTACK turns the attacker's own DamageReduction into
                    // extra damage. GetDamageReduction(1, defense) is used as a fraction of
                    // finalDamage and added on top.
                    int enemyRequestedDefensePercent = bOwner.GetCustomStat(ECustomStat.DamageReduction);
                    float defenseToDamageResult = GetDamageReduction(1, enemyRequestedDefensePercent);
                    
                    float convertedDefenseAttackDamage = finalDamage * defenseToDamageResult;
                    finalDamage += convertedDefenseAttackDamage;
                }

                // 스턴 효과
                if (damage.stun)
                {
                    // The stun starts before any reduction, so it applies even when shield, MP
                    // shield or super armor later absorb the whole hit.
                    StartStun();
                }

                // Read here, outside the finalDamage > 0 block, because the HP and MP steal code
                // further down also divides by it.
                int receivedDamageIncrease = GetCustomStatUnsafe("RECEIVEDDAMAGEINCREASE");
                float damageToHp = 0;
                float damageToMp = 0;

                // All victim-side reductions, including the floor of 1 and the Shield, run only
                // for positive damage. Zero damage skips them and goes on to the MP shield and the
                // later checks.
                if (finalDamage > 0)
                {
                    // 받는 피해량 증가/감소 구현 (반드시 방어력 공식 전에 적용)
                    int receivedDamageReduction = GetCustomStatUnsafe("RECEIVEDDAMAGEREDUCTION");

                    // The reduction is capped at 100% and applied before the increase. For
                    // example, 100 damage with 30% reduction and 20% increase gives 70, then 84.
                    if (receivedDamageReduction > 0)
                    {
                        float receivedDamageReductionResult = Mathf.Clamp01(receivedDamageReduction / 100f);
                        finalDamage -= finalDamage * receivedDamageReductionResult;
                    }

                    if (receivedDamageIncrease > 0)
                    {
                        finalDamage += finalDamage * (receivedDamageIncrease / 100f);
                    }
                    
                    // 속성별 방어력 중 가장 높은 값 적용
                    int elementalDefenseFinal = 0;

                    // A hit can match more than one element. Each matching element's defense is
                    // read, and only the largest one is used.
                    if (damage.IsSameElementalType(EDamageElementalType.Fire))
                    {
                        elementalDefenseFinal = Mathf.Max(elementalDefenseFinal, GetCustomStatUnsafe("FIREDEFENSE"));
                    }
                    
                    if (damage.IsSameElementalType(EDamageElementalType.Ice))
                    {
                        elementalDefenseFinal = Mathf.Max(elementalDefenseFinal, GetCustomStatUnsafe("ICEDEFENSE"));
                    }

                    if (damage.IsSameElementalType(EDamageElementalType.Lightning))
                    {
                        elementalDefenseFinal = Mathf.Max(elementalDefenseFinal, GetCustomStatUnsafe("LIGHTNINGDEFENSE"));
                    }

                    if (damage.IsSameElementalType(EDamageElementalType.Physical))
                    {
                        elementalDefenseFinal = Mathf.Max(elementalDefenseFinal, GetCustomStatUnsafe("PHYSICALDEFENSE"));
                    }

                    // 최대 99 퍼센트 제한
                    if (elementalDefenseFinal >= 100)
                    {
                        // Capping at 99 means elemental defense always lets at least 1% through.
                        // For example, a value of 150 becomes 99, so 200 damage drops to 2.
                        elementalDefenseFinal = 99;
                    }

                    if (elementalDefenseFinal > 0)
                    {
                        finalDamage -= finalDamage * (elementalDefenseFinal / 100f);
                    }

                    // DamageReduction is this unit's armor. The unit's own DEFENSETOATTACK zeroes
                    // it here, because that stat converts armor into damage when the unit attacks.
                    // A leader then adds FOLLOWERDEFENSE, even when the armor was zeroed.
                    int enemyRequestedDefensePercent = GetCustomStat(ECustomStat.DamageReduction);

                    // "DEFENSETOATTACK": 방어력을 공격력으로 대체
                    if (GetCustomStatUnsafe("DEFENSETOATTACK") > 0)
                    {
                        enemyRequestedDefensePercent = 0;
                    }

                    if (NetworkLeader)
                    {
                        enemyRequestedDefensePercent += NetworkLeader.GetCustomStatUnsafe("FOLLOWERDEFENSE");
                    }
                    
                    float defenseResult;

                    // 적 방어력의 비례해서 피해 감소
                    if (enemyRequestedDefensePercent > 0)
                    {
                        // Positive armor removes GetDamageReduction(finalDamage, armor) points,
                        // capped at the whole finalDamage so the subtraction can't turn the damage
                        // negative.
                        defenseResult = GetDamageReduction(finalDamage, enemyRequestedDefensePercent);
                        
                        if (defenseResult > finalDamage)
                        {
                            // 완전히 막히는 경우
                            defenseResult = finalDamage;
                        }
                    }
                    else if (enemyRequestedDefensePercent < 0)
                    {
                        // 방어력이 음수라면 그만큼 피해가 늘어남
                        defenseResult = finalDamage * enemyRequestedDefensePercent / 100f;
                    }
                    else
                    {
                        defenseResult = 0;
                    }

                    // Negative armor makes defenseResult negative, so subtracting it adds damage:
                    // -20 armor on 100 damage gives -20, and 120 is dealt. IGNOREDEFENSE shrinks
                    // defenseResult by its percent in either case; 40 ignore keeps 60% of the
                    // reduction.
                    if (ignoreDefense > 0)
                    {
                        defenseResult *= 1f - ignoreDefense / 100f;
                    }

                    // Armor is subtracted first, then TRUEDAMAGE is added so that armor never
                    // reduces it, and then TOUGHNESS is removed as a flat amount.
                    finalDamage -= defenseResult;

                    // 순수 방어력 무시 대미지
                    finalDamage += trueDamage;

                    float toughness = GetCustomStatUnsafe("TOUGHNESS");
                    finalDamage -= toughness;

                    // Any positive hit that reaches this point deals at least 1. For example, 5
                    // damage against 8 toughness still deals 1 before the shield.
                    if (finalDamage < 1)
                    {
                        finalDamage = 1;
                    }

                    // finalDamage becomes whatever UseShield returns. damageToHp records how much
                    // Shield dropped during the call, and that amount is later shown in grey.
                    if (Shield > 0)
                    {
                        float beforeShield = Shield;
                        finalDamage = UseShield(finalDamage);
                        damageToHp = (beforeShield - Shield);
                    }
                }

                // MP로 피해를 흡수
                if (GetCustomStatUnsafe("MPSHIELD") > 0)
                {
                    // The MP shield runs even when finalDamage is 0 and lets MP soak the damage.
                    // With 30 MP and 50 damage, MP goes to 0 and 20 damage remains. With 80 MP, 50
                    // MP is spent and nothing remains; the spend is truncated to int.
                    int userThreshold = mp;

                    if (mp < finalDamage)
                    {
                        finalDamage -= mp;
                        UseMp(mp);
                    }
                    else
                    {
                        UseMp((int)finalDamage);
                        finalDamage = 0;
                    }

                    // MpShield가 적용된 이후 mp 소비
                    if (userThreshold > mp)
                    {
                        // damageToMp is measured as the real drop in mp around the UseMp calls, so
                        // it reflects only what was actually removed.
                        damageToMp = userThreshold - mp;
                        OnDamagedMP?.Invoke(userThreshold - mp);
                    }
                }

                // A hit reaction plays only when no super armor is left. actualStagger is
                // staggeringLevel minus staggerResist, minus 100 more while the attack phase is
                // Fire, and it must reach minStaggerResponseCut.
                if (remainingSuperArmor <= 0)
                {
                    int actualStagger = damage.staggeringLevel - staggerResist;

                    if (attackPhase == EMonsterAttackPhase.Fire)
                    {
                        actualStagger -= 100;
                    }

                    if (minStaggerResponseCut <= actualStagger)
                    {
                        int attackMotionLevel = 0;
                        float attackMotionTime = 0;

                        // Values from 5 to 49 map to motion level 1, 50 to 99 to level 2, and 100
                        // and above to level 3, each with a progress value inside its band. For
                        // example, 30 gives level 1 at (30 - 5) / 40 = 0.625. Values below 5 play
                        // nothing.
                        if (5 <= actualStagger)
                        {
                            if (actualStagger < 50)
                            {
                                attackMotionLevel = 1;
                                attackMotionTime = (actualStagger - 5) / 40f;
                            }
                            else if (actualStagger < 100)
                            {
                                attackMotionLevel = 2;
                                attackMotionTime = (actualStagger - 50) / (100f - 50);
                            }
                            else
                            {
                                attackMotionLevel = 3;
                                attackMotionTime = (actualStagger - 100) / (160f - 100);
                            }
                        }

                        if (attackMotionLevel > 0)
                        {
                            StartHitFeedback(attackMotionLevel, attackMotionTime);
                        }
                    }
                }

                // The shield and MP-shield portions count toward the received-damage totals here.
                // The HP portion is added further down. System damage is never counted.
                if (damageToHp > 0 && !damage.isSystemDamage)
                {
                    AddReceivedDamage(damageToHp);
                }

                if (damageToMp > 0 && !damage.isSystemDamage)
                {
                    AddReceivedDamage(damageToMp);
                }

                // This block applies only the HP part. Everything after it still runs for any hit
                // that got this far, even one fully soaked by shield or MP.
                if (finalDamage > 0)
                {
                    // 슈퍼아머 상태일 때,
                    if (remainingSuperArmor > 0f)
                    {
                        // Super armor is worn down by the damage plus IGNORESUPERARMOR percent of
                        // it. The HP damage is cut to 65%, or to 50% when the hard-mode
                        // ENHANCEDSUPERARMOR level is above zero; Fall damage is never cut. For
                        // example, 100 damage with 50 IGNORESUPERARMOR removes 150 super armor and
                        // deals 65 HP. The cut also applies on the hit that breaks the armor.
                        float dmg = finalDamage;

                        if (bOwner)
                        {
                            dmg += finalDamage * bOwner.GetCustomStatUnsafe("IGNORESUPERARMOR") / 100f;
                        }

                        NetworkremainingSuperArmor = remainingSuperArmor - dmg;

                        if (damage.damageType != EDamageType.Fall)
                        {
                            if (DungeonManager.Instance &&
                                DungeonManager.Instance.hardModeEnvironment.TryGetValue("ENHANCEDSUPERARMOR", out var enhancedSuperArmorLevel))
                            {
                                if (enhancedSuperArmorLevel > 0)
                                {
                                    finalDamage *= 0.5f;
                                }
                                else
                                {
                                    finalDamage *= 0.65f;
                                }
                            }
                            else
                            {
                                finalDamage *= 0.65f;
                            }
                        }

                        // Breaking super armor plays a strong hit reaction, the break effect and a
                        // GuardBreak-type text. That text carries no target or attacker and is
                        // skipped while the UI is hidden.
                        if (remainingSuperArmor <= 0f)
                        {
                            TurnOffSuperArmor();
                            StartHitFeedback(5, 0f, 999f);
                            RpcCreateSuperArmorBreakFx(transform.position, TopdownActor ? TopdownActor.CenterYPos : 0);

                            if (!UIManager.Instance.IsHidden)
                            {
                                messageInfos.Add(new DamageFeedback(
                                    transform.position,
                                    DamageFeedback.EMsgType.GuardBreak,
                                    0,
                                    new Color(0.7f, 1f, 0.7f, 1f),
                                    damageFontSize_ArmorBreak,
                                    false,
                                    null,
                                    null
                                ));
                            }
                        }
                    }

                    // 체력보다 큰 대미지는 현재 체력으로 제한한다.
                    if (finalDamage > hp)
                    {
                        finalDamage = hp;
                    }

                    // damageResult stores the HP actually removed, after the clamp to hp and
                    // truncation, so overkill is not reported. The floating number shows this
                    // value.
                    damage.damageResult = (int)finalDamage;

                    Networkhp = hp - finalDamage;

                    if (!damage.isSystemDamage)
                    {
                        AddReceivedDamage(finalDamage);
                    }
                    
                    // Units set to reveal their HP bar when damaged switch it on here, once.
                    if (showHPBarWhenDamaged && showHPBar != 1)
                    {
                        NetworkshowHPBar = 1;
                    }

                    OnHpChangedServerside?.Invoke(hp);
                    CombatManager.Instance.SendCreatureApplyDamage(this, damage);
                }

                // 타격 배수 숫자 출력 관리
                if (damage.showDamage && !damage.isSystemDamage && !UIManager.Instance.IsHidden)
                {
                    // The text uses the element colour unless the instance carries a custom
                    // colour, such as the chaos colour set earlier. The message type ranks
                    // execution before critical.
                    Color damageColor = CombatManager.Instance.GetElementalDamageColor(damage.elementalType);
                    
                    if (damage.useCustomColor)
                    {
                        damageColor = damage.color;
                    }
                    
                    DamageFeedback.EMsgType msgType = DamageFeedback.EMsgType.Normal;
                    
                    if (damage.isExecutionAttack)
                    {
                        msgType = DamageFeedback.EMsgType.Execution;
                    }
                    else if (damage.isCriticalAttack)
                    {
                        msgType = DamageFeedback.EMsgType.Critical;
                    }

                    // One hit can produce up to three numbers: HP damage in the element colour,
                    // shield damage in grey and MP damage in blue. All three share the critical or
                    // execution type.
                    if (finalDamage > 0)
                    {
                        messageInfos.Add(new DamageFeedback(
                            damage.damagePoint,
                            msgType,
                            Mathf.RoundToInt(damage.damageResult),
                            damageColor,
                            damageFontSize,
                            true,
                            this,
                            bOwner
                        ));
                    }

                    // 쉴드 부분 피격 데미지
                    if (damageToHp > 0)
                    {
                        damageColor = new Color(0.7f, 0.7f, 0.7f);
                        messageInfos.Add(new DamageFeedback(
                            damage.damagePoint,
                            msgType, // 피격 메세지 타입
                            Mathf.RoundToInt(damageToHp), // 데미지 계산 정수형 변환.
                            damageColor, // 데미지 색상
                            0,// 데미지 폰트 사이즈
                            true, // 데미지 출력
                            this, // 데미지를 입은 대상
                            bOwner // 데미지를 입힌 대상
                        ));
                    }

                    // MP 부분 피격 데미지
                    if (damageToMp > 0)
                    {
                        damageColor = new Color(71f / 255, 141f / 255, 251f / 255);
                        messageInfos.Add(new DamageFeedback(
                            damage.damagePoint,
                            msgType, // 피격 메세지 타입
                            Mathf.RoundToInt(damageToMp), // 데미지 계산 정수형 변환.
                            damageColor, // 데미지 색상
                            0,// 데미지 폰트 사이즈
                            true, // 데미지 출력
                            this, // 데미지를 입은 대상
                            bOwner // 데미지를 입힌 대상
                        ));
                    }
                }

                // OnDamagedServerside fires for HP or MP loss but not for a hit fully absorbed by
                // the Shield. The client RPC below also fires for shield-only hits.
                if (finalDamage > 0 || damageToMp > 0)
                {
                    OnDamagedServerside?.Invoke(damage);
                }

                // messageData carries finalDamage after the hp clamp, so it never exceeds the hp
                // the unit had before the hit.
                DamageData messageData = new DamageData(
                    damage.damageType,
                    damage.elementalType,
                    finalDamage, // 플로팅 데미지
                    damage.damagePoint, // 데미지 포인트
                    damageToHp, // 쉴드 피해량
                    damageToMp // MP 피해량
                );

                if (finalDamage > 0 || damageToHp > 0 || damageToMp > 0)
                {
                    RpcApplyDamage(messageData);
                }

                if (bOwner)
                {
                    // OnAttackUnit and the leader event fire for every landed hit, including ones
                    // that dealt 0 after absorption.
                    bOwner.OnAttackUnit?.Invoke(this, damage);

                    if (bOwner.NetworkLeader)
                    {
                        bOwner.NetworkLeader.OnAttackUnitAsLeader?.Invoke(this, bOwner, damage);
                    }

                    // Each DIRECTATTACK stat is a percent chance per landed hit to apply the burn,
                    // frostbite or electric debuff prefab from CombatManager. Each one rolls
                    // separately, so one hit can apply all three, and a value of 100 or more
                    // always succeeds. fromType is not checked here.
                    if (CombatManager.Instance)
                    {
                        int burnApply = bOwner.GetCustomStatUnsafe("DIRECTATTACKBURN");
                        if (burnApply > 0)
                        {
                            if (Random.Range(0f, 100f) <= burnApply)
                            {
                                CharacterDebuff burnDebuff = CombatManager.Instance.burnDebuffPrefab;
                                if (burnDebuff)
                                {
                                    ApplyDebuff(burnDebuff, bOwner);
                                }
                            }
                        }

                        int frostApply = bOwner.GetCustomStatUnsafe("DIRECTATTACKFROSTBITE");
                        if (frostApply > 0)
                        {
                            if (Random.Range(0f, 100f) <= frostApply)
                            {
                                CharacterDebuff frostDebuff = CombatManager.Instance.frostbiteDebuffPrefab;
                                if (frostDebuff)
                                {
                                    ApplyDebuff(frostDebuff, bOwner);
                                }
                            }
                        }

                        int electricApply = bOwner.GetCustomStatUnsafe("DIRECTATTACKELECTRIC");
                        if (electricApply > 0)
                        {
                            if (Random.Range(0f, 100f) <= electricApply)
                            {
                                CharacterDebuff electricDebuff = CombatManager.Instance.electricDebuffPrefab;
                                if (electricDebuff)
                                {
                                    ApplyDebuff(electricDebuff, bOwner);
                                }
                            }
                        }
                    }
                }

                // 체력 흡수
                if (finalDamage > 0 && bOwner)
                {
                    // HP steal is skipped on Dummy targets; MP steal is not. Both are in per-mille
                    // of the HP damage. For example, HPSteal 50 on 200 damage heals 10, and the
                    // hit's own hpSteal adds to it.
                    if (monsterType != EMonsterType.Dummy)
                    {
                        float healAmount = 0f;

                        // "hpSteal (흡혈수치)"
                        int hpStealAmount = bOwner.GetCustomStat(ECustomStat.HPSteal);
                        if (hpStealAmount > 0)
                        {
                            healAmount += finalDamage * (hpStealAmount / 1000f);
                        }

                        // 흡혈 공격 스킬
                        if (damage.hpSteal > 0f)
                        {
                            healAmount += finalDamage * (damage.hpSteal / 1000f);
                        }

                        if (healAmount > 0f)
                        {
                            // The heal is divided by the received-damage increase factor so that
                            // bonus doesn't inflate the steal. For example, a 20% increase turns
                            // 12 into 10.
                            if (receivedDamageIncrease > 0)
                            {
                                healAmount /= 1f + receivedDamageIncrease / 100f; // 받는 피해량 증가 스탯의 작용으로 늘어난 만큼 회복량을 줄임
                            }

                            bOwner.Heal(healAmount, false, false);
                        }
                    }

                    // "mpSteal (마나흡수)"
                    int mpStealAmount = bOwner.GetCustomStat(ECustomStat.MPSteal);
                    
                    if (mpStealAmount > 0)
                    {
                        float healAmount = finalDamage * (mpStealAmount / 1000f);

                        if (receivedDamageIncrease > 0)
                        {
                            healAmount /= 1f + (receivedDamageIncrease / 100f); // 받는 피해량 증가 스탯의 작용으로 늘어난 만큼 회복량을 줄임
                        }

                        bOwner.HealMpFloat(healAmount);
                    }
                }

                // CombatManager.AttackEvent runs only when a unit attacker caused HP or MP loss.
                if (finalDamage > 0 || damageToMp > 0)
                {
                    if (bOwner && CombatManager.Instance != null)
                    {
                        CombatManager.Instance.AttackEvent(this, bOwner, messageData);
                    }
                }

                // Knockback for landed hits follows the same mass rule as guard pushback: mass 10
                // or less is pushed by force divided by mass, and heavier units stay in place.
                if (Mathf.Abs(damage.externalForcePower) > float.Epsilon)
                {
                    if (TopdownRigidbody)
                    {
                        float weightValue = TopdownRigidbody.GetMass();

                        // 무게가 너무 무거우면 밀지 않는다.
                        if (weightValue <= 10f)
                        {
                            TopdownRigidbody.SetExternalForce(damage.direction * damage.externalForcePower / weightValue, false);
                        }
                    }
                }

                // 현재 체력이 없다면?
                if (hp <= 0)
                {
                    // An unused extra life revives the unit at 60% of MaxHp; MaxHp 500 gives 300.
                    // The revive also clears super armor, starts revive invulnerability and counts
                    // the life as used. With no lives left, Die is called with this hit.
                    if (additionalLifeUsed < additionalLife)
                    {
                        StartHitFeedback(5, 0, 999f);

                        NetworkremainingSuperArmor = 0;
                        StartReviveInvulnerable();

                        NetworkadditionalLifeUsed = (sbyte)(additionalLifeUsed + 1);
                        RpcCreateAdditionalLifeFx();

                        Networkhp = MaxHp * 0.6f;

                        OnHpChangedServerside?.Invoke(hp);

                        WriteLog("Player Revived!", Color.white);
                    }
                    else
                    {
                        Die(5, damage);
                    }
                }

                // 데미지 넣을 때마다 가시 데미지도 입히는 부분
                if (finalDamage > 0 || damageToHp > 0 || damageToMp > 0)
                {
                    // Thorns hit back with defense × Thorns% as Slice damage from this unit. That
                    // damage runs back through the attacker's ApplyDamage, but the attacker's own
                    // thorns do not answer a thorns hit.
                    if (!IsDead && bOwner && !isReflectingThorns)
                    {
                        // For example, DamageReduction 40 and Thorns 50 reflect 40 × 50 / 100 = 20
                        // damage. Nothing is reflected when either stat is 0 or below, or when
                        // this unit died from the hit.
                        float thornDamage = GetCustomStat(ECustomStat.DamageReduction) * GetCustomStat(ECustomStat.Thorns) / 100f;

                        if (thornDamage > 0)
                        {
                            DamageInstance true_damage = DamageInstance.GetDamage(this, "Ability_Thorns", this.transform.position, uint.MaxValue, thornDamage, EDamageType.Slice, EDamageFromType.None, default(Vector2), 0, 0f);

                            // The flag is set only around the nested call and cleared in finally,
                            // so an exception while the attacker takes the hit can't leave thorns
                            // switched off for every unit.
                            isReflectingThorns = true;
                            try
                            {
                                bOwner.ApplyDamage(true_damage);
                            }
                            finally
                            {
                                isReflectingThorns = false;
                            }
                        }
                    }
                }

                // 캐릭터의 피격 무적 시간 설정
                if (hasHitInvincible && damage.damageType != EDamageType.ElementalEffectDamage)
                {
                    // Every landed hit that isn't an elemental tick starts hit invincibility,
                    // marked as the Fall type for Fall damage and Normal otherwise, with the timer
                    // restarted from 0.
                    if (damage.damageType == EDamageType.Fall)
                    {
                        invincibleType = EInvincibleType.Fall;
                    }
                    else
                    {
                        invincibleType = EInvincibleType.Normal;
                    }
                    invincibleTimer = 0f;
                    isHitInvincibleEnabled = true;
                }

                if (damage.damageType != EDamageType.ElementalEffectDamage && damage.damageType != EDamageType.Fall)
                {
                    if (hasHitInvincible)
                    {
                        invincibleTimer = 0f;
                        isHitInvincibleEnabled = true;
                    }

                    // For ordinary hits that removed HP, a Blood particle spawns at the unit, or
                    // at the impact point when useRealHitPositionFx is set, rotated to the hit
                    // direction.
                    Vector3 realHitPoint = this.transform.position;

                    if (useRealHitPositionFx)
                    {
                        realHitPoint = damage.damagePoint;
                    }

                    if (finalDamage > 0)
                    {
                        // 캐릭터 피격당할 때마다 파티클 생성
                        ParticleFx particleFx = ParticleFx.Pool.Spawn("Blood", realHitPoint + new Vector3(0f, 0.0001f));
                        if (particleFx)
                        {
                            particleFx.SetBodyYPos(TopdownActor? TopdownActor.CenterYPos: 0);
                            particleFx.SetRotation(new Vector3(0f, 0f, damage.direction.GetAngleFromVector()));
                        }
                    }
                }

                // The base class handling runs last, after hp, revive or death and thorns have
                // been resolved.
                base.ApplyDamage(damage);
            }

            // Sends the feedback collected on every path that reaches this line, blocked and
            // evaded hits included. An empty list is sent too.
            RpcShowAllDamageParticles(messageInfos.ToArray());

            return result;
        }

#endregion
}
