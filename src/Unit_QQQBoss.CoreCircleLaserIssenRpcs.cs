/*
 * Client-side presentation for the boss's core, circle, laser and issen attacks, driven by server
 * RPCs. Core RPCs check `coreMap` for the target type and hand a coroutine to `StartCoreMotion`.
 * Attack RPCs come in pairs: one spawns a warning and stores it in a field or list, and a later
 * one removes or despawns it and plays the effect. Warnings are shown only when there is no
 * `CombatManager` or it allows this unit's warnings; sounds play either way.
 */
using FMODUnity;
using Mirror;
using UnityEngine;

public partial class Unit_QQQBoss : UnitAvatar, IHardPatternUnit
{
	/// <summary>
	/// Static, so all boss instances share one 20-slot buffer.
	/// </summary>
	private static Collider2D[] colliders = new Collider2D[20];

	[ClientRpc]
	private void RpcEnterCore(EBodyType type)
	{
		// Types without a registered core are ignored, so no coroutine is started.
		if (!coreMap.ContainsKey(type))
		{
			return;
		}
		StartCoreMotion(type, EnterCoreCoroutine(type));
	}

	[ClientRpc]
	private void RpcEnterBlackCore()
	{
		// The black core needs both the Black and Mud entries to exist.
		if (!coreMap.ContainsKey(EBodyType.Black) || !coreMap.ContainsKey(EBodyType.Mud))
		{
			return;
		}
		// Any running Mud motion is stopped and its entry dropped before the black-core motion
		// starts, so the two coroutines never drive the Mud core at once.
		if (coreMotionCoroutines.TryGetValue(EBodyType.Mud, out Coroutine mudRoutine) && mudRoutine != null)
		{
			StopCoroutine(mudRoutine);
			coreMotionCoroutines.Remove(EBodyType.Mud);
		}
		StartCoreMotion(EBodyType.Black, EnterBlackCoreCoroutine());
	}

	[ClientRpc]
	private void RpcThrowCores()
	{
		for (int i = 0; i < coreList.Count; i++)
		{
			CoreRuntime core = coreList[i];
			// Only cores whose objects are currently active are thrown.
			if (core.tr.gameObject.activeSelf)
			{
				StartCoreMotion(core.type, ThrowCoreCoroutine(core));
			}
		}
	}

	[ClientRpc]
	private void RpcExitCore(EBodyType previousType)
	{
		// The enum's default value means there was no previous core, so nothing exits.
		if (previousType == default(EBodyType) || !coreMap.ContainsKey(previousType))
		{
			return;
		}
		StartCoreMotion(previousType, ExitCoreCoroutine(previousType));
	}

	[ClientRpc]
	private void RpcSetDeadlyState()
	{
		EndLastPatternContinuousCameraShaking();
	}

	[ClientRpc]
	private void RpcPlayCircleAttackExplodeEvent()
	{
		if (!circleAttackExplodeEvent.IsNull)
		{
			RuntimeManager.PlayOneShot(circleAttackExplodeEvent, transform.position);
		}
	}

	[ClientRpc]
	private void RpcCircleAttack(Vector2 start, Vector2 end, Vector2[] echoPositions)
	{
		if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
		{
			circleAttackWarningCoroutine = StartCoroutine(CircleAttackWarningCoroutine(start, end, echoPositions));
		}
		if (!circleAttackBeginEvent.IsNull)
		{
			RuntimeManager.PlayOneShot(circleAttackBeginEvent, transform.position);
		}
	}

	[ClientRpc]
	private void RpcStartCircleAttackAnimation()
	{
		circleAttackTrigger.SetValue(true);
	}

	[ClientRpc]
	private void RpcEndCircleAttack()
	{
		circleAttackTrigger.SetValue(false);
		// The Unity null check skips warnings that were already destroyed. The list is then
		// cleared so the next circle attack starts empty.
		foreach (UI_AOEWarning warning in circleAttackWarnings)
		{
			if (warning)
			{
				warning.Despawn();
			}
		}
		circleAttackWarnings.Clear();
	}

	[ClientRpc]
	private void RpcAttackDonutFx(Vector2 position, int index)
	{
		// Indices at or past the prefab count, and empty slots, spawn nothing.
		if (circleAttackFxPrefabs.Count > index && circleAttackFxPrefabs[index])
		{
			SpriteFx.Pool.Spawn(circleAttackFxPrefabs[index], position, null);
		}
	}

