/*
 * Drives a visual cloud that follows the avatar of its ComboEffect_DarkCloud parent. It fades in
 * while the parent's cloud is active, holds darkCloud or eternal charges and counts as in battle,
 * and fades out otherwise. Start wires two 2D animators. One switches between normal and big idle
 * on bigCloud; the lightning one also plays one of three attack states chosen by Attack. Battle
 * state and snow particles refresh every 0.2 s. Update does nothing until SetParent is called, and
 * SetCloudValue also reads the parent.
 */
using System.Collections.Generic;
using UnityEngine;

public class DarkCloudObject : MonoBehaviour
{
	public Trigger attackTrigger = new Trigger();

	public Trigger attackTrigger2 = new Trigger();

	public Trigger attackTrigger3 = new Trigger();

	private ComboEffect_DarkCloud parent;

	private Timer checkParentInBattleTimer = new Timer(0.2f);

	public Timer thunderSoundTimer = new Timer(10f);

	public SpriteRenderer cloudRenderer;

	public SpriteRenderer cloudShadow;

	public Animator2D_Basic cloudAnimator;

	public Animator2D_Basic cloudLightningAnimator;

	public UnityEngine.VFX.VisualEffect cloudAreaEffect;

	public Canvas cloudValueCanvas;

	public TMPro.TextMeshProUGUI cloudValueText;

	public GameObject cloudValueMaxTextObj;

	public UnityEngine.UI.Image cloudCooldownImage;

	[SerializeField]
	private Vector3 normalParticleScale = new Vector3(2f, 1f, 1f);

	[SerializeField]
	private Vector3 expandedParticleScale = new Vector3(4f, 2f, 1f);

	public bool bigCloud;

	public bool isOwned;

	private bool isVisible;

	private float cloudAlpha;

	private bool isParentInBattle;

	public FMODUnity.StudioEventEmitter thunderSoundEvent;

	public FMODUnity.StudioEventEmitter attackSoundEvent;

	public ParticleSystem snowcloudParticleSystem;

	private ParticleSystem.ShapeModule shapeModule;

	public void SetParent(ComboEffect_DarkCloud parent)
	{
		this.parent = parent;
		cloudValueText.text = parent.darkCloud.ToString();
	}

	private void Start()
	{
		// ShapeModule is a handle into the particle system, so later writes to shapeModule.scale
		// change the live emitter shape.
		if ((bool)snowcloudParticleSystem)
		{
			shapeModule = snowcloudParticleSystem.shape;
		}
		List<FSMTransitionMetadata> transitionList = new List<FSMTransitionMetadata>
		{
			new FSMTransitionMetadata("IDLE", "IDLE_BIG", new FSMTransitionCriteria(() => bigCloud), activateOnEnd: false),
			new FSMTransitionMetadata("IDLE_BIG", "IDLE", new FSMTransitionCriteria(() => !bigCloud), activateOnEnd: false)
		};
		cloudAnimator.SetTransition(transitionList);
		// Each attack state is entered from its matching idle by a trigger and leaves with an
		// always-true criterion flagged activateOnEnd, returning to the idle of the same size.
		List<FSMTransitionMetadata> transitionList2 = new List<FSMTransitionMetadata>
		{
			new FSMTransitionMetadata("IDLE", "IDLE_BIG", new FSMTransitionCriteria(() => bigCloud), activateOnEnd: false),
			new FSMTransitionMetadata("IDLE_BIG", "IDLE", new FSMTransitionCriteria(() => !bigCloud), activateOnEnd: false),
			new FSMTransitionMetadata("IDLE", "ATTACK", new FSMTransitionCriteria(attackTrigger.IsTriggered), activateOnEnd: false),
			new FSMTransitionMetadata("ATTACK", "IDLE", new FSMTransitionCriteria(() => true), activateOnEnd: true),
			new FSMTransitionMetadata("IDLE", "ATTACK2", new FSMTransitionCriteria(attackTrigger2.IsTriggered), activateOnEnd: false),
			new FSMTransitionMetadata("ATTACK2", "IDLE", new FSMTransitionCriteria(() => true), activateOnEnd: true),
			new FSMTransitionMetadata("IDLE", "ATTACK3", new FSMTransitionCriteria(attackTrigger3.IsTriggered), activateOnEnd: false),
			new FSMTransitionMetadata("ATTACK3", "IDLE", new FSMTransitionCriteria(() => true), activateOnEnd: true),
			new FSMTransitionMetadata("IDLE_BIG", "ATTACK_BIG", new FSMTransitionCriteria(attackTrigger.IsTriggered), activateOnEnd: false),
			new FSMTransitionMetadata("ATTACK_BIG", "IDLE_BIG", new FSMTransitionCriteria(() => true), activateOnEnd: true),
			new FSMTransitionMetadata("IDLE_BIG", "ATTACK2_BIG", new FSMTransitionCriteria(attackTrigger2.IsTriggered), activateOnEnd: false),
			new FSMTransitionMetadata("ATTACK2_BIG", "IDLE_BIG", new FSMTransitionCriteria(() => true), activateOnEnd: true),
			new FSMTransitionMetadata("IDLE_BIG", "ATTACK3_BIG", new FSMTransitionCriteria(attackTrigger3.IsTriggered), activateOnEnd: false),
			new FSMTransitionMetadata("ATTACK3_BIG", "IDLE_BIG", new FSMTransitionCriteria(() => true), activateOnEnd: true)
		};
		cloudLightningAnimator.SetTransition(transitionList2);
		// Starts hidden at zero alpha, so the first activation fades in from nothing.
		cloudAlpha = 0f;
		SetCloudVisible(visible: false);
		isVisible = false;
	}

