/// <summary>
/// Serializable status effect entry: a string id with a power value.
/// </summary>
[System.Serializable]
public struct StatusEffectOptions
{
    public string id;
    public float power;
}
