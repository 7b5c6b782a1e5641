using UnityEngine;

/// <summary>
/// One room on the HUD minimap: its picture and its world bounds, with the spawn index and
/// difficulty of its monsters for the debug readout.
/// </summary>
[System.Serializable]
public class HUDMapData
{
    public string name;
    public Vector2 bottomLeft;
    public Vector2 topRight;
    public Texture2D sprite;
    public int difficulty;
    public int monsterIdx = -1;
}
