/*
 * Networked lake-floor scenario. Once the floor is viewed and finalized it plays an intro
 * cutscene. MoveFloor asks the player with a yes/no box; on yes it sets the return destiny switch,
 * saves, and fades out to move the observer to moveFloorName. scenarioStep is 0 while waiting, 1
 * after the intro starts, and 10 once MoveFloor has run.
 */
using System.Collections;
using System.Collections.Generic;
using Febucci.UI;
using Mirror;
using UnityEngine;
using UnityEngine.Events;

public class Scenario_Lake : NetworkBehaviour
{
    public FloorGenerator floor;
    [Header("Move Floor")]
    public LocalizedString moveFloorMessageLocalizedString = new LocalizedString("UI_MessageBox_GoToTown");
    public string moveFloorName = "TheRabbittown";
    [Header("Return Destiny Switch")]
    public string returnDestinySwitchKey = "Chapter6_Escaped";

    private int scenarioStep = 0;
    [Header("First Talk CutScene")]
    public CutScenePlayer firstTalkCutScenePlayer;

    private void Update()
    {
        if (scenarioStep == 0)
        {
            if (!floor) return;
            if (!GameCamera.Instance || floor != GameCamera.Instance.CurrentSeeingFloor) return;
            if (!floor.IsFloorFinalized) return;

            scenarioStep = 1;
            StartCoroutine(StartScenarioCoroutine());
        }
    }

    private IEnumerator StartScenarioCoroutine()
    {
        // Waits one frame before starting the cutscene.
        yield return null;
        firstTalkCutScenePlayer.PlayCutScene();
        yield return new WaitUntil(() => !firstTalkCutScenePlayer.IsPlaying);
    }

    public void MoveFloor()
    {
        // Only the first call opens the box. The step stays at 10 whatever the answer, so later
        // calls do nothing.
        if (scenarioStep == 10) return;
        scenarioStep = 10;

        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(moveFloorMessageLocalizedString.ToString(), () =>
        {
            StartCoroutine(MoveFloorCoroutine());
        });
    }

    private IEnumerator MoveFloorCoroutine()
    {
        // The switch is set and saved before the fade, so the return is recorded even before the
        // move happens.
        SwitchManager.SetDestinySwitch(returnDestinySwitchKey, true);
        SaveManager.Save();

        yield return null;
        
        ScreenFader myFader = ScreenFader.Instance;
        myFader.FadeOut(ScreenFader.ScreenType.None, () =>
        {
            FloorData find = DungeonManager.Instance.FindFloorByName(moveFloorName);
            DungeonManager.Instance.MoveFloor(GameCamera.Instance.Observer,
                find.guid,
                "FLOORSTARTING");
        });
    }
}
