/*
 * Runs a unit's death, revival and several combat helpers, mostly on the server. ForceDie, Die and
 * ServerSpawnAsDead each zero the synced hp and set the synced dead flag, raise server-side
 * events, hide the HP bar and then send an RPC to clients; Revive clears the flag, restores hp and
 * sends RpcRevive. Die also credits the killer and may raise a dungeon-wide miniboss kill counter.
 * The other members turn damage stat formulas into a value and an element, spread followers around
 * a new position, keep a reference-counted flame ground effect, set aim direction and build the
 * animation state transitions.
 */
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using Mirror;
using UnityEngine;

public partial class UnitAvatar : CombatBehaviour, IRandomID
{
    [Server]
    public void ForceDie()
    {
        // Returning early on an already dead unit keeps the death events and the RPC from firing
        // twice.
        if(IsDead)
        {
            return;
        }

        // Unlike Die, this path also cancels the running action, and later strips every buff.
        CancelCurrentAction();
        TurnOffSuperArmor();

        // hp is zeroed and the dead flag is set before the events run, so handlers already see the
        // unit as dead.
        Networkhp = 0;
        NetworkIsDead = true;
        OnHpChangedServerside?.Invoke(hp);
        // No damage source exists for a forced death, so OnDie handlers get null here.
        OnDie?.Invoke(null);
        NetworkshowHPBar = 0;

        if (NetworkLeader && autoDisableLeaderOnDie)
        {
            SetLeader(null, true);
        }

        // Buffs are first copied into a list and only then destroyed, so nothing is destroyed
        // while the buffs dictionary is being enumerated; entries that test false are skipped.
        List<CharacterBuff> removingBuff = new List<CharacterBuff>();
        foreach (var buff in buffs.Values)
        {
            if(buff)
            {
                removingBuff.Add(buff);
            }
        }

        for (int i = 0; i < removingBuff.Count; i++)
        {
            removingBuff[i].Destroy();
        }

        RpcDie();

    }
    [Client]
    public void ShowDamageParticle(Vector2 position, string msg, Color color, int fontSize = 0)
    {
        UI_DamageParticle damageParticle;
        // A nonzero fontSize only picks the player particle variant and forces red, replacing the
        // passed color; either way the spawn point is jittered by up to one unit.
        if(fontSize == 0)
        {
            damageParticle = UIManager.Pool.Spawn<UI_DamageParticle>(position + Random.insideUnitCircle);
        }
        else
        {
            color = Color.red;
            damageParticle = UIManager.Pool.Spawn<UI_DamageParticle_Player>(position + Random.insideUnitCircle);
        }
        damageParticle.SetDamage(msg, color);
    }

