/*
 * Detonates, on the server, the owner's active C4 bombs and deals damage to each bomb's target. On
 * its first server update it claims every active bomb of the same owner that is neither exploded
 * nor claimed. It then sends clients a signal effect, which shakes the camera only if a bomb was
 * claimed. A coroutine detonates the claimed bombs one by one, 0.05 s apart, and the lifetime
 * timer is lengthened to cover that sequence. On despawn, claimed bombs that have not exploded are
 * released again so they can be claimed later.
 */
using System.Collections;
using FMODUnity;
using Mirror;
using UnityEngine;

public class SpecialProjectile_C4BombExplosion : ProjectileBase
{
    [Header("Main Elements")]

    public string damageId = "";

    public Vector3 motionDataBegin = Vector3.zero;

    public Vector3 motionDataEnd = Vector3.zero;

    /// <summary>
    /// Counts damage applications that returned Success; exposed through HitCount and reset to zero
    /// in OnDespawn.
    /// </summary>
    int hitCount;

    public float damage = 0;

    public UnitAvatar owner;

    public long targetTeam;

    public int staggeringLevel = 1;

    public float externalForcePower = 2.0f;

    public EDamageFromType fromType;

    public float height = 0.0f;

    /// <summary>
    /// Lifetime of the explosion; when it elapses, OnUpdateServer calls DestroySelf, and it may be
    /// raised to fit the detonation sequence.
    /// </summary>
    [Header("Explosion")]

    public Timer durationTimer = new Timer(0.33f);

    public override int HitCount { get { return hitCount; } }

    public EShakeCameraType shakeCameraType = EShakeCameraType.Impact;
    public Vector2 cameraShakeVelocity = new Vector2(0.15f, 0.15f);

    public float cameraShakeTime = 0.15f;

    public float rangeBonus = 0.0f;

    public EDamageElementalType elementalType = EDamageElementalType.Physical;

    public GameObject explosionFxPrefab;

    public EventReference c4BombExplosionSoundEvent;

    /// <summary>
    /// Flips on every RpcCollision call on each client, and neither OnSpawn nor OnDespawn resets
    /// it.
    /// </summary>
    private bool playSound = true;

    /// <summary>
    /// Runs only on an active server, so bomb claiming, damage and the lifetime countdown all
    /// happen server-side.
    /// </summary>
    [ServerCallback]
    private void Update()
    {
        if (!NetworkServer.active)
            return;

        OnUpdateServer();
    }

    /// <summary>
    /// Callback run for each successful hit; cleared on despawn.
    /// </summary>
    private System.Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack;
    /// <summary>
    /// List passed in through Initialize; when it is not null, a unit already in it is not damaged
    /// again.
    /// </summary>
    System.Collections.Generic.List<CombatBehaviour> sharedTarget;

    /// <summary>
    /// Makes the claim step run only once per spawn; OnSpawn resets it.
    /// </summary>
    bool explode = false;

    protected virtual void OnUpdateServer()
    {
        if (owner && !explode)
        {

            // The list is a reused field, so entries from an earlier pass are removed first.
            claimedBombs.Clear();
            // Walking the list from the end puts claimedBombs in reverse index order, so the bomb
            // with the highest index detonates first.
            for (int i = C4Bomb.activeC4Bombs.Count - 1; i >= 0; i--)
            {
                var bomb = C4Bomb.activeC4Bombs[i];
                if (bomb && !bomb.IsExploded && !bomb.IsClaimed && bomb.Networkowner == owner)
                {
                    bomb.SetClaimed();
                    claimedBombs.Add(bomb);
                }
            }

            // Sent even when nothing was claimed; the bool only decides whether clients shake the
            // camera.
            RpcCreateSignal(claimedBombs.Count > 0, owner.transform.position, owner.transform.localScale.x);

            explode = true;
            if (claimedBombs.Count > 0)
            {
                // Stretches the lifetime past the last detonation; for example, 3 bombs give 3 ×
                // 0.05 + 0.2 = 0.35, which replaces the default 0.33.
                durationTimer.time = Mathf.Max(durationTimer.time, claimedBombs.Count * bombExplodeInterval + 0.2f);
                StartCoroutine(ExplodeCoroutine());
            }
        }

        if (durationTimer.Update(Time.deltaTime))
        {
            DestroySelf(false);
        }
    }

    /// <summary>
    /// Bombs claimed by this explosion and waiting to detonate; entries become null as the
    /// coroutine handles them.
    /// </summary>
    private readonly System.Collections.Generic.List<C4Bomb> claimedBombs = new System.Collections.Generic.List<C4Bomb>();

    private const float bombExplodeInterval = 0.05f;

    /// <summary>
    /// Works through claimedBombs in order, damaging each bomb's target and marking the bomb
    /// exploded, then waits bombExplodeInterval before the next one.
    /// </summary>
    IEnumerator ExplodeCoroutine()
    {
        for (int i = 0; i < claimedBombs.Count; i++)
        {
            var bomb = claimedBombs[i];
            // Nulling the slot before the checks keeps OnDespawn from releasing a bomb this loop
            // has already handled.
            claimedBombs[i] = null;

            if (bomb && !bomb.IsExploded)
            {
                Attack(bomb.Networktarget);
                bomb.SetExploded();
            }

            yield return new WaitForSeconds(bombExplodeInterval);
        }
    }

    /// <summary>
    /// Copies the settings onto the instance, places it at motionDataBegin and turns it about z by
    /// the angle BratavexUtility.GetAngle computes from the two points.
    /// </summary>
    public override void Initialize(bool canBeTransparentOnMultiplayer, EDamageFromType fromType, string damageId, float damage, int staggeringLevel, float externalForcePower, UnitAvatar owner, long targetTeam, float height, Vector2 motionDataBegin, Vector2 motionDataEnd, System.Collections.Generic.List<CombatBehaviour> sharedTarget, System.Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack, float rangeBonus, EDamageElementalType elementalType)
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

