using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The game's data as the title scene loads it: GameDataLoader fills every database from data/ and tears them
/// down again, mods hear when the databases and texts are ready, keyword texts show the values of the buffs
/// they name, and switches keep their state through the save files.
/// </summary>
public class DataTests : GameTest
{
    [Fact]
    public void GameDataLoaderLoadsEveryDatabaseAndTearsThemDown()
    {
        BuildScene();
        Assert.Empty(errors);

        Assert.Equal("Potion", ItemDatabase.FindItemById(0).Name);
        Assert.Equal("Short Sword", WeaponDatabase.FindWeaponById(1).Name);
        Assert.Equal("Burn", KeywordDatabase.GetEntity("Burn").GetVisualText());
        Assert.Equal("Defense", StatusDatabase.GetStatusEntity("DEFENSE").aName.ToString());
        Assert.NotNull(UnitDatabase.GetDebuff("BURN"));
        Assert.Equal("Monsters", FactionDatabase.FindFactionByName("Monster").aName.ToString());
        Assert.Equal("Muscle", CostumeDatabase.FindCostumeByID("Muscle").aName.ToString());
        Assert.NotNull(RaceDatabase.FindById(6));
        Assert.NotNull(PassiveDatabase.Find(1));
        Assert.NotNull(HardModeDatebase.Find("TENACIOUSBODY"));
        Assert.NotNull(PropDatabase.FindPropById("Breakable_HPJar"));
        Assert.NotNull(TileDatabase.GetGroundTile(1));
        Assert.NotNull(SocialIDDatabase.FindByName("Kenney"));
        Assert.Equal("The first dungeon is cleared.", SwitchDatabase.GetDestinyPair("Chapter1Clear").value.ToString());
        Assert.NotNull(SilhouetteFx.Pool);
        Assert.NotNull(ActiveSkill.Pool);

        // A second loader (the title scene loaded again) removes itself and leaves the first one's data.
        GameDataLoader second = UnityEngine.Object.Instantiate(Resources.Load<GameDataLoader>("Scenes/Title/02a_GameDataLoader"));
        Tick();
        Assert.True(second == null);
        Assert.True(KeywordDatabase.IsInitialized());
        Assert.Equal("Potion", ItemDatabase.FindItemById(0).Name);

        UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectOfType<GameDataLoader>().gameObject);
        Tick();
        Assert.False(KeywordDatabase.IsInitialized());
        Assert.Null(SwitchDatabase.GetDestinyPair("Chapter1Clear"));
        Assert.Null(SilhouetteFx.Pool);
        Assert.Null(ActiveSkill.Pool);
        Assert.Empty(errors);
    }

    [Fact]
    public void ModsHearWhenDatabasesAndTextsAreReady()
    {
        var heard = new List<string>();
        BratavexModAPI.OnLoadKeywordDatabase += () => heard.Add("Keyword");
        BratavexModAPI.OnLoadItemDatabase += () => heard.Add("Item");
        BratavexModAPI.OnAllDatabasesReady += () => heard.Add("Ready " + ItemDatabase.FindItemById(0).Name);
        // One failing mod is logged and the others still hear the event.
        BratavexModAPI.OnAllDatabasesReady += () => throw new InvalidOperationException("a broken mod");
        BratavexModAPI.OnAllDatabasesReady += () => heard.Add("Ready after the broken one");
        BratavexModAPI.OnLocalizationReady += context =>
        {
            context.AddText("Mod_Greeting", new Dictionary<string, string> { ["en-US"] = "Hello from a mod", ["ko-KR"] = "모드의 인사" });
            heard.Add("Texts");
        };

        BuildScene();

        Assert.Equal(new[] { "Keyword", "Item", "Ready Potion", "Ready after the broken one", "Texts" }, heard);
        Assert.Single(errors);
        Assert.Equal("Hello from a mod", Loc._("Mod_Greeting"));
        LocalizationManager.Instance.LoadLanguage(LocalizationManager.Korean);
        Assert.Equal("모드의 인사", new LocalizedString("Mod_Greeting").ToString());

        // The loader's end ends the mod session: a new loader no longer calls the old subscribers.
        UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectOfType<GameDataLoader>().gameObject);
        Tick();
        UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Scenes/Title/02a_GameDataLoader"));
        Assert.Equal(5, heard.Count);
    }

    [Fact]
    public void KeywordTextsShowTheValuesOfTheirBuffs()
    {
        BuildScene();

        // The debuff and buff prefabs the keywords name give the numbers (CharacterDebuff_Burn, CharacterBuff).
        Assert.Equal("Takes 18% of the attacker's attack as <tag=FireDamage> every second for 5 seconds. Stacks up to 2 times.",
            KeywordDatabase.GetEntity("Burn").Context);
        Assert.Equal("Defense rises for 5 seconds, up to 1 stack.", KeywordDatabase.GetEntity("Fortify").Context);

        // The keyword's detail list starts with itself, then the keywords it links.
        Assert.Equal(new[] { "Burn", "FireDamage" }, KeywordDatabase.GetConnecteDetailEntity("Burn").Select(k => k.keyword));
        Assert.Empty(errors);
    }

    [Theory]
    [InlineData("<tag=Burn> hurts", "<link=Burn></link><color=#FF5A1E>Burn</color> hurts")]
    [InlineData("<tag=FireDamage:nocolor>", "Fire Damage")]
    [InlineData("<tag=ITEM:0> and <tag=WEAPON:1>", "Potion and Short Sword")]
    [InlineData("<tag=TEXT:Faction_Monster_Name>", "Monsters")]
    [InlineData("<tag=CONST:helloWorld>", "250")]
    [InlineData("<tag=Nothing> <tag=FireDamage:nocolor>", "<tag=Nothing> Fire Damage")]
    public void KeywordTagsBecomeTheirTexts(string text, string shown)
    {
        BuildScene();

        Assert.Equal(shown, KeywordDatabase.Convert(text, useDungeonManager: false));
    }

    // On the host the dungeon carries the constants to every peer, and CONST tags read them from there.
    [Fact]
    public void ConstTagsReadTheDungeonsConstants()
    {
        StartHost();
        Assert.Equal("2.5", KeywordDatabase.Convert("<tag=CONST:helloWorld|div=100|fmt=0.0>"));
        Assert.Equal("1.50", KeywordDatabase.Convert("<tag=CONST:helloWorldRatio>"));
    }

    [Fact]
    public void SwitchesKeepTheirStateThroughTheSave()
    {
        const string slot = "DATATEST_SWITCH";
        BuildScene();
        SaveManager.CreateNew(slot);
        SaveManager.CreateNewTMP(slot);
        bool saved = false;
        Action ended = () => saved = true;
        SaveManager.OnSaveEnd += ended;
        try
        {
            Assert.False(SwitchManager.GetSwitch("GateOpen"));
            SwitchManager.SetSwitch("GateOpen", true);
            SwitchManager.SetDestinySwitch("Chapter1Clear", true, highlight: false);
            SaveManager.Save(true, true);
            for (int i = 0; i < 300 && !saved; i++) Tick();
            Assert.True(saved);

            // Unbound, a switch reads as its default; the run and the profile files give them back.
            SaveManager.Release();
            Assert.False(SwitchManager.GetSwitch("GateOpen"));
            Assert.True(SwitchManager.GetSwitch("GateOpen", true));
            Assert.True(SaveManager.Load(slot));
            Assert.True(SaveManager.LoadTMP(slot));
            Assert.True(SwitchManager.GetSwitch("GateOpen"));
            Assert.True(SwitchManager.GetDestinySwitch("Chapter1Clear"));
            // A run switch lives in the run, a destiny switch in the profile.
            Assert.False(SaveManager.Current.HasKey("Switch_GateOpen"));
            Assert.False(SaveManager.CurrentRun.HasKey("DestinySwitch_Chapter1Clear"));
            Assert.Empty(errors);
        }
        finally
        {
            SaveManager.OnSaveEnd -= ended;
        }
    }
}
