/*
 * Detonates the owner's wounds on nearby units once per spawn, on the server. On the first server
 * Update with an owner, OnUpdateServer gathers colliders within radius and passes each to Attack.
 * Attack consumes the owner's CharacterDebuff_Wound stacks on that unit and deals damage scaled by
 * their sum; units without such stacks take nothing. The object then stays until durationTimer
 * reports expiry and despawns, and each successful hit calls RpcCollision so clients play the
 * effects and sound.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Mirror;

public class SpecialProjectile_WoundExplosion : ProjectileBase
{
    [Header("Main Elements")]
    public string damageId = "";
    public float damage;
    public UnitAvatar owner;
    public long targetTeam;
    public EDamageFromType fromType;
    public float height;
    public Vector3 motionDataBegin = Vector3.zero;
    public Vector3 motionDataEnd = Vector3.zero;
    public int staggeringLevel = 1;
    public float externalForcePower = 2f;
    public float rangeBonus = 0f;
    public EDamageElementalType elementalType = EDamageElementalType.Physical;
    System.Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack = null;

    List<CombatBehaviour> attackedInSwing = new List<CombatBehaviour>();
    List<CombatBehaviour> sharedTarget = null;

    /// <summary>
    /// Static buffer shared by every instance and refilled on each query; it holds at most 30
    /// colliders.
    /// </summary>
    protected static Collider2D[] hits = new Collider2D[30];

    private int hitCount = 0;
    public override int HitCount { get { return hitCount; } }

    // Wound Explosion
    public GameObject explosionFxPrefab;
    public GameObject stabFxPrefab;
    [Header("Explosion")]
    public float radius = 8f;
    public Timer durationTimer = new Timer(0.33f);
    public FMODUnity.EventReference woundExplosionSoundEvent;
    private bool explode = false;
    
    public Color woundExplosionColor = new Color(0.78f, 0.192f, 0.604f, 1);

    [ServerCallback]
    void Update()
    {
        if (NetworkServer.active == false) return;
        OnUpdateServer();
    }

    protected virtual void OnUpdateServer()
    {
        // explode makes the scan run once per spawn; without an owner no scan runs and only the
        // timer counts down.
        if (owner && !explode)
        {
            int numHits = CheckCollision(hits);
            for (int i = 0; i < numHits; ++i)
            {
                // Empty slots and the owner's own collider are skipped; the closest point on the
                // collider to the centre becomes the hit point.
                if (hits[i] == null || owner.transform == hits[i].transform) continue;
                Vector2 closest = hits[i].ClosestPoint(transform.position);
                Attack(0, closest, hits[i].transform);
            }

            explode = true;
        }

        // The timer advances on every server Update, on the explosion frame and after, so the
        // object lasts until durationTimer reports expiry.
        if (durationTimer.Update(Time.deltaTime))
        {
            DestroySelf(false);
        }
    }

    public override void Initialize(bool canBeTransparentOnMultiplayer, EDamageFromType fromType, string damageId, float damage, int staggeringLevel, float externalForcePower, 
                                    UnitAvatar owner, long targetTeam, float height, Vector2 motionDataBegin, Vector2 motionDataEnd, List<CombatBehaviour> sharedTarget, System.Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack,
                                    float rangeBonus, EDamageElementalType elementalType)
    {
        this.fromType = fromType;
        this.damageId = damageId;
        this.damage = damage;
        this.owner = owner;
        this.staggeringLevel = staggeringLevel;
        this.externalForcePower = externalForcePower;
        this.targetTeam = targetTeam;

        this.height = height;
        this.motionDataBegin = motionDataBegin;
        this.motionDataEnd = motionDataEnd;
        this.sharedTarget = sharedTarget;

        this.onAttack = onAttack;
        this.rangeBonus = rangeBonus;
        this.elementalType = elementalType;

        transform.position = motionDataBegin;
        transform.eulerAngles = new Vector3(0, 0, BratavexUtility.GetAngle(motionDataEnd, motionDataBegin));
    }
    public override void OnSpawn()
    {
        // Clearing the per-spawn hit list lets a pooled instance hit the same units again.
        attackedInSwing.Clear();
        // Pooled reuse: the timer and the explode flag are reset on spawn.
        durationTimer.SetTimer(0);
        explode = false;
    }
    public override void OnSpawnFinalized() { }
    public override void DestroySelf(bool forceDestroy) { Despawn(); }
    public override void OnDespawn() 
    { 
        hitCount = 0;
        onAttack = null; 
    }

    public virtual Vector2 GetSize(float degree) { return Vector2.zero; }

    protected virtual int CheckCollision(Collider2D[] hits)
    {
        // Circle centred on the current position, which Initialize set to motionDataBegin.
        return BratavexPhysics2D.OverlapCircle(transform.position, radius, hits, CombatManager.Topdown1FLayerMask);
    }

    protected virtual bool Attack(int type, Vector3 hitPoint, Transform hitTransform)
    {
        bool attackResult = false;
        Vector3 dir = hitTransform.position - transform.position;

        Hitbox targetHitbox = hitTransform.GetComponent<Hitbox>();
        CombatBehaviour combatBehaviour = targetHitbox != null ? targetHitbox.GetCombatBehaviour(0) : null;

        if (combatBehaviour == null) { return attackResult; }

        UnitAvatar unit = combatBehaviour as UnitAvatar;
        if (unit == null) { return attackResult; }

        // A unit with several colliders in range is handled once per spawn; sharedTarget extends
        // this across every projectile given the same list.
        if (attackedInSwing.Contains(combatBehaviour)) { return attackResult; }
        if (sharedTarget != null && sharedTarget.Contains(combatBehaviour)) { return attackResult; }

        int debuffCount = 0;

        // Only wounds applied by this owner count. All of their stacks are summed and each such
        // wound is asked to end, so the wounds are consumed even if the damage later fails.
        foreach (var debuff in unit.Debuffs)
        {
            if(debuff.NetworkAttacker != owner || !(debuff is CharacterDebuff_Wound)) { continue; }

            debuffCount += debuff.CurrentStack;
            debuff.RequestEnd();
        }
        Debug.Log($"debuffCount: {debuffCount}");

        // A unit carrying none of the owner's wound stacks is neither damaged nor marked as hit,
        // so a later collider of the same unit is checked again.
        if(debuffCount <= 0) { return attackResult; }
        
        // The target is marked before damage is applied, so a failed ApplyDamage still stops this
        // explosion from hitting it again.
        attackedInSwing.Add(combatBehaviour);
        if (sharedTarget != null) sharedTarget.Add(combatBehaviour);

        int woundExplosionDamageBonus = KeywordDatabase.GetConstValue("woundExplosionDamage");
        // Damage grows with the summed stacks: with damage 10, a constant of 2, 3 stacks and a
        // defaultDamageRatio of 1 it is 60, and an additionalDamagePercent of 50 below raises it
        // to 90. Type and source are fixed to Slice and DirectAttack regardless of fromType.
        DamageInstance damageInstance = DamageInstance.GetDamage(owner, damageId, hitPoint, targetTeam, damage * woundExplosionDamageBonus * debuffCount * defaultDamageRatio, EDamageType.Slice, EDamageFromType.DirectAttack,
                                                                 new Vector2(dir.x, dir.y), staggeringLevel, externalForcePower);
        damageInstance.flag = swingId;
        damageInstance.ignoreDefense += ignoreDefense;
        damageInstance.criticalChancePercent += additionalCriticalChancePercent;
        damageInstance.criticalDamageRate += additionalCriticalDamageRate;
        damageInstance.criticalDamageMultiplier *= additionalCriticalDamageMultiplier;
        damageInstance.damage = damageInstance.damage + damageInstance.damage * additionalDamagePercent / 100;

        damageInstance.SetCustomColor(true, woundExplosionColor);
        damageInstance.ignoreDebuff = true;

        EApplyDamageResult damageResultType = combatBehaviour.ApplyDamage(damageInstance);
        // Only a successful hit runs the callback, counts toward HitCount and tells clients to
        // play effects.
        if (damageResultType == EApplyDamageResult.Success)
        {
            onAttack?.Invoke(combatBehaviour, damageInstance, this);
            attackResult = true;
            hitCount += 1;

            RpcCollision(transform.position, combatBehaviour.transform.position);
        }

        return attackResult;
    }

    /// <summary>
    /// Runs on clients: the explosion effect plays at the target's position, the stab effect at the
    /// explosion centre turned toward the target, and the sound at the target if an event is set.
    /// </summary>
    [ClientRpc]
    void RpcCollision(Vector2 startPoint, Vector2 hitPoint)
    {
        // hit
        if (explosionFxPrefab)
        {
            SpriteFx fx = SpriteFx.Pool.Spawn(explosionFxPrefab, hitPoint);
        }

        if (stabFxPrefab)
        {
            float angle = BratavexUtility.GetAngle(hitPoint, startPoint);

            SpriteFx stab = SpriteFx.Pool.Spawn(stabFxPrefab, startPoint);
            stab.SetRotation(new Vector3(0, 0, angle));
        }

        if (!woundExplosionSoundEvent.IsNull)
        {
            FMODUnity.RuntimeManager.PlayOneShot(woundExplosionSoundEvent, hitPoint);
        }
    }
}
