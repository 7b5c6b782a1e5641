/*
 * Runs as one cut-scene graph node that saves the game, waits a set time, restarts the game
 * through the network manager, and then holds the graph until the screen fader settles. MoveNext
 * hands control to whichever node is wired to the "to" output.
 */
using System.Collections;
using System.Collections.Generic;
using XNode;
using UnityEngine;

[CreateNodeMenu("컷씬 기타/새 게임 불러오기", 1000)]
public class CutSceneNewGameNode : CutSceneNode
{
    [Input(ShowBackingValue.Unconnected, ConnectionType.Multiple, typeConstraint = TypeConstraint.Strict)] public CutSceneEmpty from;
    [Output(ShowBackingValue.Never, ConnectionType.Override)] public CutSceneEmpty to;

    public RaceEntity race;
    public float waitBeforeFadeOut = 2.5f;

    public override IEnumerator DoMicroEvent()
    {
        SaveManager.Save(true, false);

        // The pause happens after the save call, so the save is issued before the restart.
        yield return new WaitForSeconds(waitBeforeFadeOut);

        (BratavexNetworkManager.singleton as BratavexNetworkManager).RestartGame(false);

        // The node finishes only when the fader reports FadeEnd or None, so any other fader state
        // keeps it waiting one frame at a time.
        while (ScreenFader.Instance.FadingState != ScreenFader.EFadingState.FadeEnd && ScreenFader.Instance.FadingState != ScreenFader.EFadingState.None)
        {
            yield return null;
        }
    }

    /// <summary>
    /// Under ConnectionType.Override the output holds at most one connection, so there is a single
    /// next node; an unwired output returns null, which ends the graph walk.
    /// </summary>
    public override CutSceneNode MoveNext()
    {
        var connection = GetOutputPort("to").Connection;
        return connection != null ? connection.node as CutSceneNode : null;
    }
}
