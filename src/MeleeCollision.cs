/*
 * Implements a pooled, server-driven melee hitbox. Initialize stores the damage data, places and
 * rotates the object from the motion points and records its offset from the owner. Each server
 * frame then follows the owner and lets a subclass's CheckCollision fill the shared hits buffer.
 * Each hit goes through Attack, which damages a target at most once per hit window. RpcSpawn and
 * RpcCollision show the swing and hit effects on clients, and durationTimer despawns the swing
 * back to the pool.
 */
using System;
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using Mirror;
using UnityEngine;

public abstract class MeleeCollision : ProjectileBase
{
    /// <summary>
    /// Selects how RpcSpawn rotates the swing effect: along the aim with jitter, at
    /// fixedAngleValue, or at a random right angle.
    /// </summary>
    public enum ESwingFxAngleType
    {
        Aimed,
        Fixed,
        Random90
    }
    
    [Header("Main Elements")]
    public string damageId = "";
    
    /// <summary>
    /// Successful damage applications this spawn, exposed as HitCount and reset in OnDespawn.
    /// </summary>
    private int hitCount = 0;
    
    public float damage;
    public Vector3 motionDataBegin = Vector3.zero;
    public Vector3 motionDataEnd = Vector3.zero;
    public UnitAvatar owner;
    public int staggeringLevel = 1;
    public float externalForcePower = 2.0f;
    public long targetTeam;
    public EDamageFromType fromType;
    public float height;
    public bool attachOwnerPosition = true;
    private Vector3 offsetFromAvatarPosition = Vector3.zero;
    /// <summary>
    /// Targets already struck in the current hit window.
    /// </summary>
    private List<CombatBehaviour> attackedInSwing = new List<CombatBehaviour>();
    public float rangeBonus;
    public EDamageElementalType elementalType = EDamageElementalType.Physical;
    public float attackSucceededFxAngleError = 20f;
    
    /// <summary>
    /// A new hit window opens each time multiHitIntervalTimer fires, until currentHitCount reaches
    /// multiHit.
    /// </summary>
    [Header("다단히트 (기본 = 1)")]
    public int multiHit = 1;
    public Timer multiHitIntervalTimer = new Timer(.1f);
    protected int currentHitCount = 1;
    
    public Timer durationTimer = new Timer(.33f);
    
    public bool setParentToOwner = true;
    
    [Header("Custom Elements")]
    public EShapeOfAttack fireShape = EShapeOfAttack.Point;

    public EventReference attackSucceededSoundEvent;
    public StudioEventEmitter swingSoundEvent;
    public GameObject swingFxPrefab;
    private SpriteFx currentSwingFx;
    public float additionalDamage = 0f;
    public ESwingFxAngleType angleType = ESwingFxAngleType.Aimed;
    public float aimedAngleRandomError = 0f;
    public float fixedAngleValue = 0.0f;

    public GameObject attackSucceededFxPrefab;
    public float attackSucceededFxAngleOffset;

    public bool isIgnoreOwnerDirection = false;
    private bool isFirstFrame;

    /// <summary>
    /// Sign of the owner's x scale at Initialize, used for the follow offset and to flip the swing
    /// effect.
    /// </summary>
    private float attachedDirection;

    private bool canBeTransparentOnMultiplayer = false;
    
    private System.Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack;

    /// <summary>
    /// Optional list shared by several swings, so a target hit by one swing is skipped by the
    /// others.
    /// </summary>
    private List<CombatBehaviour> sharedTarget;
    /// <summary>
    /// A single static buffer used by every melee collision. CheckCollision writes into it and
    /// returns how many entries are valid, and it holds at most 30 colliders.
    /// </summary>
    protected static readonly Collider2D[] hits = new Collider2D[30];

    public static ProjectileSpawner<MeleeCollision> Pool { get; set; } = null;

    public override int HitCount => hitCount;
    
    public float MultipliedDamage => damage * defaultDamageRatio;
    
    /// <summary>
    /// This swing's victims are removed from sharedTarget first, so the next window can hit them
    /// again.
    /// </summary>
    public void ClearAttackedInSwing()
    {
        if (sharedTarget != null)
        {
            foreach (var attackedTarget in attackedInSwing)
            {
                sharedTarget.Remove(attackedTarget);
            }
        }

        attackedInSwing.Clear();
    }
    
