/*
 * Exposes argument-free actions to other components: restarting the game after a screen fade-out,
 * moving the observer to a floor's spawn point by name, and stopping the background music.
 */
using UnityEngine;

public class CutSceneTimelineAnimator : MonoBehaviour
{
    public RaceEntity newGameEntity;
    public string floorName = "";
    public string spawnPointID = "";

    public void NewGame()
    {
        // The restart runs inside the fade-out completion callback, so it happens only once the
        // fade has finished.
        ScreenFader.Instance.FadeOut(ScreenFader.ScreenType.None, () =>
        {
            (BratavexNetworkManager.singleton as BratavexNetworkManager).RestartGame(false);
        });
    }

    public void GoToFloor()
    {
        FloorData to = DungeonManager.Instance.FindFloorByName(floorName);
        DungeonManager.Instance.MoveFloor(GameCamera.Instance.Observer, to.guid, spawnPointID);
    }

    public void StopBGM()
    {
        SoundManager.Instance.StopBGM();
    }

}
