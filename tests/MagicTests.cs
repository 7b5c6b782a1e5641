using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static CombatTests;

/// <summary>
/// Each kind of the player's magic, cast as the game casts it: its charm item in the host player's bag takes quick
/// slot 1 and charges, and quick cast key 1 casts it at what the mouse aims at through the skill controller and the
/// weapon controller's cast states. Slimes (30 HP) of the Monster faction stand in as enemies.
/// </summary>
public class MagicTests : GameTest
{
    static InputAction QuickCast => Actions.FindAction("Magic_Keyboard/QuickCast1", true);

    // The host's player on the run's first floor, sword in hand, with the magic charm of that item in its bag, bound to
    // quick slot 1 and charged.
    static (PlayerAvatar player, Charm_Magic charm) PlayerWithCharm(int itemId)
    {
        PlayerAvatar player = StartHost();
        // A player who has seen the magic tutorial (its message box would take the keys).
        SaveManager.Current.SetBool("MagicTutorial_New", false);
        // A weapon in hand, so the mouse steers the aim.
        player.GetComponent<WeaponControllerSimple>().EquipWeapon(false, 1);
        player.Inventory.AddItem(new ItemMetadata(ItemDatabase.GenerateInstanceID(new System.Random(itemId)), itemId, (sbyte)1));
        IntegratedActionController actions = player.GetComponent<IntegratedActionController>();
        TickUntil(() => actions.quickSlots[0].magic && actions.quickSlots[0].magic.currentAmmo > 0, 600);
        Charm_Magic charm = actions.quickSlots[0].magic;
        Assert.True(charm && charm.currentAmmo > 0, "the charm took no quick slot or never charged");
        return (player, charm);
    }

    // Quick cast key 1 held for the frames given with the mouse on the point, then released; returns the magic the
    // cast made (null when none came within a second), and the projectiles it fires into the list given.
    static ActiveSkill Cast(PlayerAvatar player, Vector3 at, int holdFrames = 10, List<ProjectileBase> fired = null)
    {
        ActiveSkill cast = null;
        Action<ActiveSkill> onCreate = skill =>
        {
            cast = skill;
            if (fired != null)
            {
                skill.OnCreateProjectile += fired.Add;
            }
        };
        SkillController skills = player.GetComponent<SkillController>();
        skills.OnCreateMagicServerside += onCreate;
        try
        {
            AimAt(at, 2);
            QuickCast.Press();
            AimAt(at, holdFrames);
            QuickCast.Release();
            // (A magic that ends at once is destroyed by then, so it is looked for as a reference.)
            for (int i = 0; i < 60 && ReferenceEquals(cast, null); i++)
            {
                AimAt(at, 1);
            }
        }
        finally
        {
            skills.OnCreateMagicServerside -= onCreate;
        }
        return cast;
    }

