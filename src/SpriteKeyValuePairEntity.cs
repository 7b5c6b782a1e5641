using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A table of sprites by key (the icons of dungeon keys).
/// </summary>
[CreateAssetMenu(fileName = "SpriteKeyValuePairEntity", menuName = "Bratavex/SpriteKeyValuePairEntity")]
public class SpriteKeyValuePairEntity : ScriptableObject
{
    [System.Serializable]
    public class Pair
    {
        public string key = "";
        public Sprite value;
    }

    public List<Pair> pairs = new List<Pair>();
}
