using System;

/// <summary>
/// A slot of the inventory grid. x and y are signed bytes on the wire; the potion belt uses y 100
/// and the sub bag notifications a negative y.
/// </summary>
[Serializable]
public struct ItemPosition : IEquatable<ItemPosition>
{
    public sbyte x;
    public sbyte y;

    public ItemPosition(int x, int y)
    {
        this.x = (sbyte)x;
        this.y = (sbyte)y;
    }

    public bool Equals(ItemPosition other)
    {
        return x == other.x && y == other.y;
    }

    public override bool Equals(object obj)
    {
        return obj is ItemPosition other && Equals(other);
    }

    public override int GetHashCode()
    {
        return (x << 8) ^ (byte)y;
    }

    public static bool operator ==(ItemPosition a, ItemPosition b)
    {
        return a.x == b.x && a.y == b.y;
    }

    public static bool operator !=(ItemPosition a, ItemPosition b)
    {
        return !(a == b);
    }

    public static ItemPosition operator +(ItemPosition a, ItemPosition b)
    {
        return new ItemPosition(a.x + b.x, a.y + b.y);
    }

    public override string ToString()
    {
        return $"({x}, {y})";
    }
}
