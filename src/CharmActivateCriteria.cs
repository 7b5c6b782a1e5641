/*
 * Defines placement rules that decide whether a charm's effect is active, each subclass answering
 * two questions. GetCriteria tests the charm where it currently sits in its inventory.
 * IsActivePosition tests a candidate grid position for an item in a given inventory. Most rules
 * test the cell's column, row or storage index, or what FindItem returns for neighbouring cells;
 * FullHP instead reads the avatar's HP. ToString renders the criteria text through
 * KeywordDatabase.
 */
using UnityEngine;

/// <summary>
/// Outlined: Inventory의 바깥 라인 한줄. 
/// Inside: Outlined를 제외한 안쪽.
/// </summary>
public abstract class CharmActivateCriteria : MonoBehaviour
{
    /// <summary>
    /// This is the default key. ToString turns it into text and runs KeywordDatabase.Convert on the
    /// result.
    /// </summary>
    public LocalizedString criteriaString = new LocalizedString("CharmActivateCriteria_XXXX");

    public abstract bool GetCriteria(Charm_Basic charm);

    /// <summary>
    /// Only BothSidesAreEmpty reads item, and it accepts null.
    /// </summary>
    public abstract bool IsActivePosition(NewItemOwnInstance item, GridInventory inventory, ItemPosition pos);

    public override string ToString()
    {
        return KeywordDatabase.Convert(criteriaString.ToString());
    }
}

/// <summary>
/// 마법책 8칸 이내 인지?
/// </summary>
public class CharmActivateCriteria_Near8MagicBook : CharmActivateCriteria
{
    /// <summary>
    /// These are the offsets of the eight surrounding cells, orthogonal and diagonal.
    /// </summary>
    private static readonly ItemPosition[] dir = new ItemPosition[]
    {
        new(0, 1),
        new(1, 1),
        new(1, 0),
        new(1, -1),
        new(0, -1),
        new(-1, -1),
        new(-1, 0),
        new(-1, 1),
    };

    public override bool GetCriteria(Charm_Basic charm)
    {
        for (int i = 0; i < 8; ++i)
        {
            // The sums are cast to sbyte, so cells left of or above the grid reach FindItem as
            // negative coordinates. The method returns true as soon as any neighbour holds a
            // Charm_Magic.
            ItemPosition itemPosition = new ItemPosition(
                (sbyte)(charm.Item.XIdx + dir[i].x),
                (sbyte)(charm.Item.YIdx + dir[i].y)
            );

            var item = charm.Inventory.FindItem(itemPosition);
            if (item != null && item.Charm)
            {
                if (item.Charm is Charm_Magic)
                    return true;
            }
        }

        return false;
    }

    public override bool IsActivePosition(NewItemOwnInstance item, GridInventory inventory, ItemPosition pos)
    {
        for (int i = 0; i < 8; ++i)
        {
            ItemPosition itemPosition = new ItemPosition(
                (sbyte)(pos.x + dir[i].x),
                (sbyte)(pos.y + dir[i].y)
            );

            var invenItem = inventory.FindItem(itemPosition);
            if (invenItem != null && invenItem.Charm)
            {
                if (invenItem.Charm is Charm_Magic)
                    return true;
            }
        }

        return false;
    }
}

/// <summary>
/// Inventory 테두리 한줄 안에있는지 검사. Radbul Lamp 등등.
/// </summary>
public class CharmActivateCriteria_Outlined : CharmActivateCriteria
{
    public override bool GetCriteria(Charm_Basic charm)
    {
        bool result = false;

        // A cell is on the edge if it is in the left column, the top row or the right column.
        // Otherwise, the bottom edge is taken as the last six storage slots: with 30 slots,
        // indexes 24 to 29 qualify.
        if (charm.Item.XIdx <= 0 || charm.Item.YIdx <= 0 || charm.Item.XIdx >= charm.Inventory.Width - 1)
        {
            result = true;
        }
        else
        {
            if (charm.Inventory.PosToIdx(charm.Item.XIdx, charm.Item.YIdx) >= charm.Inventory.CurrentInventoryStorage - 6)
            {
                return true;
            }
        }

        return result;
    }

    public override bool IsActivePosition(NewItemOwnInstance it, GridInventory inventory, ItemPosition pos)
    {
        bool result = false;

        // This is the same test applied to a candidate position, and the item argument is not
        // used.
        if (pos.x <= 0 || pos.y <= 0 || pos.x >= inventory.Width - 1)
        {
            result = true;
        }
        else
        {
            if (inventory.PosToIdx(pos.x, pos.y) >= inventory.CurrentInventoryStorage - 6)
            {
                return true;
            }
        }

        return result;
    }
}

