using UnityEngine;

/// <summary>
/// Shape of a procedural AOE warning, in world units around the warning's centre; Size is the box the
/// shape fills.
/// </summary>
public abstract class AoeWarningShape
{
    public abstract Vector2 Size { get; }
}