    [Server]
    public virtual void Die(int hitLevel, DamageInstance diedFrom)
    {
        if(IsDead)
        {
            return;
        }

        // Hit feedback starts before any death state is set; unlike ForceDie, this path neither
        // cancels the current action nor removes buffs.
        StartHitFeedback(hitLevel, 0, 999);
        
        TurnOffSuperArmor();

        Networkhp = 0;
        NetworkIsDead = true;
        OnHpChangedServerside?.Invoke(hp);
        OnDie?.Invoke(diedFrom);
        NetworkshowHPBar = 0;

        if(NetworkLeader && autoDisableLeaderOnDie)
        {
            SetLeader(null, true);
        }

        RpcDie();

        // The killer gets credit only when the damage origin is itself a UnitAvatar.
        if (diedFrom !=null && diedFrom.origin)
        {
            UnitAvatar unitAvatar = diedFrom.origin as UnitAvatar;
            if (unitAvatar)
            {
                unitAvatar.OnKillUnit?.Invoke(this, diedFrom);

                // Only a positive MPREGENKILL stat restores mana; zero or negative values are
                // ignored.
                int mpRegenOnKill = unitAvatar.GetCustomStatUnsafe("MPREGENKILL");
                if (mpRegenOnKill > 0)
                {
                    unitAvatar.HealMp(mpRegenOnKill);
                }

                // The kill notification goes only to a killer with a client connection, so units
                // without one never get it.
                if (unitAvatar.connectionToClient != null)
                {
                    UnitKillData data = new UnitKillData()
                    {
                        factionName = faction,
                        fromType = diedFrom.fromType
                    };

                    unitAvatar.TargetKillUnit(unitAvatar.connectionToClient, data);
                }
            }


        }

        // The miniboss counter rises only when at least one player has a positive
        // COUNTMINIBOSSKILL stat, a DungeonManager exists and this unit doesn't set
        // ignoreMiniBossKillCount.
        if(monsterType == EMonsterType.Miniboss)
        {
            bool anyPlayerHasMiniBossKillCountPerk = false;
            foreach(PlayerSpawner playerSpawner in PlayerSpawner.MultiplayerList)
            {
                if(playerSpawner.PlayerAvatar.GetCustomStatUnsafe("COUNTMINIBOSSKILL") > 0)
                {
                    anyPlayerHasMiniBossKillCountPerk = true;
                    break;
                }
            }

            if (anyPlayerHasMiniBossKillCountPerk && DungeonManager.Instance && !ignoreMiniBossKillCount)
            {
                // The first counted kill stores 1; after that each kill adds one, so a third kill
                // turns 2 into 3.
                if (!DungeonManager.Instance.dungeonEnvironment.ContainsKey("MiniBossKillCount"))
                {
                    DungeonManager.Instance.dungeonEnvironment["MiniBossKillCount"] = 1;
                }
                else
                {
                    int currentKillCount = DungeonManager.Instance.dungeonEnvironment["MiniBossKillCount"];
                    DungeonManager.Instance.dungeonEnvironment["MiniBossKillCount"] = currentKillCount + 1;
                }
            }
        }
    }

    /// <summary>
    /// Client-side death presentation: corpse look, death sound, removal of any stun effect, then
    /// the client death event.
    /// </summary>
    protected virtual void DieClientside()
    {
        ApplyCorpseVisual();
        if (dieSoundEvent)
        {
            dieSoundEvent.Play();
        }
        if(stunFx) 
        { 
            stunFx.Despawn();
            stunFx = null;
        }
        OnDieClientside?.Invoke();
    }

    protected void ApplyCorpseVisual()
    {
        // Clearing input keeps the corpse from carrying on with the last movement.
        input = Vector2.zero;

        if (TopdownRigidbody)
        {
            TopdownRigidbody.hiddenType = TopdownRigidbody.EHiddenType.Corpse;
        }
        if (TopdownActor && TopdownActor.bodyRenderer && useCorpseColor)
        {
            // The body is tinted to half-intensity grey only when useCorpseColor is set.
            TopdownActor.bodyRenderer.color = new Color(0.5f, 0.5f, 0.5f);
        }

        if (hideCorpseAfterDead)
        {
            // Corpse hiding starts fully opaque with its timer reset to zero.
            corpseHidingAlpha = 1;
            corpseHiding = true;
            corpseHidingTimer.SetTimer(0);
        }
    }

    [Server]
    public void ServerSpawnAsDead()
    {
        if(IsDead)
        {
            return;
        }

        // Puts a unit straight into the dead state without raising OnDie, touching the leader or
        // crediting anyone, and sends RpcSpawnAsDead in place of RpcDie.
        StartHitFeedback(1, 0, 999);
        Networkhp = 0;
        NetworkIsDead = true;
        OnHpChangedServerside?.Invoke(hp);
        NetworkshowHPBar = 0;

        RpcSpawnAsDead();
    }

    public void Revive(float hpAmount)
    {
        // Only dead units can be revived; for a living unit this does nothing.
        if(!IsDead)
        {
            return;    
        }

        NetworkIsDead = false;
        // hpAmount is written as given, with no clamp against maximum hp.
        Networkhp = hpAmount;
        OnHpChangedServerside?.Invoke(hpAmount);
        OnRevive?.Invoke();
        StartReviveInvulnerable();
        // Revive protection starts, and the remote inventory is taken, before clients are told
        // through RpcRevive.
        TakeRemoteInventory();

        RpcRevive();
    }

