using UnityEngine;

/// <summary>
/// A bonus for placing items in a pattern in the inventory: each arrangement is an item at an
/// offset from the first one, and the charm there gets activeBonusID while the whole pattern is
/// matched.
/// </summary>
[CreateAssetMenu(fileName = "ArrangementBonusEntity", menuName = "Item/ArrangementBonus")]
public class ArrangementBonusEntity : ScriptableObject
{
    [System.Serializable]
    public class Arrangement
    {
        public ItemEntity item;
        public ItemPosition offset;
        public string activeBonusID = "";
    }

    public int id;
    public bool isEnabled = true;
    public Arrangement[] arrangements = new Arrangement[0];
}