/// <summary>
/// Outlined 제외한 타일에 있는지 검사중.
/// </summary>
public class CharmActivateCriteria_Inside : CharmActivateCriteria
{
    public override bool GetCriteria(Charm_Basic charm)
    {
        // The result starts true and is cleared for edge cells, so a cell counts as inside only
        // when no Outlined test holds.
        bool result = true;

        // The exact complement of Outlined: idx + 6 > storage - 1 is the same as idx >= storage -
        // 6, so it excludes the same last six slots.
        if (charm.Item.XIdx <= 0 || charm.Item.YIdx <= 0 || charm.Item.XIdx >= charm.Inventory.Width - 1)
        {
            result = false;
        }
        else
        {
            if (charm.Inventory.PosToIdx(charm.Item.XIdx, charm.Item.YIdx) + 6 > charm.Inventory.CurrentInventoryStorage - 1)
            {
                return false;
            }
        }

        return result;
    }

    public override bool IsActivePosition(NewItemOwnInstance it, GridInventory inventory, ItemPosition pos)
    {
        bool result = true;

        if (pos.x <= 0 || pos.y <= 0 || pos.x >= inventory.Width - 1)
        {
            result = false;
        }
        else
        {
            // With 30 slots, index 23 gives 29 > 29, which is false, so the cell is inside. Index
            // 24 gives 30 > 29, so the cell is excluded.
            if (inventory.PosToIdx(pos.x, pos.y) + 6 > inventory.CurrentInventoryStorage - 1)
            {
                return false;
            }
        }

        return result;
    }
}

/// <summary>
/// 양 옆이 차있음.
/// </summary>
public class CharmActivateCriteria_NeighborsAreFull : CharmActivateCriteria
{
    private static readonly ItemPosition[] dir = new ItemPosition[]
    {
        new(0, 1),
        new(1, 1),
        new(1, 0),
        new(1, -1),
        new(0, -1),
        new(-1, -1),
        new(-1, 0),
        new(-1, 1),
    };

    public override bool GetCriteria(Charm_Basic charm)
    {
        bool res = true;

        // The loop stops at the first empty neighbour, so all eight neighbours must hold an item.
        // For cells on the grid edge, the result depends on what FindItem returns for positions
        // off the grid.
        for (int i = 0; i < 8; ++i)
        {
            // Here ItemPosition's + operator does the offsetting, with no explicit sbyte casts.
            ItemPosition itemPosition = new ItemPosition(charm.Item.XIdx, charm.Item.YIdx) + dir[i];
            var invenItem = charm.Inventory.FindItem(itemPosition);
            if (invenItem == null)
            {
                res = false;
                break;
            }
        }

        return res;
    }

    public override bool IsActivePosition(NewItemOwnInstance item, GridInventory inventory, ItemPosition pos)
    {
        bool res = true;

        for (int i = 0; i < 8; ++i)
        {
            ItemPosition itemPosition = pos + dir[i];
            var invenItem = inventory.FindItem(itemPosition);
            if (invenItem == null)
            {
                res = false;
                break;
            }
        }

        return res;
    }
}

/// <summary>
/// 양옆 줄 가운데. ex) Ice Key
/// </summary>
public class CharmActivateCriteria_SideEnd : CharmActivateCriteria
{
    public override bool GetCriteria(Charm_Basic charm)
    {
        // Columns 0 and 5 are fixed numbers and do not follow Inventory.Width.
        if (charm.Item.XIdx == 0 || charm.Item.XIdx == 5)
        {
            return true;
        }

        return false;
    }

    public override bool IsActivePosition(NewItemOwnInstance item, GridInventory inventory, ItemPosition pos)
    {
        if (pos.x == 0 || pos.x == 5)
        {
            return true;
        }

        return false;
    }
}

public class CharmActivateCriteria_TopInInventory : CharmActivateCriteria
{
    public override bool GetCriteria(Charm_Basic charm)
    {
        // This is a row-0 coordinate test, unlike BottomInInventory, which tests the storage
        // index.
        if (charm.Item.YIdx == 0)
        {
            return true;
        }

        return false;
    }

    public override bool IsActivePosition(NewItemOwnInstance item, GridInventory inventory, ItemPosition pos)
    {
        if (pos.y == 0)
        {
            return true;
        }

        return false;
    }
}

/// <summary>
/// 아래쪽 줄
/// </summary>
public class CharmActivateCriteria_BottomInInventory : CharmActivateCriteria
{
    public override bool GetCriteria(Charm_Basic charm)
    {
        // The bottom is the last six slots by storage index: with 28 slots, indexes 22 to 27.
        if (charm.Inventory.PosToIdx(charm.Item.XIdx, charm.Item.YIdx) >= charm.Inventory.CurrentInventoryStorage - 6)
        {
            return true;
        }

        return false;
    }

    public override bool IsActivePosition(NewItemOwnInstance item, GridInventory inventory, ItemPosition pos)
    {
        if (inventory.PosToIdx(pos.x, pos.y) >= inventory.CurrentInventoryStorage - 6)
        {
            return true;
        }

        return false;
    }
}

