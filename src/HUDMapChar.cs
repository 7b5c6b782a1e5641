using UnityEngine;

/// <summary>
/// A character shown on the HUD minimap: the world transform and its icon.
/// </summary>
[System.Serializable]
public class HUDMapChar
{
    public Transform character;
    public RectTransform ui;
}
