/// <summary>
/// Parent layers for pooled UI objects; None at 0 means no parent layer.
/// </summary>
public enum EUIObjectPoolingParent
{
    None = 0,
    HUD = 1,
    DynamicHUD = 2,
    World = 3,
    AltWorld = 4,
    GroundWorld = 5,
}
