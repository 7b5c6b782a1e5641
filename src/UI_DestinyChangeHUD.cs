/*
 * Plays a timed destiny-change announcement as a phase machine stepped in Update. It waits until
 * no control stack is active, shakes and glitches the camera, fades the panel in, then plays a
 * sound. After that it fades in the context text, waits, fades out and closes. Phase -1 means
 * idle; OnOpened starts it at 0 and OnClosed returns it to -1.
 */
using UnityEngine;
using TMPro;
using FMODUnity;

public class UI_DestinyChangeHUD : UIBase
{
    public StudioEventEmitter destinyChangeEventSound;

	[Header("Title")]
	public TextMeshProUGUI titleLabel;

	[Header("Context")]
	public TextMeshProUGUI contextLabel;

	float contextAlpha;

	// Update is called once per frame
	void Update()
	{
		switch (titleDisplayPhase)
		{
			case 0:
				{
					if (UIManager.Instance.CurrentControlStack == null)
					{
						// The 0.3 second wait advances only on frames when UIManager has no
						// current control stack.
						if (controlWaitTimer.Update(Time.deltaTime))
						{
							GameCamera.Instance.targetTracker.CreateCameraShaking(GameCamera.Instance.targetTracker.CurrentTargetPosition,
								EShakeCameraType.Impact, Vector2.right * 0.125f, 0.22f, 1f);
							GameCamera.Instance.glitch.Play();
							titleDisplayPhase = 1;
						}
					}
				}
				break;

			case 1:
				{
					float alpha = CanvasGroup.alpha;
					alpha += Time.deltaTime;
					if (alpha >= 1f)
					{
						alpha = 1f;
						titleDisplayPhase = 2;
					}
					CanvasGroup.alpha = alpha;
				}
				break;

			case 2:
				{
					// Advances the timer by twice the frame time, whereas phase 4 advances the
					// same timer by the frame time alone.
					if (contextWaitTimer.Update(Time.deltaTime * 2.0f))
					{
						titleDisplayPhase = 3;

						if (destinyChangeEventSound)
						{
							destinyChangeEventSound.Play();
						}
					}
				}
				break;

			case 3:
				{
					contextAlpha += Time.deltaTime;
					if (contextAlpha >= 1f)
					{
						contextAlpha = 1f;
						titleDisplayPhase = 4;
					}
					contextLabel.color = new Color(1f, 1f, 1f, contextAlpha);
				}
				break;

			case 4:
				{
					if (contextWaitTimer.Update(Time.deltaTime))
					{
						titleDisplayPhase = 5;
					}
				}
				break;

			case 5:
				{
					CanvasGroup.alpha -= Time.deltaTime;
					if (CanvasGroup.alpha <= float.Epsilon)
					{
						Close();
					}
				}
				break;
		}
	}

	public LocalizedString title = new LocalizedString("UI_DestinyChangeHUD_Title");
	public float titleTextTime = 1.0f;
	Timer titleTextTimer = new Timer(0.05f);
	int titleDisplayPhase = -1;
	System.Text.StringBuilder currentTitleText = new System.Text.StringBuilder();
	Timer controlWaitTimer = new Timer(0.3f);
	Timer contextWaitTimer = new Timer(1.5f);

	public override void OnOpened()
	{
		base.OnOpened();

		string language = title.ToString();

		// Spreads titleTextTime over the title's characters. For example, 1.0 second over 20
		// characters gives 0.05 seconds each.
		titleTextTimer.time = titleTextTime / language.Length;
		titleTextTimer.SetTimer(999f);

		titleDisplayPhase = 0;
		titleLabel.text = title.ToString();
		currentTitleText.Clear();
		contextLabel.text = "???";
		contextAlpha = 0f;
		CanvasGroup.alpha = 0;
	}

	public void Open(string destinyContext)
	{
		// Because it is written after Open, this text and its transparent colour override the
		// "???" placeholder that OnOpened assigns. Phase 3 then fades the alpha up.
		Open();
		contextLabel.text = KeywordDatabase.Convert(destinyContext);
		contextLabel.color = new Color(1f, 1f, 1f, 0f);
	}

	public override void OnClosed()
	{
		base.OnClosed();
		titleDisplayPhase = -1;
	}
}
