/*
 * A breakable totem counts pattern calls on the server, steps its animation up on each call and,
 * on the last one, becomes a bullet burst that ends with its own destruction. PatternCount holds
 * the count and reaches clients through RPCs. RpcTurnOnFiring sets isFiring on each client, after
 * which Update runs fireWaitingTimer, hides the sprites, fires bulletFireCount rings of
 * bulletCount bullets from the server and then damages the totem itself. Initialize must run
 * first, since the bullets and the damage checks read owner.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class GolemTotem : BreakableProp
{
    public float fireHeight = 0.25f;

    public float damage = 10f;

    public int bulletCount = 8;

    public int bulletFireCount = 2;

    public Timer fireWaitingTimer = new Timer(1f, false, false);

    public Timer bulletFireDelayTimer = new Timer(0.3f);

    [Header("LevelUpFX")]
    public GameObject levelUpFxPrefab;

    [Header("Bullet")]
    public FMODUnity.StudioEventEmitter fireSoundEvent;

    public GameObject bulletPrefab;

    [Header("Pattern Count")]
    public int bulletFirePatternCount = 3;

    private int bulletFireCounter;

    private int bulletFirePatternCounter;

    private bool isFiring;

    private bool isFiringEnd;

    private UnitAvatar owner;
    private Trigger levelUpTrigger = new Trigger(false);
    private System.Action<BreakableProp> onTotemBreak;

    public CommonOverlaySprite overlaySprite;

    public Animator2D_Basic sparkAnimator;

    public SpriteRenderer sparkRenderer;

    public SpriteRenderer spriteRenderer;
    private const string HitFxId = "CommonHitFx";

    protected override void Start()
    {
        base.Start();
        destroyTimer.time = 0.2f;
    }

    protected override void Update()
    {
        base.Update();
        // isFiring is set only through RpcTurnOnFiring, and setting isFiringEnd here makes this
        // block run once per totem on each peer that received it.
        if (isFiring && !isFiringEnd && fireWaitingTimer.Update(Time.deltaTime))
        {
            isFiringEnd = true;
            TopdownActor.bodyRenderer.color = Color.clear;
            sparkRenderer.color = Color.clear;
            bulletFireDelayTimer.Ratio = 1f;
            TopdownActor.InactiveShadow();
            if (base.isServer)
            {
                RpcCreateBreakFx();
            }
        }

        // Once the wait has ended this runs every frame, so every ring up to bulletFireCount fires.
        if (isFiringEnd)
        {
            if (base.isServer)
            {
                // One ring goes out each time the delay timer is ready.
                if (bulletFireCounter < bulletFireCount && bulletFireDelayTimer.Update(Time.deltaTime))
                {
                    var angleStep = 360f / bulletCount;
                    for (var i = 0; i < bulletCount; i++)
                    {
                        // Each ring turns by half a step per ring index: with 8 bullets the step
                        // is 45 degrees, so ring 0 fires at 0, 45 … 315 and ring 1 at 22.5, 67.5 …
                        // 337.5.
                        var fireDirection = BratavexUtility.GetVector3FromAngle(angleStep * i + angleStep * 0.5f * bulletFireCounter);
                        var projectile = Bullet.Pool.Spawn(bulletPrefab, transform.position, false, EDamageFromType.DirectAttack, null, damage, 0, 0f, owner,
                            owner.GetHostileFactionLayers(EDamageFromType.DirectAttack), fireHeight, transform.position, transform.position + fireDirection, null, null, 0f);
                        projectile.ignored.Add(this);
                    }

                    bulletFireCounter++;
                    if (bulletFireCounter == bulletFireCount)
                    {
                        // The counter now equals bulletFireCount, so the firing guard in
                        // ApplyDamage lets this 999 self-damage through. Its Fall type also keeps
                        // it from sending a damage number.
                        var di = DamageInstance.GetDamage(null, null, transform.position, 4294967295L, 999f, EDamageType.Fall, EDamageFromType.DirectAttack, Random.insideUnitCircle, 3, 18f);
                        ApplyDamage(di);
                    }
                }
            }

            overlaySprite.ratio = fireWaitingTimer.Check() ? 0f : fireWaitingTimer.Ratio;
        }
    }

    [ClientRpc]
    public void RpcCreateBreakFx()
    {
        fireSoundEvent.Play();
        SpriteFx.Pool.Spawn(breakFxPrefab, transform.position + Vector3.down * 0.0001f);
        breakFxPrefab = null;
    }

    /// <summary>
    /// Stores the owner and the bullet damage, registers the break callback and gives both
    /// animators the same IDLE to IDLE_2 to IDLE_3 steps on levelUpTrigger. Each call adds another
    /// subscription, so calling it twice runs the callback twice per break.
    /// </summary>
    public void Initialize(UnitAvatar owner, float damage, System.Action<BreakableProp> action)
    {
        this.owner = owner;
        this.damage = damage;
        onTotemBreak += action;
        OnBreak += OnTotemBreak;
        var transitionMetadataList = new List<FSMTransitionMetadata>
        {
            new("IDLE", "IDLE_2", new FSMTransitionCriteria(() => levelUpTrigger.IsTriggered())),
            new("IDLE_2", "IDLE_3", new FSMTransitionCriteria(() => levelUpTrigger.IsTriggered()))
        };
        sparkAnimator.SetTransition(transitionMetadataList);
        TopdownActor.animator.SetTransition(transitionMetadataList);
    }

    private void OnTotemBreak(BreakableProp prop)
    {
        if (onTotemBreak is not null)
        {
            this.onTotemBreak(this);
        }
    }

    /// <summary>
    /// With the callback cleared first, a forced break does not notify the Initialize caller, even
    /// if the base break raises OnBreak.
    /// </summary>
    public override void BreakForce()
    {
        onTotemBreak = null;
        base.BreakForce();
    }

    /// <summary>
    /// Runs only on the server and does nothing once firing has started. With
    /// bulletFirePatternCount 3, calls one and two send a level-up 0.2 seconds later and the third
    /// starts firing. ignoreCount starts firing on any call and sets the wait timer's ratio to 1 on
    /// clients.
    /// </summary>
    public void PatternCount(bool ignoreCount = false)
    {
        if (!isServer)
        {
            return;
        }

        if (isFiring)
        {
            return;
        }

        bulletFirePatternCounter++;
        RpcCreateLevelupFx();
        if (bulletFirePatternCounter >= bulletFirePatternCount || ignoreCount)
        {
            RpcTurnOnFiring(ignoreCount);
            TurnOffHPBar();
        }
        else
        {
            StartCoroutine(LevelUpCoroutine());
        }
    }

    [ClientRpc]
    public void RpcTurnOnFiring(bool ignoreCount)
    {
        if (ignoreCount)
        {
            fireWaitingTimer.Ratio = 1f;
        }

        isFiring = true;
    }

    [ClientRpc]
    public void RpcCreateLevelupFx()
    {
        SpriteFx.Pool.Spawn(levelUpFxPrefab, transform.position + Vector3.down * 0.0001f);
    }

    private IEnumerator LevelUpCoroutine()
    {
        yield return new WaitForSeconds(0.2f);
        RpcLevelUp();
    }

    [ClientRpc]
    public void RpcLevelUp()
    {
        levelUpTrigger.SetValue(true);
    }

    /// <summary>
    /// Hits from the owner always fail, and every hit fails while firing until all rings are out.
    /// Damage numbers are sent only for results whose numeric value is 0 and for types other than
    /// elemental effect and Fall.
    /// </summary>
    public override EApplyDamageResult ApplyDamage(DamageInstance instance)
    {
        if (instance.origin == owner)
        {
            return EApplyDamageResult.Fail_Absolute;
        }

        if (isFiring && bulletFireCounter < bulletFireCount)
        {
            return EApplyDamageResult.Fail_Absolute;
        }

        var eApplyDamageResult = base.ApplyDamage(instance);
        if (instance.damageType != EDamageType.ElementalEffectDamage && instance.damageType != EDamageType.Fall && (int)eApplyDamageResult == 0 && instance.origin != owner)
        {
            RpcOnApplyDamage(instance.damageResult, instance.direction, instance.isCriticalAttack, instance.useCustomColor, instance.color);
        }

        return eApplyDamageResult;
    }

    protected override void OnRpcBreak()
    {
        base.OnRpcBreak();
        TopdownActor.InactiveShadow();
        spriteRenderer.color = Color.clear;
        sparkRenderer.color = Color.clear;
    }

    [ClientRpc]
    public void RpcOnApplyDamage(int damageResult, Vector3 direction, bool isCritical, bool useCustomColor, Color customColor)
    {
        if (!UIManager.Instance.IsHidden)
        {
            var preOrCreate = UIManager.Pool.Spawn<UI_DamageParticle>(transform.position);
            var color = isCritical ? Color.yellow : Color.white;
            if (useCustomColor)
            {
                color = customColor;
            }

            preOrCreate.SetDamage(damageResult.ToString(), color);
        }
    }

}