	private void Update()
	{
		if (!parent)
		{
			return;
		}
		cloudCooldownImage.fillAmount = parent.cloudRatio;
		if ((bool)parent.Networkavatar)
		{
			// The vertical offset is doubled before measuring, and 1 unit is subtracted as a dead
			// zone, so speed is proportional to remaining distance. Example: an avatar 5 units to
			// the side gives a distance of 4, and the cloud moves at 4 × 1.2 = 4.8 units per
			// second. Beyond 20 the cloud snaps onto the avatar.
			Vector3 toAvatar = parent.Networkavatar.transform.position - base.transform.position;
			Vector3 scaledOffset = toAvatar;
			scaledOffset.y *= 2f;
			float followDistance = scaledOffset.magnitude - 1f;
			if (followDistance < 0f)
			{
				followDistance = 0f;
			}
			if (followDistance > 20f)
			{
				base.transform.position = parent.Networkavatar.transform.position;
			}
			else
			{
				base.transform.position += toAvatar.normalized * followDistance * Time.deltaTime * 1.2f;
			}
		}
		if (checkParentInBattleTimer.Update(Time.deltaTime))
		{
			// Reset before recomputing, so a missing parent leaves the cloud treated as out of
			// battle.
			isParentInBattle = false;
			if ((bool)parent)
			{
				if ((bool)snowcloudParticleSystem)
				{
					if (bigCloud)
					{
						shapeModule.scale = expandedParticleScale;
					}
					else
					{
						shapeModule.scale = normalParticleScale;
					}
					// Snow plays only while the avatar's DARKCLOUDICE stat is above zero.
					if ((bool)parent.Networkavatar && parent.Networkavatar.GetCustomStatUnsafe("DARKCLOUDICE") > 0)
					{
						if (!snowcloudParticleSystem.isPlaying)
						{
							snowcloudParticleSystem.Play();
						}
					}
					else if (snowcloudParticleSystem.isPlaying)
					{
						snowcloudParticleSystem.Stop();
					}
				}
				// Non-player combos take battle state from the avatar's leader if it has one, else
				// from the avatar. Player combos, or a combo without an avatar, always count as in
				// battle.
				if (!parent.isPlayerCombo && (bool)parent.Networkavatar)
				{
					if (!parent.Networkavatar.NetworkLeader)
					{
						isParentInBattle = parent.Networkavatar.IsInBattle;
					}
					else
					{
						isParentInBattle = parent.Networkavatar.NetworkLeader.IsInBattle;
					}
				}
				else
				{
					isParentInBattle = true;
				}
			}
		}
		// Alpha moves by 1 per second either way. Renderers are hidden only after alpha drops
		// below 0, but they are shown as soon as the cloud becomes active.
		if (!parent.isDarkCloudActive || (parent.darkCloud <= 0 && parent.eternal <= 0) || !isParentInBattle)
		{
			cloudAlpha -= Time.deltaTime;
			if (cloudAlpha < 0f)
			{
				cloudAlpha = 0f;
				if (isVisible)
				{
					SetCloudVisible(visible: false);
					isVisible = false;
				}
			}
		}
		else
		{
			if (!isVisible)
			{
				SetCloudVisible(visible: true);
				isVisible = true;
			}
			cloudAlpha += Time.deltaTime;
			if (cloudAlpha > 1f)
			{
				cloudAlpha = 1f;
			}
			// Each time the 10-second timer fires, a 0-or-1 roll gives a 50% chance of thunder.
			if (thunderSoundTimer.Update(Time.deltaTime))
			{
				int roll = UnityEngine.Random.Range(0, 2);
				if (roll == 0)
				{
					thunderSoundEvent.Play();
				}
			}
		}
		cloudRenderer.color = new Color(1f, 1f, 1f, cloudAlpha);
	}

	public void SetCloudVisible(bool visible)
	{
		// Reappearing after the thunder timer passes 7 plays thunder at once and restarts the
		// timer, so the periodic roll doesn't immediately repeat it.
		if (visible && thunderSoundTimer.GetTimer() > 7f)
		{
			thunderSoundEvent.Play();
			thunderSoundTimer.SetTimer(0f);
		}
		cloudRenderer.enabled = visible;
		cloudShadow.enabled = visible;
		cloudValueCanvas.enabled = visible;
		// The area effect is shown only for owned clouds.
		cloudAreaEffect.gameObject.SetActive(visible && isOwned);
	}

	public void SetCloudValue(int value)
	{
		cloudValueText.text = value.ToString();
		// Shows the max marker once the value reaches the parent's MaxDarkCloud.
		cloudValueMaxTextObj.SetActive(value >= parent.MaxDarkCloud);
	}

	public void SetCloudRadius(float radius)
	{
		cloudAreaEffect.SetFloat("radius", radius);
	}

	public void Attack()
	{
		// The integer Range excludes its upper bound, so the roll is 0, 1 or 2, with 0 handled by
		// default.
		int roll = UnityEngine.Random.Range(0, 3);
		switch (roll)
		{
		default:
			attackTrigger.SetValue(value: true);
			break;
		case 1:
			attackTrigger2.SetValue(value: true);
			break;
		case 2:
			attackTrigger3.SetValue(value: true);
			break;
		}
		attackSoundEvent.Play();
	}
}
