/// <summary>
/// Values shared by several effects.
/// </summary>
public static class Global
{
    /// <summary>
    /// Height above an object's ground position at which an effect that marks its end is spawned.
    /// The effect's body height is set on its own, so the spawn point stays on the ground.
    /// </summary>
    public const float EndPositionYOffset = 0f;
}
