/*
 * Client-side effects for the boss's attack patterns: each RPC draws ground warnings, spawns
 * sprite or prefab effects, plays FMOD one-shots or starts camera shakes. Warnings are created
 * only when there is no CombatManager or it reports them as visible for this unit. Sound, effect
 * and camera calls run whatever that check says. Both Issen RPCs rebuild the same segment data
 * from one start/end pair into the shared issenExtraAttackDatas list, so warnings and effects line
 * up. Objects that must outlive the call are kept in fields or lists on the boss: in-and-out
 * warnings, Issen warnings, last-pattern lasers and the continuous shake.
 */
using FMODUnity;
using Mirror;
using UnityEngine;

public partial class Unit_QQQBoss : UnitAvatar, IHardPatternUnit
{
	/// <summary>
	/// Runtime record for one core: its body type, transform, sprite renderers, current motion
	/// state and orbit offset.
	/// </summary>
	private class CoreRuntime
	{
		public Unit_QQQBoss.EBodyType type;

		public Transform tr;

		public SpriteRenderer[] renderers;

		public Unit_QQQBoss.ECoreMotion motion;

		public float orbitOffset;
	}

	public enum EAnimation
	{
		None,
		CircleAttack,
		LaserAttack,
		IssenAttack,
		InAndOutAttack,
		SummonUnit,
		FastMove,
		Darkness,
		FallGuys,
		ObeliskSummoner,
		LastPattern
	}

	public enum EBodyType
	{
		None,
		Black,
		DustyBlue,
		Violet,
		Blue,
		Red,
		Yellow,
		Green,
		Orange,
		Purple,
		Mud
	}

	/// <summary>
	/// Motion states a core can be in. The transitions between them are not driven from these RPCs.
	/// </summary>
	private enum ECoreMotion
	{
		Orbiting,
		Entering,
		Socketed,
		Exiting,
		Returning,
		Thrown
	}

	public enum EInAndOutAttackType
	{
		Self,
		Target,
		RandomPos,
		// Another name for Self: the rings are centred on the boss's own position.
		PlayerPos = Self
	}

	private struct IssenExtraAttackData
	{
		public Vector2 center;

		public Vector2 size;

		public float angle;
	}

	private struct LastPatternLaser
	{
		public Vector2 position;

		public float angle;
	}

	private struct PendingLaserShot
	{
		public float fireTime;

		public Vector2 targetPosition;

		public float angle;
	}

	/// <summary>
	/// Each call appends new rectangles to issenExtraAttackWarnings without clearing the list, so
	/// the list grows until it is emptied elsewhere.
	/// </summary>
	[ClientRpc]
	protected void RpcCreateIssenExtraAttackWarnings(Vector2 start, Vector2 end)
	{
		if ((bool)CombatManager.Instance && !CombatManager.Instance.CheckAttackWarningVisible(this))
		{
			return;
		}
		GetIssenExtraAttackDatas(start, end, issenExtraAttackWarningSize, issenExtraAttackDatas);
		foreach (IssenExtraAttackData issenExtraAttackData in issenExtraAttackDatas)
		{
			UI_AOEWarning_Rectangle item = AOEWarningFactory.CreateAoe_Rectangle(issenExtraAttackData.center, issenExtraAttackData.center, issenExtraAttackData.angle, AOEWarningFactory.HostileWarningColor, issenExtraAttackData.size, issenExtraAttackWarningTime);
			issenExtraAttackWarnings.Add(item);
		}
	}

	[ClientRpc]
	protected void RpcPlayIssenExtraAttackFx(Vector2 start, Vector2 end)
	{
		if (!issenExtraAttackFxEvent.IsNull)
		{
			RuntimeManager.PlayOneShot(issenExtraAttackFxEvent, start);
		}
		if ((bool)issenExtraAttackFxPrefab)
		{
			// Uses the warning size rather than an effect size, so each effect covers the same
			// rectangle as its warning.
			GetIssenExtraAttackDatas(start, end, issenExtraAttackWarningSize, issenExtraAttackDatas);
			foreach (IssenExtraAttackData issenExtraAttackData in issenExtraAttackDatas)
			{
				// Moves back from the segment centre by half its length along its angle, placing
				// the effect at the segment's start edge. For example, centre (0,0), angle 0 and
				// size.y 4 give a spawn at (-2,0) if the angle maps to (1,0).
				SpriteFx spriteFx = SpriteFx.Pool.Spawn(issenExtraAttackFxPrefab, issenExtraAttackData.center - BratavexUtility.GetVector2FromAngle(issenExtraAttackData.angle) * (issenExtraAttackData.size.y * 0.5f));
				spriteFx.SetRotation(new Vector3(0f, 0f, issenExtraAttackData.angle));
			}
		}
	}

