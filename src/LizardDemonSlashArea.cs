/*
 * Timed slash zone for the lizard demon. Initialize sets the owner, attack index, lifetime and
 * whether damage is checked, and the Anim_Begin animation event starts the attack. While the life
 * timer runs, if checks are on, the box is scanned at the damageCheckTimer interval and each
 * combat behaviour found is passed to the owner's SlashAreaAttack. The animator goes from IDLE to
 * LOOP at once and from LOOP to END when the life timer finishes, and Anim_End destroys the
 * object.
 */
using UnityEngine;

public class LizardDemonSlashArea : MonoBehaviour
{
    #region Variables

    public Animator2D_SpriteRenderer animator;

    private Unit_LizardDemon owner;
    public BoxCollider2D boxCollider2D;
    /// <summary>
    /// Static, so every instance shares this buffer, and it holds at most 20 results per scan.
    /// </summary>
    static Collider2D[] colliders = new Collider2D[20];
    Timer lifeTimer = new Timer(0, false, false);
    bool onDamageCheck = false;
    Timer damageCheckTimer = new Timer(0.2f);
    int dashAttackIndex;
    bool beginAttack = false;
    #endregion

    void Start()
    {
        var transitions = new System.Collections.Generic.List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "LOOP",
                new FSMTransitionCriteria(() =>
                {
                    return true;
                }), true),
            new FSMTransitionMetadata("LOOP", "END",
                new FSMTransitionCriteria(() => lifeTimer.Check()), false),
        };
        this.animator.SetTransition(transitions);
    }

    public void Initialize(Unit_LizardDemon owner, int dashAttackIndex, float lifeTime, bool onDamageCheck)
    {
        this.onDamageCheck = onDamageCheck;
        this.owner = owner;
        this.dashAttackIndex = dashAttackIndex;
        lifeTimer.time = lifeTime;
        // Resets progress so a reused timer starts the new lifetime from zero.
        lifeTimer.Ratio = 0;
    }

    void Update()
    {
        // The lifetime counts only from Anim_Begin onward, and scanning stops once the timer
        // completes.
        if (lifeTimer.Check() == false && beginAttack)
        {
            lifeTimer.Update(Time.deltaTime);
            if (onDamageCheck && damageCheckTimer.Update(Time.deltaTime))
            {
                int count = BratavexPhysics2D.OverlapBox(boxCollider2D.transform.position, boxCollider2D.size,
                    boxCollider2D.transform.localEulerAngles.z, colliders, CombatManager.Topdown1FLayerMask);
                for (int i = 0; i < count; i++)
                {
                    // Only colliders carrying a Hitbox whose combat behaviour exists and passes
                    // its own bool test are attacked; a target that stays in the box can be
                    // reported on every scan.
                    if (colliders[i].TryGetComponent(out Hitbox hitbox) &&
                        hitbox.GetCombatBehaviour(0) is {} combat && combat)
                    {
                        owner.SlashAreaAttack(dashAttackIndex, boxCollider2D.transform.position, combat);
                    }
                }
            }
        }
    }

    [AnimatorEvent]
    public void Anim_End()
    {
        Destroy(gameObject);
    }

    [AnimatorEvent]
    public void Anim_Begin()
    {
        beginAttack = true;
    }
}
