/*
 * A dungeon door whose Open and Cloase set the flag that starts its IDLE to OPEN animation, and
 * whose collider toggles refresh the current path grid over the door's area.
 */
using System.Collections.Generic;
using UnityEngine;

public class DungeonDoor : MonoBehaviour
{
    public Animator2D_SpriteRenderer animator;
    public SpriteRenderer spriteRenderer;

    bool isOpened = false;

    BoxCollider2D Collider { get; set; }

    private void Awake()
    {
        Collider = GetComponent<BoxCollider2D>();
    }
    protected virtual void Start()
    {
        if (animator)
        {
            List<FSMTransitionMetadata> metadatas = new List<FSMTransitionMetadata>();
            metadatas.Add(new FSMTransitionMetadata("IDLE", "OPEN", new FSMTransitionCriteria(() => isOpened), false));
            animator.SetTransition(metadatas);
        }
    }

    public void Open()
    {
        isOpened = true;
    }
    public void Cloase()
    {
        isOpened = false;
    }
    public void TurnOffCollider()
    {
        // Bounds are read before disabling so the grid refreshes the area the door occupied.
        Bounds bounds = Collider.bounds;
        Collider.enabled = false;
        PathGrid grid = PathGrid.Current;
        if (grid != null)
        {
            grid.UpdateRegion(bounds);
        }
    }
    public void TurnOnCollider()
    {
        Collider.enabled = true;
        PathGrid grid = PathGrid.Current;
        if (grid != null)
        {
            grid.UpdateRegion(Collider.bounds);
        }
    }
    public void ChangeSortingLayer()
    {
        spriteRenderer.sortingLayerID = SortingLayer.NameToID("Ground");
        spriteRenderer.sortingOrder = 3;
    }
    public void Destroy()
    {
        // This parameterless method doesn't match the call, which resolves to Object.Destroy and
        // removes the whole door object.
        Destroy(gameObject);
    }
}
