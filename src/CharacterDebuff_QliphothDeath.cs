/*
 * A countdown to death for a single target. On clients it opens the death-state screen and zooms
 * and shakes the camera over the timer's length, then undoes all of it when the client stops. On
 * the server, each frame while the timer runs, the target's HP is capped at the remaining fraction
 * of max HP; when the timer fires, a target still alive is killed with Die(2).
 */
using UnityEngine;

public class CharacterDebuff_QliphothDeath : CharacterDebuff
{
	public string id = "QLIPHOTHDEATH";

	[Header("Damage")]
	public Timer deathTimer = new Timer(1f, resetOnTime: false, autoStart: false);

	public string damageId = "Debuff_QliphothDeath";

	public Color color = new Color(0.23f, 0.79f, 0.52f, 1f);

	public const int DefaultStackCount = 1;

	private ShakeCamera cameraShake;

	public override string ID => id;

	public override int MaxStackCount => 1;

	public override void OnStartClient()
	{
		base.OnStartClient();
		if (UIManager.Instance != null)
		{
			UIManager.Instance.GetElement<UI_DeathStateScreen>().Open();
		}
		if (GameCamera.Instance != null)
		{
			GameCamera.Instance.targetTracker.SetZoom(3f, deathTimer.time);
			// The shake is kept so OnStopClient can end it.
			cameraShake = GameCamera.Instance.targetTracker.CreateCameraShaking(NetworkTarget.transform.position, EShakeCameraType.ImpactAmplification_Type2, Vector2.right * 0.2f, deathTimer.time);
		}
	}

	public override void OnStopClient()
	{
		base.OnStopClient();
		if (UIManager.Instance != null)
		{
			UIManager.Instance.GetElement<UI_DeathStateScreen>().Close();
		}
		if (GameCamera.Instance != null)
		{
			GameCamera.Instance.targetTracker.ResetZoom(3f);
		}
		if (cameraShake != null)
		{
			cameraShake.SetSmoothEnd(1f);
			// The shake is wound down over 1 and the reference is dropped, so a later stop does
			// not touch it again.
			cameraShake = null;
		}
	}

	protected override void OnUpdate_Server()
	{
		base.OnUpdate_Server();
		if (!deathTimer.Update(Time.deltaTime))
		{
			if (!(NetworkTarget == null) && !NetworkTarget.IsDead)
			{
				float maxHp = NetworkTarget.MaxHp;
				float hpRatio = NetworkTarget.HpRatio;
				float ratio = deathTimer.Ratio;
				float remainingRatio = 1f - ratio;
				// Example: with a timer ratio of 0.25, HP is capped at 75% of max. HP already
				// below the cap is left as it is.
				if (hpRatio > remainingRatio)
				{
					NetworkTarget.SetHp(remainingRatio * maxHp);
				}
			}
		}
		else if (NetworkTarget != null && !NetworkTarget.IsDead)
		{
			NetworkTarget.Die(2);
		}
	}

	protected override void ApplyStatusInner()
	{
		base.ApplyStatusInner();
	}

	protected override void RemoveStatusInner()
	{
		base.RemoveStatusInner();
	}
}
