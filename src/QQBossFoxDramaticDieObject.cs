/*
 * Holds a fox and a laser animator that stay idle until Shoot sets their shared flag, after which
 * the fox plays PROTECT then END and the laser plays SHOOT. SayMyName shows a bubble shouting the
 * observer's name above the actor.
 */
using System.Collections.Generic;
using UnityEngine;

public class QQBossFoxDramaticDieObject : MonoBehaviour
{
  public Animator2D_Basic foxAnimator;
  public Animator2D_Basic laserShootAnimator;
  public TopdownActorRenderingMetadata topdownActor;
  private bool shootRequest;
  public LocalizedString dramaticDieSpeechName;

  private void Start()
  {
    List<FSMTransitionMetadata> foxTransitions = new List<FSMTransitionMetadata>
    {
      new("IDLE", "PROTECT", new FSMTransitionCriteria(() => shootRequest), true),
      new("PROTECT", "END", new FSMTransitionCriteria(() => true), true)
    };
    List<FSMTransitionMetadata> laserTransitions = new List<FSMTransitionMetadata>
    {
      new("IDLE", "SHOOT", new FSMTransitionCriteria(() => shootRequest), true),
    };
    foxAnimator.SetTransition(foxTransitions);
    laserShootAnimator.SetTransition(laserTransitions);
  }

  public void Shoot()
  {
    shootRequest = true;
  }

  public void SayMyName()
  {
    // Requires GameCamera.Instance and its Observer to be set at call time.
    string playerName = GameCamera.Instance.Observer.Name.ToString();
    UI_SpeechBubble speechBubble = UIManager.Pool.Spawn<UI_SpeechBubble>(transform.position);
    speechBubble.Initialize(topdownActor.YPos + topdownActor.size.y,
      dramaticDieSpeechName.ToString(), $"{playerName}!!", 2.5f, true, false);
  }
}
