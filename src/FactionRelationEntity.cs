using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The starting relations between factions for a chapter: how much faction 'from' likes faction
/// 'to' (negative is hostile), by faction asset name. Relations are directional.
/// </summary>
[CreateAssetMenu(fileName = "FactionRelationEntity", menuName = "Bratavex/FactionRelationEntity")]
public class FactionRelationEntity : ScriptableObject
{
    [System.Serializable]
    public class Relation
    {
        public string from = "";
        public string to = "";
        public int value;
    }

    public List<Relation> relations = new List<Relation>();
}
