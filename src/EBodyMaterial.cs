/// <summary>
/// Lists unit body materials, numbered from zero in declaration order.
/// </summary>
public enum EBodyMaterial
{
    Metal = 0,
    Wood = 1,
    Flesh = 2,
    Bone = 3,
    Magic = 4,
    Stone = 5,
    Jar = 6,
    Slime = 7,
}
