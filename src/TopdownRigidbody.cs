using System;
using System.Runtime.InteropServices;
using Mirror;
using UnityEngine;

/// <summary>
/// A unit's own top-down movement. The transform moves on the ground plane; YPosition is the
/// height above it, pulled down by gravity (25 units/s² times gravityScale) unless the unit flies.
/// Each frame, on the peer that owns the unit's movement, the body applies what was asked of it:
/// the moves requested this frame (RequestMove), the external force (knockback, decaying) and the
/// timed push force, swept against the blocking colliders (collisions tells what stopped it),
/// then kept inside the active prevent areas. A grounded body that ends up over a pit starts pit
/// falling; the avatar resolves the fall and teleports it back to LastGroundedPosition.
/// </summary>
public class TopdownRigidbody : NetworkBehaviour
{
    public enum EHiddenType
    {
        None = 0,
        Ghost = 1,
        Corpse = 2,
    }

    /// <summary>What the last frame's sweep ran into, on each side.</summary>
    public struct CollisionInfo
    {
        public bool above;
        public bool below;
        public bool left;
        public bool right;
        // Layer of the last collider hit, -1 when nothing was hit.
        public int collisionLayer;

        public void Reset()
        {
            above = false;
            below = false;
            left = false;
            right = false;
            collisionLayer = -1;
        }
    }

    public const float Gravity = 25f;
    public const int PreventAreaCount = 5;
    private const float SkinWidth = 0.015f;
    // External force lost per second while it may decay (grounded, or airborne with control).
    private const float ExternalForceFriction = 8f;
    // Height change per second of a flying body moving to its flying height.
    private const float FlySpeed = 4f;

    private static RaycastHit2D[] castResults;
    private static Collider2D[] pointResults;

    [Header("Movement")]
    [SerializeField]
    private Collider2D movementCollider;
    public float mass = 1f;
    public float gravityScale = 1f;
    public bool canMoveThroughTileLayer;

    [Header("Flying")]
    public float flyTargetHeight = 1.5f;
    public float flySpeedMultiplier = 1f;

    [Header("Height")]
    [Tooltip("Child lifted by YPosition (the body sprite); left empty, nothing is lifted.")]
    public Transform heightTransform;

    [Header("Rendering")]
    public float baseAlpha = 1f;

    // While positive, an airborne body's external force decays as on the ground (flying units,
    // jumping bosses), so it can be stopped or steered in the air.
    [SyncVar]
    public int externalForceAirborneControl;

