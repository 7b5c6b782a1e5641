/// <summary>
/// Shape of an attack: directional or at a point; None comes last at 2.
/// </summary>
public enum EShapeOfAttack
{
    Directional = 0,
    Point = 1,
    None = 2,
}
