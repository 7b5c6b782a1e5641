/*
 * Moves a saw blade along a looping path and damages hitboxes in a circle at fixed intervals while
 * the blade is raised. All motion and damage run in the server's Update. The blade body's local
 * height rises toward floatingTargetHeight while the trap is available and peace mode is off, and
 * falls otherwise. Travel speed scales with that height, so a lowered blade stands still.
 * Successful hits send a client call that plays an impact sound. Export and Import save and load
 * the speed and path offsets as XML.
 */
using FMOD.Studio;
using FMODUnity;
using Mirror;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using UnityEngine;
using System.Runtime.InteropServices;

public class Trap_Sawblade : NetworkBehaviour, IXml, ITrap
{
    /// <summary>
    /// Changed on the server and synced to clients. The hook runs when the value changes and plays
    /// the active sound only on a change to true.
    /// </summary>
    [SyncVar(hook = "HookValue")]
    public bool isAvailable = false;

    /// <summary>
    /// Writes made through this property go through Mirror's sync-var setter with dirty bit 1 and
    /// HookValue as the hook.
    /// </summary>
    public bool NetworkisAvailable
    {
        get => isAvailable;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isAvailable, 1uL, HookValue);
    }

    /// <summary>
    /// These offsets are read only in OnStartServer. Changing them after the server starts does not
    /// change the path.
    /// </summary>
    public Vector3[] points = new Vector3[]
    {
        new Vector3(0,4,0), // 상대 좌표
        new Vector3(4,4,0), // 상대 좌표
        new Vector3(4,0,0), // 상대 좌표
    };
    /// <summary>
    /// World waypoints, filled once on the server: the start position first, then start plus each
    /// offset. With the default offsets the blade visits start, +(0,4), +(4,4), +(4,0) and then
    /// returns to start.
    /// </summary>
    public List<Vector3> actualPoints = new List<Vector3>();
    public float speed = 3.25f;
    /// <summary>
    /// Index of the waypoint being approached. It wraps modulo actualPoints.Count, so the path
    /// loops.
    /// </summary>
    private int currentPointIndex;
    public StudioEventEmitter activeSoundEvent;
    public EventReference attackSucceededSoundEvent;

    [Header("Attack")]
    public Vector2 offset = new Vector2(0, 0);
    public float attackRadius = 0.6f;
    public float damage = 10;

    public float attackDelay = 1;
    /// <summary>
    /// Counts up only while the blade is floating, and returns to 0 after every overlap check,
    /// whether or not anything was hit.
    /// </summary>
    private float attackTimer = 0;
    /// <summary>
    /// Static, so every sawblade reuses the same ten-slot result buffer. Each query fills it and
    /// reads it within the same Update.
    /// </summary>
    private static Collider2D[] colliders = new Collider2D[10];

    [Header("Sawblade")]
    public GameObject sawbladeBody;
    public Animator2D_SpriteRenderer sawbladeAnimator;
    public float speedMultiplier = 1;

    // Server only..
    private bool isFloating = false;
    /// <summary>
    /// Local body height the blade hovers at. It is also the divisor that turns the current height
    /// into a travel-speed fraction.
    /// </summary>
    public float floatingTargetHeight = 1.25f;
    public float floatingMultiplier = 2;
    /// <summary>
    /// Vertical speed of the body in units per second, applied to the local y at the end of each
    /// Update.
    /// </summary>
    private float velocity = 0;

    public void SetAvailable(bool active)
    {
        isAvailable = active;
    }
    void HookValue(bool oldValue, bool newValue)
    {
        if (newValue && activeSoundEvent != null) activeSoundEvent.Play();
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position + (Vector3)offset, attackRadius);

        for(int i = 0; i < points.Length; ++i)
        {
            Gizmos.DrawWireSphere(transform.position + points[i] + (Vector3)offset, attackRadius);
        }
    }

    void Start()
    {
        sawbladeAnimator.SetTransition(new()
        {
            new FSMTransitionMetadata("IDLE", "ACTIVE", new FSMTransitionCriteria(() =>
            {
                return isAvailable;
            })),
            new FSMTransitionMetadata("ACTIVE", "IDLE", new FSMTransitionCriteria(() =>
            {
                return !isAvailable;
            })),
        });
    }

    public override void OnStartServer()
    {
        base.OnStartServer();

        actualPoints.Add(transform.position);
        foreach(var point in points)
        {
            actualPoints.Add(transform.position + point);
        }
    }

    void Update()
    {
        if(isServer)
        {
            // The body's local y is the blade's hover height. The trap's own transform carries
            // only the travel along the path.
            Vector3 body = sawbladeBody.transform.localPosition;
            float bodyValue = body.y;

            // While unavailable or in peace mode, the blade sinks and no attack checks run, even
            // if isFloating is still true.
            if(!isAvailable || CombatManager.Instance.PeaceMode)
            {
                if(bodyValue > 0)
                {
                    // Gravity-like fall: with floatingMultiplier 2, velocity drops by 50 units/s
                    // every second until the height reaches 0.
                    velocity += (-25) * floatingMultiplier * Time.deltaTime;
                }
                else
                {
                    // At or below the ground, motion stops and the floating state clears, so
                    // attacks need a new rise first.
                    isFloating = false;
                    velocity = 0;
                }
            }
            else
            {
                // Proportional rise: at height 0.25 the velocity is (1.25 - 0.25) * 2 = 2, and it
                // shrinks as the gap closes. Above the target the fall branch pulls the blade
                // back, so it settles around the target height.
                float heightDifference = floatingTargetHeight - bodyValue;
                if(bodyValue < floatingTargetHeight)
                {
                    velocity = heightDifference * floatingMultiplier;
                    isFloating = true;
                }
                else
                {
                    velocity += (-25) * floatingMultiplier * Time.deltaTime;
                }

                // isFloating turns true on the first rising frame and stays true while the blade
                // overshoots, so attacks keep running near the target height.
                if(isFloating == true)
                {
                    attackTimer += Time.deltaTime;
                    if(attackTimer >= attackDelay)
                    {
                        // Overlap circle centred on the trap plus offset, matching the first gizmo
                        // sphere. Only colliders with a Hitbox whose combat behaviour exists take
                        // damage.
                        int colliderCount = BratavexPhysics2D.OverlapCircle(transform.position + (Vector3)offset, attackRadius, colliders, CombatManager.Topdown1FLayerMask);
                        for(int i = 0; i < colliderCount; ++i)
                        {
                            if (colliders[i].TryGetComponent<Hitbox>(out var hitbox))
                            {
                                var combat = hitbox.GetCombatBehaviour();
                                if (combat)
                                {
                                    var calculatedDamage = damage;

                                    if(DungeonManager.Instance)
                                    {
                                        if(DungeonManager.Instance.hardModeEnvironment.TryGetValue("TRAPDAMAGE", out var value))
                                        {
                                            // The hard-mode percentage adds to the base damage.
                                            // For example, 10 with TRAPDAMAGE 50 gives 10 + 10 *
                                            // 0.5 = 15.
                                            calculatedDamage += calculatedDamage * ((value) / 100.0f);
                                        }
                                    }

                                    var damageInstance = DamageInstance.GetDamage(null, "Trap_Sawblade", transform.position, uint.MaxValue, calculatedDamage, 
                                            EDamageType.Slice, EDamageFromType.Trap, Vector2.zero, 1, 0);
                                    // The body material is read as an int before damage is
                                    // applied, and it is what the impact sound receives.
                                    var materialNumber = (int)combat.BodyMaterial;
                                    if (combat.ApplyDamage(damageInstance) == EApplyDamageResult.Success)
                                    {
                                        RpcCreateAttackSound(transform.position, materialNumber);
                                    }
                                }
                            }
                        }

                        attackTimer = 0;
                    }
                }
            }

            // Height ratio scales travel speed. At height 0.625 of 1.25 the blade moves at half
            // speed. At 0 or below it does not move.
            float speedByFloatingHeight = bodyValue / floatingTargetHeight;
            if(speedByFloatingHeight > 0)
            {
                var targetPos = actualPoints[currentPointIndex];
                var dir = (targetPos - transform.position).normalized;
                transform.position += (dir * speed * speedByFloatingHeight * Time.deltaTime);
                // A waypoint counts as reached within 0.1 units, and the next waypoint becomes the
                // target.
                if(Vector3.Distance(transform.position, targetPos) < 0.1f)
                {
                    currentPointIndex = (currentPointIndex + 1) % actualPoints.Count;
                }
            }

            // Velocity is integrated after the branches above, so this frame's height checks used
            // last frame's position.
            body.y += velocity * Time.deltaTime;
            sawbladeBody.transform.localPosition = body;
        }
    }

    /// <summary>
    /// Writes the speed and, for each offset, one element per axis named point{i}x, point{i}y and
    /// point{i}z. The count element is appended after them.
    /// </summary>
    public XElement Export()
    {
        var trapSawblade = new XElement("trapSawblade");

        var speed = new XElement("speed", this.speed);
        trapSawblade.Add(speed);

        var pointsCount = new XElement("pointsCount", points.Length);

        for (int i = 0; i < points.Length; ++i)
        {
            var pointX = new XElement("point"+i+"x", points[i].x);
            var pointY = new XElement("point"+i+"y", points[i].y);
            var pointZ = new XElement("point"+i+"z", points[i].z);

            trapSawblade.Add(pointX);
            trapSawblade.Add(pointY);
            trapSawblade.Add(pointZ);
        }

        trapSawblade.Add(pointsCount);

        return trapSawblade;
    }

    /// <summary>
    /// Expects the parent of a trapSawblade element. If that element is missing, nothing changes. A
    /// missing or unparsable speed keeps the current speed.
    /// </summary>
    public void Import(XElement element)
    {
        XElement trapSawblade = element.Element("trapSawblade");
        if(trapSawblade == null)
        {
            return;
        }

        XElement speed = trapSawblade.Element("speed");
        if(speed != null)
        {
            float speedValue = 0;
            if(float.TryParse(speed.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out speedValue))
            {
                this.speed = speedValue;
            }
        }

        var pointsCount = trapSawblade.Element("pointsCount");
        if(pointsCount != null)
        {
            int pointCountValue = 0;
            if(int.TryParse(pointsCount.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out pointCountValue) == false)
            {
                pointCountValue = 0;
            }
            // An unparsable count becomes 0, which leaves an empty offset array. The points are
            // replaced only when a count element exists.
            points = new Vector3[pointCountValue];

            for (int i = 0; i < points.Length; ++i)
            {
                // Each axis is parsed with the invariant culture, so "3.25" reads the same on any
                // locale. An unparsable axis becomes 0.
                var pointX = trapSawblade.Element("point" + i + "x");
                var pointY = trapSawblade.Element("point" + i + "y");
                var pointZ = trapSawblade.Element("point" + i + "z");

                float xValue = 0;
                if (float.TryParse(pointX.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out xValue) == false)
                {
                    xValue = 0;
                }

                float yValue = 0;
                if (float.TryParse(pointY.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out yValue) == false)
                {
                    yValue = 0;
                }

                float zValue = 0;
                if (float.TryParse(pointZ.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out zValue) == false)
                {
                    zValue = 0;
                }

                points[i] = new Vector3(xValue, yValue, zValue);
            }
        }
    }

    /// <summary>
    /// Runs on clients. The impact position and material come from the server, and the FMOD event
    /// uses the material as its "Material" parameter.
    /// </summary>
    [ClientRpc]
    void RpcCreateAttackSound(Vector3 position, int material)
    {
        if (attackSucceededSoundEvent.IsNull == false)
        {
            EventInstance eventInstance = RuntimeManager.CreateInstance(attackSucceededSoundEvent);
            eventInstance.setParameterByName("Material", material);
            eventInstance.set3DAttributes(position.To3DAttributes());
            eventInstance.start();
            // The instance is released right after starting, so FMOD frees it once it finishes
            // playing.
            eventInstance.release();
        }
    }
}