public class CharmActivateCriteria_FullHP : CharmActivateCriteria
{
    public override bool GetCriteria(Charm_Basic charm)
    {
        // HP must equal MaxHp exactly, so any missing HP fails. IsActivePosition below always
        // returns false, so no candidate position is reported active.
        if (charm.NetworkAvatar.hp == charm.NetworkAvatar.MaxHp)
        {
            return true;
        }

        return false;
    }

    public override bool IsActivePosition(NewItemOwnInstance item, GridInventory inventory, ItemPosition pos)
    {
        return false;
    }
}

/// <summary>
/// 같은(주황, 파랑) 부품이 양 옆에 있는가?
/// </summary>
public class CharmActivateCriteria_BothSideCharm : CharmActivateCriteria
{
    public override bool GetCriteria(Charm_Basic charm)
    {
        // ex) Magnifying Glass 부품
        ItemPosition leftItemPos = new ItemPosition((sbyte)(charm.Item.XIdx - 1), charm.Item.YIdx);
        ItemPosition rightItemPos = new ItemPosition((sbyte)(charm.Item.XIdx + 1), charm.Item.YIdx);

        // Edge columns are excluded first, so both neighbour positions fall inside the width. Both
        // neighbours must hold items whose entity type is Charm.
        if (charm.Item.XIdx > 0 && charm.Item.XIdx < charm.Inventory.Width - 1)
        {
            var leftItem = charm.Inventory.FindItem(leftItemPos);
            var rightItem = charm.Inventory.FindItem(rightItemPos);

            if (leftItem != null && rightItem != null)
            {
                if (leftItem.Entity.type == EItemType.Charm && rightItem.Entity.type == EItemType.Charm)
                {
                    return true;
                }
            }
        }

        return false;
    }

    public override bool IsActivePosition(NewItemOwnInstance item, GridInventory inventory, ItemPosition pos)
    {
        // ex) Magnifying Glass 부품
        ItemPosition leftItemPos = new ItemPosition((sbyte)(pos.x - 1), pos.y);
        ItemPosition rightItemPos = new ItemPosition((sbyte)(pos.x + 1), pos.y);

        if (pos.x > 0 && pos.x < inventory.Width - 1)
        {
            var leftItem = inventory.FindItem(leftItemPos);
            var rightItem = inventory.FindItem(rightItemPos);

            if (leftItem != null && rightItem != null)
            {
                if (leftItem.Entity.type == EItemType.Charm && rightItem.Entity.type == EItemType.Charm)
                {
                    return true;
                }
            }
        }

        return false;
    }
}

public class CharmActivateCriteria_BothSidesAreEmpty : CharmActivateCriteria
{
    public override bool GetCriteria(Charm_Basic charm)
    {
        // ex) Magnifying Glass 부품
        ItemPosition leftItemPos = new ItemPosition((sbyte)(charm.Item.XIdx - 1), charm.Item.YIdx);
        ItemPosition rightItemPos = new ItemPosition((sbyte)(charm.Item.XIdx + 1), charm.Item.YIdx);

        // restPos is the number of slots in a partial last row, or 0 when every row is full.
        int restPos = charm.Inventory.CurrentInventoryStorage % charm.Inventory.Width;

        if (charm.Item.XIdx > 0 && charm.Item.XIdx < charm.Inventory.Width - 1)
        {
            // The cell must be in an inner column, and its right neighbour must exist in storage:
            // the grid is full, the cell is above the last row, or x < restPos - 1. With width 6
            // and 28 slots, restPos is 4, so in the last row only x = 1 and x = 2 pass.
            if (restPos == 0 || charm.Item.YIdx < charm.Inventory.Height - 1 || charm.Item.XIdx < restPos - 1)
            {
                var leftItem = charm.Inventory.FindItem(leftItemPos);
                var rightItem = charm.Inventory.FindItem(rightItemPos);

                if (leftItem == null && rightItem == null)
                {
                    return true;
                }
            }
        }

        return false;
    }

    public override bool IsActivePosition(NewItemOwnInstance item, GridInventory inventory, ItemPosition pos)
    {
        // ex) Magnifying Glass 부품
        ItemPosition leftItemPos = new ItemPosition((sbyte)(pos.x - 1), pos.y);
        ItemPosition rightItemPos = new ItemPosition((sbyte)(pos.x + 1), pos.y);
        var leftItem = inventory.FindItem(leftItemPos);
        var rightItem = inventory.FindItem(rightItemPos);
        int restPos = inventory.CurrentInventoryStorage % inventory.Width;

        if (pos.x > 0 && pos.x < inventory.Width - 1)
        {
            if (restPos == 0 || pos.y < inventory.Height - 1 || pos.x < restPos - 1)
            {
                // A neighbour occupied by the item being placed counts as empty, so moving an item
                // one cell sideways does not block itself. When item is null, any neighbours pass.
                if ((leftItem == null || item == null || leftItem.InstanceID == item.InstanceID)
                    && (rightItem == null || item == null || rightItem.InstanceID == item.InstanceID))
                {
                    return true;
                }

            }
        }

        return false;
    }
}
