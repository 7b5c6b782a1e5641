/// <summary>
/// Serializable kill record: the faction name and the type of damage source.
/// </summary>
[System.Serializable]
public struct UnitKillData
{
    public string factionName;
    public EDamageFromType fromType;
}
