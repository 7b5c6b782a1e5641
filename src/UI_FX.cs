/*
 * Pooled UI effect that plays an Animator2D_UI animation once and returns itself to the pool when
 * the animator exits. The transitions are installed once in Start. OnSpawn rewinds the animator
 * and OnDespawn resets colour and rotation, so each reuse starts clean.
 */
using System.Collections.Generic;
using UnityEngine;

public class UI_FX : ObjectPoolable
{
    private RectTransform _rectTransform;
    /// <summary>
    /// Caches the cast on first access. It is null if the object has a plain Transform.
    /// </summary>
    public RectTransform rectTransform
    {
        get 
        {
            if (!_rectTransform)
            {
                _rectTransform = transform as RectTransform;
            }
            return _rectTransform;
        }
    }
    public Animator2D_UI animator2D;

    protected virtual void Start()
    {
        if (animator2D)
        {
            List<FSMTransitionMetadata> transitions = GetAnimationTransition();
            animator2D.SetTransition(transitions);
            // Despawn is wired to the animator's exit. Start runs once per object, so pooled reuse
            // does not add the handler again.
            animator2D.onExit += Despawn;
        }
    }

    /// <summary>
    /// Subclasses override this to supply their own state graph. The default leaves IDLE for EXIT
    /// as soon as criteria are checked.
    /// </summary>
    public virtual List<FSMTransitionMetadata> GetAnimationTransition()
    {
        return GetDefaultFxTransition();
    }

    protected List<FSMTransitionMetadata> GetDefaultFxTransition()
    {
        return new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "EXIT", new FSMTransitionCriteria(() =>
            {
                return true;
            }), true)
        };
    }

    public override void OnSpawn()
    {
        if (animator2D)
        {
            animator2D.SetEntryState();
        }
    }
    
    public override void OnDespawn()
    {
        SetColor(Color.white);
        if (animator2D)
        {
            animator2D.transform.rotation = Quaternion.identity;
        }
    }

    public void SetColor(Color color)
    {
        if (animator2D)
        {
            animator2D.image.color = color;
        }
    }
}
