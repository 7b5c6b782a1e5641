using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sits under a player's avatar and finds the interactables within reach. While the player may
/// interact (canDoInteractive, set each frame by the local input controller), the nearest usable
/// one is highlighted; the interaction input then uses it on behalf of actorBody.
/// </summary>
public class InteractableChecker : MonoBehaviour
{
    /// <summary>
    /// The object that interacts (the player's root object); passed to Interactive.
    /// </summary>
    public GameObject actorBody;
    /// <summary>
    /// Reach from this object's position, in world units.
    /// </summary>
    public float radius = 1.25f;
    /// <summary>
    /// Seconds between searches for interactables.
    /// </summary>
    public float searchInterval = 0.1f;
    public bool canDoInteractive;

    public event Action<Interactable> highlightInteraction;
    public event Action<Interactable> disableInteraction;

    readonly List<Interactable> inReach = new List<Interactable>();
    Interactable highlighted;
    Interactable interacting;
    float searchTimer;

    /// <summary>
    /// Interactables within reach that can be used now.
    /// </summary>
    public int CurrentInteractableCount => canDoInteractive ? inReach.Count : 0;

    private void Update()
    {
        // A panel the interaction opened takes the key's release (the input controller hands it to the
        // panel), so the press ends when control is taken.
        if (!canDoInteractive)
        {
            interacting = null;
        }

        searchTimer -= Time.deltaTime;
        if (searchTimer <= 0f)
        {
            searchTimer = searchInterval;
            Search();
        }

        Interactable nearest = canDoInteractive ? Nearest() : null;
        if (nearest != highlighted)
        {
            if (highlighted)
            {
                disableInteraction?.Invoke(highlighted);
            }
            highlighted = nearest;
            if (highlighted)
            {
                highlightInteraction?.Invoke(highlighted);
            }
        }

        if (highlighted)
        {
            highlighted.RefreshGuide();
        }
    }

    private void OnDisable()
    {
        if (highlighted)
        {
            disableInteraction?.Invoke(highlighted);
            highlighted = null;
        }
        inReach.Clear();
        interacting = null;
    }

    /// <summary>
    /// Collects the usable interactables within reach, nearest first.
    /// </summary>
    void Search()
    {
        inReach.Clear();
        GameObject actor = actorBody ? actorBody : gameObject;
        Vector2 position = transform.position;
        foreach (Interactable interactable in FindObjectsByType<Interactable>(FindObjectsSortMode.None))
        {
            if (!interactable || interactable.gameObject == actor)
            {
                continue;
            }
            if (((Vector2)interactable.transform.position - position).sqrMagnitude > radius * radius)
            {
                continue;
            }
            if (interactable.IsInteractable(actor))
            {
                inReach.Add(interactable);
            }
        }
        inReach.Sort((a, b) => ((Vector2)a.transform.position - position).sqrMagnitude.CompareTo(((Vector2)b.transform.position - position).sqrMagnitude));
    }

    Interactable Nearest()
    {
        for (int i = 0; i < inReach.Count; i++)
        {
            if (inReach[i] && inReach[i].isActiveAndEnabled)
            {
                return inReach[i];
            }
        }
        return null;
    }

    /// <summary>
    /// The interaction input went down: uses the highlighted interactable once.
    /// </summary>
    public void OnInteractionStart()
    {
        if (!canDoInteractive || interacting)
        {
            return;
        }
        Search();
        Interactable target = highlighted && inReach.Contains(highlighted) ? highlighted : Nearest();
        if (!target)
        {
            return;
        }
        interacting = target;
        GameObject actor = actorBody ? actorBody : gameObject;
        target.Interactive(actor);
        // An item lying on the ground goes into the actor's inventory.
        if (target.TryGetComponent(out Item item) && actor.TryGetComponent(out UnitAvatar unit))
        {
            item.Acquire(unit.Inventory);
        }
    }

    /// <summary>
    /// The interaction input went up; the next press may interact again.
    /// </summary>
    public void OnInteractionStop()
    {
        interacting = null;
    }
}