	[ClientRpc]
	private void RpcCreateLaserAttackWarning(Vector2 targetPosition, float sourceAngle, bool isCycleStart)
	{
		// The start effect and begin sound play only on the first warning of a cycle.
		if (isCycleStart)
		{
			if (laserAttackStartFxPrefab)
			{
				SpriteFx.Pool.Spawn(laserAttackStartFxPrefab, transform.position, null);
			}
			if (!laserAttackBeginEvent.IsNull)
			{
				RuntimeManager.PlayOneShot(laserAttackBeginEvent, targetPosition);
			}
		}
		// The same geometry helper is used by the effect RPC, so the warning rectangle and the
		// laser effect line up for equal inputs.
		GetLaserAttackData(targetPosition, sourceAngle, out Vector2 fxPosition, out Vector2 warningPosition, out Vector2 warningSize, out float warningAngle, out float fxAngle);
		if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
		{
			UI_AOEWarning_Rectangle warning = AOEWarningFactory.CreateAoe_Rectangle(warningPosition, warningPosition, warningAngle, AOEWarningFactory.HostileWarningColor, warningSize, laserAttackWarningTime);
			laserAttackWarnings.Add(warning);
		}
	}

	[ClientRpc]
	private void RpcCreateLaserAttackFx(Vector2 targetPosition, float sourceAngle)
	{
		// Effects consume warnings in creation order. The entry is only removed from the list, not
		// despawned, since it was created with `laserAttackWarningTime` as its duration.
		if (laserAttackWarnings.Count > 0)
		{
			laserAttackWarnings.RemoveAt(0);
		}
		GetLaserAttackData(targetPosition, sourceAngle, out Vector2 fxPosition, out Vector2 warningPosition, out Vector2 warningSize, out float warningAngle, out float fxAngle);
		if (!laserAttackFxPrefab)
		{
			return;
		}
		// Unlike the pooled effects, this one is instantiated fresh and rotated only around z.
		GameObject fx = Instantiate(laserAttackFxPrefab, fxPosition, Quaternion.identity);
		fx.transform.eulerAngles = new Vector3(0f, 0f, fxAngle);
		fx.SetActive(true);
	}

	[ClientRpc]
	private void RpcPlayIssenAttackStartSound()
	{
		if (issenAttackStartSoundEvent)
		{
			issenAttackStartSoundEvent.Play();
		}
	}

	[ClientRpc]
	private void RpcClearIssenAttack()
	{
		if (currentIssenAttackWarning && currentIssenAttackWarning.IsSpawned)
		{
			currentIssenAttackWarning.Despawn();
			currentIssenAttackWarning = null;
		}
		ClearIssenExtraAttackWarnings();
		issenAttackTrigger.SetValue(false);
	}

	[ClientRpc]
	private void RpcStartIssenAttack()
	{
		issenAttackTrigger.SetValue(true);
	}

	[ClientRpc]
	private void RpcCreateIssenAttackWarning(Vector2 startPosition, Vector2 centerPosition, float angle)
	{
		// Only one issen warning exists at a time, so a new one replaces the old one.
		if (currentIssenAttackWarning && currentIssenAttackWarning.IsSpawned)
		{
			currentIssenAttackWarning.Despawn();
			currentIssenAttackWarning = null;
		}
		if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
		{
			currentIssenAttackWarning = AOEWarningFactory.CreateAoe_Rectangle(startPosition, centerPosition, angle, AOEWarningFactory.HostileWarningColor, issenAttackSize, issenAttackWarningTime);
		}
		// Faces toward the attack. For example, a start x of 5 and a center x of 3 give -1, and an
		// equal x gives 1.
		TopdownRigidbody.Direction = Mathf.Sign(centerPosition.x - startPosition.x);
	}

	[ClientRpc]
	private void RpcPlayIssenAttackFx(Vector2 position, float angle)
	{
		if (currentIssenAttackWarning && currentIssenAttackWarning.IsSpawned)
		{
			currentIssenAttackWarning.Despawn();
			currentIssenAttackWarning = null;
		}
		if (!issenAttackFxEvent.IsNull)
		{
			RuntimeManager.PlayOneShot(issenAttackFxEvent, position);
		}
		if (!issenAttackFxPrefab)
		{
			return;
		}
		SpriteFx.Pool.Spawn(issenAttackFxPrefab, position, null).SetRotation(new Vector3(0f, 0f, angle));
	}
}
