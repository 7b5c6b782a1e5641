/*
 * Runs an end-of-game thank-you sequence as a coroutine. It hides both HUD roots, raises the
 * observer's input block count and fades a screen overlay toward darkenColor. It then sets the
 * victory destiny switch and saves, fades in the thanks text and then the observer's name, waits,
 * and shuts the network session down to go to the title scene. Every wait and fade counts
 * GameTimeManager.UnscaledDeltaTime.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Scenario_Thx : MonoBehaviour
{
    [Header("References")]
    public Image screenImage;

    public TextMeshProUGUI thanksLabel;

    public TextMeshProUGUI playerNameLabel;

    public string victoryDestinySwitchNamge = "Chapter6_Victory";

    public LocalizedString thanksText = new LocalizedString("Scenario_ThanksForPlaying");

    [Header("Timing")]
    public Color darkenColor = Color.black;

    public float darkenTargetAlpha = 1f;

    public float darkenDuration = 2f;

    public float textFadeDuration = 1f;

    public float nameRevealDelay = 0.5f;

    public float textHoldDuration = 4f;

    public float fadeOutWaitTime = 1.5f;

    private IEnumerator Start()
    {
        UIManager.Instance.GetRootFromType(EUIObjectPoolingParent.HUD).MakeVisible(isVisible: false);
        UIManager.Instance.GetRootFromType(EUIObjectPoolingParent.DynamicHUD).MakeVisible(isVisible: false);
        PlayerAvatar observer = (GameCamera.Instance ? GameCamera.Instance.Observer : null);
        if ((bool)observer)
        {
            // Adds one to the existing block count rather than setting a fixed value, so blocks
            // held by other code are still counted.
            observer.NetworkblockMoveByInput = (sbyte)(observer.blockMoveByInput + 1);
        }
        if ((bool)thanksLabel)
        {
            thanksLabel.alpha = 0f;
        }
        if ((bool)playerNameLabel)
        {
            playerNameLabel.alpha = 0f;
        }
        if ((bool)screenImage)
        {
            // Local copy of darkenColor; only its alpha changes per frame, so with
            // darkenTargetAlpha 1 and t 0.5 the overlay gets alpha 0.5.
            Color col = darkenColor;
            yield return Fade(delegate (float t)
            {
                col.a = Mathf.Lerp(0f, darkenTargetAlpha, t);
                screenImage.color = col;
            }, darkenDuration);
        }
        // If the switch or the save throws, the exception is logged and the sequence still goes on
        // to the text and the title scene.
        try
        {
            SwitchManager.SetDestinySwitch(victoryDestinySwitchNamge, targetState: true, highlight: false);
            SaveManager.Save(useAsync: true);
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
        }
        if ((bool)thanksLabel)
        {
            thanksLabel.text = thanksText.ToString();
            yield return Fade(delegate (float t)
            {
                thanksLabel.alpha = t;
            }, textFadeDuration);
        }
        if ((bool)playerNameLabel)
        {
            // Stays empty when there is no observer.
            playerNameLabel.text = (observer ? observer.Name : "");
            yield return WaitUnscaled(nameRevealDelay);
            yield return Fade(delegate (float t)
            {
                playerNameLabel.alpha = t;
            }, textFadeDuration);
        }
        // The two waits add up, so with default values the text is held 4 + 1.5 = 5.5 seconds
        // before leaving.
        yield return WaitUnscaled(textHoldDuration);
        yield return WaitUnscaled(fadeOutWaitTime);
        LeaveToTitle();
    }

    private void LeaveToTitle()
    {
        // If the singleton is not a BratavexNetworkManager, the method returns and the scene is
        // not left.
        BratavexNetworkManager network = Mirror.NetworkManager.singleton as BratavexNetworkManager;
        if (network == null)
        {
            return;
        }
        GameTimeManager.Instance.ResetTimeScaleTo1();
        network.MarkAsShuttingDown();
        network.requestSelfLeave = true;
        // A host stops both server and client; otherwise only the client is stopped.
        if (Mirror.NetworkServer.active)
        {
            network.StopHost();
        }
        else
        {
            network.StopClient();
        }
        network.GoToTitleScene();
    }

    private IEnumerator Fade(Action<float> apply, float duration)
    {
        // A zero or negative duration applies the final value at once, with no frame waited.
        if (duration <= 0f)
        {
            apply(1f);
            yield break;
        }
        float t = 0f;
        while (t < duration)
        {
            // With duration 2 and 0.5 seconds per frame, apply receives 0.25, 0.5, 0.75 and then
            // 1.
            t += GameTimeManager.UnscaledDeltaTime;
            apply(Mathf.Clamp01(t / duration));
            yield return null;
        }
        apply(1f);
    }

    private IEnumerator WaitUnscaled(float seconds)
    {
        // With zero or negative seconds the loop never runs, so no frame is waited.
        float t = 0f;
        while (t < seconds)
        {
            t += GameTimeManager.UnscaledDeltaTime;
            yield return null;
        }
    }
}