    [Server]
    public void SetRandomID(int id)
    {
        NetworkrandomID = id;
    }

    public void ChangeAttackableTargetSelector(EPersonality selector)
    {
        attackableTargetSelector = selector;
    }

    [Server]
    public void ChangeFaction(string faction)
    {
        // The unit leaves its old faction's registry before the synced faction changes and joins
        // the new one afterwards; a null faction is neither removed nor registered.
        if(this.faction!= null)
        {
            CombatManager.Instance.RemoveCreatureFromFaction(this);
        }

        Networkfaction = faction;

        if(this.faction!= null)
        {
            CombatManager.Instance.RegisterCreatureToFaction(this);
        }
    }
    
    /// <summary>
    /// Returns a damage stat picked by a formula and reports its element through the out parameter;
    /// a single stat name returns that stat with its matching element.
    /// </summary>
    public float GetStatWithFormula(string relatedStatFormula, out EDamageElementalType resultElementalType)
    {
        switch (relatedStatFormula)
        {
            case "FIREDAMAGE":
            case "ICEDAMAGE":
            case "LIGHTNINGDAMAGE":
            case "PHYSICALDAMAGE":
                {
                    EDamageElementalType elementalType;
                    switch (relatedStatFormula)
                    {
                        case "FIREDAMAGE": elementalType = EDamageElementalType.Fire; break;
                        case "ICEDAMAGE": elementalType = EDamageElementalType.Ice; break;
                        case "LIGHTNINGDAMAGE": elementalType = EDamageElementalType.Lightning; break;
                        case "PHYSICALDAMAGE": elementalType = EDamageElementalType.Physical; break;
                        default: elementalType = EDamageElementalType.Normal; break;
                    }

                    resultElementalType = elementalType;
                    return GetCustomStatUnsafe(relatedStatFormula);
                }
            default:
                {
                    // Other formulas are keyed on the text before the first '/'.
                    string[] splittedFormula = relatedStatFormula.Split('/');

                    if (splittedFormula[0] == "HIGHEST")
                    {
                        int fire = GetCustomStatUnsafe("FIREDAMAGE");
                        int ice = GetCustomStatUnsafe("ICEDAMAGE");
                        int lightning = GetCustomStatUnsafe("LIGHTNINGDAMAGE");
                        int physical = GetCustomStatUnsafe("PHYSICALDAMAGE");

                        int highest = Mathf.Max(fire, ice, lightning, physical);

                        // Ties go to the first of fire, ice, lightning, physical: with fire 10,
                        // ice 10 and the rest lower, Fire is reported.
                        if (fire >= ice && fire >= lightning && fire >= physical)
                        {
                            resultElementalType = EDamageElementalType.Fire;

                        }
                        else if (ice >= fire && ice >= lightning && ice >= physical)
                        {
                            resultElementalType = EDamageElementalType.Ice;

                        }
                        else if (lightning >= fire && lightning >= ice && lightning >= physical)
                        {
                            resultElementalType = EDamageElementalType.Lightning;

                        }
                        else
                        {
                            resultElementalType = EDamageElementalType.Physical;

                        }

                        // Any text after '/' is ignored for HIGHEST and LOWEST.
                        return highest;
                    }
                    else if (splittedFormula[0] == "LOWEST")
                    {
                        int fire = GetCustomStatUnsafe("FIREDAMAGE");
                        int ice = GetCustomStatUnsafe("ICEDAMAGE");
                        int lightning = GetCustomStatUnsafe("LIGHTNINGDAMAGE");
                        int physical = GetCustomStatUnsafe("PHYSICALDAMAGE");

                        int lowest = Mathf.Min(fire, ice, lightning, physical);

                        // Ties again go in fire, ice, lightning, physical order: with every stat
                        // at 0, Fire is reported.
                        if (fire <= ice && fire <= lightning && fire <= physical)
                        {
                            resultElementalType = EDamageElementalType.Fire;
                        }
                        else if (ice <= fire && ice <= lightning && ice <= physical)
                        {
                            resultElementalType = EDamageElementalType.Ice;
                        }
                        else if (lightning <= fire && lightning <= ice && lightning <= physical)
                        {
                            resultElementalType = EDamageElementalType.Lightning;
                        }
                        else
                        {
                            resultElementalType = EDamageElementalType.Physical;
                        }

                        return lowest;
                    }
                    else if (splittedFormula[0] == "AVERAGE")
                    {
                        // The formula needs a '/' followed by a comma-separated name list such as
                        // AVERAGE/FIREDAMAGE,ICEDAMAGE; with fire 10 and ice 5 this returns 7.5.
                        string[] splittedNames = splittedFormula[1].Split(',');

                        List<float> values = new List<float>();
                        foreach (string name in splittedNames)
                        {
                            // Names other than the four damage stats are skipped, so at least one
                            // valid name must be present, since Average needs a non-empty
                            // sequence.
                            if (name == "FIREDAMAGE" || name == "ICEDAMAGE" || name == "LIGHTNINGDAMAGE" || name == "PHYSICALDAMAGE")
                            {
                                values.Add(GetCustomStatUnsafe(name));
                            }
                        }

                        resultElementalType = EDamageElementalType.Normal;
                        return values.Average();
                    }
                    else if (splittedFormula[0] == "AVERAGEALL")
                    {
                        var fire = GetCustomStatUnsafe("FIREDAMAGE");
                        var ice = GetCustomStatUnsafe("ICEDAMAGE");
                        var lightning = GetCustomStatUnsafe("LIGHTNINGDAMAGE");
                        var physical = GetCustomStatUnsafe("PHYSICALDAMAGE");

                        // This is integer division, so the fraction is dropped before the int
                        // becomes a float: 10 + 5 + 3 + 0 = 18, and 18 / 4 gives 4, not 4.5.
                        var all = (fire + ice + lightning + physical) / 4;
                        resultElementalType = EDamageElementalType.Normal;

                        return all;
                    }
                    else
                    {
                        // An unknown formula logs an error and falls back to 1 with the Normal
                        // element.
                        Debug.LogError("Invalid relatedStatFormula: " + relatedStatFormula);
                        resultElementalType = EDamageElementalType.Normal;
                        return 1;
                    }
                }
        }

    }

