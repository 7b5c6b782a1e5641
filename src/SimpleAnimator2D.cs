using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Cycles a list of sprites on its renderers. It has no Update of its own: CellBasedCulling calls
/// CulledUpdate on the enabled instances near the camera (and on those with ignoreCulling).
/// </summary>
public class SimpleAnimator2D : MonoBehaviour
{
    // Enabled instances, in the order they were enabled.
    public static readonly List<SimpleAnimator2D> activeInstances = new List<SimpleAnimator2D>();

    public SpriteRenderer[] renderers = new SpriteRenderer[0];
    public Sprite[] sprites = new Sprite[0];
    public enum EAnimationType
    {
        Loop,
        Once,
        OnceAndDisable
    }
    public EAnimationType animationType = EAnimationType.Loop;

    public Timer animationTimer = new Timer(0.05f);
    // Scales the frame time; 1 is the normal speed.
    public float animationSpeedMultiplier = 1f;

    public bool randomStartIdx;
    // Animated even when far from the camera.
    public bool ignoreCulling;

    private int currentIdx = 0;

    public int CurrentIdx => currentIdx;

    /// <summary>
    /// True on the last frame: a Once animation stays there, a Loop animation passes through it.
    /// </summary>
    public bool IsAnimationEnded => sprites.Length == 0 || currentIdx >= sprites.Length - 1;

    private void Awake()
    {
        if (renderers.Length == 0 && TryGetComponent(out SpriteRenderer own))
        {
            renderers = new[] { own };
        }
    }

    private void Start()
    {
        // Int Random.Range excludes the maximum, so the start index is always a valid frame.
        if (randomStartIdx && sprites.Length > 0)
        {
            currentIdx = Random.Range(0, sprites.Length);
            ApplySprite();
        }
    }

    private void OnEnable()
    {
        if (!activeInstances.Contains(this))
        {
            activeInstances.Add(this);
        }
    }

    private void OnDisable()
    {
        activeInstances.Remove(this);
    }

    public void CulledUpdate()
    {
        if (!enabled || sprites.Length == 0)
        {
            return;
        }

        if (animationTimer.Update(Time.deltaTime * animationSpeedMultiplier))
        {
            currentIdx++;
            if (currentIdx >= sprites.Length)
            {
                if (animationType == EAnimationType.Once)
                {
                    currentIdx = sprites.Length - 1;
                }
                else if (animationType == EAnimationType.OnceAndDisable)
                {
                    currentIdx = sprites.Length - 1;
                    gameObject.SetActive(false);
                }
                else
                {
                    currentIdx = 0;
                }
            }

            ApplySprite();
        }
    }

    /// <summary>
    /// Back to the first frame with a fresh frame time.
    /// </summary>
    public void ResetIdx()
    {
        SetIdx(0);
    }

    /// <summary>
    /// Shows frame idx (clamped to the frames there are) with a fresh frame time.
    /// </summary>
    public void SetIdx(int idx)
    {
        currentIdx = sprites.Length == 0 ? 0 : Mathf.Clamp(idx, 0, sprites.Length - 1);
        animationTimer.SetTimer(0f);
        ApplySprite();
    }

    private void ApplySprite()
    {
        if (sprites.Length == 0)
        {
            return;
        }

        foreach (SpriteRenderer r in renderers)
        {
            if (r)
            {
                r.sprite = sprites[currentIdx];
            }
        }
    }
}
