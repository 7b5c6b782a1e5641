/*
 * Item category asset holding an enable flag, id, localized names and icons, a combo effect, an
 * enable sound, and a set-effect table keyed by item count. The static helpers pick a table entry
 * by count.
 */
using FMODUnity;
using UnityEngine;

[CreateAssetMenu(fileName = "New Item Category", menuName = "Item/Category")]
public class ItemCategoryEntity : ScriptableObject, ITooltip
{
    public bool isEnabled = true;

    #region ID
    public string id = string.Empty;
    #endregion

    #region Effect
    [System.Serializable]
    public class SetTarget
    {
        public int itemCount;
        public string status = "";
    }

    [Header("Set Effect")]    
    public SetTarget[] setStatus = new SetTarget[0];

    /// <summary>
    /// Returns the index of the smallest itemCount, the first one on ties, or -1 for an empty
    /// array.
    /// </summary>
    public static int GetMinEffect(SetTarget[] effect)
    {
        int target = -1;
        int minCount = int.MaxValue;

        for(int i = 0; i < effect.Length; i++)
        {
            if (effect[i].itemCount < minCount)
            {
                target = i;
                minCount = effect[i].itemCount;
            }
        }

        return target;
    }

    /// <summary>
    /// An exact count wins at once; otherwise the largest itemCount not above the current count is
    /// chosen. For counts {2,4,6}, 5 gives index 1, 4 returns index 1 immediately, and 1 gives -1
    /// because it is below the minimum 2.
    /// </summary>
    public static int GetSetTargetByItemCount(SetTarget[] effect, int currentItemCount)
    {
        int target = -1;
        int maxValue = int.MinValue; ;

        int minCount = int.MaxValue; ;

        for(int i = 0; i < effect.Length; i++)
        {
            if(effect[i].itemCount == currentItemCount) return i;           

            if(effect[i].itemCount > maxValue && effect[i].itemCount <= currentItemCount)
            {
                target = i;
                maxValue = effect[i].itemCount;
            }

            if(effect[i].itemCount < minCount)
            {
                minCount = effect[i].itemCount;
            }
        }

        // Any count at or above the minimum has an entry at or below it, so target is set here; an
        // empty table always ends at -1.
        if (currentItemCount >= minCount) return target;

        return -1;
    }
    #endregion

    #region Naming
    public LocalizedString categoryName = new LocalizedString("ItemCategory_Xxx");

    public string Name => categoryName.ToString();
    public string Context => "";

    [Header("Fruit")]
    public LocalizedString categoryFruitName = new LocalizedString("ItemCategory_Xxx_Fruit");
    public Sprite categoryFruitIcon;
    public Sprite categoryIceFruitIcon;
    #endregion

    public Sprite categoryIcon;

    public bool requireStartUpItem;

    [Header("Combo Effect")]
    public GameObject comboEffectPrefab;

    [Header("Enable Sound")]
    public EventReference enableSound;
}
