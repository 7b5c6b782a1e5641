/// <summary>
/// Pairs a miracle's instance number with its string id.
/// </summary>
public struct MiracleMetadata
{
    public int instanceID;
    public string id;
}
