/*
 * Exposes argument-free actions for one scene: moving the observer to a named floor and spawn
 * point, stopping music, playing a camera glitch effect by type number, and triggering hit
 * feedback on the observer.
 */
using UnityEngine;

public class CutSceneTimelineAnimator_GoToFuture : MonoBehaviour
{
    public string floorName = "TheRabbittownPrologue-Future";
    public string spawnPoint = "FUTURESTART";

    public void GoToFuture()
    {
        FloorData to = DungeonManager.Instance.FindFloorByName(floorName);
        DungeonManager.Instance.MoveFloor(GameCamera.Instance.Observer, to.guid, spawnPoint);
    }

    public void StopBGM()
    {
        SoundManager.Instance.StopBGM();
    }

    /// <summary>
    /// The type value is passed straight to the camera's glitch player.
    /// </summary>
    public void Glitch(int type)
    {
        GameCamera.Instance.glitch.Play(type);
    }

    public void ActorDown()
    {
        GameCamera.Instance.Observer.StartHitFeedback(999, 0f, 999f);
    }
}
