/*
 * A golem gun that, on each update while its owner is alive, aims at the owner's client aim point.
 * While the server attack flag is set, it fires a bullet toward that point whenever the
 * attack-speed-scaled interval timer allows. A client RPC then spawns the muzzle effect and sets
 * gunRecoilOffset, which the base LateUpdate adds to the body position. The RPC shakes the camera
 * only for the owning client.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using FMOD.Studio;
using FMODUnity;
using XNode;
using Cysharp.Threading.Tasks;
using Mirror;

public class Charm_Golem_Gun : Charm_GolemPart, IAttackableCharm
{
	public EDamageElementalType damageElementalType;

	[Header("Damage")]
	public string damageId = "Charm_GolemGun_";

	public float[] damagePercentByLevel = new float[5] { 80f, 90f, 100f, 115f, 130f };

	public string relatedStat = "PHYSICALDAMAGE";

	[Header("Bullet")]
	public GolemGunRotator gunRotator;

	public GameObject bulletPrefab;

	public GameObject bulletFxPrefab;

	public Timer defaultAttackIntervalTimer = new Timer(0.5f);

	protected override void OnUpdate()
	{
		base.OnUpdate();
		if ((bool)(UnityEngine.Object)NetworkAvatar && !NetworkAvatar.IsDead)
		{
			// ATTACKSPEED acts as a percentage bonus: a stat of 50 makes the timer advance at 1.5
			// times real time, and 0 leaves it at normal speed.
			int customStatUnsafe = NetworkAvatar.GetCustomStatUnsafe("ATTACKSPEED") + 100;
			defaultAttackIntervalTimer.AddTimer(Time.deltaTime * (float)customStatUnsafe / 100f);
			Vector2 aimPoint = WeaponController.aimedPositionClientside;
			Vector2 golemPosition = base.transform.position;
			Vector2 toAim = aimPoint - golemPosition;
			float angleFromVector = BratavexUtility.GetAngleFromVector(toAim);
			gunRotator.SetRotation(new Vector3(0f, 0f, angleFromVector));
			if (IsAttackingOnServer && defaultAttackIntervalTimer.Update())
			{
				Vector2 firePosition = gunRotator.GetFirePosition().position;
				float damage = Charm_Basic.CalculateDamage(this);
				// The bullet starts at the golem position and aims 20 units along the aim
				// direction; firePosition is used only for the muzzle effect.
				Bullet.Pool.Spawn(bulletPrefab, golemPosition, true, EDamageFromType.None, damageId, damage, 25, 2f, NetworkAvatar, NetworkAvatar.GetHostileFactionLayers(), body.transform.localPosition.y, golemPosition, golemPosition + toAim.normalized * 20f, null, null, 0f, damageElementalType, true);
				RpcCreateBulletFx(firePosition, toAim.normalized);
			}
		}
	}

	public float GetDamage(UnitAvatar avatar)
	{
		// Damage is the related stat scaled by the level's percentage, so 40 PHYSICALDAMAGE at
		// index 3 (115%) gives 46.
		return avatar.GetCustomStatUnsafe(relatedStat) * (damagePercentByLevel.SafeRandomAccess(CurrentLevelToIdx()) / 100f);
	}

	protected override void Update_Client()
	{
		base.Update_Client();
		// A kick of 0.2 units decays to zero in 0.04 s at 5 units per second.
		gunRecoilOffset = Vector2.MoveTowards(gunRecoilOffset, Vector2.zero, 5f * Time.deltaTime);
	}

	[ClientRpc(channel = 1)]
	private void RpcCreateBulletFx(Vector2 position, Vector2 direction)
	{
		SpriteFx.Pool.Spawn(bulletFxPrefab, position, null).SetRotation(new Vector3(0f, 0f, BratavexUtility.GetAngleFromVector(direction)));
		gunRecoilOffset = -direction * 0.2f;
		if (base.isOwned)
		{
			GameCamera.Instance.targetTracker.CreateCameraShaking(position, EShakeCameraType.Impact, direction * 0.2f, 0.05f, 1f);
		}
	}
}
