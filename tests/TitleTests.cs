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
}
