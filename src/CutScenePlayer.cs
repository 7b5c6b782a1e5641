/*
 * Plays a sequence of clips as one cut scene, at most once per player instance, and allows only
 * one cut scene at a time through the static Current. While the clips run it puts combat into
 * peace mode, stops the observer, blocks avatar input and disables the pause panel. At the end it
 * restores these, except the observer, clears Current and fires onEndCutscene once. The
 * serializable types pair a scene object with a string ID that defaults to "NONAME".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class CutSceneActor
{
    public TopdownActorRenderingMetadata obj;
    public string actorID = "NONAME";
}

[Serializable]
public class CutScenePosition
{
    public Transform position;
    public string positionID = "NONAME";
}

[Serializable]
public class CutSceneLight
{
    public UnityEngine.Rendering.Universal.Light2D light;
    public string lightID = "NONAME";
}

public class CutScenePlayer : MonoBehaviour
{
    public static CutScenePlayer Current { get; private set; }

    public CutSceneClip_Basic[] clips;

    /// <summary>
    /// Only ever incremented, so after the first accepted PlayCutScene call IsPlayable stays false
    /// for this instance.
    /// </summary>
    int playedCount;

    public ICutSceneWithActors CurrentActors { get; private set; }

    public bool IsPlayable
    {
        get { return playedCount == 0; }
    }

    public bool IsPlaying { get; private set; }

    public void PlayCutScene()
    {
        if (Current)
        {
            Debug.Log("플레이중인 다른 컷씬이 감지됨");
            return;
        }

        if (!IsPlayable)
        {
            Debug.Log("이 컷씬은 이미 한번 플레이되었던 이력이 있음");
            return;
        }

        // Current is set before the coroutine starts, so trigger checks and other players already
        // see a cut scene running in the same frame.
        Current = this;

        UIManager.Instance.SetAllowPausePanelOpening(false);

        playedCount++;
        // The coroutine runs on CombatManager rather than on this component, so it depends on
        // CombatManager staying active, not on this object.
        CombatManager.Instance.StartCoroutine(CutSceneCoroutine());
    }

    IEnumerator CutSceneCoroutine()
    {
        IsPlaying = true;

        CombatManager.Instance.PeaceMode = true;
        GameCamera.Instance.Observer.Stop();
        PlayerInputController.Instance.BlockAvatarInput = true;

        for (int i = 0; i < clips.Length; i++)
        {
            // A clip that does not implement ICutSceneWithActors leaves CurrentActors null while
            // it plays.
            CurrentActors = clips[i] as ICutSceneWithActors;
            yield return clips[i].CutScene();
        }

        CombatManager.Instance.PeaceMode = false;
        PlayerInputController.Instance.BlockAvatarInput = false;

        UIManager.Instance.SetAllowPausePanelOpening(true);

        // Current is cleared before the callback runs, so the callback can start another cut
        // scene, but IsPlaying is still true during the callback.
        Current = null;
        onEndCutscene?.Invoke();
        // Clearing the delegate after invoking makes each registered callback fire for one
        // playback only.
        onEndCutscene = null;
        IsPlaying = false;
    }

    public System.Action onEndCutscene;
}
