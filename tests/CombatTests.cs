using System;
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>
/// Units on a hosted game whose new run is loaded (its dungeon, its faction relations) without the host's player,
/// made the way the dev command line's SUMMON_POS makes them: damage and its rules, death, factions, buffs and
/// debuffs. The skill and enemy tests make their units the same way.
/// </summary>
public class CombatTests : GameTest
{
    /// <summary>A unit of that spawn entity, spawned on the server (in another faction when given).</summary>
    internal static UnitAvatar Summon(string id, Vector3 position, string faction = null)
    {
        UnitAvatar unit = AvatarSpawnDatabase.Find(id).Spawn(0, position, null);
        unit.hideCorpseAfterDead = true;
        NetworkServer.Spawn(unit.gameObject);
        if (faction != null)
        {
            unit.ChangeFaction(faction);
        }
        return unit;
    }

    /// <summary>A direct hit from the attacker on whatever its faction may attack.</summary>
    internal static DamageInstance Hit(UnitAvatar attacker, float damage)
    {
        return DamageInstance.GetDamage(attacker, "Test", attacker.transform.position, attacker.GetHostileFactionLayers(EDamageFromType.DirectAttack),
            damage, EDamageType.Slice, EDamageFromType.DirectAttack);
    }

    // Slimes (30 HP) far enough apart that neither sees the other.
    (UnitAvatar attacker, UnitAvatar victim) TwoSlimes(string attackerFaction = "Player")
    {
        StartHost(withPlayer: false);
        UnitAvatar attacker = Summon("Slime", new Vector3(-20, 0), attackerFaction);
        UnitAvatar victim = Summon("Slime", new Vector3(20, 0));
        Tick(2);
        return (attacker, victim);
    }

    [Fact]
    public void UnitTakesDamageAndDies()
    {
        var (attacker, victim) = TwoSlimes();
        DamageInstance died = null;
        UnitAvatar killed = null;
        bool diedOnClient = false;
        victim.OnDie += d => died = d;
        victim.OnDieClientside += () => diedOnClient = true;
        attacker.OnKillUnit += (unit, d) => killed = unit;

        Assert.Equal(30f, victim.hp);
        Assert.Equal(EApplyDamageResult.Success, victim.ApplyDamage(Hit(attacker, 10)));
        Assert.Equal(20f, victim.hp);
        Assert.False(victim.IsDead);

        DamageInstance lethal = Hit(attacker, 50);
        Assert.Equal(EApplyDamageResult.Success, victim.ApplyDamage(lethal));
        Assert.Equal(0f, victim.hp);
        Assert.Equal(20, lethal.damageResult);
        Assert.True(victim.IsDead);
        Assert.Same(lethal, died);
        Assert.Same(victim, killed);
        Assert.Equal(EApplyDamageResult.Fail_Absolute, victim.ApplyDamage(Hit(attacker, 10)));

        // The host's client hears of the death on the next frame; the corpse is gone a few seconds later.
        Tick(2);
        Assert.True(diedOnClient);
        Tick(240);
        Assert.False(victim);
        Assert.Empty(errors);
    }

    // One 10-damage hit on a 30 HP slime under each rule ApplyDamage applies.
    [Theory]
    [InlineData("defense", EApplyDamageResult.Success, 23.085f)]   // 40 defense takes 10 * ln(2) * 0.445
    [InlineData("critical", EApplyDamageResult.Success, 15f)]      // 100% crit adds the default 50%
    [InlineData("toughness", EApplyDamageResult.Success, 29f)]     // reductions never go below 1 damage
    [InlineData("invulnerable", EApplyDamageResult.Fail_Absolute, 30f)]
    [InlineData("evasion", EApplyDamageResult.Fail_Block, 30f)]
    [InlineData("shield", EApplyDamageResult.Success, 26f)]        // a 6 shield takes the first 6
    [InlineData("stun", EApplyDamageResult.Success, 20f)]          // holds the unit a second
    public void DamageRules(string rule, EApplyDamageResult expected, float hpAfter)
    {
        var (attacker, victim) = TwoSlimes();
        bool evaded = false;
        victim.OnEvade += d => evaded = true;
        switch (rule)
        {
            case "defense":
                victim.AddCustomStat(ECustomStat.DamageReduction, 40);
                break;
            case "critical":
                attacker.AddCustomStat(ECustomStat.Critical, 10000);
                break;
            case "toughness":
                victim.AddCustomStat("TOUGHNESS", 50);
                break;
            case "invulnerable":
                victim.StartTempInvulnerable(1f);
                break;
            case "evasion":
                victim.AddCustomStat("ABSOLUTEEVASION", 100);
                break;
            case "shield":
                victim.AddShield(6, "Test");
                break;
        }

        DamageInstance hit = Hit(attacker, 10);
        hit.stun = rule == "stun";
        Assert.Equal(expected, victim.ApplyDamage(hit));
        Assert.Equal(hpAfter, victim.hp, 3);
        Assert.False(victim.IsDead);
        Assert.Equal(rule == "critical", hit.isCriticalAttack);
        Assert.Equal(rule == "evasion", evaded);
        switch (rule)
        {
            case "stun":
                Assert.True(victim.isInStun);
                Assert.False(victim.CanMove);
                Tick(90);
                Assert.False(victim.isInStun);
                Assert.True(victim.CanMove);
                break;
            case "invulnerable":
                Tick(70);
                Assert.Equal(EApplyDamageResult.Success, victim.ApplyDamage(Hit(attacker, 10)));
                break;
        }
        Assert.Empty(errors);
    }

