using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Miracles from data/Miracle, taken as a player takes them: the MIRACLE dev command makes a miracle selector, its
/// panel offers the miracle, the player clicks it and answers yes; then what the miracle's code gives its owner.
/// </summary>
public class MiracleTests : GameTest
{
    static void Click(GameObject target)
    {
        ExecuteEvents.Execute(target, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
        Tick();
    }

    /// <summary>The selector's panel offering only <paramref name="id"/>, its element clicked and yes answered.</summary>
    static Miracle Take(string id, string title)
    {
        Type("MIRACLE");
        Tick(10);
        MiracleSelector2 selector = Object.FindObjectOfType<MiracleSelector2>();
        MiracleController controller = Player.GetComponent<MiracleController>();
        controller.OpenMiraclePanel(new[] { new MiracleMetadata { instanceID = 1, id = id } }, selector);
        Tick();
        UI_MiracleElement offered = UIManager.Instance.GetElement<UI_MiraclePanel>().GetComponentsInChildren<UI_MiracleElement>().Single();
        Assert.Equal(title, offered.titleText.text);
        Click(offered.button.gameObject);
        Click(Object.FindObjectsOfType<Button>().First(b => b.name == "YesButton" && b.IsInteractable()).gameObject);
        Miracle taken = controller.miracles.Single();
        Assert.Equal(id, taken.id);
        Assert.False(UIManager.Instance.GetElement<UI_MiraclePanel>().IsOpened);
        return taken;
    }

    /// <summary>Each change is "Stat=delta", e.g. "Negotiation=20".</summary>
    [Theory]
    [InlineData("AdvancedNegotiation", "Miracle of Bargaining", "Negotiation=20", "ADVANCED_NEGOTIATION=1")]
    [InlineData("AegisOfTree", "Aegis of the Tree", "DamageReduction=10")]
    [InlineData("BasicAttackDamage", "Miracle of the Steady Blade", "FinalWeaponDamage=30", "Critical=-99999")]
    [InlineData("DoubleDarkCloud", "Miracle of the Double Cloud", "DarkCloudScale=1", "FlameGroundDisable=1")]
    [InlineData("GlassSword", "Glass Sword", "DamageReduction=-30", "AllDamageBonus=20")]
    [InlineData("GrandAlignment", "Grand Alignment", "FinalWeaponDamage=-30")]
    public void TakenMiracleChangesItsOwnersStats(string id, string title, params string[] changes)
    {
        StartHost();
        var expected = changes.Select(c => c.Split('=')).Select(c => (stat: System.Enum.Parse<ECustomStat>(c[0]), delta: int.Parse(c[1])))
            .Select(c => (c.stat, value: Player.GetCustomStat(c.stat) + c.delta)).ToArray();

        Take(id, title);

        Assert.All(expected, e => Assert.Equal(e.value, Player.GetCustomStat(e.stat)));
        Assert.Empty(errors);
    }

    /// <summary>Miracles whose code gives nothing of its own (the base Miracle's): held, with their text.</summary>
    [Theory]
    [InlineData("FireMeditation", "Miracle of Fire Meditation", "Meditate upon the flame")]
    [InlineData("HomingBolt", "Miracle of the Homing Bolt", "Bolts seek their target")]
    [InlineData("Overheat", "Miracle of Overheat", "Burn hotter")]
    [InlineData("Prologue", "Miracle of the Prologue", "The story begins")]
    // Its attack bonus counts COMPANION charms, and no charm in data has that category yet.
    [InlineData("Leadership", "Miracle of Leadership", "for each companion charm")]
    public void TakenMiracleIsHeldWithItsEffectText(string id, string title, string effect)
    {
        StartHost();

        Miracle taken = Take(id, title);

        Assert.Contains(effect, taken.GetEffectString());
        Assert.Empty(errors);
    }

    [Fact]
    public void GamblerGivesRerollDice()
    {
        StartHost();
        int dice = Player.rerollDice;

        Take("Gambler", "Miracle of the Gambler");

        Assert.Equal(dice + 8, Player.rerollDice);
        Assert.Empty(errors);
    }

    // Half the max HP goes; every critical hit the owner lands heals 3, other hits none.
    [Fact]
    public void CriticalHealTakesHalfTheMaxHpAndHealsOnCriticalHits()
    {
        StartHost();
        float maxHp = Player.MaxHp;
        UnitAvatar slime = CombatTests.Summon("Slime", Player.transform.position + new Vector3(20, 0));
        slime.CanMove = false;
        Tick(2);

        Take("CriticalHeal", "Miracle of Bloodthirst");
        Assert.Equal(maxHp / 2, Player.MaxHp);
        Player.ApplyDamage(CombatTests.Hit(slime, 10));
        float hp = Player.hp;
        Assert.True(hp < Player.MaxHp - 3);

        slime.ApplyDamage(CombatTests.Hit(Player, 1));
        Assert.Equal(hp, Player.hp);
        Player.AddCustomStat(ECustomStat.Critical, 10000);
        slime.ApplyDamage(CombatTests.Hit(Player, 1));
        Assert.Equal(hp + 3, Player.hp);
        Assert.Empty(errors);
    }

    // Half the max HP goes; a critical magic hit gains 66% of its damage, a critical direct hit nothing more.
    [Fact]
    public void MagicCriticalDamageTakesHalfTheMaxHpAndRaisesMagicCriticals()
    {
        StartHost();
        float maxHp = Player.MaxHp;
        Player.AddCustomStat(ECustomStat.Critical, 10000);
        Player.AddCustomStat(ECustomStat.MagicCritical, 10000);
        UnitAvatar direct = CombatTests.Summon("Slime", Player.transform.position + new Vector3(20, 0));
        UnitAvatar magic = CombatTests.Summon("Slime", Player.transform.position + new Vector3(-20, 0));
        Tick(2);

        Take("MagicCriticalDamage", "Miracle of the Arcane Edge");
        Assert.Equal(maxHp / 2, Player.MaxHp);
        DamageInstance directHit = CombatTests.Hit(Player, 10);
        DamageInstance magicHit = DamageInstance.GetDamage(Player, "Test", Player.transform.position,
            Player.GetHostileFactionLayers(EDamageFromType.Magic), 10, EDamageType.Slice, EDamageFromType.Magic);
        direct.ApplyDamage(directHit);
        magic.ApplyDamage(magicHit);

        Assert.Equal(directHit.criticalDamageRate + 66, magicHit.criticalDamageRate);
        Assert.True(magicHit.IsCriticalOrExecutionAttack);
        Assert.True(directHit.damageResult < magicHit.damageResult);
        Assert.Empty(errors);
    }

    // A player holds one miracle: taking another gives the first up, and what the first gave goes with it.
    [Fact]
    public void TakingASecondMiracleGivesUpTheFirstAndItsEffect()
    {
        StartHost();
        int reduction = Player.GetCustomStat(ECustomStat.DamageReduction);
        int bonus = Player.GetCustomStat(ECustomStat.AllDamageBonus);

        Take("GlassSword", "Glass Sword");
        Take("AegisOfTree", "Aegis of the Tree");
        Tick();

        Assert.Equal(reduction + 10, Player.GetCustomStat(ECustomStat.DamageReduction));
        Assert.Equal(bonus, Player.GetCustomStat(ECustomStat.AllDamageBonus));
        Assert.Empty(errors);
    }
}
