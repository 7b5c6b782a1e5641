using System;

namespace PelvaRex
{
    /// <summary>
    /// Damage a player dealt in a run from one source (weapon, charm, skill id) and element.
    /// </summary>
    [Serializable]
    public class AnalyticsDealStats
    {
        public string damage_id;
        // EDamageElementalType as its number.
        public int elemental_type;
        public float total_damage;

        public AnalyticsDealStats(string damageId, int elementalType, float totalDamage)
        {
            damage_id = damageId;
            elemental_type = elementalType;
            total_damage = totalDamage;
        }
    }
}
