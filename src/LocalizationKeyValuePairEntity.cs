using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A table of localized texts by key (destiny switch descriptions, system messages).
/// </summary>
[CreateAssetMenu(fileName = "LocalizationKeyValuePairEntity", menuName = "Bratavex/LocalizationKeyValuePairEntity")]
public class LocalizationKeyValuePairEntity : ScriptableObject
{
    [System.Serializable]
    public class Pair
    {
        public string key = "";
        public LocalizedString value = new LocalizedString();
    }

    public List<Pair> pairs = new List<Pair>();
}
