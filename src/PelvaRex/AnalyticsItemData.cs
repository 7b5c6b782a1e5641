using System;

namespace PelvaRex
{
    /// <summary>
    /// One item of a player's inventory at the end of a run: its cell, entity, quantity, charm level
    /// and stone-tablet rotation (0 to 3).
    /// </summary>
    [Serializable]
    public class AnalyticsItemData
    {
        public int x;
        public int y;
        public int entity_id;
        public int quantity;
        public int charm_level;
        public int stone_tablet_rotation;

        public AnalyticsItemData(int x, int y, int entityId, int quantity, int charmLevel, int stoneTabletRotation)
        {
            this.x = x;
            this.y = y;
            entity_id = entityId;
            this.quantity = quantity;
            charm_level = charmLevel;
            stone_tablet_rotation = stoneTabletRotation;
        }
    }
}
