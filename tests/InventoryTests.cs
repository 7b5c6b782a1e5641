/*
 * Tests the player's GridInventory by calling its methods directly on a hosted game. The
 * constructor starts a host whose profile has the tablet and magic tutorials switched off, and
 * stores the avatar and its inventory in fields. xUnit builds a new instance for each test, so
 * every test starts from an empty inventory. Slots are checked through At, which reads FindItem.
 * Tick is called wherever a client event or a spawned object only appears a frame later. The
 * shared errors list shows whether a call logged anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The player's GridInventory on a host started through the game's network manager, used as the
/// character panel uses it: items placed at a slot, moved (Swap), rotated (DoClickAction), thrown
/// out, the potion belt and the sub bag.
/// </summary>
public class InventoryTests : GameTest
{
    /// <summary>
    /// Entity IDs used below; the stacking test relies on potions stacking to 5 and gems to 30.
    /// </summary>
    const int Potion = 0, Gem = 200, Charm = 300, Tablet = 400;

    PlayerAvatar player;
    GridInventory inventory;

    public InventoryTests()
    {
        // PastTheFirstTutorials is passed in so that tutorial message boxes do not open during the
        // test.
        player = StartHost(PastTheFirstTutorials);
        inventory = player.Inventory;
    }

    // A profile past the first tablet and magic tutorials (their message boxes would take the keys).
    internal static void PastTheFirstTutorials()
    {
        SaveManager.Current.SetBool("StoneTableTutorial", false);
        SaveManager.Current.SetBool("MagicTutorial_New", false);
    }

    /// <summary>
    /// The quantity is cast to sbyte, so values above 127 would wrap; every test stays at 30 or
    /// below.
    /// </summary>
    static ItemMetadata Meta(int instanceID, int entityID, int quantity = 1) => new ItemMetadata(instanceID, entityID, (sbyte)quantity);

    // What the inventory holds at (x, y): "entity x quantity", or null.
    string At(int x, int y)
    {
        var item = inventory.FindItem((sbyte)x, (sbyte)y);
        // Three gems at (2, 1) give "200x3"; a null result lets Assert.Null check that a slot is
        // empty.
        return item == null ? null : item.EntityID + "x" + item.Quantity;
    }

    [Fact]
    public void ItemPlacedAtASlotIsMovedAndThrownOut()
    {
        var told = new List<NewItemOwnInstance>();
        inventory.OnItemAddedForClient += told.Add;

        inventory.AddItemAtPosition(Meta(501, Gem, 3), new ItemPosition(2, 1));
        Assert.Empty(errors);
        Assert.Equal("200x3", At(2, 1));
        Tick();
        // The client-side added event is only seen after a Tick, with the slot the item was placed
        // at.
        Assert.Contains(told, i => i.InstanceID == 501 && i.XIdx == 2 && i.YIdx == 1);

        inventory.Swap(2, 1, 4, 3);
        Assert.Null(At(2, 1));
        Assert.Equal("200x3", At(4, 3));
        // Swap into an empty slot also rewrites the item's own Position, not just the matrix key.
        Assert.Equal(new ItemPosition(4, 3), inventory.FindItemByInstanceID(501).Position);

        inventory.ThrowItem(4, 3, new Vector3(3f, 1f, 0f));
        Assert.Empty(errors);
        Assert.Null(At(4, 3));
        // An empty matrix shows the thrown item left the inventory entirely, rather than moving to
        // another slot.
        Assert.Empty(inventory.inventoryMatrix);
        Tick();
        // Single requires exactly one world Item with that instance ID, carrying over the entity,
        // quantity and throw position.
        var dropped = UnityEngine.Object.FindObjectsOfType<Item>().Single(i => i.itemInstanceID == 501);
        Assert.Equal(Gem, dropped.itemEntityID);
        Assert.Equal(3, dropped.itemQuantity);
        Assert.Equal(new Vector3(3f, 1f, 0f), dropped.transform.position);
    }

    [Fact]
    public void AddingRefusesAnOccupiedSlotAndStacksUpToTheLimit()
    {
        inventory.AddItemAtPosition(Meta(601, Tablet), new ItemPosition(0, 0));
        // Adding to an occupied slot is refused; the empty charms list below shows the refused
        // charm left no trace.
        inventory.AddItemAtPosition(Meta(602, Charm), new ItemPosition(0, 0));
        Assert.Equal("400x1", At(0, 0));
        Assert.Null(inventory.FindItemByInstanceID(602));
        Assert.Empty(inventory.charms);

        // a stackable item joins the stack it already has, wherever it was dropped
        inventory.AddItemAtPosition(Meta(603, Gem, 20), new ItemPosition(1, 0));
        // 20 + 10 = 30 joins the existing stack at (1, 0), so (3, 2) stays empty.
        inventory.AddItemAtPosition(Meta(604, Gem, 10), new ItemPosition(3, 2));
        Assert.Equal("200x30", At(1, 0));
        Assert.Null(At(3, 2));
        // a full stack (30 for gems) takes no more
        inventory.AddItemAtPosition(Meta(605, Gem, 1), new ItemPosition(3, 2));
        // The full stack refuses item 605, and the item is not placed at (3, 2) either.
        Assert.Equal("200x30", At(1, 0));
        Assert.Null(At(3, 2));

        // potions stack to 5 in the first free slot the inventory picks
        inventory.AddItem(Meta(606, Potion, 2));
        inventory.AddItem(Meta(607, Potion, 3));
        var potions = inventory.inventoryMatrix.Values.Where(i => i.EntityID == Potion).ToList();
        Assert.Single(potions);
        Assert.Equal(5, potions[0].Quantity);
        // 2 + 3 already fills the single potion stack, so the extra potion is dropped and the
        // total stays at 5.
        inventory.AddItem(Meta(608, Potion, 1));
        Assert.Equal(5, inventory.inventoryMatrix.Values.Where(i => i.EntityID == Potion).Sum(i => i.Quantity));
    }

    [Fact]
    public void PotionsGoToTheBeltFirstAndOnlyPotionsSwapIntoIt()
    {
        // Two belt slots, addressed as row 100; numberOfPotionStorage only reads 2 after the Tick.
        inventory.ServerSetDefaultPotionStorage(2);
        Tick();
        Assert.Equal(2, inventory.numberOfPotionStorage);

        inventory.AddItem(Meta(701, Potion, 2));
        Assert.Equal("0x2", At(0, 100));
        inventory.AddItemAtPosition(Meta(702, Gem, 5), new ItemPosition(2, 2));

        // A gem cannot enter a belt slot, so the swap leaves both slots unchanged.
        inventory.Swap(2, 2, 1, 100);
        Assert.Equal("200x5", At(2, 2));
        Assert.Null(At(1, 100));

        // A potion moves out of the belt to the grid and back into another belt slot.
        inventory.Swap(0, 100, 3, 1);
        Assert.Null(At(0, 100));
        Assert.Equal("0x2", At(3, 1));
        inventory.Swap(3, 1, 1, 100);
        Assert.Equal("0x2", At(1, 100));
    }

    [Fact]
    public void SubBagTakesAnItemFromTheGridAndGivesItBackWithinItsSlots()
    {
        // One sub bag slot means index 0 is the only valid one, so the swap to index 1 below is
        // refused.
        inventory.ServerAddSubBagStorage(1);
        inventory.AddItemAtPosition(Meta(801, Gem, 4), new ItemPosition(5, 3));

        inventory.ServerSwapSubBagAndInventory(new ItemPosition(5, 3), 1);
        Assert.Equal("200x4", At(5, 3));
        Assert.Empty(inventory.subBagMatrix);

        inventory.ServerSwapSubBagAndInventory(new ItemPosition(5, 3), 0);
        Assert.Null(At(5, 3));
        Assert.Equal(801, inventory.subBagMatrix[0].instanceID);
        Assert.Equal(4, inventory.subBagMatrix[0].quantity);

        // a gem picked up later stacks into the sub bag's gems
        inventory.AddItem(Meta(802, Gem, 2));
        // 4 + 2 = 6: the new gems stack into the sub bag, and nothing lands on the grid.
        Assert.Equal(6, inventory.subBagMatrix[0].quantity);
        Assert.Empty(inventory.inventoryMatrix);

        // The item can come back to any free grid slot, not only the one it left.
        inventory.ServerSwapSubBagAndInventory(new ItemPosition(0, 2), 0);
        Assert.Equal("200x6", At(0, 2));
        Assert.Empty(inventory.subBagMatrix);
    }

    [Fact]
    public void StoneTabletTurnsAQuarterPerClickUnlessItMayNotRotate()
    {
        // The third argument is the starting rotation, 3.
        inventory.AddItemAtPosition(Meta(901, Tablet), new ItemPosition(1, 1), 3);
        var tablet = inventory.FindItem(1, 1).StoneTablet;
        Assert.Equal(3, tablet.rotation);

        var turns = new List<int>();
        inventory.OnTabletRotatedClientside += (t, r) => turns.Add(r);
        inventory.DoClickAction(new ItemPosition(1, 1));
        // Rotations are quarter turns that wrap: 3 becomes 0, then 0 becomes 1.
        Assert.Equal(0, tablet.rotation);
        inventory.DoClickAction(new ItemPosition(1, 1));
        Assert.Equal(1, tablet.rotation);
        Tick();
        // The client event reports each new rotation in order.
        Assert.Equal(new[] { 0, 1 }, turns);

        // The override is keyed by instance ID; with it false, a click leaves the rotation at 1.
        DungeonManager.Instance.overrideTabletRotatable[901] = false;
        inventory.DoClickAction(new ItemPosition(1, 1));
        Assert.Equal(1, tablet.rotation);

        // placed with a rotation while it may not rotate, it lies unturned
        DungeonManager.Instance.overrideTabletRotatable[902] = false;
        // Because the override for 902 is set before placing, the requested rotation of 2 is
        // ignored.
        inventory.AddItemAtPosition(Meta(902, Tablet), new ItemPosition(2, 1), 2);
        Assert.Equal(0, inventory.FindItem(2, 1).StoneTablet.rotation);
    }

    [Fact]
    public void WritesOutsideAPermissionAreRefused()
    {
        inventory.AddItemAtPosition(Meta(1001, Gem, 2), new ItemPosition(0, 0));

        inventory.ForceRemoveItem(0, 0);
        Assert.False(inventory.LocalAddItem(1002, Tablet, 1));
        // ForceRemoveItem and LocalAddItem each log one error outside a permission, which makes
        // two, and neither changes the grid.
        Assert.Equal(2, errors.Count);
        Assert.Equal("200x2", At(0, 0));
        Assert.Single(inventory.inventoryMatrix);

        // the same removal inside the inventory's own permission goes through
        inventory.DecreaseItemQuantity(0, 0, 2);
        Assert.Null(At(0, 0));
    }

    [Fact]
    public void BoughtInventorySlotsGrowTheGridAndGiveItsItemsBackWhenTakenAway()
    {
        // what an inventory orb or the inventory shop grants
        player.CmdAddOrphanedStatusInstance("INVENTORY_SLOT/2");
        // INVENTORY_SLOT/2 adds two slots, taking the storage from 24 to 26 and the grid to a
        // fifth row.
        Assert.Equal(26, inventory.CurrentInventoryStorage);
        Assert.Equal(5, inventory.Height);
        inventory.AddItemAtPosition(Meta(1101, Tablet), new ItemPosition(1, 4));
        Assert.Equal("400x1", At(1, 4));

        player.ClearOrphanedStatusInstance();
        Assert.Equal(24, inventory.CurrentInventoryStorage);
        Assert.Null(At(1, 4));
        // When the row is taken away, its item is moved to the free slot at (0, 0) instead of
        // being lost.
        Assert.Equal(new ItemPosition(0, 0), inventory.FindItemByInstanceID(1101).Position);
    }
}
