/*
 * A summoned bat circles the charm's avatar, shoots bursts at the nearest hostile creature and may
 * debuff what its bullets hit. SetCharm must be called first, because movement and firing in
 * Update run only on the server with a charm set, and Fire, CreateBullet and SearchTarget read
 * charm.NetworkAvatar. All bats share the static globalRotateAngle: the first server Update each
 * frame advances it, and LateUpdate clears the flag that guards it. Fire picks a target and starts
 * a burst, and Update then spawns one bullet per sequenceFiringTimer tick. Clients only set the
 * scale.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class GreenBat : NetworkBehaviour
{
    public FMODUnity.StudioEventEmitter fireSoundEvent;

    public EDamageElementalType elementalType;

    public GameObject bulletPrafab;

    public GameObject bulletWithIgniteTailPrafab;

    public GameObject enhancedBulletPrafab;

    public GameObject enhancedBulletWithIgniteTailPrafab;

    private Charm_SummonGreenBat charm;

    public int fireCountInThisTime;

    private int fireCounter;

    private bool isFiring;

    private Vector3 firingPosition;

    [Header("Random Options")]
    public bool enableRandomDir;

    public bool enableRandomSequenceFiringTimer;

    [Header("Enhanced")]
    [SyncVar]
    public bool isEnhanced;

    public float orbitGlobalOffset;

    private float currentOrbitAngle;

    [Header("총알")]
    public string damageId = "Charm_Planet_Blue";

    public Timer fireIntervalTimer = new Timer(0.5f);

    [HideInInspector]
    public bool automaticFiring = true;

    [Header("한번 공격에 발사하는 총알 갯수")]
    public Timer sequenceFiringTimer = new Timer(0.2f);

    public int fireCount = 1;

    [Header("Movement")]
    public float orbitRadius = 1f;

    public float orbitSpeed = 1f;

    private float speed = 3f;

    [Header("Animation")]
    public Animator2D_Basic animator;

    public Animator2D_Basic subAnimator;

    [Header("Debuff")]
    public CharacterDebuff fireDebuff;

    public CharacterDebuff iceDebuff;

    public CharacterDebuff lightningDebuff;

    public static float globalRotateAngle;

    protected static bool globalRotateUpdated;

    private void Awake()
    {
        // Each bat gets its own catch-up rate between 4 and 6, replacing the default of 3.
        speed = Random.Range(4f, 6f);
    }

    private void Start()
    {
        // isEnhanced is a SyncVar, so clients switch both animators between IDLE and ENHANCED as
        // the server changes it.
        var transitionMetadataList = new List<FSMTransitionMetadata>
        {
            new("IDLE", "ENHANCED", new FSMTransitionCriteria(() => isEnhanced)),
            new("ENHANCED", "IDLE", new FSMTransitionCriteria(() => !isEnhanced))
        };
        animator.SetTransition(transitionMetadataList);
        if (subAnimator)
        {
            subAnimator.SetTransition(transitionMetadataList);
        }
    }

    private void Update()
    {
        if (isServer)
        {
            // The flag lets only the first bat updated this frame advance the shared angle, by 10
            // degrees per second, however many bats exist.
            if (!globalRotateUpdated)
            {
                globalRotateAngle += Time.deltaTime * 10f;
                if (globalRotateAngle > 360f)
                {
                    globalRotateAngle -= 360f;
                }
                else if (globalRotateAngle < -360f)
                {
                    globalRotateAngle += 360f;
                }

                globalRotateUpdated = true;
            }

            if ((bool)charm)
            {
                currentOrbitAngle += Time.deltaTime * orbitSpeed;
                if (currentOrbitAngle > 360f)
                {
                    currentOrbitAngle -= 360f;
                }
                else if (currentOrbitAngle < -360f)
                {
                    currentOrbitAngle += 360f;
                }

                // The direction sums the bat's own angle, its fixed offset and the shared angle:
                // 30 + 120 + 15 gives 165 degrees.
                var vector3FromAngle = BratavexUtility.GetVector3FromAngle(currentOrbitAngle + orbitGlobalOffset + globalRotateAngle);
                // When a tile lies within orbitRadius, the target is pulled back 0.25 units from
                // the hit point along the direction, so the bat stops short of the wall.
                var raycastHit = Physics2D.Raycast(charm.NetworkAvatar.transform.position, vector3FromAngle, orbitRadius, CombatManager.TileLayerMask);
                Vector3 orbitTarget;
                if (!raycastHit)
                {
                    orbitTarget = charm.NetworkAvatar.transform.position + vector3FromAngle * orbitRadius;
                }
                else
                {
                    orbitTarget = raycastHit.point - (Vector2)vector3FromAngle * 0.25f;
                }

                // Each frame covers a fraction speed × deltaTime of the remaining gap. At speed 5
                // and 0.02 seconds that is 10 percent, so the bat eases toward the target.
                transform.position += speed * Time.deltaTime * (orbitTarget - transform.position);
                if (!CombatManager.Instance.PeaceMode && (bool)charm.NetworkAvatar && !charm.NetworkAvatar.IsDead && charm.NetworkAvatar.IsInBattle && !isFiring && automaticFiring)
                {
                    // PLANETATTACKSPEED is a percent added to the time fed to the interval timer:
                    // a stat of 50 feeds it 1.5 times the frame time.
                    var deltaTime = Time.deltaTime * (1f + charm.NetworkAvatar.GetCustomStatUnsafe("PLANETATTACKSPEED") / 100f);
                    if (fireIntervalTimer.Update(deltaTime))
                    {
                        Fire(1);
                    }
                }

                if (isFiring && sequenceFiringTimer.Update(Time.deltaTime))
                {
                    if (enableRandomSequenceFiringTimer)
                    {
                        sequenceFiringTimer.Ratio = Random.Range(0f, 0.8f);
                    }

                    CreateBullet(transform.position, firingPosition);
                    fireCounter++;
                    // The burst ends after fireCountInThisTime bullets, and the interval timer can
                    // then start another.
                    if (fireCounter >= fireCountInThisTime)
                    {
                        isFiring = false;
                    }
                }
            }
        }

        if (isClient)
        {
            if ((bool)charm && charm.changedToBlackhole)
            {
                transform.localScale = new Vector3(2f, 2f, 1f);
            }
            else
            {
                transform.localScale = new Vector3(1f, 1f, 1f);
            }
        }
    }

    [ServerCallback]
    private void LateUpdate()
    {
        // Runs on the server after the Updates and clears the flag, so the next frame advances the
        // shared angle again.
        globalRotateUpdated = false;
    }

    /// <summary>
    /// With no target, only firingPosition changes, to the avatar's aim, and isFiring stays false,
    /// so no bullets follow. amplify scales the burst: fireCount 1 with amplify 3 gives three
    /// bullets.
    /// </summary>
    public void Fire(int amplify)
    {
        if (charm.NetworkAvatar.IsDead)
        {
            return;
        }

        var unitAvatar = SearchTarget();
        if (unitAvatar != null)
        {
            isFiring = true;
            fireCountInThisTime = fireCount * amplify;
            fireCounter = 0;
            firingPosition = unitAvatar.transform.position;
        }
        else
        {
            firingPosition = charm.NetworkAvatar.AimedPosition;
        }
    }

    public void SetCharm(Charm_SummonGreenBat charm)
    {
        this.charm = charm;
    }

    /// <summary>
    /// Damage starts from GetBatDamage, grows by the PLANETDAMAGE percent and then by half when
    /// enhanced: 10 with a stat of 20 gives 12, or 18 when enhanced. A positive PLANETIGNITEDAMAGE
    /// picks the ignite-tail prefab of that tier when one is assigned.
    /// </summary>
    private void CreateBullet(Vector3 position, Vector3 targetPosition)
    {
        if ((bool)fireSoundEvent)
        {
            fireSoundEvent.Play();
        }

        bool isIgnite = false;
        float damage;
        if ((bool)charm)
        {
            damage = charm.GetBatDamage();
            if ((bool)charm.NetworkAvatar)
            {
                damage += damage * charm.NetworkAvatar.GetCustomStatUnsafe("PLANETDAMAGE") / 100f;
                if (charm.NetworkAvatar.GetCustomStatUnsafe("PLANETIGNITEDAMAGE") > 0)
                {
                    isIgnite = true;
                }
            }
        }
        else
        {
            damage = 0f;
        }

        if (enableRandomDir)
        {
            // The aim becomes a random unit offset from position, and the target is no longer
            // used.
            targetPosition = position + (Vector3)Random.insideUnitCircle.normalized;
        }

        if (isEnhanced)
        {
            damage += damage * 0.5f;
            if ((bool)enhancedBulletWithIgniteTailPrafab && isIgnite)
            {
                Bullet.Pool.Spawn(enhancedBulletWithIgniteTailPrafab, transform.position, true, EDamageFromType.None, damageId, damage, 0, 0f, charm.NetworkAvatar, charm.NetworkAvatar.GetHostileFactionLayers(EDamageFromType.None), 0.3f, position, targetPosition, null,
                    HandleAttack, 0f, elementalType);
            }
            else
            {
                Bullet.Pool.Spawn(enhancedBulletPrafab, transform.position, true, EDamageFromType.None, damageId, damage, 0, 0f, charm.NetworkAvatar, charm.NetworkAvatar.GetHostileFactionLayers(EDamageFromType.None), 0.3f, position, targetPosition, null, HandleAttack, 0f,
                    elementalType);
            }
        }
        else if ((bool)bulletWithIgniteTailPrafab && isIgnite)
        {
            Bullet.Pool.Spawn(bulletWithIgniteTailPrafab, transform.position, true, EDamageFromType.None, damageId, damage, 0, 0f, charm.NetworkAvatar, charm.NetworkAvatar.GetHostileFactionLayers(EDamageFromType.None), 0.3f, position, targetPosition, null, HandleAttack, 0f,
                elementalType);
        }
        else
        {
            Bullet.Pool.Spawn(bulletPrafab, transform.position, true, EDamageFromType.None, damageId, damage, 0, 0f, charm.NetworkAvatar, charm.NetworkAvatar.GetHostileFactionLayers(EDamageFromType.None), 0.3f, position, targetPosition, null, HandleAttack, 0f, elementalType);
        }
    }

    /// <summary>
    /// Only UnitAvatar hits roll for debuffs, and only when PLANETDEBUFF is positive. Fire, ice and
    /// lightning each roll separately against the same percent, so one hit can apply none, some or
    /// all three.
    /// </summary>
    private void HandleAttack(CombatBehaviour behaviour, DamageInstance instance, ProjectileBase @base)
    {
        if (!charm || !charm.NetworkAvatar || behaviour == null)
        {
            return;
        }

        var unitAvatar = behaviour as UnitAvatar;
        if (unitAvatar != null && charm.NetworkAvatar.GetCustomStatUnsafe("PLANETDEBUFF") > 0)
        {
            var constValue = KeywordDatabase.GetConstValue("planetDebuffPercent");
            if (Random.Range(0f, 100f) <= constValue)
            {
                unitAvatar.ApplyDebuff(fireDebuff, charm.NetworkAvatar);
            }

            if (Random.Range(0f, 100f) <= constValue)
            {
                unitAvatar.ApplyDebuff(iceDebuff, charm.NetworkAvatar);
            }

            if (Random.Range(0f, 100f) <= constValue)
            {
                unitAvatar.ApplyDebuff(lightningDebuff, charm.NetworkAvatar);
            }
        }
    }

    /// <summary>
    /// Returns the creature nearest this bat among those that are alive, not the owner, with
    /// canBeTarget not false, not invulnerable, active, at YPos 5 or lower, and whose hostile
    /// layers include the owner's faction. On a tie the earlier one stays, and the result is null
    /// when none qualify.
    /// </summary>
    private UnitAvatar SearchTarget()
    {
        UnitAvatar result = null;
        foreach (var allCreature in CombatManager.Instance.AllCreatures)
        {
            if (allCreature && !allCreature.IsDead && !(allCreature == charm.NetworkAvatar) && !allCreature.canBeTarget.IsFalse() && !allCreature.IsInvulnerable && !(allCreature.TopdownActor.YPos > 5f) && allCreature.gameObject.activeSelf &&
                CombatManager.ContainsAttackableFaction(allCreature.GetHostileFactionLayers(EDamageFromType.None), charm.NetworkAvatar.faction))
            {
                if (!result)
                {
                    result = allCreature;
                }
                else
                {
                    var resultDistance = Vector3.Distance(result.transform.position, transform.position);
                    if (Vector3.Distance(allCreature.transform.position, transform.position) < resultDistance)
                    {
                        result = allCreature;
                    }
                }
            }
        }

        return result;
    }
}