    /// <summary>
    /// After the unit moves, each follower is placed at a free random spot around the new position.
    /// </summary>
    protected override void SetPosition(Vector3 position, bool teleport)
    {
        base.SetPosition(position, teleport);

        foreach (UnitAvatar follower in Followers)
        {
            try
            {
                if (!follower)
                {
                    continue;
                }

                float radius = 0;
                if (follower.TopdownActor)
                {
                    // A follower's clearance radius comes from its actor's width, or 0 without an
                    // actor.
                    radius = follower.TopdownActor.size.x;
                }

                Vector3 nextPos = position;
                bool found = false;
                int maxTry = 100;
                while (maxTry > 0)
                {
                    maxTry--;

                    Vector3 followPosDir = Random.insideUnitCircle;
                    // Each candidate lies one radius plus 0.25 to 0.5 units away from the leader,
                    // in a random direction.
                    nextPos = position + followPosDir.normalized * (radius + Random.Range(1 / 4f, 1 / 2f));
                    Vector2 dir = nextPos - position;
                    // A candidate is rejected if the straight path from the leader hits a blocking
                    // collider, or if a circle of three quarters of the radius there overlaps one.
                    if (Physics2D.Raycast(position, dir.normalized, dir.magnitude + radius * 0.75f, CombatManager.BlockCharacterLayerMask))
                    {
                        continue;
                    }
                    if (Physics2D.OverlapCircle(nextPos, radius * 0.75f, CombatManager.BlockCharacterLayerMask))
                    {
                        continue;
                    }

                    found = true;
                    break;
                }

                // After 100 failed tries the follower is put on the leader's own position.
                if (!found)
                {
                    nextPos = position;
                }
                follower.ReqSetPosition(nextPos, teleport);
            }
            catch (System.Exception e)
            {
                // Errors are caught per follower, so one broken follower doesn't stop the rest
                // from being placed.
                Debug.LogError(string.Format("Error setting follower position : {0}", e));
            }
        }
    }

