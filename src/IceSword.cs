/*
 * Drives one sword spawned by a Charm_IceSword. Initialize binds it to the charm's avatar. Each
 * Update then either keeps the blade pointing away from the owner or, after ActivateLastMove,
 * flies it straight until lastMoveTimer elapses and the sword is destroyed. On the server copy,
 * while the owner lives and the charm effect is enabled, each attackCheckTimer tick overlaps a
 * circle and damages hostile combat behaviours not yet in attackedList, then records them. An
 * entry leaves the list when its target is destroyed, leaves the circle or outlasts
 * attackIntervalTime. If the owner or the charm is lost, the sword is destroyed with a pooled
 * effect.
 */
using System.Collections.Generic;
using UnityEngine;

public class IceSword : MonoBehaviour
{
    [Header("Last Move")]
    public float lastMoveSpeed = 15f;
    /// <summary>
    /// This timer only advances while isLastMove is set, and the sword destroys itself once Update
    /// reports it elapsed.
    /// </summary>
    public Timer lastMoveTimer = new Timer(2f);
    private Vector3 lastMoveDirection = Vector3.zero;

    [Header("Attack")]
    public float attackRadius = 0.25f;
    public string damageId = "Charm_PlitviceWaterDrop";
    public int staggeringLevel = 1;
    public float externalForcePower = 1f;

    /// <summary>
    /// Behaviours hit recently. A behaviour listed here is skipped, so it is not damaged again on
    /// every check.
    /// </summary>
    private List<Attacked> attackedList = new List<Attacked>();
    /// <summary>
    /// A target that stays inside the circle is dropped from attackedList once its entry's timer
    /// passes this value, and is hit again on the next check.
    /// </summary>
    public float attackIntervalTime = 0.5f;
    private Timer attackCheckTimer = new Timer(0.1f);
    /// <summary>
    /// timer counts the seconds since the hit and is advanced every frame in Update.
    /// </summary>
    private class Attacked
    {
        public float timer;
        public CombatBehaviour combatBehaviour;
    }

    private Charm_IceSword parentCharm;

    private UnitAvatar owner;
    private bool isServerObject;
    private float ownerOffset;
    public Transform swordBody;

