using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The end of a run when the last player dies (SUICIDE): UI_GameOverLabel opens over a peaceful floor and
/// drops the run's save; a first death restarts the run by itself, a later one counts up the run (place,
/// level, sapphire), offers its damage statistics and leaves through the button to a new run.
/// </summary>
public class GameOverTests : GameTest
{
    static void Click(string buttonName)
    {
        Button button = Object.FindObjectsOfType<Button>().Single(b => b.name == buttonName && b.IsInteractable());
        ExecuteEvents.Execute(button.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
        Tick();
    }

    UI_GameOverLabel Label => UIManager.Instance.GetElement<UI_GameOverLabel>();

    [Fact]
    public void FirstDeathShowsTheLabelThenRestartsTheRun()
    {
        StartHost();

        Type("SUICIDE");

        Assert.True(Player.IsDead);
        Assert.True(Label.IsOpened);
        Assert.Contains(Label, UIManager.Instance.CurrentControlStack);
        Assert.True(CombatManager.Instance.PeaceMode);
        Assert.False(SaveManager.CurrentRun.enableSave);
        Assert.Equal(1, SaveManager.Current.GetInt("DeathCount", 0));
        Assert.False(Label.button.gameObject.activeSelf);

        // Before a first clear the title never shows: after its wait the run starts again.
        TickUntil(() => !Label.IsOpened, 600);
        TickUntil(() => Player && !Player.IsDead, 120);
        Assert.False(Label.IsOpened);
        Assert.False(Label.titleLabel_Defeat.gameObject.activeSelf);
        Assert.False(Player.IsDead);
        Assert.Equal(Player.MaxHp, Player.hp);
        Assert.False(CombatManager.Instance.PeaceMode);
        Assert.True(SaveManager.Current.GetBool("FirstDeathCutScene", false));
        Assert.Empty(errors);
    }

    [Fact]
    public void LaterDeathCountsUpTheRunAndTheLeaveButtonStartsANewOne()
    {
        StartHost();
        SwitchManager.SetDestinySwitch("Chapter1Clear", true);
        Type("ADDEXP 900");
        Type("ADDSAPPHIRE 5");
        TickUntil(() => SaveManager.IsSaving == SaveManager.ESaveState.None, 600);

        Type("SUICIDE");
        TickUntil(() => Label.button.gameObject.activeSelf, 900);

        Assert.True(Label.titleLabel_Defeat.gameObject.activeSelf);
        Assert.Equal("DEFEATED", Label.titleLabel_Defeat.GetComponent<TMPro.TMP_Text>().text);
        Assert.Equal("Prologue", Label.placeNameText.text);
        Assert.Equal("00:00:00", Label.timeText.text);
        Assert.Equal("2 <color=grey>(900)</color>", Label.levelText.text);
        // Level 2 earns one sapphire, counted over to the five owned and kept in the profile.
        Assert.Equal(("0", "6", "(+1)"), (Label.levelAnimationValueText.text, Label.sapphireAnimationValueText.text, Label.addedSapphireValueText.text));
        Assert.Equal(6, SaveManager.Current.GetInt("Sapphire", 0));
        Assert.True(Label.IsReadyStatsPanel);
        Assert.True(Label.statisticsButton.activeSelf && Label.treeShopButton.activeSelf);
        Assert.False(Label.hardModeInfoButton.activeSelf);
        Assert.Equal("Go Back", Label.leaveButtonText.text);

        // The statistics show the whole run's damage over the label; Escape takes them away.
        Click("StatisticsButton");
        UI_DamageStatsUI stats = UIManager.Instance.GetElement<UI_DamageStatsUI>();
        Assert.True(stats.IsOpened);
        Assert.True(stats.allLocationSelected.activeSelf);
        Assert.Equal(("Damage Received", "0"), (stats.receivedDamageTitleText.text, stats.receivedDamageValueText.text));
        stats.Close();
        Assert.Same(Label, UIManager.Instance.CurrentControlStack.Single());

        Click("LeaveButton");
        Assert.True(Player.GetComponent<PlayerLocalDataStorage>().readyToLeave);
        TickUntil(() => !Label.IsOpened && Player && !Player.IsDead, 300);
        Assert.False(Label.IsOpened);
        Assert.False(Player.IsDead);
        Assert.Equal(1, Player.GetComponent<LevelController>().currentLevel);
        Assert.Empty(errors);
    }
}
