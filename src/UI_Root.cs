/*
 * Marks a canvas as a UI parent of a given pooling type, caching its Canvas and CanvasGroup in
 * Awake. It shows or hides the canvas through the group's alpha and raises events when controls
 * are added or removed. An AltWorld root starts hidden.
 */
using System;
using UnityEngine;

public class UIRoot : MonoBehaviour
{
    public EUIObjectPoolingParent type;
    public Canvas Canvas { get; private set; }

    private CanvasGroup group;
    public CanvasGroup CanvasGroup => group;

    public Action<UIBase> onControlAdded;
    public Action<UIBase> onControlRemoved;

    public bool IsVisible { get; private set; } = true;

    public float PPU { get; private set; }

    void Awake()
    {
        Canvas = GetComponent<Canvas>();
        group = GetComponent<CanvasGroup>();

        if(type == EUIObjectPoolingParent.AltWorld)
            MakeVisible(false);

        // Taking the inverse of the x scale gives the ratio; a scale of 0.01 gives a PPU of 100.
        PPU = 1f / transform.localScale.x;
    }

    /// <summary>
    /// Nothing is stored; the root only notifies subscribers, and nothing happens if none are
    /// attached.
    /// </summary>
    public void AddControl(UIBase control)
    {
        onControlAdded?.Invoke(control);
    }

    public void RemoveControl(UIBase control)
    {
        onControlRemoved?.Invoke(control);
    }
    
    public void MakeVisible(bool isVisible)
    {
        Debug.Log("Make Visible", gameObject);

        IsVisible = isVisible;

        // Without a CanvasGroup only the IsVisible flag changes, and nothing on screen changes.
        if(group) group.alpha = isVisible ? 1 : 0;
    }
}

/// <summary>
/// Keeps every UIRoot behavior and adds nothing of its own.
/// </summary>
public class UIPanelRoot : UIRoot
{
}
