/*
 * An aimable weapon driven by start, stop and cancel calls. While IsAttacking is set, a
 * ContinousTrigger weapon calls FireBullet each time the interval timer reports it has elapsed. A
 * PullAndRelease weapon plays its pull sound when the attack starts, and sets
 * completePullingTrigger only if OnCompletePulling arrives while still attacking. Aim rotates
 * weaponBody toward a world position around aimTransform.
 */
using Mirror;
using UnityEngine;

public class Weapon : MonoBehaviour, IAimable
{
    /// <summary>
    /// CurrentIdx stays at -1 until SetWeaponIdx assigns a slot.
    /// </summary>
    public int CurrentIdx { get; private set; } = -1;

    public EAttackType attackType;

    /// <summary>
    /// Only read in Update, and only for ContinousTrigger weapons.
    /// </summary>
    public Timer attackInetervalTimer = new Timer(1f);

    [Header("Pull And Release Min Timer")]
    public Timer minPullTimer = new Timer(0.3f);
    public Trigger completePullingTrigger = new Trigger();

    public FMODUnity.StudioEventEmitter pullSoundEvent;
    public FMODUnity.StudioEventEmitter fireSoundEvent;

    public DamageApplicable owner;
    public CombatBehaviour ownerAsCombatBehaviour;
    public Transform aimTransform;
    public Transform weaponBody;
    public Transform bulletFirePosition;
    public GameObject bulletPrefab;
    public GameObject fireFxPrefab;

    public float aimError = 1f;

    [Header("공격 시 반동")]
    public bool reboundOnFire = true;
    [Header("Camera shake on fire")]
    public EShakeCameraType shakeCameraType = EShakeCameraType.Impact;
    public Vector2 shakeVelocity = Vector2.one * 0.2f;
    public float shakeTime = 0.2f;

    [Header("Skill Animation Trigger")]
    public Trigger castSkillAnimationTrigger = new Trigger();
    public Trigger fireSkillAnimationTrigger = new Trigger();

    public System.Action<UnitAvatar> OnAttackTarget { get; set; }
    public System.Action<Weapon, Bullet> OnFireBullet { get; set; }
    public System.Action<Weapon, UnitAvatar> OnAttackTargetViaWeapon { get; set; }

    public bool IsAttacking { get; private set; }

    [Header("능력치")]
    public bool applyCustomDamage;
    public int customDamage;

    private Vector2 aimingPosition;

    public enum EAttackType
    {
        ContinousTrigger,
        PullAndRelease,
    }

    private void Start()
    {
        // Without an assigned aim transform, the weapon's own transform becomes the pivot that Aim
        // measures from.
        if (!aimTransform)
        {
            aimTransform = transform;
        }
    }

    private void Update()
    {
        if (IsAttacking)
        {
            if (attackType == EAttackType.ContinousTrigger)
            {
                if (attackInetervalTimer.Update(Time.deltaTime))
                {
                    FireBullet();
                }
            }
        }
    }

    public void SetOwner(DamageApplicable creature)
    {
        owner = creature;
        if (creature)
        {
            ownerAsCombatBehaviour = creature.GetComponent<CombatBehaviour>();
        }
    }

    public void Aim(Vector2 position)
    {
        aimingPosition = position;
        // Only the Z rotation is set, so any X or Y rotation on weaponBody is reset to zero on
        // each Aim call.
        float angle = BratavexUtility.GetAngle(position, aimTransform.position);

        weaponBody.transform.eulerAngles = new Vector3(0, 0, angle);
    }

    public void SetWeaponIdx(int idx)
    {
        CurrentIdx = idx;
    }

    public void StartAttack()
    {
        // The guard means repeated StartAttack calls during an attack do not replay the pull
        // sound.
        if (IsAttacking == false)
        {
            if (attackType == EAttackType.PullAndRelease)
            {
                if (pullSoundEvent)
                    pullSoundEvent.Play();
            }

            IsAttacking = true;
        }
    }

    public void StopAttack()
    {
        // Unlike CancelAttack, this leaves completePullingTrigger as it is.
        IsAttacking = false;
    }

    public void CancelAttack()
    {
        completePullingTrigger.SetValue(false);
        IsAttacking = false;
    }

    public void OnCompletePulling()
    {
        // A pull that finishes after StopAttack or CancelAttack does not set the trigger.
        if (IsAttacking)
        {
            completePullingTrigger.SetValue(true);
        }
    }

    public void FireBullet()
    {

    }

    public void CastReadyAnimation()
    {
        castSkillAnimationTrigger.SetValue(true);
    }

    public void FireAnimation()
    {
        fireSkillAnimationTrigger.SetValue(true);
    }

    private void OnAttackViaBullet(Bullet bullet, UnitAvatar damageApplicable)
    {
        OnAttackTarget?.Invoke(damageApplicable);
        OnAttackTargetViaWeapon?.Invoke(this, damageApplicable);
    }
}
