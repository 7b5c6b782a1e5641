using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// How a top-down actor (unit, bullet, prop) is drawn: the body transform lifted by its height, the
/// body's renderer and sorting group, its sprite animator, its figure size and its ground shadow.
/// </summary>
public class TopdownActorRenderingMetadata : MonoBehaviour
{
    [Header("Body")]
    // Child that carries the figure; its local y is the height above the ground (YPos).
    public Transform body;
    public SpriteRenderer bodyRenderer;
    public SortingGroup bodyWrapper;
    public Animator2D_Basic animator;
    // Width and height of the figure in world units.
    public Vector2 size = Vector2.one;

    [Header("Shadow")]
    public bool createShadow = true;
    // Made under this object when no Shadow child exists.
    public Shadow shadowPrefab;
    public bool createCustomShadow = false;
    public Sprite customShadow;

    public Shadow Shadow { get; private set; }

    /// <summary>
    /// Height of the body above the ground.
    /// </summary>
    public float YPos
    {
        get => body ? body.localPosition.y : 0f;
        set
        {
            if (body)
            {
                Vector3 localPosition = body.localPosition;
                localPosition.y = value;
                body.localPosition = localPosition;
            }
        }
    }

    /// <summary>
    /// Height of the middle of the figure, body height included.
    /// </summary>
    public float CenterYPos => YPos + size.y * 0.5f;

    public Vector3 Position_Center => transform.position + new Vector3(0f, CenterYPos, 0f);

    /// <summary>
    /// Middle of the figure as if it stood on the ground.
    /// </summary>
    public Vector3 Position_Center_JustSize => transform.position + new Vector3(0f, size.y * 0.5f, 0f);

    private bool isShadowDestroyed;

    private void Awake()
    {
        if (!bodyRenderer && body)
        {
            bodyRenderer = body.GetComponentInChildren<SpriteRenderer>(true);
        }

        if (!body && bodyRenderer)
        {
            body = bodyRenderer.transform;
        }

        if (!animator)
        {
            animator = GetComponentInChildren<Animator2D_Basic>(true);
        }

        if (!bodyWrapper)
        {
            bodyWrapper = GetComponentInChildren<SortingGroup>(true);
        }

        if (!Shadow)
        {
            Shadow = GetComponentInChildren<Shadow>(true);
        }
    }

    private void Start()
    {
        if (isShadowDestroyed)
        {
            return;
        }

        if (!Shadow && createShadow && shadowPrefab)
        {
            Shadow = Instantiate(shadowPrefab, transform);
            Shadow.transform.localPosition = Vector3.zero;
        }

        // Shadow's own Awake finds its renderer, so the sprite is chosen here, after every Awake
        // (an inactive shadow has not woken yet and keeps its sprite).
        if (Shadow && Shadow.gameObject.activeInHierarchy)
        {
            Shadow.Initialize(this, createCustomShadow, customShadow);
        }
    }

    public void SetActiveShadow(bool value)
    {
        if (Shadow)
        {
            Shadow.gameObject.SetActive(value);
        }
    }

    public void InactiveShadow()
    {
        SetActiveShadow(false);
    }

    /// <summary>
    /// Removes the shadow for good; it is not made again.
    /// </summary>
    public void DestoryShadow()
    {
        isShadowDestroyed = true;
        if (Shadow)
        {
            Destroy(Shadow.gameObject);
            Shadow = null;
        }
    }
}