    // The mouse stays on the point for the frames given, as the avatar and the camera move.
    static void AimAt(Vector3 point, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            Actions.FindAction("Player/Aim", true).SetValue((Vector2)GameCamera.Instance.Camera.WorldToScreenPoint(point));
            Tick(1);
        }
    }

    // A slime held where it stands, as a root holds it.
    static UnitAvatar RootedSlime(Vector3 position, string faction = null)
    {
        UnitAvatar slime = Summon("Slime", position, faction);
        slime.CanMove = false;
        Tick(2);
        return slime;
    }

    [Fact]
    public void ACastBeforeTheChargeIsBackSaysItIsNotReady()
    {
        var (player, charm) = PlayerWithCharm(302);
        Vector3 at = player.transform.position + new Vector3(3, 0);
        Assert.NotNull(Cast(player, at));
        Tick(30);
        Assert.Null(Cast(player, at));
        Assert.Equal("Not ready yet.", UIManager.Instance.GetElement<UI_SystemMessage>().messageText.text);
        Assert.Empty(errors);
    }

    [Fact]
    public void HealHealsTheCasterAndHoldsBackItsCost()
    {
        var (player, charm) = PlayerWithCharm(3301);
        player.Networkhp = player.MaxHp - 50;

        ActiveSkill heal = Cast(player, player.transform.position + new Vector3(2, 0));
        Assert.IsType<ActiveSkill_HealSelf>(heal);
        Assert.Equal(player.MaxHp - 30, player.hp);
        Assert.Equal(player.MaxMp - 10, player.MP);
        Assert.Equal(10, player.reservedMp);
        Tick(70);
        Assert.False(heal);
        Assert.Empty(errors);
    }

    // Magic that fires projectiles at what is aimed at: each projectile hits the slime (made sturdy) once for the
    // magic's level-1 damage (no stats raise it), the cast costs its MP, and the magic ends once it has fired.
    [Theory]
    [InlineData(302, 1, 16f, 20)]     // a bolt: one fire ball
    [InlineData(3310, 8, 16f, 25)]    // a ball: eight fire balls circle the caster, then fly one by one
    [InlineData(3311, 3, 16f, 20)]    // an arrow rain: three fire balls from a ring round the caster
    [InlineData(3312, 3, 16f, 20)]    // a fire bullet: the same ring
    [InlineData(3314, 3, 6f, 20)]     // a projectile: the judgement of thunder strikes round the caster three times
    public void ProjectileMagicHitsWhatIsAimedAt(int itemId, int hits, float damage, int mpCost)
    {
        var (player, charm) = PlayerWithCharm(itemId);
        UnitAvatar slime = RootedSlime(player.transform.position + new Vector3(2, 0));
        slime.NetworkmaxHp = 300;
        slime.Networkhp = 300;

        List<ProjectileBase> fired = new List<ProjectileBase>();
        ActiveSkill magic = Cast(player, slime.transform.position, fired: fired);
        Assert.NotNull(magic);
        Assert.Equal(player.MaxMp - mpCost, player.MP);
        Tick(150);
        Assert.False(magic);
        Assert.Equal(itemId == 3314 ? 1 : hits, fired.Count);
        Assert.Equal(300f - hits * damage, slime.hp);
        Assert.Empty(errors);
    }

    // A buff magic buffs the caster for the buff's time, then the buff ends with its status; with PARTYBUFF it buffs
    // the players near the caster and costs half as much again.
    [Theory]
    [InlineData(false, 10)]
    [InlineData(true, 15)]
    public void BuffBuffsForItsTimeThenEnds(bool partyBuff, int mpCost)
    {
        var (player, charm) = PlayerWithCharm(3302);
        if (partyBuff)
        {
            player.AddCustomStat("PARTYBUFF", 1);
        }
        CharacterBuff fortify = Resources.Load<GameObject>("Buff/Buff_Fortify").GetComponent<CharacterBuff>();

        ActiveSkill magic = Cast(player, player.transform.position + new Vector3(2, 0));
        Assert.IsType<ActiveSkill_Buff>(magic);
        Assert.Equal(player.MaxMp - mpCost, player.MP);
        Assert.NotNull(player.GetBuffInstanceByPrefab(fortify));
        Assert.Equal(10, player.GetCustomStat(ECustomStat.DamageReduction));
        Tick(2);
        Assert.False(magic);

        // Fortify lasts 5 s.
        Tick(300);
        Assert.Null(player.GetBuffInstanceByPrefab(fortify));
        Assert.Equal(0, player.GetCustomStat(ECustomStat.DamageReduction));
        Assert.Empty(errors);
    }

    // A summon makes a slime at the point aimed at that follows the caster in its faction and fights the caster's
    // enemies with the summon's attack; when the summon's time is up it dies and the magic ends.
    [Fact]
    public void SummonedAllyFightsForTheCasterUntilItsTimeIsUp()
    {
        var (player, charm) = PlayerWithCharm(3303);
        UnitAvatar enemy = Summon("Slime", player.transform.position + new Vector3(7, 0));

        ActiveSkill_Summon magic = Assert.IsType<ActiveSkill_Summon>(Cast(player, player.transform.position + new Vector3(2, 0)));
        UnitAvatar ally = Assert.Single(magic.instantiated);
        Assert.InRange(Vector3.Distance(player.transform.position + new Vector3(2, 0), ally.transform.position), 0f, 0.01f);
        Assert.Equal("Player", ally.faction);
        Assert.Same(player, ally.NetworkLeader);
        Assert.Equal(15, ally.attack);

        UnitAvatar killer = null;
        enemy.OnDie += d => killer = d.origin as UnitAvatar;
        TickUntil(() => enemy.IsDead, 480);
        Assert.True(enemy.IsDead, "the ally did not kill the enemy");
        Assert.Same(ally, killer);
        Assert.False(ally.IsDead);

        // Summoned for 10 s.
        TickUntil(() => !magic, 600);
        Assert.False(magic);
        Assert.True(!ally || ally.IsDead);
        Assert.Empty(errors);
    }

    // A meteor shower drops a meteor every half second, all but every third onto an enemy near the point aimed at:
    // each falls from high above its landing point for a second, harmless, and hits what is round it as it lands.
    [Fact]
    public void MeteorsFallHarmlesslyThenHitAsTheyLand()
    {
        var (player, charm) = PlayerWithCharm(3304);
        UnitAvatar slime = RootedSlime(player.transform.position + new Vector3(4, 0));
        slime.NetworkmaxHp = 300;
        slime.Networkhp = 300;

        List<ProjectileBase> fired = new List<ProjectileBase>();
        // (Where each meteor lands is random.)
        UnityEngine.Random.InitState(3304);
        ActiveSkill magic = Cast(player, slime.transform.position, fired: fired);
        TickUntil(() => fired.Count > 0, 60);
        // (A meteor whose point falls on a wall waits a frame for another try, so two may come in one frame.)
        Bullet meteor = Assert.IsType<Bullet>(fired[0]);
        Assert.InRange(meteor.TopdownActor.YPos, 8f, 12f);
        Tick(40);
        Assert.True(meteor.TopdownActor.YPos > 0f);
        Assert.Equal(300f, slime.hp);
        TickUntil(() => slime.hp < 300f, 30);
        Assert.Equal(0f, (300f - slime.hp) % 20f);
        Assert.InRange(Vector2.Distance(meteor.transform.position, slime.transform.position), 0f, 1f);

        // Level 1 calls four meteors, of which three fall; the magic ends half a second after the last.
        Tick(150);
        Assert.False(magic);
        Assert.Equal(3, fired.Count);
        Assert.True(slime.hp <= 260f);
        Assert.Empty(errors);
    }

    // A summoned ally that dies burns away: its body leaves the floor a moment later.
    [Fact]
    public void SummonedAllysBodyBurnsAwayWhenItDies()
    {
        var (player, charm) = PlayerWithCharm(3303);
        UnitAvatar enemy = Summon("Slime", player.transform.position + new Vector3(-7, 0));
        ActiveSkill_Summon magic = Assert.IsType<ActiveSkill_Summon>(Cast(player, player.transform.position + new Vector3(2, 0)));
        UnitAvatar ally = Assert.Single(magic.instantiated);

        ally.ApplyDamage(Hit(enemy, ally.MaxHp));
        Assert.True(ally.IsDead);
        Tick(30);
        Assert.False(ally);
        Assert.Empty(errors);
    }
}