    [Header("Visual")]
    public GameObject swordGroup;
    public GameObject fireSwordGroup;
    public Animator2D_SpriteRenderer swordAnimator;
    public Animator2D_SpriteRenderer unlitSwordAnimator;
    public Animator2D_SpriteRenderer fireSwordAnimator;
    public GameObject destroyFxPrefab;
    public GameObject fireDestroyFxPrefab;

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, attackRadius);
    }

    private void Start()
    {
        // One transition from IDLE to SWORD whose criteria always return true, so each animator
        // goes straight to SWORD. All three animators share the same list.
        var transitionList = new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "SWORD", new FSMTransitionCriteria(() =>
            {
                return true;
            }), true)
        };
        swordAnimator.SetTransition(transitionList);
        unlitSwordAnimator.SetTransition(transitionList);
        fireSwordAnimator.SetTransition(transitionList);
    }

    /// <summary>
    /// Update destroys the sword on any frame where owner or parentCharm is null, so this must run
    /// before the sword's first Update.
    /// </summary>
    public void Initialize(Charm_IceSword parentCharm, bool isServerObject, float damage, float ownerOffset, bool isFireSword)
    {
        this.parentCharm = parentCharm;
        this.owner = parentCharm.NetworkAvatar;
        this.ownerOffset = ownerOffset;
        this.isServerObject = isServerObject;

        // The pivot is the owner's position raised by ownerOffset on y, and the blade is angled
        // along pivot-to-sword. For example, owner (0,0), offset 0.5 and sword (1,0.5) give
        // direction (1,0).
        Vector3 ownerPos = owner.transform.position + new Vector3(0f, ownerOffset);
        Vector3 direction = (Vector3)(transform.position - ownerPos);
        swordBody.localEulerAngles = new Vector3(0f, 0f, BratavexUtility.GetAngle(direction));

        // Only swords owned by a PlayerAvatar are made transparent. ownerIndex is 1 when the charm
        // is owned locally and 0 otherwise.
        bool isTransparent = parentCharm.NetworkAvatar is PlayerAvatar;
        SetTransparentOnMultiplayer(isTransparent, parentCharm.isOwned ? 1 : 0);
        SetDamage(damage);
        SetFireSword(isFireSword);
    }

    public void SetDamage(float damage)
    {
        this.damage = damage;
    }

    public void SetFireSword(bool isFireSword)
    {
        // No change means no toggling. Because isFireSword starts false, a first call with false
        // leaves both groups in their prefab state.
        if(this.isFireSword == isFireSword)
        {
            return;
        }

        this.isFireSword = isFireSword;

        swordGroup.SetActive(!isFireSword);
        fireSwordGroup.SetActive(isFireSword);
    }

    /// <summary>
    /// Switches to straight flight. The blade angle is fixed here and no longer follows the owner.
    /// </summary>
    public void ActivateLastMove(Vector3 pos, Vector2 direction)
    {
        isLastMove = true;
        transform.position = pos;
        lastMoveDirection = direction;

        swordBody.localEulerAngles = new Vector3(0f, 0f, BratavexUtility.GetAngle(direction));
    }

    private bool isFireSword;
    private bool isLastMove;
    private float damage;
    private void Update()
    {
        if (owner != null && parentCharm != null)
        {
            if (isLastMove)
            {
                // Scaled by Time.deltaTime, so the speed is in units per second. At 15 and a 60
                // fps frame the sword moves 0.25 units.
                transform.position += lastMoveDirection * lastMoveSpeed * Time.deltaTime;
                if(lastMoveTimer.Update(Time.deltaTime))
                {
                    isLastMove = false;
                    DestroySword();
                    // Destroy is deferred to the end of the frame, so returning keeps the sword
                    // from attacking on its dying frame.
                    return;
                }
            }
            else
            {
                Vector3 ownerPos = owner.transform.position + new Vector3(0f, ownerOffset);
                Vector3 direction = (Vector3)(transform.position - ownerPos);
                swordBody.localEulerAngles = new Vector3(0f, 0f, BratavexUtility.GetAngle(direction));
            }

            // Damage runs only while the owner is alive and the charm effect is enabled.
            // Non-server copies stop after updating the visuals.
            if (!owner.IsDead && parentCharm && parentCharm.IsEffectEnabled)
            {
                if (isServerObject == false)
                {
                    return;
                }

                // Ages each entry and drops destroyed or expired ones. RemoveAt(i--) re-examines
                // the index that the next element shifts into.
                for (int i = 0; i < attackedList.Count; i++)
                {
                    attackedList[i].timer += Time.deltaTime;
                    if (attackedList[i].combatBehaviour == null || attackedList[i].timer > attackIntervalTime)
                    {
                        attackedList.RemoveAt(i--);
                    }
                }

                if (attackCheckTimer.Update(Time.deltaTime))
                {
                    // Holds every behaviour overlapped in this check, including ones skipped as
                    // already hit or friendly, so the pruning below keeps their entries.
                    List<CombatBehaviour> currentAttackedBehaviourList = new List<CombatBehaviour>();
                    // hits is a static buffer of 20 shared by every sword. Only the first
                    // hitsCount entries are read.
                    var hitsCount = BratavexPhysics2D.OverlapCircle(transform.position, attackRadius, hits, CombatManager.Topdown1FLayerMask);
                    for (int i = 0; i < hitsCount; i++)
                    {
                        if (hits[i] == null)
                        {
                            continue;
                        }

                        if (hits[i].TryGetComponent(out Hitbox hitbox) == false)
                        {
                            continue;
                        }

                        var behaviour = hitbox.GetCombatBehaviour();
                        if (behaviour)
                        {
                            currentAttackedBehaviourList.Add(behaviour);

                            bool isContain = false;
                            foreach (var attack in attackedList)
                            {
                                if (attack.combatBehaviour == behaviour)
                                {
                                    isContain = true;
                                    break;
                                }
                            }

                            if (isContain)
                            {
                                continue;
                            }

                            // Skips a UnitAvatar whose hostile-faction mask lacks the owner's
                            // faction layer. Non-avatar behaviours are never skipped here. For
                            // example, mask 0b0110 AND layer 0b1000 gives 0, so the target is
                            // skipped.
                            if (behaviour is UnitAvatar targetAvatar && ((targetAvatar.GetHostileFactionLayers() & RuntimeFactionManager.Instance.FindFactionLayer(parentCharm.NetworkAvatar.faction)) == 0))
                            {
                                continue;
                            }

                            // Points from the target toward the owner, not from the sword.
                            Vector2 hitDirection = (Vector2)(owner.transform.position - behaviour.transform.position);

                            var damageInstance = DamageInstance.GetDamage(parentCharm.NetworkAvatar, damageId, transform.position, parentCharm.NetworkAvatar.GetHostileFactionLayers(), damage, EDamageType.Projectile, EDamageFromType.None, hitDirection, staggeringLevel, externalForcePower);
                            damageInstance.elementalType = isFireSword ? EDamageElementalType.Fire : EDamageElementalType.Ice;
                            damageInstance.flag = "FROSTRELIC";
                            // The charm is asked for the kill effect only when the damage succeeds
                            // and leaves a UnitAvatar dead. The body material is passed as an int.
                            if (behaviour.ApplyDamage(damageInstance) == EApplyDamageResult.Success && behaviour is UnitAvatar hitUnit && hitUnit.IsDead)
                            {
                                parentCharm.RequestHitSword(transform.position, (int)behaviour.BodyMaterial, isFireSword);
                            }

                            // Recorded whatever ApplyDamage returned, so a failed hit also waits
                            // out the interval.
                            attackedList.Add(new Attacked() { timer = 0f, combatBehaviour = behaviour });
                        }
                    }

                    // Entries whose target was not overlapped in this check are removed, so a
                    // target that leaves and re-enters is hit on its next check.
                    for (int i = 0; i < attackedList.Count; i++)
                    {
                        if(currentAttackedBehaviourList.Contains(attackedList[i].combatBehaviour) == false)
                        {
                            attackedList.RemoveAt(i--);
                        }
                    }
                }
            }

        }
        else
        {
           DestroySword();
        }
    }

    /// <summary>
    /// Each animator that is assigned gets the setting, and unassigned ones are skipped.
    /// </summary>
    public void SetTransparentOnMultiplayer(bool isTransparent, int ownerIndex)
    {
        if (swordAnimator != null)
        {
            swordAnimator.SetTransparentOnMultiplayer(isTransparent, ownerIndex);
        }

        if (unlitSwordAnimator != null)
        {
            unlitSwordAnimator.SetTransparentOnMultiplayer(isTransparent, ownerIndex);
        }

        if (fireSwordAnimator != null)
        {
            fireSwordAnimator.SetTransparentOnMultiplayer(isTransparent, ownerIndex);
        }
    }

    /// <summary>
    /// Spawns the destroy effect that matches the fire state at the sword's position and blade
    /// angle, but only if the pool exists and the prefab is set. The object is destroyed in every
    /// case.
    /// </summary>
    public void DestroySword()
    {
        if(SpriteFx.Pool != null)
        {
            if (isFireSword)
            {
                if(fireDestroyFxPrefab != null)
                {
                    SpriteFx.Pool.Spawn(fireDestroyFxPrefab, transform.position).SetRotation(new Vector3(0f, 0f, swordBody.localEulerAngles.z));
                }
            }
            else
            {
                if (destroyFxPrefab != null)
                {
                    SpriteFx.Pool.Spawn(destroyFxPrefab, transform.position).SetRotation(new Vector3(0f, 0f, swordBody.localEulerAngles.z));
                }
            }
        }
        Destroy(gameObject);
    }

    /// <summary>
    /// Static, so every IceSword writes into the same array during its own check.
    /// </summary>
    private static Collider2D[] hits = new Collider2D[20];
}