    // Whom a unit of one faction may hit, from the run's default relations.
    [Theory]
    [InlineData("Player", "Merchant", false)]   // relation 100: an ally
    [InlineData("Player", "Wanderer", true)]    // relation 0: an aggressive unit attacks it
    [InlineData("Monster", "Monster", false)]   // its own faction
    public void FactionDecidesWhoCanHitWhom(string attackerFaction, string victimFaction, bool hits)
    {
        StartHost(withPlayer: false);
        UnitAvatar attacker = Summon("Slime", new Vector3(-20, 0), attackerFaction);
        UnitAvatar victim = Summon("Slime", new Vector3(20, 0), victimFaction);
        Tick(2);

        Assert.Equal(hits ? EApplyDamageResult.Success : EApplyDamageResult.Fail_Absolute, victim.ApplyDamage(Hit(attacker, 10)));
        Assert.Equal(hits ? 20f : 30f, victim.hp);
        Assert.Empty(errors);
    }

    // The pools' instances live on under the kept game data loader through the run's scene and the title's again: the
    // first hit of a run and of the next shows its blood, and the hit effect QQ's diamond explosion takes is there.
    [Fact]
    public void FirstHitOfEachRunShowsItsPooledEffects()
    {
        StartHost();
        for (int run = 0; run < 2; run++)
        {
            if (run > 0)
            {
                Press("UI/Cancel");
                Assert.True(GameStart.Click(GameStart.ButtonOf<UI_PausePanel>("TitleButton")));
                Assert.True(GameStart.Click(GameStart.ButtonOf<UI_MessageBox_YesNo>("YesButton")));
                Assert.True(GameStart.PressStart());
                Assert.NotNull(GameStart.WaitForPlayer());
            }
            UnitAvatar victim = Summon("Slime", Player.transform.position + new Vector3(20, 0));
            Tick(2);
            Assert.Equal(EApplyDamageResult.Success, victim.ApplyDamage(Hit(Player, 10)));
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<ParticleFx>(), fx => fx.name == "Blood(Clone)");
            Assert.True(SpriteFx.Pool.Spawn("CommonHitFx", victim.transform.position));
        }
        Assert.Empty(errors);
    }

    [Fact]
    public void TemporaryEnemiesAndDummiesCanBeHit()
    {
        var (attacker, victim) = TwoSlimes("Merchant");
        victim.ChangeFaction("Player");
        Assert.Equal(EApplyDamageResult.Fail_Absolute, victim.ApplyDamage(Hit(attacker, 10)));

        RuntimeFactionManager.Instance.SetTempEnemyRelation("Merchant", "Player");
        Assert.Equal(EApplyDamageResult.Success, victim.ApplyDamage(Hit(attacker, 10)));

        RuntimeFactionManager.Instance.ResetTempEnemyRelation();
        Assert.Equal(EApplyDamageResult.Fail_Absolute, victim.ApplyDamage(Hit(attacker, 10)));

        // A training dummy takes hits from anyone.
        victim.NetworkmonsterType = EMonsterType.Dummy;
        Assert.Equal(EApplyDamageResult.Success, victim.ApplyDamage(Hit(attacker, 10)));
        Assert.Equal(10f, victim.hp);
        Assert.Empty(errors);
    }

    [Fact]
    public void BuffRaisesDefenseUntilItExpires()
    {
        var (attacker, victim) = TwoSlimes();
        CharacterBuff fortify = Resources.Load<GameObject>("Buff/Buff_Fortify").GetComponent<CharacterBuff>();

        CharacterBuff buff = victim.ApplyBuff(fortify);
        Assert.Equal(10, victim.GetCustomStat(ECustomStat.DamageReduction));
        Assert.Same(buff, victim.GetBuffInstanceByPrefab(fortify));

        // A second cast stacks on the same buff up to its cap and renews it.
        Tick(120);
        Assert.Same(buff, victim.ApplyBuff(fortify));
        Assert.Equal(10, victim.GetCustomStat(ECustomStat.DamageReduction));

        // 10 defense takes 10 * ln(1.25) * 0.445 off a 10-damage hit.
        victim.ApplyDamage(Hit(attacker, 10));
        Assert.Equal(30f - 10f * (1f - Mathf.Log(1.25f) * 0.445f), victim.hp, 3);

        // Five seconds after the renewal it ends, its status goes, and the object leaves half a second later.
        Tick(240);
        Assert.Equal(10, victim.GetCustomStat(ECustomStat.DamageReduction));
        Tick(70);
        Assert.Equal(0, victim.GetCustomStat(ECustomStat.DamageReduction));
        Assert.Null(victim.GetBuffInstanceByPrefab(fortify));
        Tick(40);
        Assert.False(buff);
        Assert.Empty(errors);
    }

    [Fact]
    public void BurnDebuffHurtsUntilItExpires()
    {
        var (attacker, victim) = TwoSlimes();
        attacker.AddCustomStat(ECustomStat.FireDamage, 10);
        CharacterDebuff burn = Resources.Load<GameObject>("Debuff/Debuff_Burn").GetComponent<CharacterDebuff>();

        victim.ApplyDebuff(burn, attacker);
        CharacterDebuff applied = victim.Debuffs.Single();
        Assert.Equal(victim, applied.NetworkTarget);

        Tick(60);
        float afterOneSecond = victim.hp;
        Assert.True(afterOneSecond < 30f, "burn ticks hurt");
        Assert.False(victim.IsDead);

        // 10 fire damage burns 1.8 a half second; after its five seconds the debuff ends and the ticks stop.
        Tick(300);
        Assert.Empty(victim.Debuffs);
        float after = victim.hp;
        Assert.InRange(after, 30f - 11 * 1.8f, 30f - 9 * 1.8f);
        Tick(120);
        Assert.Equal(after, victim.hp);
        Assert.False(applied);
        Assert.Empty(errors);
    }
}