    /// <summary>
    /// Resets the lifetime timer and the explode flag so a reused instance claims bombs again.
    /// </summary>
    public override void OnSpawn()
    {
        durationTimer.SetTimer(0.0f);
        explode = false;
    }

    public override void OnSpawnFinalized()
    {

    }
    
    /// <summary>
    /// forceDestroy is ignored; both paths go straight to Despawn.
    /// </summary>
    public override void DestroySelf(bool forceDestroy)
    {
        Despawn();
    }

    /// <summary>
    /// Releases bombs that were claimed but not yet exploded, for example when the lifetime ran out
    /// mid-sequence, so another explosion can claim them.
    /// </summary>
    public override void OnDespawn()
    {
        for (int i = 0; i < claimedBombs.Count; i++)
        {
            var bomb = claimedBombs[i];
            if (bomb && !bomb.IsExploded)
            {
                bomb.ClearClaim();
            }
        }
        claimedBombs.Clear();

        hitCount = 0;
        onAttack = null;
    }

    public virtual Vector2 GetSize(float degree)
    {
        return new Vector2();
    }

    protected virtual int CheckCollision(Collider2D[] hits)
    {
        return 0;
    }

    /// <summary>
    /// Damages one unit and returns true only when ApplyDamage reports Success; a null unit or one
    /// already in sharedTarget returns false.
    /// </summary>
    protected virtual bool Attack(UnitAvatar unitAvatar)
    {
        bool result = false;
        if (unitAvatar != null)
        {
            Vector3 dir = unitAvatar.transform.position - transform.position;
            if (sharedTarget == null || !sharedTarget.Contains(unitAvatar))
            {
                if (sharedTarget != null)
                    sharedTarget.Add(unitAvatar);

                int reduce = KeywordDatabase.GetConstValue("crossbowC4BombExplosionDefensePercent");
                // For example, a DamageReduction stat of 40 with a constant of 50 gives 40 × 50 /
                // 100 = 20.
                float defenseReduce = owner.GetCustomStat(ECustomStat.DamageReduction) * reduce / 100.0f;
                float defaultDamage = KeywordDatabase.GetConstValue("crossbowC4BombExplosionDefaultDamage") * defaultDamageRatio;

                // The amount is the constant default damage times defaultDamageRatio, plus damage
                // × defenseReduce × defaultDamageRatio.
                DamageInstance instance = DamageInstance.GetDamage(owner, damageId, unitAvatar.transform.position, targetTeam, defaultDamage + (damage * defenseReduce * defaultDamageRatio), EDamageType.Slice, EDamageFromType.DirectAttack, dir, staggeringLevel, externalForcePower);
                instance.flag = swingId;
                instance.ignoreDefense += ignoreDefense;
                instance.criticalChancePercent += additionalCriticalChancePercent;
                instance.criticalDamageRate += additionalCriticalDamageRate;
                instance.criticalDamageMultiplier *= additionalCriticalDamageMultiplier;
                // Raises the computed damage by a percentage: for example, 120 with
                // additionalDamagePercent 10 becomes 132.
                instance.damage += instance.damage * additionalDamagePercent / 100f;
                instance.elementalType = elementalType;
                instance.ignoreDebuff = true;
                if (unitAvatar.ApplyDamage(instance) == EApplyDamageResult.Success)
                {
                    onAttack?.Invoke(unitAvatar, instance, this);

                    result = true;
                    hitCount++;

                    // Effect height is half the target's TopdownActor height when it has one,
                    // otherwise 0.3.
                    float unitHeight = 0.3f;
                    if (unitAvatar.TopdownActor)
                    {
                        unitHeight = unitAvatar.TopdownActor.size.y * 0.5f;
                    }

                    RpcCollision(transform.position, unitAvatar.transform.position, unitHeight);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Plays the hit effect on clients near the hit point, offset at random by up to 0.25 units.
    /// </summary>
    [ClientRpc]
    void RpcCollision(Vector2 startPoint, Vector2 hitPoint, float height)
    {
        if (explosionFxPrefab)
        {
            SpriteFx fx = SpriteFx.Pool.Spawn(explosionFxPrefab, hitPoint + Random.insideUnitCircle * 0.25f, null);
            fx.SetBodyYPos(height);
        }

        if (playSound && !(c4BombExplosionSoundEvent.IsNull))
        {
            RuntimeManager.PlayOneShot(c4BombExplosionSoundEvent, hitPoint);
        }
        // Because of this toggle, a client plays the sound only on every other collision call.
        playSound = !playSound;
    }

    [Header("Camera Shake")]
    public GameObject createFxPrefab;

    /// <summary>
    /// Spawns the creation effect at the owner's position, mirrored on x by the owner's x scale,
    /// and shakes the camera when shake is true.
    /// </summary>
    [ClientRpc]
    void RpcCreateSignal(bool shake, Vector2 position, float ownerScaleX)
    {
        if (createFxPrefab)
        {
            SpriteFx fx = SpriteFx.Pool.Spawn(createFxPrefab, position, null);
            fx.SetScale(new Vector3(ownerScaleX, 1f, 1f));
            fx.SetBodyYPos(0.5f);
        }

        if (shake)
        {
            GameCamera.Instance.targetTracker.CreateCameraShaking(position, shakeCameraType, cameraShakeVelocity, cameraShakeTime);
        }
    }
}
