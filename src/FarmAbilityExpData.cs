/// <summary>
/// Serializable record pairing a farm ability id with its experience.
/// </summary>
[System.Serializable]
public struct FarmAbilityExpData
{
    public int id;
    public int exp;
}
