/// <summary>
/// Bundles one damage amount with the elemental type it carries.
/// </summary>
public struct DealData
{
    public EDamageElementalType elemental;
    public float damage;
}
