/*
 * Drives a ring of pillar objects for a boss attack. Awake clones pillarOrigin into an evenly
 * spaced ring. Each frame, Update moves the ring's centre toward a tracked Transform or point
 * (server only), eases the radius toward a target, spins the ring, repositions every pillar and
 * spawns trail effects on an interval. SetTargetAndRadius retargets the ring and restarts the
 * radius transition on the server and on clients. EndRequest freezes the motion and lets each
 * pillar's animator run to its exit state, after which the server destroys the object once.
 */
using Mirror;
using UnityEngine;
using System.Collections.Generic;

public class QQQBossBlueAttackCircle : NetworkBehaviour
{
    [Header("Target")]
    [SyncVar] public Transform trackingTarget;
    /// <summary>
    /// Fixed point to follow when no Transform is tracked; it is read only while
    /// useTrackingPosition is true.
    /// </summary>
    private Vector2 trackingPosition = Vector2.zero;
    private bool useTrackingPosition = false;
    public float circleMaxMoveSpeed = 15f;
    /// <summary>
    /// Current approach speed; it ramps toward circleMaxMoveSpeed and is never reset, so later
    /// retargets start at the speed already reached.
    /// </summary>
    private float circleMoveSpeed = 0f;

    [Header("Pillars")]
    public Transform pillarOrigin;
    public float pillarStartRadius = 20;
    public int pillarCount = 30;

    public float pillarChangeGlobalAngleSpeed = 360;

    private float pillarGlobalAngleSpeed = 0;
    private float pillarRadius = 0;
    private float startRadius = 0;
    /// <summary>
    /// Radius transition state: pillarRadius goes from startRadius to targetRadius over
    /// targetRadiusChangeTime seconds, with radiusChangeTimer as the elapsed time.
    /// </summary>
    [SyncVar] private float targetRadius = 5;
    [SyncVar] private float targetRadiusChangeTime = 1;
    private float radiusChangeTimer = 0;
    private float pillarGlobalAngle = 0;

    private List<Transform> pillars = new List<Transform>();
    private List<Animator2D_Basic> pillarAnimators = new List<Animator2D_Basic>();

    [Header("FX")]
    public GameObject pillarTrailFxPrefab;
    public Timer pillarTrailFxCreateInterval = new Timer(0.1f);

    [SyncVar(hook = nameof(OnEndRequestChanged))] public bool endRequest;

    private bool destroyRequested = false;

    /// <summary>
    /// Spawns one trail burst at every pillar when endRequest turns true on a peer.
    /// </summary>
    private void OnEndRequestChanged(bool oldValue, bool newValue)
    {
        if (newValue)
        {
            CreatePillarTrailFx();
        }
    }

    private void Awake()
    {
        pillarRadius = pillarStartRadius;
        startRadius = pillarStartRadius;

        if (pillarOrigin && pillarCount > 0)
        {
            for (int i = 0; i < pillarCount; i++)
            {
                // Evenly spaced start angles: 30 pillars sit 12 degrees apart, all at
                // pillarStartRadius around this object.
                float angle = 360f / pillarCount * i;
                float x = Mathf.Cos(angle * Mathf.Deg2Rad) * pillarStartRadius;
                float y = Mathf.Sin(angle * Mathf.Deg2Rad) * pillarStartRadius;

                Transform pillar = Instantiate(pillarOrigin, transform.position + new Vector3(x, y, 0f), Quaternion.identity, transform);
                pillar.gameObject.SetActive(true);
                pillars.Add(pillar);

                Animator2D_Basic animator = pillar.GetComponent<Animator2D_Basic>();
                if (animator)
                {
                    pillarAnimators.Add(animator);
                }
            }
        }
    }

