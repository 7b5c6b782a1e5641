/// <summary>
/// Exposes the integer hitbox layer that Y-layer checks read.
/// </summary>
public interface IHitboxYLayerChecker
{
    int HitboxLayer { get; }
}
