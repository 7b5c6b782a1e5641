/*
 * Drives a summoned slime enemy against the host's player through simulated ticks and checks its
 * behaviour from start to finish. In the first test it targets the player, closes in, deals
 * damage, dies to a melee hit and then stops attacking. In the second, with full evasion, its
 * touches are evaded and reported to the evade event's subscribers.
 */
using System;
using UnityEngine;
using Xunit;
using static CombatTests;

/// <summary>
/// An enemy made from its AI and unit classes (the Slime spawn entity: Unit_Slime driven by UnitAI_Slime)
/// on a hosted game with the player in it.
/// </summary>
public class EnemyTests : GameTest
{
    [Fact]
    public void SlimeFindsThePlayerAttacksAndIsKilled()
    {
        PlayerAvatar player = StartHost();
        float playerHp = player.hp;
        // Summoned four units to the player's right, so the slime has to move to make contact.
        UnitAvatar slime = Summon("Slime", player.transform.position + new Vector3(4, 0));
        UnitAI_NewBasic ai = slime.GetComponent<UnitAI_NewBasic>();

        // The wait is capped at 60 ticks; the assertion on the next line checks that the player
        // was chosen as the target.
        TickUntil(() => ai.CurrentTarget == player, 60);
        Assert.Same(player, ai.CurrentTarget);

        TickUntil(() => player.hp < playerHp, 600);
        Assert.True(player.hp < playerHp, "the slime reached the player and hurt it");
        // A distance between 0 and 1 shows that the slime moved into contact rather than hitting
        // from where it was summoned.
        Assert.InRange(Vector2.Distance(slime.transform.position, player.transform.position), 0f, 1f);

        // Spawns a melee collision with the player as its source and the player's hostile faction
        // layers as its mask, so the slime is among what it can strike.
        MeleeCollision.Pool.Spawn(MeleeCollision.Pool.GetPrefab("Melee_Smash").gameObject, player.transform.position, false,
            EDamageFromType.DirectAttack, "Test", 100f, 1, 0f, player, player.GetHostileFactionLayers(EDamageFromType.DirectAttack), 0f,
            player.transform.position, slime.transform.position);
        Tick(5);
        Assert.True(slime.IsDead);
        Tick(5);
        // The AI drops its target only after death, so five more ticks pass before this check.
        Assert.Null(ai.CurrentTarget);
        float hpAfter = player.hp;
        // Sixty more ticks with the player's HP unchanged show that the dead slime no longer does
        // damage.
        Tick(60);
        Assert.Equal(hpAfter, player.hp);
        Assert.Empty(errors);
    }

    [Fact]
    public void PlayerEvadesTheTouchAndModsHearOfIt()
    {
        PlayerAvatar player = StartHost();
        player.AddCustomStat("ABSOLUTEEVASION", 100);
        int evades = 0;
        // Counts only this player's evades, so evades by any other player cannot satisfy the wait.
        Action<PlayerAvatar, DamageInstance> onEvade = (p, d) => { if (p == player) evades++; };
        BratavexModAPI.OnPlayerEvade += onEvade;
        // The static event is unsubscribed in finally, so a failing assertion cannot leave this
        // handler attached for later tests.
        try
        {
            UnitAvatar slime = Summon("Slime", player.transform.position + new Vector3(2, 0));
            TickUntil(() => evades > 0, 600);
            Assert.True(evades > 0);
            Assert.Equal(player.MaxHp, player.hp);
            Assert.False(slime.IsDead);
        }
        finally
        {
            BratavexModAPI.OnPlayerEvade -= onEvade;
        }
        Assert.Empty(errors);
    }
}
