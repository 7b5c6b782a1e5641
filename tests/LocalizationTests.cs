using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

/// <summary>
/// The game's texts: LocalizationManager loads the languages under StreamingAssets/Localization and the one the
/// options hold, Loc and LocalizedString give its text, the dev command line's SETLANGUAGE switches it, and
/// Korean texts get the particle that fits the word before it.
/// </summary>
public class LocalizationTests : GameTest
{
    // The scene, woken with the language the options hold from an earlier start.
    static void BuildSceneInLanguage(string language)
    {
        SaveData options = new SaveData(false, ".xml");
        options.CreateNew(OptionsBinding.OptionsFileName);
        options.SetString("GamePlayLanguage", language);
        options.Save();
        BuildScene();
    }

    [Fact]
    public void SetLanguageSwitchesTheTexts()
    {
        BuildOnlineScene();
        Tick();
        LocalizedString itemName = ItemDatabase.FindItemById(0).aName;
        Assert.Equal("Potion", itemName.ToString());
        Assert.Equal("Monsters", Loc._("Faction_Monster_Name"));
        var changes = new List<string>();
        LocalizationManager.Instance.OnLanguageChanged += changes.Add;

        Type("SETLANGUAGE ko-KR");

        Assert.Equal(new[] { "ko-KR" }, changes);
        Assert.Equal("물약", itemName.ToString());
        Assert.Equal("몬스터", Loc._("Faction_Monster_Name"));
        // The choice is kept in the options, so the next start loads it.
        Assert.Equal("ko-KR", OptionsBinding.Instance.Options.GetString("GamePlayLanguage"));
        Assert.Empty(errors);
    }

    [Theory]
    [InlineData("ko-KR", "ko-KR", false)]
    [InlineData("", "en-US", false)]
    [InlineData("xx-XX", null, true)]
    public void StartsInTheLanguageTheOptionsHold(string saved, string loaded, bool complains)
    {
        BuildSceneInLanguage(saved);

        // An unknown language gives way to the first one found.
        Assert.Equal(loaded ?? LocalizationManager.Instance.Languages[0], LocalizationManager.Instance.CurrentLanguage);
        Assert.Equal(complains, errors.Count > 0);
    }

    [Fact]
    public void MissingTextsFallBackToEnglishThenToTheKey()
    {
        BuildSceneInLanguage(LocalizationManager.Korean);
        LocalizationManager manager = LocalizationManager.Instance;
        manager.AddModText(LocalizationManager.English, "Test_OnlyEnglish", "Only in English");
        manager.AddModText(LocalizationManager.Korean, "Faction_Player_Name", "");

        Assert.Equal("Only in English", Loc._("Test_OnlyEnglish"));
        Assert.Equal("Adventurers", Loc._("Faction_Player_Name"));
        Assert.Equal("Test_Nowhere", Loc._("Test_Nowhere"));
        Assert.Equal("", Loc._(""));
        Assert.Null(Loc._(null));
    }

    // A Korean system message as the item RPCs build it: the item's name put in, then the particle fitted.
    [Fact]
    public void KoreanParticlesFitTheWordBefore()
    {
        BuildSceneInLanguage(LocalizationManager.Korean);
        string text = SwitchDatabase.GetDestinyPair("SystemMessage_ItemLimitQuantity").value.ToString();

        Assert.Equal("물약을 더 가질 수 없습니다.", Loc.Convert(text, "ITEMNAME", ItemDatabase.FindItemById(0).Name, true));
    }

    [Fact]
    public void ParticlesAreFittedOnlyInKorean()
    {
        BuildSceneInLanguage(LocalizationManager.Korean);
        // A keyword tag is read as the keyword's text: 화염 피해 ends in a vowel, so (으)로 becomes 로.
        Assert.StartsWith("5초 동안 매 초 <tag=FireDamage>로 공격자 공격력의 18%", KeywordDatabase.GetEntity("Burn").Context);
        Assert.Contains("<tag=FireDamage>(으)로", KeywordDatabase.GetEntity("Burn").GetRawDescription());

        LocalizationManager.Instance.LoadLanguage(LocalizationManager.English);
        Assert.Equal("물약(을)를", Loc.Convert("{ITEMNAME}(을)를", "ITEMNAME", "물약"));
    }
}