    public int NetworkexternalForceAirborneControl
    {
        get => externalForceAirborneControl;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref externalForceAirborneControl, 1uL, null);
    }

    // While positive, external and push forces do not move the body.
    [NonSerialized]
    public int externalForceImmobilize;

    [Header("Prevent Areas")]
    public bool[] isPreventPosition = new bool[PreventAreaCount];
    public Vector2[] preventAreaBottomLeft = new Vector2[PreventAreaCount];
    public Vector2[] preventAreaTopRight = new Vector2[PreventAreaCount];

    // The intersection of the active prevent areas, kept up to date by PreventPosition.
    [NonSerialized] public bool calculatedPreventActivation;
    [NonSerialized] public Vector2 calculatedPreventBottomLeft;
    [NonSerialized] public Vector2 calculatedPreventTopRight;

    [NonSerialized] public CollisionInfo collisions;

    public PreventPositionServer preventPositionServer { get; private set; }

    /// <summary>Raised on the movement owner when the body starts falling into a pit.</summary>
    public event Action OnBeginFallingAuthority;

    private NetworkTransformBase networkTransform;
    private EHiddenType currentHiddenType = EHiddenType.None;
    private int[] defaultLayers;
    private GameObject[] layerObjects;

    private float direction = 1f;
    private float yPosition;
    private float gravityVelocity;
    private bool isFlying;
    private bool isFlyingBlocked;
    private bool isPitFalling;
    private Vector2 requestedMove;
    private Vector2 externalForce;
    private Vector2 pushForce;
    private float pushTime;
    private Vector3 lastGroundedPosition;

    public Collider2D MovementCollider => movementCollider;

    /// <summary>Facing: 1 right, -1 left. Setting it mirrors the unit (the sign of its x scale).</summary>
    public float Direction
    {
        get => direction;
        set
        {
            if (Mathf.Abs(value) < 0.0001f)
            {
                return;
            }

            direction = Mathf.Sign(value);
            Vector3 scale = transform.localScale;
            scale.x = Mathf.Abs(scale.x) * direction;
            transform.localScale = scale;
        }
    }

    /// <summary>Height above the ground.</summary>
    public float YPosition
    {
        get => yPosition;
        set
        {
            yPosition = value;
            ApplyHeight();
        }
    }

    public float GravityVelocity => gravityVelocity;

    public bool IsFlying => isFlying && !isFlyingBlocked;

    public bool IsGrounded => !IsFlying && !isPitFalling && yPosition <= 0f && gravityVelocity <= 0f;

    public bool IsPitFalling => isPitFalling;

    public Vector3 LastGroundedPosition => lastGroundedPosition;

    public EHiddenType hiddenType
    {
        get => currentHiddenType;
        set
        {
            if (currentHiddenType == value)
            {
                return;
            }
            currentHiddenType = value;
            ApplyHiddenLayer();
        }
    }

    /// <summary>True on the peer that simulates this body: the owning client for client-driven units, else the server.</summary>
    public bool HasMoveAuthority
    {
        get
        {
            if (netIdentity == null)
            {
                return true;
            }

            if (networkTransform && networkTransform.syncDirection == SyncDirection.ClientToServer)
            {
                return isOwned;
            }

            return isServer;
        }
    }

    #region Static

    public static void Initialize()
    {
        castResults = new RaycastHit2D[16];
        pointResults = new Collider2D[8];
    }

    public static void Destroy()
    {
        castResults = null;
        pointResults = null;
    }

    #endregion

    #region Unity

    private void Awake()
    {
        if (castResults == null)
        {
            Initialize();
        }

        if (!movementCollider)
        {
            // The feet collider: the first solid one on the unit's own object.
            foreach (Collider2D c in GetComponents<Collider2D>())
            {
                if (!c.isTrigger)
                {
                    movementCollider = c;
                    break;
                }
            }
        }

        preventPositionServer = GetComponent<PreventPositionServer>();
        networkTransform = GetComponent<NetworkTransformBase>();

        direction = transform.localScale.x < 0f ? -1f : 1f;
        lastGroundedPosition = transform.position;
        collisions.Reset();

        Transform[] children = GetComponentsInChildren<Transform>(true);
        layerObjects = new GameObject[children.Length];
        defaultLayers = new int[children.Length];
        for (int i = 0; i < children.Length; i++)
        {
            layerObjects[i] = children[i].gameObject;
            defaultLayers[i] = children[i].gameObject.layer;
        }
    }

    private void OnEnable()
    {
        TopdownSpatialHash.UpdateBody(this);
    }

    private void OnDisable()
    {
        TopdownSpatialHash.Remove(this);
    }

    private void LateUpdate()
    {
        if (HasMoveAuthority)
        {
            Simulate(Time.deltaTime);
        }
        else if (isServer)
        {
            // A client-moved body the server lifts (a hit's knock-up) lands on the server too, which waits for it.
            UpdateHeight(Time.deltaTime);
        }

        requestedMove = Vector2.zero;
        TopdownSpatialHash.UpdateBody(this);
    }

    #endregion

    #region Movement requests

    /// <summary>Moves the body this frame by the given displacement (not a velocity).</summary>
    public void RequestMove(Vector2 delta)
    {
        requestedMove += delta;
    }

    public float GetMass()
    {
        return Mathf.Max(mass, 0.01f);
    }

    /// <summary>
    /// Sets the external force (a velocity that dies down), e.g. a knockback. With additive the
    /// force is added to the one already acting.
    /// </summary>
    public void SetExternalForce(Vector2 force, bool additive = false)
    {
        externalForce = additive ? externalForce + force : force;
    }

    /// <summary>Pushes the body with a constant velocity for the given time.</summary>
    public void SetPushForce(Vector2 force, float time)
    {
        pushForce = force;
        pushTime = time;
    }

    /// <summary>Sets the vertical speed, e.g. a jump or a knock-up when positive.</summary>
    public void SetGravityVelocity(float velocity)
    {
        gravityVelocity = velocity;
    }

    public void SetGravityScale(float scale)
    {
        gravityScale = scale;
    }

    public void SetGravityVelocityAndScale(float velocity, float scale)
    {
        gravityVelocity = velocity;
        gravityScale = scale;
    }

    /// <summary>A flying body rises to flyTargetHeight and stays there, ignoring gravity and pits.</summary>
    public void SetFlyState(bool isFlying)
    {
        this.isFlying = isFlying;
        if (isFlying)
        {
            gravityVelocity = 0f;
        }
    }

    /// <summary>While blocked, a flying body falls like any other (e.g. while it reels from a hit).</summary>
    public void SetBlockFlying(bool block)
    {
        isFlyingBlocked = block;
    }

    #endregion

    #region Prevent areas

    /// <summary>Keeps the body inside the box from bottomLeft to topRight, in the given slot.</summary>
    public void PreventPosition(int index, Vector2 bottomLeft, Vector2 topRight)
    {
        if (index < 0 || index >= PreventAreaCount)
        {
            return;
        }

        isPreventPosition[index] = true;
        preventAreaBottomLeft[index] = Vector2.Min(bottomLeft, topRight);
        preventAreaTopRight[index] = Vector2.Max(bottomLeft, topRight);
        CalculatePreventArea();
    }

    public void ResetPreventPosition(int index)
    {
        if (index < 0 || index >= PreventAreaCount)
        {
            return;
        }

        isPreventPosition[index] = false;
        CalculatePreventArea();
    }

    private void CalculatePreventArea()
    {
        calculatedPreventActivation = false;
        calculatedPreventBottomLeft = new Vector2(float.MinValue, float.MinValue);
        calculatedPreventTopRight = new Vector2(float.MaxValue, float.MaxValue);

        for (int i = 0; i < PreventAreaCount; i++)
        {
            if (!isPreventPosition[i])
            {
                continue;
            }

            calculatedPreventActivation = true;
            calculatedPreventBottomLeft = Vector2.Max(calculatedPreventBottomLeft, preventAreaBottomLeft[i]);
            calculatedPreventTopRight = Vector2.Min(calculatedPreventTopRight, preventAreaTopRight[i]);
        }

        if (!calculatedPreventActivation)
        {
            calculatedPreventBottomLeft = Vector2.zero;
            calculatedPreventTopRight = Vector2.zero;
        }
        else if (calculatedPreventTopRight.x < calculatedPreventBottomLeft.x || calculatedPreventTopRight.y < calculatedPreventBottomLeft.y)
        {
            // Areas that do not meet: the last one set wins.
            calculatedPreventTopRight = Vector2.Max(calculatedPreventTopRight, calculatedPreventBottomLeft);
        }
    }

    #endregion

    #region Simulation

    private void Simulate(float deltaTime)
    {
        if (deltaTime <= 0f)
        {
            return;
        }

        collisions.Reset();

        if (isPitFalling)
        {
            UpdatePitFalling(deltaTime);
            return;
        }

        UpdateHeight(deltaTime);

        bool airborne = !IsGrounded;
        bool immobilized = externalForceImmobilize > 0;

        // Own movement: blocked by walls, cliffs and pits on the ground, by walls alone in the air.
        Move(requestedMove, airborne ? AirMask() : GroundMask());

        // External and push forces can shove a grounded body over a pit edge.
        Vector2 forceMove = Vector2.zero;
        if (!immobilized)
        {
            forceMove += externalForce * deltaTime;
            if (pushTime > 0f)
            {
                forceMove += pushForce * deltaTime;
            }
        }
        Move(forceMove, airborne ? AirMask() : ForceMask());

        if (pushTime > 0f)
        {
            pushTime -= deltaTime;
        }

        if (!airborne || externalForceAirborneControl > 0)
        {
            externalForce = Vector2.MoveTowards(externalForce, Vector2.zero, ExternalForceFriction * deltaTime * Mathf.Max(1f, externalForce.magnitude));
        }

        ClampToPreventArea();

        if (IsGrounded)
        {
            if (IsOverPit())
            {
                BeginPitFalling();
            }
            else
            {
                lastGroundedPosition = transform.position;
            }
        }
    }

    private void UpdateHeight(float deltaTime)
    {
        // The game lifts a body by its transform's z (a boss placed in the air to fall or hover):
        // that z is its height.
        if (transform.position.z > 0f)
        {
            yPosition = transform.position.z;
            transform.position = new Vector3(transform.position.x, transform.position.y, 0f);
        }

        if (IsFlying)
        {
            float speed = FlySpeed * flySpeedMultiplier * deltaTime;
            yPosition = Mathf.MoveTowards(yPosition, flyTargetHeight, speed);
            gravityVelocity = 0f;
        }
        else if (yPosition > 0f || gravityVelocity > 0f)
        {
            gravityVelocity -= Gravity * gravityScale * deltaTime;
            yPosition += gravityVelocity * deltaTime;
            if (yPosition <= 0f)
            {
                yPosition = 0f;
                gravityVelocity = 0f;
            }
        }
        else
        {
            yPosition = 0f;
            gravityVelocity = 0f;
        }

        ApplyHeight();
    }

    private void UpdatePitFalling(float deltaTime)
    {
        // Back on solid ground (the avatar teleported it out): the fall is over.
        if (!IsOverPit())
        {
            isPitFalling = false;
            yPosition = 0f;
            gravityVelocity = 0f;
            ApplyHeight();
            return;
        }

        gravityVelocity -= Gravity * Mathf.Max(gravityScale, 1f) * deltaTime;
        yPosition += gravityVelocity * deltaTime;
        ApplyHeight();
    }

    private void BeginPitFalling()
    {
        isPitFalling = true;
        externalForce = Vector2.zero;
        pushTime = 0f;
        gravityVelocity = 0f;
        OnBeginFallingAuthority?.Invoke();
    }

    private bool IsOverPit()
    {
        int pitMask = LayerMask.GetMask("Pit", "Pit_Water");
        ContactFilter2D filter = new ContactFilter2D();
        filter.useTriggers = true;
        filter.SetLayerMask(pitMask);
        return Physics2D.OverlapPoint(transform.position, filter, pointResults) > 0;
    }

    private int GroundMask()
    {
        int mask = LayerMask.GetMask("Tile", "Cliff", "Pit", "Pit_Water", "Blockable");
        return canMoveThroughTileLayer ? mask & ~LayerMask.GetMask("Tile") : mask;
    }

    private int ForceMask()
    {
        int mask = LayerMask.GetMask("Tile", "Cliff", "Blockable");
        return canMoveThroughTileLayer ? mask & ~LayerMask.GetMask("Tile") : mask;
    }

    private int AirMask()
    {
        int mask = LayerMask.GetMask("Tile", "Blockable");
        return canMoveThroughTileLayer ? mask & ~LayerMask.GetMask("Tile") : mask;
    }

    // Moves along x, then along y, each stopped short of the first blocking collider.
    private void Move(Vector2 delta, int blockingMask)
    {
        if (delta.sqrMagnitude < 1E-12f)
        {
            return;
        }

        Vector3 position = transform.position;

        if (Mathf.Abs(delta.x) > 0f)
        {
            float dx = Sweep(new Vector2(Mathf.Sign(delta.x), 0f), Mathf.Abs(delta.x), blockingMask, out bool hit, out int layer);
            if (hit)
            {
                if (delta.x > 0f) collisions.right = true;
                else collisions.left = true;
                collisions.collisionLayer = layer;
            }
            position.x += Mathf.Sign(delta.x) * dx;
            transform.position = position;
        }

        if (Mathf.Abs(delta.y) > 0f)
        {
            float dy = Sweep(new Vector2(0f, Mathf.Sign(delta.y)), Mathf.Abs(delta.y), blockingMask, out bool hit, out int layer);
            if (hit)
            {
                if (delta.y > 0f) collisions.above = true;
                else collisions.below = true;
                collisions.collisionLayer = layer;
            }
            position.y += Mathf.Sign(delta.y) * dy;
            transform.position = position;
        }
    }

    // How far the movement collider can travel along dir, up to distance.
    private float Sweep(Vector2 dir, float distance, int blockingMask, out bool hit, out int layer)
    {
        hit = false;
        layer = -1;

        if (!movementCollider || !movementCollider.enabled || !movementCollider.gameObject.activeInHierarchy)
        {
            return distance;
        }

        ContactFilter2D filter = new ContactFilter2D();
        filter.useTriggers = false;
        filter.SetLayerMask(blockingMask);

        int count = movementCollider.Cast(dir, filter, castResults, distance + SkinWidth);
        float allowed = distance;
        for (int i = 0; i < count; i++)
        {
            RaycastHit2D h = castResults[i];
            if (!h.collider || h.collider.transform.IsChildOf(transform))
            {
                continue;
            }

            // Already touching: only a move into the collider is stopped, a move away is free.
            if (h.distance <= 0f && Vector2.Dot(h.normal, dir) >= 0f)
            {
                continue;
            }

            float free = Mathf.Max(0f, h.distance - SkinWidth);
            if (free < allowed)
            {
                allowed = free;
                hit = true;
                layer = h.collider.gameObject.layer;
            }
        }

        return allowed;
    }

    private void ClampToPreventArea()
    {
        if (!calculatedPreventActivation)
        {
            return;
        }

        Vector3 position = transform.position;
        position.x = Mathf.Clamp(position.x, calculatedPreventBottomLeft.x, calculatedPreventTopRight.x);
        position.y = Mathf.Clamp(position.y, calculatedPreventBottomLeft.y, calculatedPreventTopRight.y);
        transform.position = position;
    }

    private void ApplyHeight()
    {
        if (heightTransform)
        {
            Vector3 local = heightTransform.localPosition;
            local.y = yPosition;
            heightTransform.localPosition = local;
        }
    }

    // Ghost and corpse bodies move to their own layer so world queries no longer find them.
    private void ApplyHiddenLayer()
    {
        if (layerObjects == null)
        {
            return;
        }

        int worldLayers = LayerMask.GetMask("TopdownWorld_1F", "TopdownWorld_1.5F", "TopdownWorld_2F", "TopdownWorld_2.5F", "TopdownWorld_3F");
        int hiddenLayer = currentHiddenType == EHiddenType.Ghost ? LayerMask.NameToLayer("TopdownWorld_Hidden") : LayerMask.NameToLayer("TopdownWorld_Corpse");

        for (int i = 0; i < layerObjects.Length; i++)
        {
            if (!layerObjects[i] || (worldLayers & (1 << defaultLayers[i])) == 0)
            {
                continue;
            }

            layerObjects[i].layer = currentHiddenType == EHiddenType.None ? defaultLayers[i] : hiddenLayer;
        }
    }

    #endregion

    public override bool Weaved() => true;
}
