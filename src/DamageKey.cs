/*
 * Immutable key that pairs a string id with an elemental type, compares and hashes by both fields
 * so it can key dictionaries and sets, and converts to and from text as the id and the element's
 * integer value joined by '|'.
 */
using System;

public readonly struct DamageKey : IEquatable<DamageKey>
{
    public readonly string Id;
    public readonly EDamageElementalType ElementalType;
    
    public DamageKey(string id, EDamageElementalType elementalType)
    {
        Id = id;
        ElementalType = elementalType;
    }

    public bool Equals(DamageKey other)
    {
        return Id == other.Id && ElementalType == other.ElementalType;
    }

    public override bool Equals(object obj)
    {
        return obj is DamageKey other && Equals(other);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Id, ElementalType);
    }

    public string Serialize()
    {
        return $"{Id}|{(int)ElementalType}";
    }

    public static DamageKey Deserialize(string serialized)
    {
        // An id that contains '|' splits into more than two parts and is rejected, and int.Parse
        // throws on a non-numeric tail; for example "fire|2" gives id "fire" with element 2.
        var parts = serialized.Split('|');
        if (parts.Length != 2)
        {
            throw new ArgumentException("Invalid serialized DamageKey format");
        }
        
        var id = parts[0];
        var elementalType = (EDamageElementalType)int.Parse(parts[1]);
        return new DamageKey(id, elementalType);
    }
}
