/*
 * On client start, gives every animator in the animators list the transition list built by
 * GetTransition. The base version returns a new empty list, and subclasses add state-to-state
 * edges whose criteria read the bullet's live state when they are evaluated.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

[RequireComponent(typeof(Bullet))]
public class BulletAnimationTransionController : NetworkBehaviour
{
    public Bullet Bullet { get; private set; }

    private void Awake()
    {
        // Cached in Awake so the criteria lambdas built later in GetTransition can read the
        // bullet's modules.
        Bullet = GetComponent<Bullet>();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        
        // Each animator gets its own list because GetTransition builds a new one on every call; an
        // empty animators list leaves nothing configured.
        foreach (var animator in animators)
        {
            animator.SetTransition(GetTransition(animator));
        }
    }

    protected virtual List<FSMTransitionMetadata> GetTransition(Animator2D_Basic animator)
    {
        return new List<FSMTransitionMetadata>
        {
        };
    }

    public List<Animator2D_Basic> animators = new List<Animator2D_Basic>();
}
