/*
 * A laser golem that trails its owner on clients and keeps a single laser bullet alive while the
 * attack flag stays set. Holding attack for delayTime seconds spawns the laser at the gun's fire
 * point. Later updates move it to the fire point and turn it to currentRotation, which only the
 * client branch of LateUpdate computes from the aim. Releasing attack resets the delay and
 * destroys the laser, and a server LateUpdate also destroys it once the effect is disabled.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using FMOD.Studio;
using FMODUnity;
using XNode;
using Cysharp.Threading.Tasks;
using Mirror;

public class Charm_Golem_Laser : Charm_Golem, IAttackableCharm
{
	public EDamageElementalType damageElementalType;

	[Header("Damage")]
	public string damageId = "Charm_GolemGun_";

	public float[] damagePercentByLevel = new float[5] { 80f, 90f, 100f, 115f, 130f };

	public string relatedStat = "PHYSICALDAMAGE";

	public float delayTime = 0.8f;

	[Header("Laser")]
	public GameObject laserPrefab;

	private Bullet currentLaser;

	private BulletMoveModule_Laser currentLaserMove;

	private float delayTimer;

	private bool first = true;

	[Header("Movement")]
	public float moveSpeed = 20f;

	private Vector3 lastAimedPosition = Vector3.zero;

	public GolemGunRotator gunRotator;

	private float currentRotation;

	protected override void OnUpdate()
	{
		base.OnUpdate();
		if (IsAttackingOnServer && (bool)(UnityEngine.Object)NetworkAvatar)
		{
			delayTimer += Time.deltaTime;
			// The delay restarts whenever attack is released, so only an unbroken hold of
			// delayTime (0.8 s by default) brings up the laser. Existing lasers are then steered
			// rather than respawned.
			if (!(delayTimer >= delayTime))
			{
				return;
			}
			Vector2 firePosition = gunRotator.GetFirePosition().position;
			if (!currentLaser)
			{
				UnityEngine.Debug.Log("Spawn Laser");
				float damage = Charm_Basic.CalculateDamage(this);
				currentLaser = Bullet.Pool.Spawn(laserPrefab, firePosition, true, EDamageFromType.None, damageId, damage, 25, 2f, NetworkAvatar, NetworkAvatar.GetHostileFactionLayers(), 0f, firePosition, firePosition + BratavexUtility.GetVector2FromAngle(currentRotation) * 20f, null, null, 0f, damageElementalType, true);
				currentLaserMove = currentLaser.MoveModule as BulletMoveModule_Laser;
			}
			else
			{
				currentLaser.transform.position = firePosition;
				currentLaserMove.SetLaserAngle(currentRotation, reliable: false);
			}
		}
		else
		{
			delayTimer = 0f;
			if ((bool)(UnityEngine.Object)currentLaser)
			{
				currentLaser.DestroySelf();
				currentLaser = null;
			}
			currentLaserMove = null;
		}
	}

	public float GetDamage(UnitAvatar avatar)
	{
		return avatar.GetCustomStatUnsafe(relatedStat) * (damagePercentByLevel.SafeRandomAccess(CurrentLevelToIdx()) / 100f);
	}

	private void LateUpdate()
	{
		if (base.isClient)
		{
			if (IsEffectEnabled && (bool)(UnityEngine.Object)NetworkAvatar && !NetworkAvatar.IsDead)
			{
				if (first)
				{
					// On the first visible frame the golem snaps onto the owner instead of gliding
					// in from its parked position.
					first = false;
					base.transform.position = NetworkAvatar.transform.position;
					return;
				}
				Vector2 golemPosition = base.transform.position;
				Vector2 position = NetworkAvatar.transform.position;
				Vector2 toOwner = position - golemPosition;
				// Eases toward a point one unit short of the owner, closing twice deltaTime of the
				// gap per frame. For example, a golem at (0,0) and an owner at (5,0) with
				// deltaTime 0.02 give a target of (4,0) and a step of (0.16,0).
				Vector2 step = (position - toOwner.normalized - golemPosition) * Time.deltaTime * 2f;
				base.transform.position = (Vector2)base.transform.position + step;
				// Without a weapon controller the last known aim is kept, so the gun holds its
				// heading.
				if (WeaponController != null)
				{
					lastAimedPosition = WeaponController.aimedPositionClientside;
				}
				float angleFromVector = BratavexUtility.GetAngleFromVector(lastAimedPosition - base.transform.position);
				currentRotation = angleFromVector;
				gunRotator.SetRotation(new Vector3(0f, 0f, angleFromVector));
			}
			else
			{
				base.transform.position = new Vector3(-1000f, -1000f);
				first = true;
			}
		}
		if (base.isServer && !IsEffectEnabled)
		{
			if ((bool)(UnityEngine.Object)currentLaser)
			{
				currentLaser.DestroySelf();
				currentLaser = null;
			}
			currentLaserMove = null;
		}
	}
}
