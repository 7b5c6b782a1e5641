/*
 * Lets add-ons put extra localized text into a LocalizationManager. The dictionary overload treats
 * each dictionary key as a language and adds its text under the one shared key.
 */
using System.Collections.Generic;

public class BratavexModLocalizationContext
{
    private readonly LocalizationManager locManager;
    internal BratavexModLocalizationContext(LocalizationManager manager) { locManager = manager; }

    public void AddText(string language, string key, string value)
        => locManager.AddModText(language, key, value);

    public void AddText(string key, Dictionary<string, string> texts)
    {
        foreach (var kvp in texts)
            locManager.AddModText(kvp.Key, key, kvp.Value);
    }
}
