using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>
/// Unit add-ons the game puts on units at run time.
/// </summary>
public class AddonTests : GameTest
{
    [Fact]
    public void SlimeChildrenDecayToDeathAfterTheirWait()
    {
        StartHost();
        Type("TGM"); // the children fight the player meanwhile
        Type("SUMMON Slime_Big 1");
        Tick(5);
        Unit_Slime big = Object.FindObjectsByType<Unit_Slime>(FindObjectsSortMode.None).Single();

        big.ApplyDamage(CombatTests.Hit(Player, 1000f));
        Tick(5);

        Unit_Slime[] children = Object.FindObjectsByType<Unit_Slime>(FindObjectsSortMode.None).Where(s => s != big && !s.IsDead).ToArray();
        Assert.Equal(2, children.Length);
        Assert.All(children, c => Assert.NotNull(c.GetComponent<UnitAddon_TimedHPDecay>()));
        // They wait 10 s at full health, then lose five times their max HP over 5 s: dead within 1 s.
        Tick(540);
        Assert.All(children, c => Assert.Equal(c.MaxHp, c.hp));
        Tick(90);
        Assert.All(children, c => Assert.True(c.hp < c.MaxHp && !c.IsDead));
        Tick(60);
        Assert.All(children, c => Assert.True(!c || c.IsDead));
    }

    // The summon charm's follower is one the charm marks for removal: dead, its body burns away (the fire end effect)
    // and is gone a moment later.
    [Fact]
    public void SummonedFollowersBodyIsRemovedShortlyAfterDeath()
    {
        StartHost();
        Type("ADDITEM 314 1");
        Tick(2);
        UnitAvatar follower = Object.FindObjectsByType<UnitAvatar>(FindObjectsSortMode.None).Single(u => u != Player && u.NetworkLeader == Player);

        follower.ApplyDamage(DamageInstance.GetDamage(null, "Test", follower.transform.position, -1, 1000, EDamageType.Slice, EDamageFromType.None));
        Assert.True(follower.IsDead);
        Tick(2);
        Assert.True(follower);
        Assert.Contains(Object.FindObjectsByType<SpriteFx>(FindObjectsSortMode.None), fx => fx.name.StartsWith("ElementalFireEndFx"));
        Tick(6);
        Assert.False(follower);
        Assert.Empty(errors);
    }
}
