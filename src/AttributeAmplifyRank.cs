/// <summary>
/// Pairs a major attribute with the integer tier increase it receives.
/// </summary>
public struct AttributeAmplifyRank
{
    public EMajorAttributeType related;
    public int increaseTier;
}
