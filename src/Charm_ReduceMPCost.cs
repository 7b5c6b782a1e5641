/*
 * Lowers the mana cost of the magic charm in the inventory slot just left of this one, in the same
 * row. On each refresh it first undoes any reduction it applied and then searches the slot again.
 * Disabling undoes the reduction as well. While enabled, it also raises the owner's custom stat
 * "RAYETSTARFRAGMENT" by one.
 */
using UnityEngine;
using FMODUnity;
using Mirror;
using Color = UnityEngine.Color;
using Random = UnityEngine.Random;

public class Charm_ReduceMPCost : Charm_Basic
{
    public int[] reducePercentByLevel = new int[] { 10, 20, 30 };

    Charm_Magic currentMagicCharm;
    bool reduceActivated;

    /// <summary>
    /// The amount actually subtracted, kept so ClearMagic restores exactly that amount even if the
    /// level changed since.
    /// </summary>
    int reducedPercent;

    public Sprite magicCharmIconSprite;

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();

        NetworkAvatar.AddCustomStatUnsafe("RAYETSTARFRAGMENT", 1);
    }

    public override void OnCharmEffectRefreshed()
    {
        base.OnCharmEffectRefreshed();

        // Clearing before searching stops the reduction from stacking on repeated refreshes, and
        // releases a magic charm that has been moved away.
        ClearMagic();
        SearchMagic();
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();

        ClearMagic();

        NetworkAvatar.AddCustomStatUnsafe("RAYETSTARFRAGMENT", -1);
    }

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string s;

        if (!showAllLevel)
        {
            // "+0;-#" puts a sign on the value, e.g. 20 becomes "+20"; in range mode only the
            // first value is signed ("+10→30"), and "%" is added below.
            s = reducePercentByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
        }
        else
        {
            s = reducePercentByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + reducePercentByLevel.SafeRandomAccess(maxLevel);
        }

        return new Loc.KeywordValue[] { new Loc.KeywordValue("VALUE", s + "%", GetPositiveColor(virtualLevelOffset)) };
    }

    void SearchMagic()
    {
        if (IsEffectEnabled == false)
            return;

        NewItemOwnInstance instance = NetworkAvatar.Inventory.FindItem(new ItemPosition((sbyte)(Item.XIdx - 1), Item.YIdx));

        if (instance != null)
        {
            if (instance.Charm is Charm_Magic magic)
            {
                currentMagicCharm = magic;

                reduceActivated = true;

                reducedPercent = reducePercentByLevel.SafeRandomAccess(CurrentLevelToIdx());

                // Example: at a level whose entry is 20, a magic charm with AdditionalCost 0 goes
                // to -20; ClearMagic adds the 20 back.
                currentMagicCharm.AdditionalCost -= reducedPercent;
            }
        }

        // The ping is refreshed on every search, including when no magic charm is found.
        Inventory.UpdatePing(Item.Position);
    }

    void ClearMagic()
    {
        if (reduceActivated == false)
            return;

        reduceActivated = false;

        currentMagicCharm.AdditionalCost += reducedPercent;

        reducedPercent = 0;
        currentMagicCharm = null;
    }

    public override CharmConnectionData[] GetConnectedCharmPositions()
    {
        if (IsEffectEnabled == false)
            return null;

        NewItemOwnInstance instance = NetworkAvatar.Inventory.FindItem(new ItemPosition((sbyte)(Item.XIdx - 1), Item.YIdx));

        // A connection hint is returned only while the left slot lacks a magic charm, to mark
        // where one would link.
        if (instance != null && (instance.Charm is Charm_Magic))
            return null;

        return new CharmConnectionData[] { new CharmConnectionData(magicCharmIconSprite, new Vector2Int(Item.XIdx - 1, Item.YIdx)) };
    }

    public override int GetSubIconCount()
    {
        return 1;
    }

    public override Sprite GetSubIconImage(ItemPosition pos, bool isInstance, int idx)
    {
        if (isInstance == false)
            return null;

        if (NetworkAvatar == false)
            return null;

        // Looks left of the given pos rather than of this item's own position, so it works for
        // whichever position the caller asks about.
        NewItemOwnInstance instance = NetworkAvatar.Inventory.FindItem(new ItemPosition(pos.x - 1, pos.y));

        if (instance != null)
        {
            if (instance.Charm is Charm_Magic magic)
                return magic.ContainedMagic.icon;
        }

        return null;
    }

    public override Vector2 GetSubIconImageOffset(int index)
    {
        return new Vector2(4, -4);
    }
}