    [ServerCallback]
    private void Update()
    {
        if (!NetworkServer.active)
            return;

        OnUpdateServer();
    }
    
    protected virtual void OnUpdateServer()
    {
        if (owner)
        {
            // With multiHit 3 there are windows 1, 2 and 3, so each target can take up to three
            // hits if the swing lives long enough.
            if (currentHitCount < multiHit)
            {
                if (multiHitIntervalTimer.Update(Time.deltaTime))
                {
                    ClearAttackedInSwing();
                    currentHitCount++;
                }
            }
            
            // The base CheckCollision returns 0, so only subclasses that override it hit anything.
            var count = CheckCollision(hits);

            for (int i = 0; i < count; i++)
            {
                if (!hits[i])
                    continue;
                
                // Colliders on the owner's own transform are skipped.
                if (owner.transform == hits[i].transform) 
                    continue;

                var contactPoint = hits[i].ClosestPoint(transform.position);

                Attack(0, contactPoint, hits[i].transform);
            }
        }            
        
        // The lifetime still runs when there is no owner, so an ownerless swing still despawns.
        if (durationTimer.Update(Time.deltaTime))
        {
            DestroySelf(false);
        }
    }
    
    [ServerCallback]
    private void LateUpdate()
    {
        if (!NetworkServer.active)
            return;

        // The x offset is scaled by attachedDirection and the owner's current x scale. An offset x
        // of 0.8 recorded facing right becomes -0.8 if the owner flips to scale -1.
        if (owner && attachOwnerPosition)
        {
            var offset = new Vector3(offsetFromAvatarPosition.x * attachedDirection *
                                     owner.transform.localScale.x, offsetFromAvatarPosition.y);
            transform.position = owner.transform.position + offset;
        }
    }

    private void OnDestroy()
    {
        if (currentSwingFx && currentSwingFx.IsSpawned)
        {
            currentSwingFx.Despawn();
        }
    }

    public override void Initialize(
        bool canBeTransparentOnMultiplayer,
        EDamageFromType fromType,
        string damageId,
        float damage,
        int staggeringLevel,
        float externalForcePower,
        UnitAvatar owner, 
        long targetTeam, 
        float height, 
        Vector2 motionDataBegin,
        Vector2 motionDataEnd,
        List<CombatBehaviour> sharedTarget, 
        Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack, 
        float rangeBonus,
        EDamageElementalType elementalType)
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

        this.canBeTransparentOnMultiplayer = canBeTransparentOnMultiplayer;

        transform.position = motionDataBegin;
        transform.eulerAngles = new Vector3(0, 0, BratavexUtility.GetAngle(motionDataEnd, motionDataBegin));

        // The offset includes height, so after the first LateUpdate the hitbox sits height above
        // motionDataBegin. owner must be non-null here.
        offsetFromAvatarPosition = transform.position - owner.transform.position + new Vector3(0, height);
        
        // 주인 앞으로 향하는지 체크
        float attachedDirection = Mathf.Sign(owner.transform.localScale.x);

        this.attachedDirection = attachedDirection;

