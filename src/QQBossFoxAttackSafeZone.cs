/*
 * Runs the fox, shield and ground-shield animators of a protective zone in step: all three share
 * one transition list reading protectRequest and endRequest, and only the fox animator's exit
 * destroys the object. It also offers a speech bubble with the observer's name filled in, and a
 * pooled pull effect.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

public class QQBossFoxAttackSafeZone : MonoBehaviour
{
  public Animator2D_Basic foxAnimator;
  public Animator2D_Basic shieldAnimator;
  public Animator2D_Basic shieldGroundAnimator;
  public bool endRequest;
  public bool protectRequest;
  public GameObject pullFxPrefab;

  private void Start()
  {
    List<FSMTransitionMetadata> transitions = new List<FSMTransitionMetadata>
    {
      new("IDLE", "PROTECT", new FSMTransitionCriteria(() => protectRequest)),
      new("PROTECT", "PROTECT_LOOP", new FSMTransitionCriteria(() => true), true),
      new("PROTECT_LOOP", "END", new FSMTransitionCriteria(() => endRequest)),
      new("END", "EXIT", new FSMTransitionCriteria(() => true), true)
    };
    foxAnimator.SetTransition(transitions);
    shieldAnimator.SetTransition(transitions);
    shieldGroundAnimator.SetTransition(transitions);
    foxAnimator.onExit += () =>
    {
      Destroy(gameObject);
    };
  }
  public LocalizedString speechBubbleName = new LocalizedString();
  public LocalizedString speechBubbleText = new LocalizedString();

  public void CreateSpeechBubble()
  {
    string playerName = "";
    if (GameCamera.Instance && GameCamera.Instance.Observer)
    {
      playerName = GameCamera.Instance.Observer.Name.ToString();
    }
    // The PLAYER_NAME token gets the camera observer's name, or an empty string when there is no
    // camera or observer.
    string speechBubbleTextString = Loc.Convert(speechBubbleText.ToString(), "PLAYER_NAME", playerName, true);
    UI_SpeechBubble speechBubble = UIManager.Pool.Spawn<UI_SpeechBubble>(transform.position);
    speechBubble.Initialize(1.5f, speechBubbleName.ToString(), speechBubbleTextString, 2.5f, true, true);
    // Assigning speaker ties the bubble to this zone's transform; the same text also goes to the
    // game log.
    speechBubble.speaker = transform;

    GameLogWriter.Instance.WriteLog($"{speechBubbleName} : \"{speechBubbleTextString}\"", Color.white);
  }

  public void CreatePullFx()
  {
    if (pullFxPrefab)
    {
      SpriteFx.Pool.Spawn(pullFxPrefab, transform.position, null);
    }
  }
}