    public long GetHostileFactionLayers(EDamageFromType fromType)
    {
        return CalculateHostileFactionLayers(faction, fromType);
    }

    public virtual long CalculateHostileFactionLayers(string faction, EDamageFromType fromType)
    {
        // A unit with a leader takes its hostile layers from the leader's faction rather than the
        // faction passed in.
        if (NetworkLeader)
        {
            return RuntimeFactionManager.Instance.GetAttackableFactionLayer(NetworkLeader.faction, attackableTargetSelector);
        }
        return RuntimeFactionManager.Instance.GetAttackableFactionLayer(faction, attackableTargetSelector);
    }

    public int RequestStandardDamage()
    {
        return attack;
    }

    public void AddStaggerResist(int resist)
    {
        // Stagger resist is a running sum, so every AddStaggerResist call needs a matching
        // RemoveStaggerResist with the same amount.
        staggerResist += resist;
    }
    
    public void RemoveStaggerResist(int resist)
    {
        staggerResist -= resist;
    }

    [Server]
    public void TurnOnSuperArmor(float value)
    {
        // Turning armor on sets both the maximum and the remaining amount to value, which fully
        // refills it.
        NetworkInitializedMaxSuperArmor = value;
        NetworkremainingSuperArmor = value;
    }

    [Server]
    public void TurnOffSuperArmor()
    {
        NetworkInitializedMaxSuperArmor = 0;
        NetworkremainingSuperArmor = 0;
    }

    public bool HasFlameGround()
    {
        return NetworkflameGround;
    }

    [Server]
    public void CreateFlameGround()
    {
        // Flame ground is reference-counted: each call adds one, but an effect is spawned only
        // while none exists.
        flameGroundReferenceCount++;

        if (flameGroundReferenceCount > 0)
        {
            if(NetworkflameGround)
            {
                return;
            }

            var go = Instantiate(CombatManager.Instance.elementalPrefabFlameGround);
            var flameGroundEffect = go.GetComponent<UnitElemental_FlameGround>();
            // The effect is linked to this unit before being spawned on the network.
            flameGroundEffect.NetworkunitAvatar = this;

            // A unit owned by a client gives that client ownership of the effect; otherwise the
            // effect is spawned without an owner.
            if (connectionToClient != null)
            {
                NetworkServer.Spawn(go, connectionToClient);
            }
            else
            {
                NetworkServer.Spawn(go);
            }

            NetworkflameGround = flameGroundEffect;
        }
    }

    [Server]
    public void DestroyFlameGround()
    {
        // Only when the count drops to zero or below is the effect destroyed; create, create,
        // destroy leaves the count at 1 and the effect alive.
        flameGroundReferenceCount--;

        if (flameGroundReferenceCount <= 0)
        {
            if(!NetworkflameGround)
            {
                return;
            }

            NetworkServer.Destroy(NetworkflameGround.gameObject);
            NetworkflameGround= null;
        }
    }

    public virtual UnitElemental_FlameGround GetFlameGround()
    {
        return NetworkflameGround;
    }

