/*
 * Makes a pooled ground flame that buffs hostile units around it. Every 0.5 s it gathers colliders
 * in buffEffectRadius and applies buffPrefab to each unit whose faction layer overlaps
 * hostileFaction. The checks stay off until SetHostileFactionLayer gives a value other than -1,
 * and they stop after StartEndAnimation. The body and ground animators share one transition list:
 * UpdateCycle switches between IDLE and IDLE_1, and lifeTimer running out leads to END. End
 * returns the flame to the pool.
 */
using System.Collections.Generic;
using UnityEngine;

public class FanaticFlame : ObjectPoolable
{
    public static SingleObjectPoolingFactory<FanaticFlame> Pool { get; set; } = null;

    public CharacterBuff buffPrefab;
    public Animator2D_SpriteRenderer bodyAnimator;
    public Animator2D_SpriteRenderer groundAnimator;
    public Animator2D_SpriteRenderer fxAnimator;

    public float buffEffectRadius = 0.5f;

    private int flameDir = 0;

    public Timer lifeTimer = new Timer(3f);

    private bool first = true;

    /// <summary>
    /// Taken from the inspector value in Awake, so OnSpawn can undo a lifetime a spawner set on an
    /// earlier use of this pooled flame.
    /// </summary>
    private float defaultLifeTime = 0f;

    private bool enableFlameAreaCheck = true;
    /// <summary>
    /// -1 means no faction has been assigned, which turns off the buff checks.
    /// </summary>
    private long hostileFaction = -1L;

    private Timer raycastIntervalTimer = new Timer(0.5f);

    public override void OnSpawn()
    {
        this.hostileFaction = -1L;

        // The first cycle direction is 0 or 1, each about half the time.
        this.flameDir = Random.Range(0f, 1f) > 0.5f ? 1 : 0;

        this.first = true;
        this.enableFlameAreaCheck = true;
        this.lifeTimer.time = this.defaultLifeTime;
        // The timer's progress is cleared on each spawn, so a reused flame gets its full life
        // again.
        this.lifeTimer.SetTimer(0f);
        this.lifeTimer.ResetActiveCount();
        this.bodyAnimator.SetEntryState();
        this.groundAnimator.SetEntryState();
        this.fxAnimator.SetEntryState();
    }

    public override void OnDespawn()
    {
    }

    private void OnDrawGizmos()
    {
        Gizmos.DrawWireSphere(this.transform.position, this.buffEffectRadius);
    }

    private void Awake()
    {
        defaultLifeTime = lifeTimer.time;
    }

    void Update()
    {
        // The timer advances even while checks are off, so the END transition still comes on
        // clients and after StartEndAnimation.
        lifeTimer.AddTimer(Time.deltaTime);

        if (!this.enableFlameAreaCheck || this.hostileFaction == -1L)
        {
            return;
        }

        if(raycastIntervalTimer.Update(Time.deltaTime))
        {
            // Fills the shared static hits buffer, and only the first hitsCount entries are read.
            var hitsCount = BratavexPhysics2D.OverlapCircle(this.transform.position, buffEffectRadius, hits, CombatManager.Topdown1FLayerMask);

            for (int i = 0; i < hitsCount; i++)
            {
                if (hits[i].transform == null)
                {
                    continue;
                }

                var hitBox = hits[i].transform.GetComponent<Hitbox>();

                CombatBehaviour combatBehaviour = hitBox != null ? hitBox.GetCombatBehaviour() : null;
                if (combatBehaviour)
                {
                    var unit = combatBehaviour as UnitAvatar;

                    if (unit != null)
                    {
                        // A unit is hostile when its faction layer bit is also set in
                        // hostileFaction.
                        if (((this.hostileFaction & RuntimeFactionManager.Instance.FindFactionLayer(unit.faction)) != 0L))
                        {
                            unit.ApplyBuff<CharacterBuff>(this.buffPrefab, 1f);
                        }
                    }
                }
            }
        }
    }

    void Start()
    {
        // The first rule only applies before the first UpdateCycle call and sends direction-1
        // flames straight to IDLE_1.
        var bodyFlameTransitions = new List<FSMTransitionMetadata>
        {
            new FSMTransitionMetadata("IDLE", "IDLE_1", ()=>this.first && this.flameDir == 1),
            new FSMTransitionMetadata("IDLE", "END", ()=>lifeTimer.Check(), true),

            new FSMTransitionMetadata("IDLE_1", "END", ()=>lifeTimer.Check(), true),

            new FSMTransitionMetadata("IDLE", "IDLE_1", ()=>this.flameDir == 1, true),
            new FSMTransitionMetadata("IDLE_1", "IDLE", ()=>this.flameDir == 0, true),
        };
        this.bodyAnimator.SetTransition(bodyFlameTransitions);
        this.groundAnimator.SetTransition(bodyFlameTransitions);
    }

    public void UpdateCycle()
    {
        this.first = false;
        // Switches flameDir 0→1→0, which drives the IDLE / IDLE_1 transitions.
        this.flameDir += 1;
        this.flameDir %= 2;
    }

    public void StartEndAnimation()
    {
        this.enableFlameAreaCheck = false;
    }

    public void End()
    {
        this.Despawn();
    }

    public void SetHostileFactionLayer(long layer)
    {
        this.hostileFaction = layer;
    }

    /// <summary>
    /// Shared by every flame and reused on each check.
    /// </summary>
    private static Collider2D[] hits = new Collider2D[10];
}
