/*
 * Pooled sprite effect built around one main Animator2D_Basic plus optional sub-animators that
 * share its transition list and speed. Start installs the transitions, taken from an override
 * component when one is assigned or else a single always-true IDLE to EXIT step, and by default
 * despawns the effect when the main animator exits. OnSpawn puts every animator in its entry state
 * and raises onSpawned. OnDespawn restores the main body's colour, transform and size captured in
 * Awake and raises onDespawned, and while a follow parent is set Update keeps the object at the
 * offset recorded by SetParent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpriteFx : ObjectPoolable
{
    public LightAnimator lightAnimator;
    public Animator2D_Basic animator2D;
    /// <summary>
    /// Sub-animators get the same entry state, transitions and multiplayer transparency, but
    /// colour, alpha and transform resets apply to the main animator only.
    /// </summary>
    public Animator2D_Basic[] subAnimator2D = new Animator2D_Basic[0];
    public OverrideSpriteFxAnimationTransition overrideAnimationTransition;
    /// <summary>
    /// Read only in Start, so changing it later neither adds nor removes the despawn subscription.
    /// </summary>
    public bool automaticallyDespawnOnExit = true;

    /// <summary>
    /// Read every frame through the IDLE speed callback, so changes act at once; OnDespawn puts it
    /// back to 1, not to the inspector value.
    /// </summary>
    public float animationSpeed = 1f;

    public Action onSpawned, onDespawned;
    public Action<Transform> onParentUpdated;

    Vector3 followDelta = Vector3.zero;
    protected Vector3 defaultScale;
    protected Vector2 defaultSize;
    protected Color defaultColor;

    public static ObjectPoolingFactory<SpriteFx> Pool { get; set; }
    public Transform FollowParent { get; protected set; }
    public bool IsSpawned { get; protected set; }

    public float Direction
    {
        set
        {
            Vector3 localScale = transform.localScale;
            // Only the sign of value matters: scale.x of 2 with value -0.5 becomes -2, and
            // Mathf.Sign treats 0 as positive.
            localScale.x = Mathf.Abs(localScale.x) * Mathf.Sign(value);
            transform.localScale = localScale;
        }
    }

    /// <summary>
    /// Height of the body above the root, which GravityFx treats as height above the ground.
    /// </summary>
    public float YPos => animator2D.transform.localPosition.y;

    protected virtual void Awake()
    {
        defaultColor = animator2D.GetColor();
        defaultScale = animator2D.transform.localScale;
        defaultSize = animator2D.GetSize();
    }

    protected virtual void Start()
    {
        // The same list goes to the main animator and every sub-animator; its criteria are
        // lambdas, so they see later changes to fields such as EndRequest.
        List<FSMTransitionMetadata> transition = GetAnimationTransition();
        animator2D.SetTransition(transition);
        // Only the IDLE state is tied to animationSpeed here; states such as LOOP or END get no
        // speed from this component.
        animator2D.SetAnimationSpeed("IDLE", () => animationSpeed);

        if (automaticallyDespawnOnExit)
        {
            animator2D.onExit += Despawn;
        }

        foreach (var a in subAnimator2D)
        {
            a.SetTransition(transition);
            a.SetAnimationSpeed("IDLE", () => animationSpeed);
        }
    }

    void Update()
    {
        if (FollowParent)
        {
            transform.position = FollowParent.transform.position + followDelta;
        }
    }

    public List<FSMTransitionMetadata> GetAnimationTransition()
    {
        if (overrideAnimationTransition)
        {
            return overrideAnimationTransition.GetAnimationTransition();
        }

        return new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "EXIT", new FSMTransitionCriteria(() => { return true; }), true),
        };
    }

    public override void OnSpawn()
    {
        IsSpawned = true;

        animator2D.SetEntryState();

        foreach (var a in subAnimator2D)
        {
            a.SetEntryState();
        }

        onSpawned?.Invoke();

        if (lightAnimator)
        {
            lightAnimator.Initialize();
        }
    }

    public override void OnDespawn()
    {
        IsSpawned = false;

        SetColor(defaultColor);
        FollowParent = null;

        // Clears any offset, rotation and scale set through SetBodyYPos, SetRotation or SetScale,
        // so a reused instance starts from its defaults.
        animator2D.transform.localRotation = Quaternion.identity;
        animator2D.transform.localPosition = Vector3.zero;
        animator2D.transform.localScale = defaultScale;
        animator2D.SetSize(defaultSize);

        animationSpeed = 1f;

        onDespawned?.Invoke();
    }

    public virtual void SetBodyYPos(float yPos)
    {
        animator2D.transform.localPosition = new Vector3(0f, yPos, 0f);
    }

    public virtual void SetRotation(Vector3 rotation)
    {
        animator2D.transform.localEulerAngles = rotation;
    }

    public virtual void SetScale(Vector3 scale)
    {
        // Scale is relative to the Awake default and does not accumulate: a default of (2,2,1)
        // with (0.5,1,1) gives (1,2,1).
        Vector3 originalScale = new Vector3(defaultScale.x * scale.x, defaultScale.y * scale.y, defaultScale.z * scale.z);
        animator2D.transform.localScale = originalScale;
    }

    public virtual void SetColor(Color color)
    {
        animator2D.SetColor(color);
    }

    public virtual void SetParent(Transform parent)
    {
        FollowParent = parent;

        if (FollowParent)
        {
            followDelta = transform.position - parent.position;
        }
        else
        {
            followDelta = Vector3.zero;
        }

        // Raised with null as well when following is cleared here, but OnDespawn clears
        // FollowParent without raising it.
        onParentUpdated?.Invoke(parent);
    }

    public void SetSprite(Sprite sprite)
    {
        animator2D.SetSprite(sprite);
    }

    public virtual void SetEntryState()
    {
        animator2D.SetEntryState();

        foreach (var a in subAnimator2D)
        {
            a.SetEntryState();
        }
    }

    public virtual void SetTransparentOnMultiplayer(bool isTransparent, int ownerIndex)
    {
        animator2D.SetTransparentOnMultiplayer(isTransparent, ownerIndex);

        foreach (var a in subAnimator2D)
        {
            a.SetTransparentOnMultiplayer(isTransparent, ownerIndex);
        }
    }

    /// <summary>
    /// Each SetAlpha method keeps the main animator's RGB and sets only its alpha; sub-animators
    /// are left unchanged.
    /// </summary>
    public void SetAlpha100()
    {
        Color color = animator2D.GetColor();
        color.a = 1f;
        animator2D.SetColor(color);
    }

    public void SetAlpha90()
    {
        Color color = animator2D.GetColor();
        color.a = 0.9f;
        animator2D.SetColor(color);
    }

    public void SetAlpha80()
    {
        Color color = animator2D.GetColor();
        color.a = 0.8f;
        animator2D.SetColor(color);
    }

    public void SetAlpha70()
    {
        Color color = animator2D.GetColor();
        color.a = 0.7f;
        animator2D.SetColor(color);
    }

    public void SetAlpha60()
    {
        Color color = animator2D.GetColor();
        color.a = 0.6f;
        animator2D.SetColor(color);
    }

    public void SetAlpha50()
    {
        Color color = animator2D.GetColor();
        color.a = 0.5f;
        animator2D.SetColor(color);
    }

    public void SetAlpha40()
    {
        Color color = animator2D.GetColor();
        color.a = 0.4f;
        animator2D.SetColor(color);
    }

    public void SetAlpha30()
    {
        Color color = animator2D.GetColor();
        color.a = 0.3f;
        animator2D.SetColor(color);
    }

    public void SetAlpha20()
    {
        Color color = animator2D.GetColor();
        color.a = 0.2f;
        animator2D.SetColor(color);
    }

    public void SetAlpha10()
    {
        Color color = animator2D.GetColor();
        color.a = 0.1f;
        animator2D.SetColor(color);
    }

    public void SetAlpha0()
    {
        Color color = animator2D.GetColor();
        color.a = 0f;
        animator2D.SetColor(color);
    }
}
