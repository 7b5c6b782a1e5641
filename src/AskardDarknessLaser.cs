/*
 * A networked laser attack whose lifetime runs on the server through fireState. It waits for the
 * wait time given to Initialize, then deals damage on a fixed tick to overlapping hitboxes during
 * a firing window. It then moves to an ending phase and finally destroys itself across the
 * network. fireState is synced, so the same value drives the head and body animator transitions on
 * clients and the hook that plays the laser sound. Clients read syncAngle once when they start, to
 * rotate the visuals and the damage box, and show the visuals only to the owning client, or to
 * everyone when forAllPlayer is set.
 */
using Mirror;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class AskardDarknessLaser : NetworkBehaviour
{
    /// <summary>
    /// When true, any combat behaviour whose hitbox is inside the box takes damage and every client
    /// sees the laser; otherwise only those tied to this laser's own client connection do.
    /// </summary>
    public bool forAllPlayer = false;

    [SyncVar] public float syncAngle;


    /// <summary>
    /// 0 is waiting, 1 is firing with damage ticks, and 2 is ending before destruction; the
    /// animator criteria in Start compare against these values.
    /// </summary>
    [SyncVar(hook = nameof(OnFireStateChanged))] public int fireState;

    public float damage;


    public FMODUnity.StudioEventEmitter laserSoundEvent = null;

    public Animator2D_Basic headAnimator;
    public Animator2D_Basic bodyAnimator;
    public SpriteRenderer bodySpriteRenderer;

    private Vector2 attackDirection = Vector2.zero;
    /// <summary>
    /// The 0.4 s here is only a default, because Initialize overwrites its time with the caller's
    /// wait time.
    /// </summary>
    private Timer fireTimerOnServer = new Timer(0.4f);
    /// <summary>
    /// Shared by two phases: it ends the firing window, and then in state 2 it is advanced five
    /// times as fast to time the ending.
    /// </summary>
    private Timer fireEndTimerOnServer = new Timer(1.2f);

    public BoxCollider2D boxCollider2D;

    [Header("Collision")]
    public Timer collidionTimer = new Timer(0.22f);
    /// <summary>
    /// Overlap fills at most this many colliders per tick, so when more than ten overlap, the extra
    /// ones are missed that tick.
    /// </summary>
    private Collider2D[] colliders = new Collider2D[10];
    ContactFilter2D contactFilter2D;

    UnitAvatar owner;

    void Awake()
    {
        // Zero scale hides the visuals until OnStartClient scales them up for the owner or for
        // everyone.
        headAnimator.transform.localScale = new Vector3(0f, 0f, 0f);
        bodyAnimator.transform.localScale = new Vector3(0f, 0f, 0f);

        // Triggers are included, so trigger colliders on the combat layer mask count as overlaps.
        contactFilter2D = new ContactFilter2D()
        {
            useLayerMask = true,
            layerMask = CombatManager.Topdown1FLayerMask,
            useTriggers = true
        };
    }

    void Start()
    {
        // IDLE waits for firing, FIRE moves to LOOP when its clip ends (the end flag), and LOOP
        // holds until fireState reaches 2.
        List<FSMTransitionMetadata> t = new List<FSMTransitionMetadata>
        {
            new FSMTransitionMetadata("IDLE", "FIRE", new FSMTransitionCriteria(() => { return fireState > 0; }), false),
            new FSMTransitionMetadata("FIRE", "LOOP", new FSMTransitionCriteria(() => { return true; }), true),
            new FSMTransitionMetadata("LOOP", "END", new FSMTransitionCriteria(() => { return fireState > 1; }), false)
        };

        headAnimator.SetTransition(t);
        bodyAnimator.SetTransition(t);
    }

    void Update()
    {
        if (isClient)
        {
            // Reapplied every frame, so the body sprite's height stays at 30 whatever else changes
            // it.
            bodySpriteRenderer.size = new Vector2(bodySpriteRenderer.size.x, 30f);
        }

        if (isServer)
        {
            if (fireState == 0)
            {
                if (fireTimerOnServer.Update(Time.deltaTime))
                {
                    fireState = 1;
                }
            }
            else if (fireState == 1)
            {
                // Damage lands once per 0.22 s collidionTimer tick rather than every frame, for as
                // long as state 1 lasts.
                if (collidionTimer.Update(Time.deltaTime))
                {
                    int count = boxCollider2D.Overlap(contactFilter2D, colliders);

                    for (int i = 0; i < count; i++)
                    {
                        Collider2D c = colliders[i];
                        if (c != null)
                        {
                            if (c.TryGetComponent<Hitbox>(out Hitbox hitbox))
                            {
                                CombatBehaviour combatBehaviour = hitbox.GetCombatBehaviour();

                                if (combatBehaviour)
                                {
                                    // Without forAllPlayer, only combat behaviours owned by the
                                    // same client connection as this laser are hit.
                                    if (forAllPlayer || combatBehaviour.connectionToClient == connectionToClient)
                                    {
                                        DamageInstance damageInstance = DamageInstance.GetDamage(owner, "DarknessLaser", hitbox.transform.position, uint.MaxValue, damage, EDamageType.Projectile, EDamageFromType.DirectAttack, attackDirection, 0);
                                        combatBehaviour.ApplyDamage(damageInstance);
                                    }
                                }
                            }
                        }
                    }
                }

                if (fireEndTimerOnServer.Update(Time.deltaTime))
                {
                    fireState = 2;
                }
            }
            else if (fireState == 2)
            {
                // The ending phase reuses the firing timer at five times the frame time before the
                // object is removed.
                if (fireEndTimerOnServer.Update(Time.deltaTime * 5f))
                {
                    NetworkServer.Destroy(gameObject);
                }
            }
        }
    }


    /// <summary>
    /// Server-side setup: the angle is both synced for clients and turned into the damage
    /// direction, and fireState is reset so the timeline starts from waiting.
    /// </summary>
    public void Initialize(UnitAvatar owner, float damage, float angle, float waitTime)
    {
        this.owner = owner;
        this.damage = damage;
        syncAngle = angle;
        attackDirection = BratavexUtility.GetVector2FromAngle(angle);

        fireTimerOnServer.time = waitTime;
        fireState = 0;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();

        // Rotation is applied only once, here, so any change to syncAngle after the client starts
        // is not shown.
        headAnimator.transform.eulerAngles = new Vector3(0f, 0f, syncAngle);
        bodyAnimator.transform.eulerAngles = new Vector3(0f, 0f, syncAngle);
        boxCollider2D.transform.eulerAngles = new Vector3(0f, 0f, syncAngle);

        if (isOwned || forAllPlayer)
        {
            headAnimator.transform.localScale = new Vector3(1f, 1f, 1f);
            bodyAnimator.transform.localScale = new Vector3(1f, 1f, 1f);
        }
    }

    /// <summary>
    /// SyncVar hook that runs when fireState changes on a client; only the switch to firing plays
    /// the sound.
    /// </summary>
    private void OnFireStateChanged(int oldState, int newState)
    {
        if(newState == 1)
        {
            if(laserSoundEvent)
            {
                laserSoundEvent.Play();
            }
        }
    }
}
