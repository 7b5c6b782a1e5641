/*
 * Carries UnitAvatar's combat traffic over Mirror in both directions. Commands run on the server
 * when a client calls them: they add statuses, revive, start hit feedback, move a snared unit or
 * change money. Client RPCs run on every client when the server calls them: they spawn pooled
 * effects, play sounds, shake the observing camera and show floating damage text. Most RPCs only
 * produce visuals or raise client-side events such as OnDamagedClientside and OnSnaredClientside,
 * so other client code can react. The commands marked requiresAuthority = false accept calls from
 * any client, not only the owner.
 */
using Mirror;
using UnityEngine;

public partial class UnitAvatar : CombatBehaviour, IRandomID
{
    #region Additional Life

    [Command(requiresAuthority = false)]
    public void CmdAddOrphanedStatusInstance(string status)
    {
        // The instance is added to orphanedStatusInstancesServerside before it is bound to this
        // avatar with SetTarget, and only after that is it applied.
        StatusInstance newStatusEntity = StatusDatabase.CreateStatusEntity(status);
        orphanedStatusInstancesServerside.Add(newStatusEntity);
        newStatusEntity.SetTarget(this);
        newStatusEntity.ApplyStatus(true);
    }

    #endregion

    #region DodgeInvincibility

    [ClientRpc]
    public void RpcDodgeInvincibleFeedback(Vector3 position, float centerYPos)
    {
        // Each part of the feedback is optional: a missing prefab or sound event just skips that
        // part.
        if (dodgeInvincibleFeedbackFxPrefab)
            SpriteFx.Pool.Spawn(dodgeInvincibleFeedbackFxPrefab, position, null).SetBodyYPos(centerYPos);
        if (dodgeInvincibleFeedbackSoundEvent)
            dodgeInvincibleFeedbackSoundEvent.Play();
    }
    #endregion

    #region Guard

