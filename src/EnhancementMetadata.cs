/// <summary>
/// Pairs a target weapon with a switch that turns the enhancement off.
/// </summary>
[System.Serializable]
public class EnhancementMetadata
{
    public WeaponEntity enhanced;
    public bool enabled = true;
}
