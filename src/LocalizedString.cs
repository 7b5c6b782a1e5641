/// <summary>
/// Serializable wrapper around a localization key whose ToString returns that key's text in the
/// current language.
/// </summary>
[System.Serializable]
public class LocalizedString
{
    public string key;
    public LocalizedString()
    {
        key = "";
    }

    public LocalizedString(string key)
    {
        this.key = key;
    }

    public override string ToString()
    {
        return Loc._(key);
    }
}