        currentHitCount = 1;
    }

    /// <summary>
    /// Runs when the object is taken from the pool: it forgets earlier victims and resets the
    /// lifetime timer.
    /// </summary>
    public override void OnSpawn()
    {
        attackedInSwing.Clear();
        
        durationTimer.SetTimer(0f);
    }
    public override void OnSpawnFinalized()
    {
        if (showSwingFx)
        {
            RpcSpawn(owner, canBeTransparentOnMultiplayer, motionDataBegin, motionDataEnd, height, attachedDirection, rangeBonus);
        }
    }

    public override void DestroySelf(bool forceDestroy = false)
    {
        Despawn();
    }

    /// <summary>
    /// Clearing onAttack drops handlers added through AddAttackEvent, so they do not carry over to
    /// the next pooled use.
    /// </summary>
    public override void OnDespawn()
    {
        currentSwingFx = null;
        hitCount = 0;
        onAttack = null;
    }

    public virtual Vector2 GetSize(float degree = 0f)
    {
        return Vector2.zero;
    }

    /// <summary>
    /// Subclasses override this to fill hits with overlapping colliders and return the count.
    /// </summary>
    protected virtual int CheckCollision(Collider2D[] hits) => 0;

    protected virtual bool Attack(int type, Vector3 hitPoint, Transform hitTransform)
    {
        bool hit = false;
        
        EApplyDamageResult result = EApplyDamageResult.Fail_Absolute;

        // A Point shape pushes from the hitbox centre toward the victim; other shapes push along
        // the motion from begin to end.
        var dir = fireShape == EShapeOfAttack.Point ? (hitTransform.position - transform.position) : motionDataEnd - motionDataBegin;

        var hitbox = hitTransform.GetComponent<Hitbox>();
        
        var combatBehaviour = hitbox != null ? hitbox.GetCombatBehaviour() : null;

        if (combatBehaviour)
        {
            // Skips a target already hit in this window, or already hit by another swing that
            // shares the list.
            if (!attackedInSwing.Contains(combatBehaviour))
            {
                if (sharedTarget == null || !sharedTarget.Contains(combatBehaviour))
                {
                    // The target is recorded before damage is applied, so a blocked or failed hit
                    // still uses up that target for the window.
                    attackedInSwing.Add(combatBehaviour);
                    
                    if (sharedTarget != null) {
                        sharedTarget.Add(combatBehaviour);
                    }

                    var damageInstance = GetDamageInstance(type, hitPoint, dir.normalized);

                    result = combatBehaviour.ApplyDamage(damageInstance);

                    // Only a success fires onAttack and raises HitCount. A block still sends
                    // RpcCollision, which shows the effect but plays no sound.
                    if (result == EApplyDamageResult.Success)
                    {
                        onAttack?.Invoke(combatBehaviour, damageInstance, this);

                        hit = true;
                        hitCount++;

                        RpcCollision(owner, combatBehaviour, hitPoint, dir, result);
                    }
                    else if(result == EApplyDamageResult.Fail_Block)
                    {
                        RpcCollision(owner, combatBehaviour, hitPoint, dir, result);
                    }
                }
            }
        }
        else if(isFirstFrame)
        {
            // Bullets are considered only when isFirstFrame is set, and only if they can attack
            // the owner's faction. A successful hit on a bullet returns true but does not raise
            // HitCount.
            var bullet = hitTransform.GetComponent<Bullet>();
            
            if (bullet && CombatManager.ContainsAttackableFaction(bullet.AttackableFactionLayers, owner.faction))
            {
                bool success = bullet.ApplyDamage(dir);
            
                if (success)
                {
                    result = EApplyDamageResult.Success;
                    hit = true;
                }
            }
        }

        return hit;
    }

    /// <summary>
    /// Runs on clients: spawns and orients the swing effect, then plays the swing sound.
    /// </summary>
    [ClientRpc]
    private void RpcSpawn(UnitAvatar owner, bool canBeTransparentOnMultiplayer, Vector2 motionDataBegin, Vector2 motionDataEnd, float height, float attachedDirection, float rangeBonus)
    {
        if (swingFxPrefab)
        {
            currentSwingFx = SpriteFx.Pool.Spawn(swingFxPrefab, motionDataBegin + new Vector2(0, height));

            switch (angleType)
            {
                case ESwingFxAngleType.Aimed:
                    // Uses half the error on each side: aimedAngleRandomError 20 jitters the aim
                    // by up to ±10 degrees.
                    var error = aimedAngleRandomError * .5f;
                    currentSwingFx.SetRotation(new Vector3(0, 0,
                        BratavexUtility.GetAngle(motionDataEnd, motionDataBegin) + UnityEngine.Random.Range(-error, error)));
                    ;
                    break;
                case ESwingFxAngleType.Fixed:
                    currentSwingFx.SetRotation(new Vector3(0, 0, fixedAngleValue));
                    break;
                case ESwingFxAngleType.Random90:
                    // The integer Random.Range excludes 4, so this yields 0, 90, 180 or 270
                    // degrees.
                    currentSwingFx.SetRotation(new Vector3(0, 0, UnityEngine.Random.Range(0, 4) * 90));
                    break;
            }

            if (owner)
            {
                if (setParentToOwner)
                {
                    currentSwingFx.SetParent(owner.transform);
                }
                
                var scale = currentSwingFx.transform.localScale;
                
                if (!isIgnoreOwnerDirection)
                {
                    scale.x *= attachedDirection;
                }

                // A rangeBonus of 0.25 makes the effect 1.25 times its current scale.
                scale *= 1 + rangeBonus;
                
                currentSwingFx.SetScale(scale);

                bool isLocal = false;
                int localVisibilityIndex = -1;

                // The owner counts as a player's when it is that player or when its NetworkLeader
                // is. localVisibilityIndex becomes 1 if this client owns that player, 0 otherwise,
                // and stays -1 when no player matches.
                foreach (var player in PlayerSpawner.MultiplayerList)
                {
                    if (player)
                    {
                        if (owner.gameObject == player.gameObject || (owner.NetworkLeader && owner.NetworkLeader.gameObject == player.gameObject))
                        {
                            isLocal = true;
                            localVisibilityIndex = player.isOwned ? 1 : 0;
                            break;
                        }
                    }
                }

                var hasOwner = false;
                
                if (isLocal)
                {
                    hasOwner = true;
                }
                
                currentSwingFx.SetTransparentOnMultiplayer(hasOwner, localVisibilityIndex);
            }
        }

        if (swingSoundEvent)
        {
            swingSoundEvent.Play();
        }
    }
    
    [ClientRpc]
    private void RpcCollision(UnitAvatar owner, CombatBehaviour combatBehaviour, Vector2 hitPoint, Vector2 direction, EApplyDamageResult result)
    {
        // 때림 이펙트 생성
        if (result == EApplyDamageResult.Success || result == EApplyDamageResult.Fail_Block)
        {
            var angle = BratavexUtility.GetAngleFromVector(direction);

            if (attackSucceededFxPrefab)
            {
                float sign = owner ? Mathf.Sign(owner.transform.localScale.x) : 1;
                // Jitters the effect up to 0.2 units from the contact point. The owner's facing
                // mirrors it on x and flips the sign of attackSucceededFxAngleOffset.
                var effect = SpriteFx.Pool.Spawn(attackSucceededFxPrefab, (Vector2)hitPoint + UnityEngine.Random.insideUnitCircle * 0.2f);
                var error = attackSucceededFxAngleError * .5f;
                effect.SetRotation(new Vector3(0, 0, angle + attackSucceededFxAngleOffset * sign + UnityEngine.Random.Range(-error, error)));

                var scale = effect.transform.localScale;

                scale.x *= sign;

                effect.SetScale(scale);
            }
        }

        // 공격 성공 사운드 재생
        if (result == EApplyDamageResult.Success && combatBehaviour && !attackSucceededSoundEvent.IsNull)
        {
            // The Material parameter takes the victim's body material. Releasing right after start
            // lets FMOD free the instance once it finishes playing.
            var evt = FMODUnity.RuntimeManager.CreateInstance(attackSucceededSoundEvent);
            evt.setParameterByName("Material", (float)combatBehaviour.BodyMaterial);
            evt.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(hitPoint));
            evt.start();
            evt.release();
        }
    }

    protected virtual DamageInstance GetDamageInstance(int type, Vector3 hitPoint, Vector2 direction)
    {
        // The base amount passed in is damage times defaultDamageRatio, plus additionalDamage.
        DamageInstance damageInstance = DamageInstance.GetDamage(owner, damageId, hitPoint, targetTeam, MultipliedDamage + additionalDamage, EDamageType.Slice, fromType, direction, staggeringLevel, externalForcePower);
        damageInstance.ignoreDefense += ignoreDefense;
        damageInstance.criticalChancePercent += additionalCriticalChancePercent;
        damageInstance.criticalDamageRate += additionalCriticalDamageRate;
        
        // The critical multiplier stacks multiplicatively, while chance and rate add.
        damageInstance.criticalDamageMultiplier *= additionalCriticalDamageMultiplier;
        
        // With damage 10, ratio 1, additionalDamage 2 and additionalDamagePercent 50, a stored
        // amount of 12 becomes 18.
        damageInstance.damage += (damageInstance.damage * additionalDamagePercent) / 100f;
        damageInstance.elementalType = elementalType;
        damageInstance.flag = swingId;
            
        if (elementalType == EDamageElementalType.Chaos && useChaosDamageColor)
        {
            damageInstance.SetCustomColor(true, chaosDamageColor);
        }
        return damageInstance;
    }

    /// <summary>
    /// Initialize replaces the whole delegate and OnDespawn clears it, so handlers must be added
    /// after Initialize.
    /// </summary>
    public void AddAttackEvent(System.Action<CombatBehaviour, DamageInstance, ProjectileBase> ev)
    {
        onAttack += ev;
    }
}
