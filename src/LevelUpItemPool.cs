/*
 * Value type holding four item ids, set in argument order by the constructor.
 */
using UnityEngine;

public struct LevelUpItemPool
{
    public int item1Id;
    public int item2Id;
    public int item3Id;
    public int item4Id;

    public LevelUpItemPool(int _1, int _2, int _3, int _4)
    {
        item1Id = _1;
        item2Id = _2;
        item3Id = _3;
        item4Id = _4;
    }
}
