/*
 * Base for components that replace a SpriteFx's default animation transitions. Awake finds the
 * SpriteFx on the same object and forwards its spawn and despawn events to the virtual hooks, and
 * SpriteFx.Start reads the list from GetAnimationTransition.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(SpriteFx))]
public abstract class OverrideSpriteFxAnimationTransition : MonoBehaviour
{
    public SpriteFx FX { get; private set; }
    private void Awake()
    {
        FX = GetComponent<SpriteFx>();

        FX.onSpawned += OnSpawned;
        FX.onDespawned += OnDespawned;
    }

    private void OnDestroy()
    {
        FX.onSpawned -= OnSpawned;
        FX.onDespawned -= OnDespawned;
    }

    protected virtual void OnSpawned()
    {
    }

    protected virtual void OnDespawned()
    {
    }

    public abstract List<FSMTransitionMetadata> GetAnimationTransition();
}
