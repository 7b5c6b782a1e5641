/*
 * Schedules and plays a timed series of elliptical area attacks that spread outward in rings
 * around the projectile, then optionally walk back inward. OnStartClient starts two coroutines
 * that each build the same step schedule from the inspector timings: one shows the warnings and
 * one plays the effects and, on the server, applies damage. Ring positions come from GetOffset,
 * which the gizmo drawing also uses, so the editor preview matches play. Hits are deduplicated per
 * step through attackedInSwing, per projectile through hitByThisProjectile, and across projectiles
 * through the sharedTarget list passed to Initialize. The instance despawns after the last step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMOD;
using FMODUnity;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Mirror;
using System.Runtime.InteropServices;

public class SpecialProjectile_SpreadAOE : ProjectileBase
{
    /// <summary>
    /// When true, the first ring step also warns about and attacks a circle at the projectile's own
    /// position.
    /// </summary>
    public bool idxOneHasIdxZero;
    /// <summary>
    /// When true, the schedule adds steps after the outermost ring that replay the inner rings from
    /// the outside in.
    /// </summary>
    public bool returnAfterSpread;
    public float damage;
    [SyncVar] public UnitAvatar owner;

    /// <summary>
    /// Assigning through this property rather than the field lets Mirror mark the owner for sync to
    /// clients.
    /// </summary>
    public UnitAvatar Networkowner
    {
        get => owner;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref owner, 65536uL, null);
    }

    public long targetTeam;
    public EDamageFromType fromType;
    public float height;
    [SyncVar] public float rangeBonus;

    public float NetworkrangeBonus
    {
        get => rangeBonus;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref rangeBonus, 131072uL, null);
    }

    public EDamageElementalType elementalType;
    private Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack;
    private List<CombatBehaviour> sharedTarget;

    #region Collision

    /// <summary>
    /// Reused overlap buffer, so one circle query can report at most 30 colliders.
    /// </summary>
    protected readonly Collider2D[] hits = new Collider2D[30];

    [Header("Collision")]
    public float radiusEachAOE = 2.5f;
    /// <summary>
    /// Rings use phases 1 to spreadCount - 1, so the default of 2 gives a single ring and values of
    /// 1 or less give none.
    /// </summary>
    public int spreadCount = 2;
    /// <summary>
    /// Ring n holds aoeCountPerIdx * n circles, for example 6, 12 and 18 for phases 1 to 3.
    /// </summary>
    public int aoeCountPerIdx = 6;
    public float phaseOffset = 0.66f;
    public float anglePerStep = 5f;
    public float attackIntervalAfterFirstAttack = 1f;

    public float warningTime = 0.5f;
    public float warningTimeAfterFirstAttack = 0.5f;
    public float warningToAttackDelay = 0.2f;

    #endregion

    #region main Elements

    [Header("Main Elements")]
    public string damageId = "Skill_JudgementOfThunder";
    public Vector3 motionDataBegin = Vector3.zero;
    public Vector3 motionDataEnd = Vector3.zero;
    public int staggeringLevel = 1;
    public float externalForcePower = 2f;
    /// <summary>
    /// Cleared before every step, so a target inside several overlapping circles of one step is hit
    /// once per step.
    /// </summary>
    private List<CombatBehaviour> attackedInSwing = new List<CombatBehaviour>();
    /// <summary>
    /// Targets this projectile has hit at least once; it lets the projectile keep hitting its own
    /// targets on later steps even though they are also in sharedTarget.
    /// </summary>
    private HashSet<CombatBehaviour> hitByThisProjectile = new HashSet<CombatBehaviour>();

    #endregion

    #region Transparent

    [Header("Transparent")] public float transparentAlpha = .5f;

    #endregion

    [Header("Hit Feedback")]
    public GameObject explosionFxPrefab;
    public EventReference explosionSoundEvent;
    public GameObject slashFxPrefab;
    public EventReference attackSucceededSoundEvent;

    public override int HitCount => 0;
    
    /// <summary>
    /// Computes the position of circle idxInCircle on ring phase relative to the projectile. The
    /// angle is spaced evenly over the ring's circle count and shifted by angleOffset. Doubling x
    /// stretches the ring to twice its height, matching the 2:1 hit ellipse in Attack. Example:
    /// aoeCountPerIdx 6 and phase 2 give 12 circles 30 degrees apart, scaled by 0.66 * 2.5 * 2 =
    /// 3.3.
    /// </summary>
    public Vector2 GetOffset(int phase, int idxInCircle, float angleOffset = 0)
    {
        int count = (aoeCountPerIdx * phase);
        Vector3 v = BratavexUtility.GetVector3FromAngle((360f / count) * idxInCircle + angleOffset);
        v.x *= 2;
        v *= phaseOffset;
        return v * radiusEachAOE * phase;
    }

    private void OnDrawGizmos()
    {
        if (spreadCount > 0)
        {
            Gizmos.color = Color.red;
            // Mirrors the forward steps of the schedule: the same phases, the centre circle on
            // phase 1 and the same angle offsets.
            for (int phase = 1; phase < spreadCount; phase++)
            {
                if (idxOneHasIdxZero && phase == 1) GizmosExtensions.DrawEllipse(transform.position, radiusEachAOE, 0.5f);
                for (int i = 0; i < (aoeCountPerIdx * phase); i++)
                {
                    GizmosExtensions.DrawEllipse((Vector3)((Vector2)transform.position + GetOffset(phase, i, anglePerStep * (phase - 1))), radiusEachAOE, 0.5f);
                }
            }
        }
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        int ownerIndex = -1;
        bool applyTransparency = false;

        // Decides whether the owner is a listed player spawner or is led by one. If so, ownerIndex
        // selects the option key: 0 for another player's effects, 1 for the local player's own.
        if (Networkowner)
        {
            bool isFromPlayerOrParty = false;
            foreach (PlayerSpawner spawner in PlayerSpawner.MultiplayerList)
            {
                if (spawner)
                {
                    if (Networkowner.gameObject == spawner.gameObject ||
                        (Networkowner.NetworkLeader && Networkowner.NetworkLeader.gameObject == spawner.gameObject))
                    {
                        isFromPlayerOrParty = true;
                        break;
                    }
                }
            }

            applyTransparency = false;
            if (isFromPlayerOrParty)
            {
                // A party member's unit is not owned by this client, which gives index 0; the
                // local player's unit gives index 1.
                if (!Networkowner.isOwned)
                {
                    ownerIndex = 0;
                }
                else
                {
                    ownerIndex = 1;
                }
                applyTransparency = true;
            }
        }

        if (applyTransparency)
        {
            SetTransparentOnMultiplayer(ownerIndex);
            // Reads the same option that SetTransparentOnMultiplayer reads. Index 0 counts as
            // visible unless PartyMemberFX is 0, and index 1 only when MyFX is set, since it
            // defaults to 0.
            if (OptionsBinding.Instance)
            {
                bool isVisible = false;
                switch (ownerIndex)
                {
                    case 0:
                        if (OptionsBinding.Instance.Options.GetInt("PartyMemberFX", 1) != 0)
                        {
                            isVisible = true;
                        }
                        break;
                    case 1:
                        if (OptionsBinding.Instance.Options.GetInt("MyFX", 0) != 0)
                        {
                            isVisible = true;
                        }
                        break;
                }

                if (isVisible)
                {
                    SetTransparentOnMultiplayer(ownerIndex);
                }
            }
        }

        // Both coroutines build the schedule themselves and run side by side, so warnings lead
        // attacks by the gap that BuildStepSchedule puts between warningStartTime and attackTime.
        StartCoroutine(SpreadAOEWarningCoroutine());
        StartCoroutine(SpreadAOEAttackCoroutine());
    }

    /// <summary>
    /// Applies one hit to the combat behaviour behind a hitbox. It returns true only when
    /// ApplyDamage reports success, and then sends the hit effect to clients.
    /// </summary>
    protected virtual bool Attack(int type, Vector3 hitPoint, Transform hitTransform)
    {
        bool result = false;

        Vector3 motion = hitTransform.position - transform.position;

        var hitbox = hitTransform.GetComponent<Hitbox>();

        var hitCombatBehaviour = hitbox != null ? hitbox.GetCombatBehaviour(0) : null;

        if (hitCombatBehaviour && !attackedInSwing.Contains(hitCombatBehaviour))
        {
            // A target already in the shared list but not hit by this projectile was claimed by
            // another projectile that shares the list, so it is skipped.
            if (sharedTarget != null && sharedTarget.Contains(hitCombatBehaviour) && !hitByThisProjectile.Contains(hitCombatBehaviour))
            {
                return false;
            }

            attackedInSwing.Add(hitCombatBehaviour);
            // HashSet.Add returns false for a repeat target, so each target enters the shared list
            // only once per projectile.
            if (hitByThisProjectile.Add(hitCombatBehaviour))
                sharedTarget?.Add(hitCombatBehaviour);


            DamageInstance dmgInst = DamageInstance.GetDamage(Networkowner, damageId, hitPoint, targetTeam,
                damage * defaultDamageRatio, EDamageType.Slice, fromType, motion, staggeringLevel,
                externalForcePower);
            dmgInst.flag = swingId;
            dmgInst.criticalChancePercent += additionalCriticalChancePercent;
            dmgInst.criticalDamageRate += additionalCriticalDamageRate;
            dmgInst.criticalDamageMultiplier *= additionalCriticalDamageMultiplier;
            // The percent bonus is added on top of the base. Example: damage 100, ratio 1 and
            // additionalDamagePercent 20 give 120.
            dmgInst.damage += dmgInst.damage * additionalDamagePercent / 100f;
            dmgInst.ignoreDefense += ignoreDefense;
            dmgInst.elementalType = elementalType;

            if (elementalType == EDamageElementalType.Chaos && useChaosDamageColor)
            {
                dmgInst.SetCustomColor(true, chaosDamageColor);
            }

            if (hitCombatBehaviour.ApplyDamage(dmgInst) == EApplyDamageResult.Success)
            {
                onAttack?.Invoke(hitCombatBehaviour, dmgInst, this);
                result = true;
                RpcCollision(transform.position, hitCombatBehaviour.transform.position, hitCombatBehaviour);
            }
        }

        return result;
    }

    /// <summary>
    /// Runs on clients for each successful hit and plays the slash effect and the impact sound at
    /// the target.
    /// </summary>
    [ClientRpc]
    void RpcCollision(Vector2 startPoint, Vector2 hitPoint, CombatBehaviour combatBehaviour)
    {
        float rot = BratavexUtility.GetAngleFromVector(hitPoint - startPoint);

        if (slashFxPrefab)
        {
            // Mirrors the slash horizontally to match which way the owner faces, judged by the
            // sign of its x scale.
            float sign = Networkowner ? Mathf.Sign(Networkowner.transform.localScale.x) : 1f;
            // Jitters the slash up to 0.4 units around the hit point and up to 45 degrees either
            // side of the line from the projectile to the target.
            var fx = SpriteFx.Pool.Spawn(slashFxPrefab, hitPoint + UnityEngine.Random.insideUnitCircle * .4f, null);
            fx.SetRotation(new Vector3(0f, 0f, rot + UnityEngine.Random.Range(-45f, 45f)));
            var scale = fx.transform.localScale;
            scale.x *= sign;
            fx.SetScale(scale);
        }

        if (combatBehaviour && !attackSucceededSoundEvent.IsNull)
        {
            var eventInstance = RuntimeManager.CreateInstance(attackSucceededSoundEvent);
            // Tells the sound event which body material was struck, so one event can vary its
            // sound by material.
            eventInstance.setParameterByName("Material", (int)combatBehaviour.BodyMaterial);
            eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(hitPoint));
            eventInstance.start();
            // Releasing right after start lets FMOD free the instance once playback finishes.
            eventInstance.release();
        }
    }

    public override void Initialize(bool canBeTransparentOnMultiplayer, EDamageFromType fromType, string damageId,
        float damage, int staggeringLevel, float externalForcePower, UnitAvatar owner, long targetTeam, float height,
        Vector2 motionDataBegin, Vector2 motionDataEnd, List<CombatBehaviour> sharedTarget,
        Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack, float rangeBonus,
        EDamageElementalType elementalType)
    {
        this.fromType = fromType;
        this.damageId = damageId;
        this.damage = damage;
        // Owner and range bonus go through their sync properties so that clients receive them; the
        // other values are local to the instance that calls Initialize.
        Networkowner = owner;
        this.staggeringLevel = staggeringLevel;
        this.externalForcePower = externalForcePower;
        this.targetTeam = targetTeam;
        this.height = height;
        this.motionDataBegin = motionDataBegin;
        this.motionDataEnd = motionDataEnd;
        this.sharedTarget = sharedTarget;
        this.onAttack = onAttack;
        NetworkrangeBonus = rangeBonus;
        this.elementalType = elementalType;
        // Places the projectile at motionDataBegin. Every ring is computed around this position,
        // and the rotation faces from begin toward end.
        transform.position = motionDataBegin;
        transform.eulerAngles = new Vector3(0f, 0,
            BratavexUtility.GetAngle(motionDataEnd, motionDataBegin));
    }

    /// <summary>
    /// One ring activation: which ring, whether the centre circle is included, its angle offset,
    /// and the warning start time, warning length and attack time in seconds from the start.
    /// </summary>
    private class SpreadStep
    {
        public int phase;
        public bool includeCenter;
        public float angleOffset;
        public float warningStartTime;
        public float warningDuration;
        public float attackTime;

        public SpreadStep(int phase, bool includeCenter, float angleOffset, float warningStartTime,
            float warningDuration, float attackTime)
        {
            this.phase = phase;
            this.includeCenter = includeCenter;
            this.angleOffset = angleOffset;
            this.warningStartTime = warningStartTime;
            this.warningDuration = warningDuration;
            this.attackTime = attackTime;
        }
    }

    /// <summary>
    /// Builds the ordered timeline that both coroutines use. Forward steps start one
    /// attackIntervalAfterFirstAttack apart, each with a warning followed by warningToAttackDelay.
    /// Example with spreadCount 4 and the default timings: phases 1 to 3 warn at 0, 1 and 2 and
    /// attack at 0.7, 1.7 and 2.7, with angle offsets 0, 5 and 10.
    /// </summary>
    private List<SpreadStep> BuildStepSchedule()
    {
        List<SpreadStep> steps = new List<SpreadStep>();
        float nextWarningTime = Mathf.Max(0f, attackIntervalAfterFirstAttack);
        float delayAfterWarning = warningToAttackDelay;

        for (int phase = 1; phase < spreadCount; phase++)
        {
            int forwardStepIdx = steps.Count;
            // Only the very first step uses warningTime; every later step uses
            // warningTimeAfterFirstAttack.
            float duration = Mathf.Max(0f, forwardStepIdx == 0 ? warningTime : warningTimeAfterFirstAttack);
            float stepWarningStart = nextWarningTime * forwardStepIdx;

            steps.Add(new SpreadStep(
                phase,
                idxOneHasIdxZero && forwardStepIdx == 0,
                anglePerStep * forwardStepIdx,
                stepWarningStart,
                duration,
                Mathf.Max(stepWarningStart, stepWarningStart + duration + delayAfterWarning)));
        }

        // The return pass starts at the last forward attack time and runs phases spreadCount - 2
        // down to 1. Continuing the example, phases 2 and 1 warn at 2.7 and 3.7, attack at 3.4 and
        // 4.4, and take angle offsets 15 and 20 from the growing step count.
        if (returnAfterSpread && steps.Count > 0)
        {
            float moveToNextWarningTime = steps[steps.Count - 1].attackTime;
            int returnIdx = 0;
            for (int phase = spreadCount - 2; phase >= 1; phase--)
            {
                float duration = Mathf.Max(0f, warningTimeAfterFirstAttack);
                float stepWarningStart = moveToNextWarningTime + (nextWarningTime * returnIdx);

                steps.Add(new SpreadStep(
                    phase,
                    false,
                    anglePerStep * steps.Count,
                    stepWarningStart,
                    duration,
                    Mathf.Max(stepWarningStart, stepWarningStart + duration + delayAfterWarning)));

                returnIdx++;
            }
        }

        return steps;
    }

    /// <summary>
    /// Walks the schedule and waits until each step's warning start. Time is tracked as the sum of
    /// scheduled times rather than measured, and steps whose time has already passed run at once.
    /// </summary>
    private IEnumerator SpreadAOEWarningCoroutine()
    {
        List<SpreadStep> steps = BuildStepSchedule();
        float time = 0f;

        foreach (var step in steps)
        {
            float delay = step.warningStartTime - time;
            if (delay > 0f)
            {
                yield return new WaitForSeconds(delay);
                time = step.warningStartTime;
            }

            // A zero warning length draws nothing for that step, but its attack still happens.
            if (step.warningDuration <= 0)
            {
                continue;
            }
            
            // Center warning for the "idxOneHasIdxZero"
            if (step.includeCenter)
            {
                CreateWarning(transform.position, step.warningDuration);
            }

            for (int i = 0; i < (aoeCountPerIdx * step.phase); i++)
            {
                Vector2 pos = (Vector2)transform.position + GetOffset(step.phase, i, step.angleOffset);
                CreateWarning(pos, step.warningDuration);
            }
        }
    }

    /// <summary>
    /// Walks the schedule to each step's attack time. It plays the explosions on this instance and
    /// applies damage only where isServer is true, then despawns on the server after the last step.
    /// </summary>
    private IEnumerator SpreadAOEAttackCoroutine()
    {
        List<SpreadStep> steps = BuildStepSchedule();
        float time = 0;

        foreach (var step in steps)
        {
            float delay = step.attackTime - time;
            if (delay > 0f)
            {
                yield return new WaitForSeconds(delay);
                time = step.attackTime;
            }

            attackedInSwing.Clear();

            // Center attack
            if (step.includeCenter)
            {
                CreateFx(transform.position);
                if (isServer)
                    Attack(transform.position);
            }

            for (int i = 0; i < (aoeCountPerIdx * step.phase); i++)
            {
                Vector2 pos = (Vector2)transform.position + GetOffset(step.phase, i, step.angleOffset);
                CreateFx(pos);
                if (isServer)
                    Attack(pos);
            }
        }

        if (isServer)
            DestroySelf(false);
    }

    /// <summary>
    /// Draws the warning only on clients with a known owner, and only when no CombatManager exists
    /// or it allows warnings from this owner.
    /// </summary>
    private void CreateWarning(Vector2 position, float time)
    {
        if (isClient && Networkowner)
        {
            if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(Networkowner))
            {
                // The warning size uses the same bonus-scaled radius as the hit test. Example: 2.5
                // with rangeBonus 0.2 gives 3.
                float radius = (radiusEachAOE + (radiusEachAOE * rangeBonus));
                var ellipse = new Ellipse(radius * 2f, radius);
                AOEWarningFactory.CreateAoe_Procedural(ellipse, position, AOEWarningFactory.HostileWarningColor, 1, time);
            }
        }
    }

    private void CreateFx(Vector2 position)
    {
        if (isClient)
        {
            SpriteFx.Pool.Spawn(explosionFxPrefab, position, null);
            if (!explosionSoundEvent.IsNull)
            {
                RuntimeManager.PlayOneShot(explosionSoundEvent, position);
            }
        }
    }

    public override void OnSpawn()
    {
        attackedInSwing.Clear();
        hitByThisProjectile.Clear();
    }

    /// <summary>
    /// Finds colliders within a circle of the full x radius, then keeps only those whose transform
    /// position lies inside an ellipse half as tall. The owner's own transform is skipped. Example:
    /// with radius 3 and yRadius 1.5, a point offset by (2, 1) gives 0.444 + 0.444 = 0.889, which
    /// is at most 1, so it is hit.
    /// </summary>
    private void Attack(Vector2 position)
    {
        float radius = (radiusEachAOE + (radiusEachAOE * rangeBonus));
        float yRadius = radius * .5f;
        int count = BratavexPhysics2D.OverlapCircle(position, radius, hits,
            CombatManager.Topdown1FLayerMask);
        for (int i = 0; i < count; i++)
        {
            if (hits[i].transform == null || (Networkowner && hits[i].transform == Networkowner.transform))
                continue;

            Vector2 pointPos = hits[i].transform.position;
            if (Mathf.Pow((pointPos.x - position.x) / radius, 2) + Mathf.Pow((pointPos.y - position.y) / yRadius, 2) <=
                1)
            {
                Attack(0, hits[i].transform.position, hits[i].transform);
            }
        }
    }

    public override void OnSpawnFinalized()
    {
    }


    /// <summary>
    /// forceDestroy is ignored; every path returns the instance through Despawn.
    /// </summary>
    public override void DestroySelf(bool forceDestroy)
    {
        Despawn();
    }

    /// <summary>
    /// Drops the hit callback on despawn so the pooled instance keeps no reference to the caller.
    /// </summary>
    public override void OnDespawn()
    {
        onAttack = null;
    }

    public virtual Vector2 GetSize(float degree)
    {
        return Vector2.zero;
    }

    protected virtual int CheckCollision(Collider2D[] hits)
    {
        return 0;
    }

    /// <summary>
    /// Maps the option value to an alpha: 1 gives 0.5, 2 gives 0.15 and 3 gives 0. A value of 0 or
    /// any other value leaves transparentAlpha as it was.
    /// </summary>
    private void SetTransparentOnMultiplayer(int ownerIndex)
    {
        if (!OptionsBinding.Instance)
        {
            return;
        }

        int opacityVal = 0;

        if (ownerIndex == 0)
        {
            opacityVal = OptionsBinding.Instance.Options.GetInt("PartyMemberFX", 1);
        }
        else if (ownerIndex == 1)
        {
            opacityVal = OptionsBinding.Instance.Options.GetInt("MyFX", 0); 
        }

        switch (opacityVal)
        {
            case 0: // "Opaque": Default
                break;
            case 1: // "Transparent 50%"
                transparentAlpha = 0.5f;
                break;
            case 2: // "Transparent 85%"
                transparentAlpha = 0.15f;
                break;
            case 3: // "Invisible"
                transparentAlpha = 0f;
                break;
        }
    }
}
