using UnityEngine;

/// <summary>
/// A prop where players arrive on a floor. The floor generator lists it in spawnPoints and finds it
/// by SpawnPointId; players are placed at SpawnPoint.
/// </summary>
public class AreaSpawnPointProp : AreaProp
{
    /// <summary>
    /// World position where an arriving player is placed.
    /// </summary>
    public virtual Vector3 SpawnPoint => transform.position;

    public virtual string SpawnPointId => "";
}
