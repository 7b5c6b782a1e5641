using UnityEngine;
public class TmpProbeCharm : GameTest
{
    [Xunit.Theory]
    [Xunit.InlineData(407)] [Xunit.InlineData(410)] [Xunit.InlineData(420)] [Xunit.InlineData(421)] [Xunit.InlineData(353)]
    [Xunit.InlineData(333)] [Xunit.InlineData(358)] [Xunit.InlineData(355)] [Xunit.InlineData(386)] [Xunit.InlineData(352)] [Xunit.InlineData(385)]
    public void Probe(int id)
    {
        var player = StartHost(InventoryTests.PastTheFirstTutorials);
        player.StartBattle();
        player.Inventory.AddItemAtPosition(new ItemMetadata(11, id, (sbyte)1), new ItemPosition(1, 1), 0);
        UnitAvatar slime = CombatTests.Summon("Slime", player.transform.position + new Vector3(2.5f, 0));
        slime.hideCorpseAfterDead = true;
        slime.CanMove = false;
        int hits = 0;
        for (int i = 0; i < 10 && !slime.IsDead; i++) { var d = CombatTests.Hit(player, 1); d.elementalType = i % 2 == 0 ? EDamageElementalType.Ice : EDamageElementalType.Fire; slime.ApplyDamage(d); hits++; Tick(30); }
        System.Console.WriteLine($"PROBE {id} {player.Inventory.FindItem(1, 1).Charm.GetType().Name} hp={slime.hp} hits={hits} debuffs={string.Join(",", System.Linq.Enumerable.Select(slime.Debuffs, x => x.ID))} errors={errors.Count} {(errors.Count > 0 ? errors[0] : "")}");
    }
}
