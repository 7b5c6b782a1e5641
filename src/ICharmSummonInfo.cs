/*
 * Supplies the summoned unit and its image with an offset.
 */
using UnityEngine;

public interface ICharmSummonInfo
{
    Texture2D SummonUnitImage { get; }
    Vector2 SummonUnitImageOffset { get; }
    UnitAvatar SummonUnit { get; }
}
