/*
 * Stretches a tiled sprite between two transforms, placing it at the edge of each endpoint's
 * radius and pointing it from one to the other, and refreshes it every LateUpdate once
 * SetConnection has been called. An end is requested by the destroy flag, by PlayEnd, or when
 * either endpoint disappears. With an animator, the request drives it from IDLE or LOOP to END and
 * then EXIT, and exit destroys the object. Without an animator, the object is destroyed at once.
 */
using UnityEngine;

[RequireComponent(typeof(SpriteRenderer))]
public class ConnectedSpriteRenderer : MonoBehaviour
{
    public SpriteRenderer spriteRenderer;
    public Animator2D_SpriteRenderer animator;

    [Header("Connection")]
    public bool destroy;
    public float minLength;

    /// <summary>
    /// SpriteRenderer.size only affects the drawn sprite in Sliced or Tiled mode, and SetLength
    /// works by changing size.
    /// </summary>
    public bool forceTiledDrawMode = true;

    private Transform from;
    private Transform to;
    private float fromRadius, toRadius;

    private bool isInitialized;
    /// <summary>
    /// Latches: once set it is never cleared, so RequestEnd does its work only once.
    /// </summary>
    private bool isEndRequested;

    void Awake()
    {
        if(!spriteRenderer)
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
        }

        if(!animator)
        {
            animator = GetComponent<Animator2D_SpriteRenderer>();
        }

        if(forceTiledDrawMode && spriteRenderer)
        {
            spriteRenderer.drawMode = SpriteDrawMode.Tiled;
        }
    }

    void Start()
    {
        if(!animator)
        {
            return;
        }

        // IDLE moves on to LOOP unless an end is already requested, and END always moves on to
        // EXIT, so an end request reaches onExit whichever state is playing.
        var transitions = new System.Collections.Generic.List<FSMTransitionMetadata>
        {
            new FSMTransitionMetadata("IDLE", "END", new FSMTransitionCriteria(IsEndRequested)),
            new FSMTransitionMetadata("IDLE", "LOOP", new FSMTransitionCriteria(() => { return true; }), true),
            new FSMTransitionMetadata("LOOP", "END", new FSMTransitionCriteria(IsEndRequested)),
            new FSMTransitionMetadata("END", "EXIT", new FSMTransitionCriteria(() => { return true; }), true),
        };

        animator.SetTransition(transitions);
        // Unsubscribed in OnDestroy, so the animator never calls back into a destroyed object.
        animator.onExit += DestroySelf;

    }

    void OnDestroy()
    {
        if(animator)
        {
            animator.onExit -= DestroySelf;
        }
    }

    void LateUpdate()
    {
        if(isInitialized)
        {
            UpdateConnection();
        }

        // Checked every frame; the guard in RequestEnd makes repeated calls harmless.
        if(destroy)
        {
            RequestEnd();
        }
    }

    public void SetConnection(Transform from, float fromRadius, Transform to, float toRadius)
    {
        this.from = from;
        this.fromRadius = fromRadius;
        this.to = to;
        this.toRadius = toRadius;

        isInitialized = true;

        // Updating immediately means the sprite is already placed before the first LateUpdate.
        UpdateConnection();
    }

    public void PlayEnd()
    {
        destroy = true;
        RequestEnd();
    }

    bool IsEndRequested() { return isEndRequested; }

    void RequestEnd()
    {
        if(isEndRequested)
        {
            return;
        }

        isEndRequested = true;

        if(!animator)
        {
            DestroySelf();
        }
    }

    void UpdateConnection()
    {
        // Unity's null check also catches destroyed endpoints, so a vanished endpoint ends the
        // connection.
        if(!from || !to)
        {
            PlayEnd();
            return;
        }

        Vector3 a = from.position, b = to.position;
        Vector2 dir = (Vector2)(b - a);
        float dist = dir.magnitude;

        // Coincident points give no direction, so only the minimum length and the position are set
        // and rotation is left alone.
        if(dist <= Mathf.Epsilon)
        {
            SetLength(minLength);
            transform.position = a;
            return;
        }

        // Example: from at (0,0), to at (0,5), radii 1 and 0.5 give a=(0,1), b=(0,4.5), angle 0
        // and length 3.5.
        dir /= dist;
        a += (Vector3)dir * fromRadius;
        b -= (Vector3)dir * toRadius;
        // Keeps this object's own depth instead of taking the endpoint's z.
        a.z = transform.position.z;

        transform.position = a;

        // Subtracting 90 degrees aligns the sprite's local up axis, whose length SetLength sets
        // through size.y, with the direction.
        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f;
        transform.rotation = Quaternion.Euler(0, 0, angle);

        // The length never drops below minLength, even when the radii nearly meet.
        SetLength(Mathf.Max(minLength, Vector2.Distance(a, b)));
    }

    void SetLength(float length)
    {
        if(!spriteRenderer)
        {
            return;
        }

        spriteRenderer.size = new Vector2(spriteRenderer.size.x, length);
    }


    void DestroySelf()
    {
        Destroy(gameObject);
    }

}