    private void Start()
    {
        // Each pillar animator idles, cycles until endRequest turns true, plays its end state and
        // then exits; the exit callback is what destroys this object.
        List<FSMTransitionMetadata> metadata = new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "CYCLE", new FSMTransitionCriteria(() => true), activateOnEnd: true),
            new FSMTransitionMetadata("CYCLE", "END", new FSMTransitionCriteria(() => endRequest), activateOnEnd: false),
            new FSMTransitionMetadata("END", "EXIT", new FSMTransitionCriteria(() => true), activateOnEnd: true),
        };

        foreach (var animator in pillarAnimators)
        {
            if (animator)
            {
                animator.SetTransition(metadata);
                animator.onExit += DestroyAfterEnd;
            }
        }
    }

    private void OnDestroy()
    {
        // Unsubscribes from each animator so that no exit callback reaches a destroyed object.
        foreach (var animator in pillarAnimators)
        {
            if (animator)
            {
                animator.onExit -= DestroyAfterEnd;
            }
        }
    }

    private void Update()
    {
        // After EndRequest the ring stops moving, resizing and spinning, so the pillars play their
        // end state in place.
        if (endRequest || pillars.Count == 0)
        {
            return;
        }

        if (isServer && TryGetTrackingPosition(out Vector2 targetPosition))
        {
            // Speed rises by maxMoveSpeed per second, so it reaches the cap after one second: with
            // a cap of 15 it is 7.5 after half a second.
            float maxMoveSpeed = Mathf.Max(0f, circleMaxMoveSpeed);
            circleMoveSpeed = Mathf.MoveTowards(circleMoveSpeed, maxMoveSpeed, maxMoveSpeed * Time.deltaTime);

            transform.position = Vector3.MoveTowards(
                transform.position,
                new Vector3(targetPosition.x, targetPosition.y, transform.position.z),
                circleMoveSpeed * Time.deltaTime);
        }

        // A zero change time snaps the radius; otherwise it lerps, so going from 20 to 5 over 1
        // second gives 12.5 at 0.5 seconds.
        if (targetRadiusChangeTime <= 0f)
        {
            pillarRadius = targetRadius;
        }
        else
        {
            radiusChangeTimer = Mathf.Min(radiusChangeTimer + Time.deltaTime, targetRadiusChangeTime);
            pillarRadius = Mathf.Lerp(startRadius, targetRadius, radiusChangeTimer / targetRadiusChangeTime);
        }

        // The spin accelerates by the absolute target speed per second, so it reaches
        // pillarChangeGlobalAngleSpeed after one second whatever its sign.
        pillarGlobalAngleSpeed = Mathf.MoveTowards(pillarGlobalAngleSpeed, pillarChangeGlobalAngleSpeed, Mathf.Abs(pillarChangeGlobalAngleSpeed) * Time.deltaTime);
        pillarGlobalAngle += pillarGlobalAngleSpeed * Time.deltaTime;

        // Radius and spin run on every peer, while the centre position only moves on the server.
        UpdatePillarPositions();

        if (pillarTrailFxPrefab && pillarTrailFxCreateInterval.Update(Time.deltaTime))
        {
            CreatePillarTrailFx();
        }
    }

    private void CreatePillarTrailFx()
    {
        for (int i = 0; i < pillars.Count; i++)
        {
            Transform pillar = pillars[i];
            if (pillar)
            {
                SpriteFx.Pool.Spawn(pillarTrailFxPrefab, pillar.position, null);
            }
        }
    }

    private void UpdatePillarPositions()
    {
        // Slots are spread over the current list count; a destroyed pillar leaves its slot empty
        // instead of shifting the others.
        float angleWidth = 360f / pillars.Count;
        for (int i = 0; i < pillars.Count; i++)
        {
            Transform pillar = pillars[i];
            if (pillar)
            {
                float angle = (angleWidth * i + pillarGlobalAngle) * Mathf.Deg2Rad;
                float x = Mathf.Cos(angle) * pillarRadius;
                float y = Mathf.Sin(angle) * pillarRadius;
                pillar.position = transform.position + new Vector3(x, y, 0f);
            }
        }
    }

    public void SetTargetAndRadius(Transform target, float radius, float radiusChangeTime)
    {
        // Tracking a Transform clears the fixed-point mode and the Vector2 overload does the
        // opposite; TryGetTrackingPosition gives the Transform precedence.
        trackingTarget = target;
        useTrackingPosition = false;
        SetRadiusChange(radius, radiusChangeTime);

        if (isServer)
        {
            // Clients restart the radius transition from their own current radius, so each peer
            // eases on its own.
            RpcSetRadiusChange(radius, radiusChangeTime);
        }

        endRequest = false;
    }

    public void SetTargetAndRadius(Vector2 targetPosition, float radius, float radiusChangeTime)
    {
        trackingTarget = null;
        trackingPosition = targetPosition;
        useTrackingPosition = true;
        SetRadiusChange(radius, radiusChangeTime);

        if (isServer)
        {
            RpcSetRadiusChange(radius, radiusChangeTime);
        }

        endRequest = false;
    }

    private bool TryGetTrackingPosition(out Vector2 targetPosition)
    {
        if (trackingTarget)
        {
            targetPosition = trackingTarget.position;
            return true;
        }

        if (useTrackingPosition)
        {
            targetPosition = trackingPosition;
            return true;
        }

        // Returning false leaves the circle's centre where it is.
        targetPosition = Vector2.zero;
        return false;
    }

    [ClientRpc]
    private void RpcSetRadiusChange(float radius, float radiusChangeTime)
    {
        SetRadiusChange(radius, radiusChangeTime);
    }

    private void SetRadiusChange(float radius, float radiusChangeTime)
    {
        // Starting from the current radius keeps a transition that interrupts another one
        // continuous; negative times clamp to 0, which makes Update snap.
        startRadius = pillarRadius;
        targetRadius = radius;
        targetRadiusChangeTime = Mathf.Max(0f, radiusChangeTime);
        radiusChangeTimer = 0f;
    }

    public void EndRequest()
    {
        endRequest = true;

        // With no pillar animators, no onExit would ever fire, so the server destroys the object
        // right away.
        if (pillarAnimators.Count == 0)
        {
            DestroyAfterEnd();
        }
    }

    private void DestroyAfterEnd()
    {
        if (!isServer)
        {
            return;
        }

        // Every pillar animator calls this on exit, so with 30 pillars it can run 30 times; this
        // flag lets only the first call destroy the object.
        if (destroyRequested)
        {
            return;
        }

        destroyRequested = true;
        NetworkServer.Destroy(gameObject);
    }
}
