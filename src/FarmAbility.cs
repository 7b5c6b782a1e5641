using UnityEngine;

/// <summary>
/// A farm ability prefab (Resources/FarmAbility): grows through tiers with the experience its owner
/// earns while it is equipped, and while equipped adds its stat, more at each tier.
/// </summary>
public class FarmAbility : MonoBehaviour, ITooltip
{
    public enum Type
    {
        Small,
        Large
    }

    public int id;
    public Type type;

    [Header("Display")]
    public LocalizedString aName = new LocalizedString();
    // Effect text; {VALUE} is the tier's stat value.
    public LocalizedString effectString = new LocalizedString();
    public Sprite icon;
    public Color starColor = Color.white;

    [Header("Growth")]
    // Total experience needed to reach each tier; tier 0 needs none.
    public int[] expByTier = new int[] { 0, 100, 300 };

    [Header("Effect")]
    public ECustomStat stat = ECustomStat.AP;
    public int[] valueByTier = new int[] { 1, 2, 3 };

    public string Name => aName.ToString();
    public string Context => effectString.ToString();

    /// <summary>
    /// The tier reached with this much experience, e.g. 150 with tiers at 0, 100 and 300 gives 1.
    /// </summary>
    public int GetTier(int exp)
    {
        int tier = 0;
        for (int i = 0; i < expByTier.Length; i++)
        {
            if (exp >= expByTier[i])
            {
                tier = i;
            }
        }
        return tier;
    }

    public int GetValue(int tier)
    {
        return valueByTier.SafeRandomAccess(tier, ArrayExtensions.ERandomAccessType.Clamp);
    }

    public string GetEffect(int tier)
    {
        return Loc.Convert(effectString.ToString(), new Loc.KeywordValue("VALUE", GetValue(tier).ToString()));
    }
}
