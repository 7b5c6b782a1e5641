using UnityEngine;

/// <summary>
/// A room placed on a library floor: where it sits (in tiles), the preset it is drawn from, the
/// room it hangs off and the monsters the server gave it.
/// </summary>
public class LibraryFloorRoomInstance
{
    /// <summary>
    /// Tile position of the room's bottom-left corner, relative to the floor.
    /// </summary>
    public Vector2Int pos;
    public int id;
    /// <summary>
    /// Rooms between this one and the entrance.
    /// </summary>
    public int roomLevel;
    /// <summary>
    /// The room this one was attached to; null for the entrance.
    /// </summary>
    public LibraryFloorRoomInstance parent;
    /// <summary>
    /// Set on the server once a player has stood inside the room.
    /// </summary>
    public bool isRevealedOnServer;

    public LibraryFloorMetadataBaker.RoomMetadata Metadata { get; private set; }

    /// <summary>
    /// The monster phases the server gave the room's spawner.
    /// </summary>
    public MonsterSpawnPhases MonsterSpawnData { get; private set; }

    public LibraryFloorRoomInstance(LibraryFloorMetadataBaker.RoomMetadata metadata)
    {
        Metadata = metadata;
    }

    /// <summary>
    /// Size in tiles.
    /// </summary>
    public Vector2Int Size => Metadata != null ? Metadata.size : Vector2Int.zero;

    /// <summary>
    /// Room-local point players are teleported to.
    /// </summary>
    public Vector2 TeleportPoint => Metadata != null ? Metadata.teleportPoint : (Vector2)Size / 2f;

    public void SetMonsterSpawnData(MonsterSpawnPhases phases)
    {
        MonsterSpawnData = phases;
    }
}