    [ClientRpc]
    public void RpcGuardFx(Vector3 pos, float angle)
    {
        // Checking Length skips the spawn when no guard prefabs are assigned; otherwise one prefab
        // is picked at random for each hit.
        if (randomGuardFxPrefab.Length > 0)
        {
            SpriteFx guardFx = SpriteFx.Pool.Spawn(randomGuardFxPrefab.GetRandom<GameObject>(), pos, null);
            guardFx.SetRotation(new Vector3(0, 0, angle));
            guardFx.SetBodyYPos(TopdownActor.CenterYPos);
        }

        if (guardSoundEvent)
            guardSoundEvent.Play();

        // The nested checks stop at a missing camera or observer. The shake runs only on the
        // client whose camera observes this avatar, so guards by other units don't shake that
        // screen.
        if (GameCamera.Instance)
            if (GameCamera.Instance.Observer)
                if (GameCamera.Instance.Observer == this)
                    GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Continous, new Vector3(0.125f, 0), 0.1f, 1);
    }
    #endregion 
    #region Perfect Guard

    [ClientRpc]
    public void RpcPerfectGuardFx(Vector3 pos, float angle)
    {
        // Same flow as RpcGuardFx, using the perfect-guard prefab array and sound, with the same
        // camera shake.
        if (randomPerfectGuardFxPrefab.Length > 0)
        {
            SpriteFx perfectGuardFx = SpriteFx.Pool.Spawn(randomPerfectGuardFxPrefab.GetRandom<GameObject>(), pos, null);
            perfectGuardFx.SetRotation(new Vector3(0, 0, angle));
            perfectGuardFx.SetBodyYPos(TopdownActor.CenterYPos);
        }

        if (perfectGuardSoundEvent)
            perfectGuardSoundEvent.Play();

        if (GameCamera.Instance)
            if (GameCamera.Instance.Observer)
                if (GameCamera.Instance.Observer == this)
                    GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Continous, new Vector3(0.125f, 0), 0.1f, 1);
    }
    #endregion

    #region Damage

    [ClientRpc]
    public void RpcApplyDamage(DamageData damage)
    {
        // The overlay flash and OnDamagedClientside fire for every damage type; elemental effects
        // below are limited to Slice and Projectile.
        if (unitOverlaySprite)
            unitOverlaySprite.SetDamaged();

        OnDamagedClientside?.Invoke(damage);

        if (damage.damageType == EDamageType.Slice || damage.damageType == EDamageType.Projectile)
        {

            EDamageElementalType e = damage.elementalType;

            // Each combined element becomes one of its two parts by a coin flip, since
            // Random.Range(0, 2) returns 0 or 1. Every client rolls its own flip, so clients may
            // show different elements for the same hit.
            switch (e)
            {
                case EDamageElementalType.FireAndIce:
                    e = Random.Range(0, 2) == 0 ? EDamageElementalType.Fire : EDamageElementalType.Ice;
                    break;
                case EDamageElementalType.IceAndLightning:
                    e = Random.Range(0, 2) == 0 ? EDamageElementalType.Ice : EDamageElementalType.Lightning;
                    break;
                case EDamageElementalType.FireAndLightning:
                    e = Random.Range(0, 2) == 0 ? EDamageElementalType.Fire : EDamageElementalType.Lightning;
                    break;
            }

            // Physical and any other unlisted value spawn nothing. Each element spawns its named
            // pooled effect at damage.position, turned by a whole number of degrees from 0 to 359.
            switch (e)
            {
                case EDamageElementalType.Physical:
                break;
                case EDamageElementalType.Fire:
                {
                    SpriteFx f = SpriteFx.Pool.Spawn("ElementalAttackFx-Fire", damage.position);
                    f.SetRotation(new Vector3(0, 0, Random.Range(0, 360)));
                    break;
                }
                case EDamageElementalType.Ice:
                {
                    SpriteFx f = SpriteFx.Pool.Spawn("ElementalAttackFx-Ice", damage.position);
                    f.SetRotation(new Vector3(0, 0, Random.Range(0, 360)));
                    break;
                }
                case EDamageElementalType.Lightning:
                {
                    SpriteFx f = SpriteFx.Pool.Spawn("ElementalAttackFx-Lightning", damage.position);
                    f.SetRotation(new Vector3(0, 0, Random.Range(0, 360)));
                    break;
                }
            }

        }
    }

    [ClientRpc]
    public virtual void RpcShowAllDamageParticles(DamageFeedback[] damageFeedbacks)
    {
        // Null entries in the batch are skipped.
        foreach (var dmgList in damageFeedbacks)
        {
            if (dmgList != null)
            {
                // Filtering applies only to private entries that have a self unit, and only while
                // the PartyMemberDamage option is off (it defaults to false). Such an entry is
                // dropped unless the local player is involved. Private entries without self are
                // always shown.
                if (dmgList.isPrivate)
                {
                    if (dmgList.self)
                    {
                        if (dmgList.isPrivate && !OptionsBinding.Instance.Options.GetBool("PartyMemberDamage", false))
                        {
                            bool isLocalTarget = false;

                            // With an attacker there are four ways to qualify: the local player is
                            // the target, is the attacker, leads the target, or leads the
                            // attacker. Without an attacker only the target and the target's
                            // leader count.
                            if (dmgList.attacker)
                            {
                                if (dmgList.self.isLocalPlayer) // 상황1
                                    isLocalTarget = true;
                                else if (dmgList.attacker.isLocalPlayer) // 상황2
                                    isLocalTarget = true;
                                else if (dmgList.self.Leader != null && dmgList.self.Leader.isLocalPlayer) // 상황3
                                    isLocalTarget = true;
                                else if (dmgList.attacker.Leader != null && dmgList.attacker.Leader.isLocalPlayer) // 상황4
                                    isLocalTarget = true;
                            }
                            else
                            {
                                if (dmgList.self.isLocalPlayer) // 상황1
                                    isLocalTarget = true;
                                else if (dmgList.self.Leader != null && dmgList.self.Leader.isLocalPlayer) // 상황2
                                    isLocalTarget = true;
                            }

                            if (!isLocalTarget)
                                continue;
                        }
                    }
                }


                string message;

                // msgType selects the text. 0, 1, 2 and any unknown code show the damage number; 1
                // and 2 prefix it with a rich-text sprite tag; 3 to 8 show fixed words without the
                // number. For example, msgType 1 with damageValue 120 becomes the CriticalChance
                // sprite tag followed by 120.
                switch (dmgList.msgType)
                {
                    case 0:
                        message = $"{dmgList.damageValue}";
                        break;
                    case 1:
                        message = $"<sprite=\"Keyword\" name=CriticalChance>{dmgList.damageValue}";
                        break;
                    case 2: // 처형
                        message = $"<sprite=\"Keyword\" name=Execution>{dmgList.damageValue}";
                        break;
                    case 3:
                        message = "BLOCK";
                        break;
                    case 4:
                        message = "EVADE";
                        break;
                    case 5:
                        message = "GUARD";
                        break;
                    case 6:
                        message = "GUARD BREAK";
                        break;
                    case 7:
                        message = "ARMOR BREAK";
                        break;
                    case 8:
                        message = $"PERFECT GUARD!";
                        break;
                    default:
                        message = $"{dmgList.damageValue}";
                        break;
                }

                // Channels arrive as 0–255 and are scaled to Unity's 0–1 range; r = 255 and g =
                // 128 give 1 and about 0.502.
                Color color = new Color(dmgList.r / 255f, dmgList.g / 255f, dmgList.b / 255f, dmgList.a / 255f);

                UI_DamageParticle target;

                // fontSize is used only as a switch. 0 spawns the regular particle in the sent
                // color. Any other value spawns the player variant and forces red, discarding the
                // sent color.
                if (dmgList.fontSize == 0)
                {
                    // A random offset of up to one unit keeps several numbers for the same
                    // position from overlapping exactly.
                    target = UIManager.Pool.Spawn<UI_DamageParticle>(dmgList.position + Random.insideUnitCircle);
                }
                else
                {
                    color = Color.red;
                    target = UIManager.Pool.Spawn<UI_DamageParticle_Player>(dmgList.position + Random.insideUnitCircle);
                }

                target.SetDamage(message, color);
            }
        }
    }

    [ClientRpc]
    public virtual void RpcShowDamageParticle(Vector2 position, string msg, Color color, int fontSize, bool isPrivate, UnitAvatar self, UnitAvatar attacker)
    {
        // Single-message form of the batch filter. Here both self and attacker must be present for
        // filtering to apply, so a private message without an attacker is always shown.
        if (isPrivate)
            if (self)
                if (attacker)
                    if (!OptionsBinding.Instance.Options.GetBool("PartyMemberDamage", false))
                    {
                        bool isLocalTarget = false;

                        // Any of the four involvements qualifies: local player as target or
                        // attacker, or as leader of either.
                        if (self.isLocalPlayer || attacker.isLocalPlayer)
                            isLocalTarget = true;
                        else if (self.Leader != null && self.Leader.isLocalPlayer)
                            isLocalTarget = true;
                        else if (attacker.Leader != null && attacker.Leader.isLocalPlayer)
                            isLocalTarget = true;

                        if (!isLocalTarget)
                            return;
                    }

        UI_DamageParticle target;

        // Same rule as the batch: a nonzero fontSize picks the player particle and overrides the
        // color with red.
        if (fontSize == 0)
        {
            target = UIManager.Pool.Spawn<UI_DamageParticle>(position + Random.insideUnitCircle);
        }
        else
        {
            color = Color.red;
            target = UIManager.Pool.Spawn<UI_DamageParticle_Player>(position + Random.insideUnitCircle);
        }

        target.SetDamage(msg, color);
    }
    #endregion

    #region Parry

    [ClientRpc]
    public virtual void RpcCreateParryFx(Vector3 pos, float angle)
    {
        if (parryFxPrefab)
        {
            // The spawned effect is placed at this avatar's own position, while the "PARRY!" text
            // below uses pos.
            SpriteFx parryFx = SpriteFx.Pool.Spawn(parryFxPrefab, transform.position, null);
            parryFx.SetRotation(new Vector3(0, 0, angle));
            parryFx.SetBodyYPos(TopdownActor.CenterYPos);
        }

        if (parryFeedbackSoundEvent)
            parryFeedbackSoundEvent.Play();

        // The text is cyan (0, 1, 1) and jittered within a unit circle like damage numbers.
        UIManager.Pool.Spawn<UI_DamageParticle>(pos + (Vector3)Random.insideUnitCircle).SetDamage("PARRY!", new Color(0f, 1f, 1f, 1f));
    }
    #endregion

    #region Super Armor Break

    [ClientRpc]
    public void RpcCreateSuperArmorBreakFx(Vector3 pos, float ypos)
    {
        // The effect is spawned by name and checked before use, so a failed spawn only skips
        // setting its body height.
        SpriteFx fx = SpriteFx.Pool.Spawn("SuperArmorBreakFx", pos, null);
        if (fx)
        {
            fx.SetBodyYPos(ypos);
        }
    }

    #endregion

    #region AdditionalLife Ressurect

    [ClientRpc]
    public void RpcCreateAdditionalLifeFx()
    {
        // Runs on every client, so each client both spawns the revive effect and opens its
        // UI_ReviveEffect element.
        SpriteFx.Pool.Spawn("AdditionalLifeReviveFx", transform.position + Vector3.down * 1E-3f);
        UIManager.Instance.GetElement<UI_ReviveEffect>().Open();
    }

    #endregion

    #region Blood Festival
    [ClientRpc]
    public void RpcBloodFestivalHealFx()
    {
        // Returns early without a CombatManager. A missing prefab or pool also skips the spawn
        // without error.
        if (CombatManager.Instance == null)
            return;

        GameObject pref = CombatManager.Instance.bloodFestivalHealFxPrefab;
        if (pref != null && SpriteFx.Pool != null)
        {
            SpriteFx.Pool.Spawn(pref, transform.position);
        }
    }
    #endregion

    #region Death

    #region Kill
    /// <summary>
    /// A TargetRpc reaches only the client behind conn, so OnKillUnitClientside fires only there.
    /// </summary>
    [TargetRpc]
    public void TargetKillUnit(NetworkConnectionToClient conn, UnitKillData damage)
    {
        OnKillUnitClientside?.Invoke(damage);
    }
    #endregion

    [ClientRpc]
    public void RpcDie()
    {
        // DieClientside runs first. The effect cleanup inside try only logs a failure, so it
        // cannot stop the rest of the death handling. Setting the field to null keeps a repeated
        // RpcDie from destroying it twice.
        DieClientside();

        try
        {
            if (protectionPointFxInstance != null)
            {
                protectionPointFxInstance.Destroy();
                protectionPointFxInstance = null;
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError(e);
        }
        
    }
    #endregion

    #region Spawn
    #region As dead

    [ClientRpc]
    public void RpcSpawnAsDead()
    {
        // Used for units that enter already dead, so clients show the corpse look without playing
        // a death.
        ApplyCorpseVisual();
    }

    #endregion
    #endregion

    #region Revive

    [Command(requiresAuthority = false)]
    public void CmdRevive(float hpAmount)
    {
        // Runs on the server with the hpAmount the calling client sent.
        Revive(hpAmount);
    }

    [ClientRpc]
    public void RpcRevive()
    {
        // Each restore step is skipped when its component is absent; it clears hiding and resets
        // the body tint to white.
        if (TopdownRigidbody)
            TopdownRigidbody.hiddenType = TopdownRigidbody.EHiddenType.None;
        if (TopdownActor && TopdownActor.bodyRenderer)
            TopdownActor.bodyRenderer.color = Color.white;
    }

    #endregion

    #region BattleState

    #region Halt
    [Command(requiresAuthority = false)]
    public void CmdStartHitFeedback(int hitLevel, float staggeringScale)
    {
        // Clients pass only the hit level and stagger scale; the third argument is always 999f on
        // this path.
        StartHitFeedback(hitLevel, staggeringScale, 999f);
    }

    #endregion

    #endregion

    [ClientRpc]
    public void RpcCancelCurrentAction()
    {
        OnRpcCancelCurrentAction();
    }

    #region Snare
    [Command(requiresAuthority = false)]
    public void CmdSetPositionForSnare(Vector3 position)
    {
        // The Command moves the unit on the server. TargetSetPositionForSnare below moves it only
        // on the client behind conn.
        transform.position = position;
    }

    [TargetRpc]
    public void TargetSetPositionForSnare(NetworkConnectionToClient conn, Vector3 position)
    {
        transform.position = position;
    }

    [ClientRpc]
    public void RpcStartSnare(bool showSnareFx)
    {
        OnSnaredClientside?.Invoke(showSnareFx);
    }
    #endregion
    

    #region AttackDash
    [ClientRpc]
    public void RpcSetAttackDash(Vector3 velocity, EAttackDashCurveType curve, float time)
    {
        isAttackDashEnabled = true;
        // The ATTACKDASH stat adds one hundredth of its value to the speed along the dash
        // direction, and 0.0002 seconds per point to the duration. With stat 50, velocity (2, 0,
        // 0) and time 0.3, the dash becomes (2.5, 0, 0) lasting 0.31.
        defaultAttackDash = velocity + velocity.normalized * (GetCustomStatUnsafe("ATTACKDASH") / 100f);
        attackDash = defaultAttackDash;
        attackDashTimer.time = time + (GetCustomStatUnsafe("ATTACKDASH") / 100f * 0.02f);
        // The timer restarts from 0 so a new dash does not continue the previous one's progress.
        attackDashTimer.SetTimer(0);
        attackDashCurveType = curve;
    }

    [ClientRpc]
    public void RpcResetAttackDash()
    {
        // Only the flag and the current dash are cleared; defaultAttackDash and the timer keep
        // their last values.
        isAttackDashEnabled = false;
        attackDash = Vector3.zero;
    }

    #endregion

    #region Money

    /// <summary>
    /// Without requiresAuthority = false, only the owning client can call these. CmdSetMoney
    /// replaces the amount, while CmdAddMoney adds m, so a negative m lowers it.
    /// </summary>
    [Command]
    public void CmdSetMoney(int m)
    {
        NetworkcurrentMoney = m;
    }

    [Command]
    public void CmdAddMoney(int m)
    {
        NetworkcurrentMoney += m;
    }

    #endregion
}
