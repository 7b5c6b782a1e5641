/// <summary>
/// Magic classes; Unknown sits at 6, between Curse and Lightning.
/// </summary>
public enum EMagicClass
{
    Fire = 0,
    Water = 1,
    Earth = 2,
    Air = 3,
    Necro = 4,
    Curse = 5,
    Unknown = 6,
    Lightning = 7,
    Ice = 8,
    Normal = 9,
}