	[ClientRpc]
	protected void RpcPlayDarknessHand(bool isLeft, bool show)
	{
		// Picks the left or right hand. If that hand is not assigned, the call does nothing.
		QQQBossDarknessHand darknessHand = (isLeft ? darknessHandL : darknessHandR);
		if ((bool)darknessHand)
		{
			if (show)
			{
				darknessHand.PlayShow();
			}
			else
			{
				darknessHand.PlayHide();
			}
		}
	}

	[ClientRpc]
	protected void RpcCreateDarknessHandFx(bool isLeft, Vector2 position)
	{
		GameObject gameObject = (isLeft ? darknessHandFxLPrefab : darknessHandFxRPrefab);
		if ((bool)gameObject)
		{
			SpriteFx.Pool.Spawn(gameObject, position);
		}
	}

	[ClientRpc]
	protected void RpcLookTarget(int direction)
	{
		// Applies the server-chosen facing value directly to the rigidbody's direction on each
		// client.
		TopdownRigidbody.Direction = direction;
	}

	[ClientRpc]
	protected void RpcCreateInAndOutInnerWarning(Vector2 center)
	{
		// The old inner warning is removed before the visibility check, so clients that hide
		// warnings still clear a stale one.
		if ((bool)inAndOutInnerWarning)
		{
			inAndOutInnerWarning.Despawn();
			inAndOutInnerWarning = null;
		}
		if ((bool)CombatManager.Instance && !CombatManager.Instance.CheckAttackWarningVisible(this))
		{
			return;
		}
		// The radius 5.625 is fixed here, unlike the outer ring, which takes its size from the
		// attack type.
		inAndOutInnerWarning = AOEWarningFactory.CreateAoe_Circle(center, center, AOEWarningFactory.HostileWarningColor, 5.625f, inAndOutInnerWarningTime);
		if (inAndOutInnerWarning.TryGetComponent<UI_AOEWarning_Circle>(out var component))
		{
			component.SetCustomMode("180x180");
		}
	}

	[ClientRpc]
	protected void RpcCreateInAndOutOuterWarning(Vector2 areaCenter, Vector2 safeCenter, Unit_QQQBoss.EInAndOutAttackType attackType, float warningTime)
	{
		if ((bool)inAndOutOuterWarning)
		{
			inAndOutOuterWarning.Despawn();
			inAndOutOuterWarning = null;
		}
		// Stored before the visibility check, so clients that draw no warning still know the
		// current attack type.
		currentInAndOutAttackType = attackType;
		if ((bool)inAndOutOuterWarningPrefab && CombatManager.Instance != null && CombatManager.Instance.CheckAttackWarningVisible(this))
		{
			UIRoot rootFromType = UIManager.Instance.GetRootFromType(EUIObjectPoolingParent.GroundWorld);
			if (rootFromType != null)
			{
				// The prefab sits at the safe centre under the ground-world UI root. If that root
				// is missing, no outer warning is made.
				inAndOutOuterWarning = Object.Instantiate(inAndOutOuterWarningPrefab, safeCenter, Quaternion.identity, rootFromType.transform);
				inAndOutOuterWarning.SetFadeTime(warningTime);
				inAndOutOuterWarning.SetColor(AOEWarningFactory.HostileWarningColor);
				// The box is positioned relative to the safe centre, because the warning object
				// itself is placed there.
				inAndOutOuterWarning.SetBoxPosition(areaCenter - safeCenter);
				// The safe radius is doubled into a diameter, scaled by 16 and rounded. For
				// example, a radius of 3 gives 96.
				inAndOutOuterWarning.SetCircleSize(Mathf.RoundToInt(GetInAndOutOuterSafeRadius(attackType) * 2f * 16f));
			}
		}
	}

	[ClientRpc]
	protected void RpcStartObeliskSummonerAnimation()
	{
		obeliskSummonerTrigger.SetValue(value: true);
	}

