/*
 * Drives each listed Animator2D_Basic through a fixed state machine: IDLE to LOOP, LOOP to END,
 * END to EXIT. By default it destroys a target object when an animator exits. IDLE and END pass on
 * at once. LOOP holds until an end is requested.
 */
using System.Collections.Generic;
using UnityEngine;

public class AnimatorLoopLifecycle : MonoBehaviour
{
    [SerializeField]
    private Animator2D_Basic[] animators;
    [SerializeField]
    private GameObject destroyTarget;
    [SerializeField]
    private bool destroyOnExit = true;

    [SerializeField]
    private bool endRequest = false;
    public bool EndRequest { get => endRequest; set => endRequest = value; }

    bool isDestroyed = false;

    protected virtual void Awake()
    {
        if (!destroyTarget)
        {
            // Without an assigned target, the component destroys its own GameObject.
            destroyTarget = gameObject;
        }
    }

    protected virtual void Start()
    {
        if (animators.Length == 0)
        {
            Debug.LogWarning($"{name} : Animator2D_Basic[]을 찾을 수 없습니다.", gameObject);
            return;
        }

        foreach (var _animator in animators)
        {
            if (!_animator)
            {
                Debug.LogWarning($"{name} : Animator2D_Basic을 찾을 수 없습니다.", gameObject);
                // A null entry stops the setup, so animators after it in the array get no
                // transitions.
                return;
            }

            List<FSMTransitionMetadata> transits = new()
            {
                new ("IDLE", "LOOP", new FSMTransitionCriteria(() => true), true),
                new ("LOOP", "END", new FSMTransitionCriteria(() => endRequest), false),
                new ("END", "EXIT", new FSMTransitionCriteria(() => true), true)
            };

            _animator.SetTransition(transits);

            if (destroyOnExit)
            {
                // Each animator subscribes separately, so several exits can call DestroySelf.
                _animator.onExit += DestroySelf;
            }
        }
    }

    protected virtual void OnDestroy()
    {
        foreach(var _animator in animators)
        {
            if (_animator)
            {
                _animator.onExit -= DestroySelf;
            }
        }
    }

    public void RequestEnd()
    {
        endRequest = true;
    }

    [AnimatorEvent]
    public void DestroySelf()
    {
        // The flag makes sure only the first exit destroys the target when several animators
        // finish.
        if (isDestroyed)
            return;

        isDestroyed = true;

        if (destroyTarget)
        {
            Destroy(destroyTarget);
        }
    }
}
