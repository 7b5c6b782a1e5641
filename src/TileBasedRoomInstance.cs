using UnityEngine;
using TestRoomMetadata = ProceduralFloorMetadataBaker.TestRoomMetadata;

/// <summary>
/// A room or road placed on a procedural floor's grid: its cells, its open passages (bit i set for
/// passage slot i) and the preset it is drawn from. Roads get their preset only after the layout
/// is done (SetMetadata).
/// </summary>
public class TileBasedRoomInstance
{
    /// <summary>
    /// Grid cell of the room's bottom-left cell.
    /// </summary>
    public Vector2Int pos;
    /// <summary>
    /// Size in grid cells.
    /// </summary>
    public Vector2Int size = Vector2Int.one;
    public int id;
    /// <summary>
    /// Open passage slots, bit i for slot i.
    /// </summary>
    public int passage;
    /// <summary>
    /// Rooms between this one and the entrance.
    /// </summary>
    public int roomLevel;
    /// <summary>
    /// World corners of the room.
    /// </summary>
    public Vector2 bottomLeft;
    public Vector2 topRight;
    /// <summary>
    /// Set on the server once a player has stood inside the room.
    /// </summary>
    public bool isRevealedOnServer;

    public TestRoomMetadata Metadata { get; private set; }

    public TileBasedRoomInstance(TestRoomMetadata metadata)
    {
        Metadata = metadata;
    }

    public void SetMetadata(TestRoomMetadata metadata)
    {
        Metadata = metadata;
    }

    /// <summary>
    /// Room-local point players are teleported to: the preset's, or the middle of the room while
    /// it has no preset.
    /// </summary>
    public Vector2 TeleportPoint => Metadata != null
        ? Metadata.teleportPoint
        : new Vector2(size.x * GridDungeonGenerator.CellWidth, size.y * GridDungeonGenerator.CellHeight) / 2f;
}