	[ClientRpc]
	protected void RpcCreateObeliskSummonerSpawnFx(Vector2 spawnPosition, float centerY)
	{
		if (!obeliskSummonerSpawnSoundEvent.IsNull)
		{
			// The sound plays halfway between the boss and the spawn point.
			Vector2 averagePosition = BratavexUtility.GetAveragePosition(base.transform.position, spawnPosition);
			RuntimeManager.PlayOneShot(obeliskSummonerSpawnSoundEvent, averagePosition);
		}
		// The spawn effect prefab is used without a null check, unlike the link effect below.
		SpriteFx spriteFx = SpriteFx.Pool.Spawn(obeliskSummonerSpawnFxPrefab, spawnPosition);
		spriteFx.SetBodyYPos(centerY);
		if ((bool)obeliskSummonerLinkFxPrefab)
		{
			// The link effect is rotated toward the boss and stretched on Y to the distance
			// between them. For example, a boss 5 units straight away gives a size of 5.
			Vector3 toBoss = base.transform.position - (Vector3)spawnPosition;
			SpriteFx spriteFx2 = SpriteFx.Pool.Spawn(obeliskSummonerLinkFxPrefab, spawnPosition);
			spriteFx2.SetRotation(new Vector3(0f, 0f, BratavexUtility.GetAngleFromVector(toBoss)));
			spriteFx2.animator2D.SetSizeY(toBoss.magnitude);
		}
	}

	[Timeline.Scope(EScope.Client)]
	[Timeline.Register]
	[ClientRpc]
	protected void RpcCreateLastPatternLaserFx()
	{
		if (!lastPatternLaserFxEvent.IsNull)
		{
			RuntimeManager.PlayOneShot(lastPatternLaserFxEvent, base.transform.position);
		}
	}

	[Timeline.Register]
	[ClientRpc]
	protected void RpcLastPatternContinuousCameraEffect()
	{
		// The shake lasts 9999, so it runs until stopped. It is kept in a field so it can be ended
		// later.
		lastPatternContinuousCameraShaking = GameCamera.Instance.targetTracker.CreateCameraShaking(base.transform.position, EShakeCameraType.Continous, Vector2.up * 0.05f, 9999f);
	}

	[ClientRpc]
	protected void RpcSpawnLastPatternLaserFx(Vector2 position, float angle, bool useCameraShaking)
	{
		// While lastPatternLaserSpawnBlocked is set, new lasers are ignored. Each laser that is
		// spawned goes into lastPatternLaserFxSpawnedList for later handling.
		if (lastPatternLaserSpawnBlocked)
		{
			return;
		}
		if (!lastPatternLaserFxPrefab)
		{
			return;
		}
		GameObject item = Object.Instantiate(lastPatternLaserFxPrefab, position, Quaternion.Euler(0f, 0f, angle));
		lastPatternLaserFxSpawnedList.Add(item);
		if (useCameraShaking)
		{
			// The impact shake starts at the boss and pushes along the laser's angle with strength
			// 0.35.
			GameCamera.Instance.targetTracker.CreateCameraShaking(base.transform.position, EShakeCameraType.Impact, BratavexUtility.GetVector2FromAngle(angle) * 0.35f);
		}
	}

	[ClientRpc]
	protected void RpcCreateLastPatternOneShotLaserWarning(Vector2 position, float angle)
	{
		if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
		{
			// The rectangle uses the one-shot laser's width and length, centred at the laser
			// position.
			AOEWarningFactory.CreateAoe_Rectangle(position, position, angle, AOEWarningFactory.HostileWarningColor, new Vector2(oneShotLaserWidth, oneShotLaserLength), oneShotLaserWarningTime);
		}
	}

	[ClientRpc]
	protected void RpcSpawnLastPatternOneShotLaserFx(Vector2 position, float angle)
	{
		if (!oneShotLaserFxEvent.IsNull)
		{
			RuntimeManager.PlayOneShot(oneShotLaserFxEvent, position);
		}
		if ((bool)oneShotLaserFxPrefab)
		{
			Object.Instantiate(oneShotLaserFxPrefab, position, Quaternion.Euler(0f, 0f, angle));
		}
		// Unlike the sound and prefab, the shake is not conditional. It starts at the laser's
		// position rather than the boss's.
		GameCamera.Instance.targetTracker.CreateCameraShaking(position, EShakeCameraType.Impact, BratavexUtility.GetVector2FromAngle(angle) * 0.35f);
	}
}
