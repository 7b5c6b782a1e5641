/*
 * Drives a crystal lion effect through a state machine on its 2D animator, where public request
 * flags choose between a normal ending and a dramatic-death ending. Animator events spawn and stop
 * the attack effect, shake the camera and flash the screen. On start it shows a speech bubble.
 * When the animator exits, it ends any running attack effect, removes the bubble and destroys
 * itself.
 */
using System.Collections.Generic;
using UnityEngine;

public class QQBossCrystalLion : MonoBehaviour
{
  public bool isDramaticDieObj;
  public Animator2D_Basic lionAnimator;
  public TopdownActorRenderingMetadata topdownActor;
  private Unit_QQBoss owner;
  public bool attackRequest;
  public bool endRequest;
  [Header("Crystal Say")]
  public LocalizedString[] crystalSaySpeech = new LocalizedString[1];
  public GameObject attackFxPrefab;
  private AnimatorLoopLifecycle attackFxInstance;

  [Header("Dramatic Die")]
  public Sprite endLoopShadowSprite;
  public LocalizedString dramaticDieSpeech;
  public LocalizedString dramaticDieSpeechName;

  private void Start()
  {
    // ATTACK always moves on to ATTACK_LOOP. From IDLE only a non-dramatic lion may end without
    // attacking, while the dramatic variant ends in END_LOOP, which has no transition out in this
    // table.
    List<FSMTransitionMetadata> transitions = new List<FSMTransitionMetadata>
    {
      new("IDLE", "ATTACK", new FSMTransitionCriteria(() => attackRequest)),
      new("IDLE", "END", new FSMTransitionCriteria(() => endRequest && !attackRequest && !isDramaticDieObj)),
      new("ATTACK", "ATTACK_LOOP", new FSMTransitionCriteria(() => true), true),
      new("ATTACK_LOOP", "END", new FSMTransitionCriteria(() => endRequest && !isDramaticDieObj)),
      new("ATTACK_LOOP", "END_DRAMATIC_DIE", new FSMTransitionCriteria(() => endRequest && isDramaticDieObj)),
      new("END", "EXIT", new FSMTransitionCriteria(() => true), true),
      new("END_DRAMATIC_DIE", "END_LOOP", new FSMTransitionCriteria(() => true), true)
    };
    lionAnimator.SetTransition(transitions);
    // Cleanup on exit mirrors DestroyAttackFx, so a looping effect isn't left running after the
    // lion is gone.
    lionAnimator.onExit += () =>
    {
      if (attackFxInstance)
      {
        attackFxInstance.RequestEnd();
        attackFxInstance = null;
      }
      DespawnSpeechBubble();
      Destroy(gameObject);
    };

    if (isDramaticDieObj)
    {
      UI_SpeechBubble speechBubble = UIManager.Pool.Spawn<UI_SpeechBubble>(transform.position);
      speechBubble.Initialize(topdownActor.YPos + topdownActor.size.y,
        dramaticDieSpeechName.ToString(), dramaticDieSpeech.ToString(), SpeechBubbleDuration, true, false);
      speechBubbleInstance = speechBubble;
      speechBubbleSpawnTime = Time.time;
    }
    else
    {
      // Picking a random line needs at least one entry; an empty array skips the bubble entirely.
      if (crystalSaySpeech.Length > 0)
      {
        UI_SpeechBubble speechBubble = UIManager.Pool.Spawn<UI_SpeechBubble>(transform.position);
        LocalizedString speechbBubbleText = crystalSaySpeech.GetRandom();
        speechBubble.Initialize(topdownActor.YPos + topdownActor.size.y,
          dramaticDieSpeechName.ToString(), speechbBubbleText.ToString(), SpeechBubbleDuration, true, false);
        speechBubbleInstance = speechBubble;
        speechBubbleSpawnTime = Time.time;
      }
    }
  }

  private UI_SpeechBubble speechBubbleInstance;
  private float speechBubbleSpawnTime;
  private const float SpeechBubbleDuration = 2.5f;

  private void OnDestroy()
  {
    DespawnSpeechBubble();
  }

  private void DespawnSpeechBubble()
  {
    // Only a bubble still spawned and younger than its 2.5 s duration is despawned, since an older
    // pooled instance may already serve another speaker. Example: spawned at 10.0 s and cleaned up
    // at 11.2 s gives 1.2 < 2.5, so it is despawned. Clearing the field makes the second call,
    // from onExit and then OnDestroy, a no-op.
    if (speechBubbleInstance && speechBubbleInstance.IsSpawned
        && Time.time - speechBubbleSpawnTime < SpeechBubbleDuration)
    {
      speechBubbleInstance.Despawn();
    }
    speechBubbleInstance = null;
  }

  public void Initialize(Unit_QQBoss owner)
  {
    this.owner = owner;
  }

  [AnimatorEvent]
  public void CreateAttackFx()
  {
    if (attackFxPrefab)
    {
      GameObject fx = Instantiate(attackFxPrefab, transform.position,
        UnityEngine.Quaternion.identity);
      attackFxInstance = fx.GetComponent<AnimatorLoopLifecycle>();
    }

    GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact,
      Vector2.up * 0.7f, 0.5f, 1f);

    UIManager.Instance.GetElement<UI_FlashScreen>()
      .Flash(new Color(1f, 1f, 1f, 0.5f), 0.3f, EFlashScreenTImeType.SCALED);
  }

  [AnimatorEvent]
  public void DestroyAttackFx()
  {
    if (attackFxInstance)
    {
      attackFxInstance.RequestEnd();
      attackFxInstance = null;
    }
  }

  [AnimatorEvent]
  public void SetEndLoopShadowSprite()
  {
    if (endLoopShadowSprite)
    {
      topdownActor.Shadow.SpriteRenderer.sprite = endLoopShadowSprite;
    }
  }
}
