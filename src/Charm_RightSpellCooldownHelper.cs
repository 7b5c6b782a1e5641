/*
 * Speeds up cooldown recovery of the magic charm in the inventory slot just right of this one, in
 * the same row. Each refresh first undoes any speed-up it applied and then searches that slot
 * again. Disabling undoes the speed-up too. The link is made only through refresh, not when the
 * effect is enabled.
 */
using UnityEngine;
using FMODUnity;
using Mirror;
using Color = UnityEngine.Color;
using Random = UnityEngine.Random;

public class Charm_RightSpellCooldownHelper : Charm_Basic
{
    public int[] cooldownRecoveryByLevel = new int[] { 30, 60, 100 };
    
    Charm_Magic currentMagicCharm;
    bool helperActivated;

    /// <summary>
    /// The amount actually added, kept so ClearMagic removes exactly that much even after a level
    /// change.
    /// </summary>
    int helpPercent;

    public Sprite magicCharmIconSprite;

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
    }

    public override void OnCharmEffectRefreshed()
    {
        base.OnCharmEffectRefreshed();

        // Clearing first keeps the bonus from being added twice, and releases a magic charm that
        // has been moved out of the right slot.
        ClearMagic();
        SearchMagic();
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();

        ClearMagic();
    }

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string s;

        if (!showAllLevel)
        {
            s = cooldownRecoveryByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
        }
        else
        {
            // Only the first value gets the sign, e.g. "+30→100"; "%" is appended below.
            s = cooldownRecoveryByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + cooldownRecoveryByLevel.SafeRandomAccess(maxLevel);
        }

        return new Loc.KeywordValue[] { new Loc.KeywordValue("VALUE", s + "%", GetPositiveColor(virtualLevelOffset)) };
    }

    void SearchMagic()
    {
        if (IsEffectEnabled == false)
            return;

        NewItemOwnInstance instance = NetworkAvatar.Inventory.FindItem(new ItemPosition((sbyte)(Item.XIdx + 1), Item.YIdx));

        if (instance != null)
        {
            if (instance.Charm is Charm_Magic magic)
            {
                currentMagicCharm = magic;

                helperActivated = true;

                helpPercent = cooldownRecoveryByLevel.SafeRandomAccess(CurrentLevelToIdx());

                // Example: at a level whose entry is 60, a magic charm's
                // AdditionalcooldownRecoverySpeed goes from 0 to 60, and ClearMagic subtracts the
                // same 60.
                currentMagicCharm.AdditionalcooldownRecoverySpeed += helpPercent;
            }
        }

        // The ping is refreshed whether or not a magic charm was found.
        Inventory.UpdatePing(Item.Position);
    }

    void ClearMagic()
    {
        if (helperActivated == false)
            return;

        helperActivated = false;

        currentMagicCharm.AdditionalcooldownRecoverySpeed -= helpPercent;

        helpPercent = 0;
        currentMagicCharm = null;
    }

    public override CharmConnectionData[] GetConnectedCharmPositions()
    {
        if (IsEffectEnabled == false)
            return null;

        NewItemOwnInstance instance = NetworkAvatar.Inventory.FindItem(new ItemPosition((sbyte)(Item.XIdx + 1), Item.YIdx));

        // Returns a hint pointing to the right slot only while no magic charm sits there.
        if (instance != null && (instance.Charm is Charm_Magic))
            return null;

        return new CharmConnectionData[] { new CharmConnectionData(magicCharmIconSprite, new Vector2Int(Item.XIdx + 1, Item.YIdx)) };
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

        // Uses the caller's pos, one column to the right, to fetch the linked magic's icon.
        NewItemOwnInstance instance = NetworkAvatar.Inventory.FindItem(new ItemPosition(pos.x + 1, pos.y));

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