    [Server]
    public void Aim(Vector2 position)
    {
        // The target is always stored, but the look direction updates right away only when
        // steering aim is off and steeringSpeed is at least 0.05.
        AimedPosition = position;

        if (!useSteeringAim && steeringSpeed >= 0.05f)
        {
            lookingPositionSyncTimer = 0;
            // The synced look vector is the offset from the unit to the target; the sync timer is
            // reset to 0 with it.
            currentLookingLocalPosition_Server = NetworkcurrentLookingLocalPosition = position - (Vector2)transform.position;
            aimedAngle = BratavexUtility.GetAngle(currentLookingLocalPosition_Server);
            if (lookAtAimedDir && TopdownRigidbody != null)
                TopdownRigidbody.Direction = currentLookingLocalPosition_Server.x;
        }
    }

    [Server]
    public virtual void ForceAimToPosition(Vector2 position)
    {
        // Same update as Aim, but without the steering check, so the look direction always changes
        // at once.
        AimedPosition = position;

        lookingPositionSyncTimer = 0;
        currentLookingLocalPosition_Server = NetworkcurrentLookingLocalPosition = position - (Vector2)transform.position;
        aimedAngle = BratavexUtility.GetAngle(currentLookingLocalPosition_Server);
        if (lookAtAimedDir && TopdownRigidbody != null)
            TopdownRigidbody.Direction = currentLookingLocalPosition_Server.x;
    }

    public virtual List<FSMTransitionMetadata> SetAnimationTransition()
    {
        // Death can be entered only from HITFEEDBACK or IDLE, the dead states switch between
        // airborne and fall on IsGrounded, and revival leaves only through DEADFALL.
        return new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("HITFEEDBACK", "DEADAIRBORNE", new FSMTransitionCriteria(() => { return IsDead; }), false),
            new FSMTransitionMetadata("IDLE", "DEADAIRBORNE", new FSMTransitionCriteria(() => { return IsDead; }), false),

            new FSMTransitionMetadata("DEADAIRBORNE", "DEADFALL", new FSMTransitionCriteria(() => { return TopdownRigidbody.IsGrounded; }), false),
            new FSMTransitionMetadata("DEADFALL", "DEADAIRBORNE", new FSMTransitionCriteria(() => { return !TopdownRigidbody.IsGrounded; }), false),
            new FSMTransitionMetadata("DEADFALL", "IDLE", new FSMTransitionCriteria(() => { return !IsDead; }), false),


            //snare
            new FSMTransitionMetadata("IDLE", "SNARE", new FSMTransitionCriteria(()=>{ return isSnared; }), false),
            new FSMTransitionMetadata("SNARE", "IDLE", new FSMTransitionCriteria(()=>{ return !isSnared; }), false),

            //hit
            new FSMTransitionMetadata("IDLE", "HITFEEDBACK", new FSMTransitionCriteria(()=>{ return hitStuck; }), false),
            new FSMTransitionMetadata("HITFEEDBACK", "AIRBORNE", new FSMTransitionCriteria(()=>{ return currentHitStuckLevel > 1 && !TopdownRigidbody.IsGrounded; }), false),
            new FSMTransitionMetadata("HITFEEDBACK", "FALL", new FSMTransitionCriteria(()=>{ return currentHitStuckLevel > 1 && TopdownRigidbody.IsGrounded; }), false),
            new FSMTransitionMetadata("HITFEEDBACK", "IDLE", new FSMTransitionCriteria(()=>{ return !hitStuck; }), true),

            //airborne
            new FSMTransitionMetadata("AIRBORNE", "FALL", new FSMTransitionCriteria(()=>{ return TopdownRigidbody.IsGrounded; }), false),
            new FSMTransitionMetadata("FALL", "AIRBORNE", new FSMTransitionCriteria(()=>{ return !TopdownRigidbody.IsGrounded; }), false),
            new FSMTransitionMetadata("AIRBORNE", "IDLE", new FSMTransitionCriteria(()=>{ return !hitStuck; }), false),
            new FSMTransitionMetadata("FALL", "IDLE", new FSMTransitionCriteria(()=>{ return !hitStuck; }), false)
        };
    }

    /// <summary>
    /// Does nothing by default; subclasses override it to handle custom sprite animation requests.
    /// </summary>
    public virtual void RequestCustomSpriteAnimation(string request)
    {

    }
}
