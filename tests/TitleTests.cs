using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The title as a new player meets it: with no language chosen yet it asks for one, a button per language
/// the game has; the one picked is shown at once and kept in the options for the next start.
/// </summary>
public class TitleTests : GameTest
{
    [Fact]
    public void NewPlayerPicksTheLanguageOnTheTitle()
    {
        // A first start: no options yet, here or in Steam Cloud (each test starts with an empty save folder).
        BuildScene();
        UI_LanguagePanel panel = UnityEngine.Object.FindObjectsOfType<UI_LanguagePanel>(true).Single();
        for (int i = 0; i < 120 && !panel.IsOpened; i++)
        {
            Tick();
        }
        Button[] offered = panel.buttonZone.GetComponentsInChildren<Button>();
        Assert.Equal(LocalizationManager.Instance.Languages.OrderBy(l => l), offered.Select(b => b.GetComponentInChildren<TMPro.TMP_Text>().text).OrderBy(l => l));

        Button korean = offered.Single(b => b.GetComponentInChildren<TMPro.TMP_Text>().text == LocalizationManager.Korean);
        ExecuteEvents.Execute(korean.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
        Tick();

        Assert.False(panel.IsOpened);
        Assert.Equal(LocalizationManager.Korean, LocalizationManager.Instance.CurrentLanguage);
        OptionsBinding.Instance.LoadOptions();
        Assert.Equal(LocalizationManager.Korean, OptionsBinding.Instance.Options.GetString("GamePlayLanguage", ""));
        Assert.Empty(errors);
    }

    // The title's buttons and the panels a first start opens (the notice, the data agreement) show their texts in the
    // game's language, not their keys.
    [Fact]
    public void TitleAndItsFirstStartPanelsShowTheirTexts()
    {
        BuildScene();
        string Shown(string panel, string child) => UnityEngine.Object.FindObjectsOfType<UIBase>(true).Single(p => p.name == panel)
            .transform.Find(child).GetComponentInChildren<TMPro.TMP_Text>(true).text;
        UIBase notice = UnityEngine.Object.FindObjectsOfType<UI_EAScreen>(true).Single();
        UIBase agreement = UnityEngine.Object.FindObjectsOfType<UI_DataAgreementPanel>(true).Single();
        TickUntil(() => notice.IsOpened || agreement.IsOpened, 120);

        Assert.Equal(Loc._("UI_Title_GameStart"), Shown("UI_TitleLobby", "GameStartButton"));
        Assert.Equal(Loc._("UI_Title_Quit"), Shown("UI_TitleLobby", "QuitButton"));
        Assert.NotEqual("UI_Title_GameStart", Loc._("UI_Title_GameStart"));
        // The notice comes first, then the agreement.
        Assert.True(notice.IsOpened);
        Assert.Equal(Loc._("UI_EAScreen_Text"), Shown("UI_EAScreen", "Text"));
        GameStart.Click(notice.GetComponentsInChildren<Button>().Single(b => b.name == "CloseButton"));
        TickUntil(() => agreement.IsOpened, 120);
        Assert.True(agreement.IsOpened);
        Assert.Equal(Loc._("UI_DataAgreement_Text"), Shown("UI_DataAgreementPanel", "Text"));
        Assert.Equal(Loc._("UI_DataAgreement_Agree"), Shown("UI_DataAgreementPanel", "AgreeButton"));
        Assert.Empty(errors);
    }
}
