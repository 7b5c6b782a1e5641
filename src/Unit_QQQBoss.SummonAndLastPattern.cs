/*
 * Runs the boss's summon and final-phase patterns on the server: waves of minions, obelisk
 * summoners, and a final pattern that combines a shrinking ring of lasers with periodic one-shot
 * lasers aimed at players. Each pattern entry point proceeds only while currentAction is None and
 * then sets it to its own value, so patterns cannot overlap. The summon and obelisk coroutines set
 * it back to None after a delay. Once SetReadyLastPattern sets isLastPatternReady, unit summoning
 * and obelisk spawning stop. Spawned units are kept in lists so the Kill methods can force them
 * dead, and AllClearLastPatternLaser stops the laser coroutines and removes their effects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

// QQQ 보스와 관련된 스크립트

public partial class Unit_QQQBoss
{
	/// <summary>
	/// Returns the position of the prop registered under "BossZoneCenter", or the boss's own
	/// position if no such prop is found; the final-pattern laser ring is centred on this point.
	/// </summary>
	private Vector2 GetBossZoneCenterPosition()
	{
		SearchablePositionProp bossZoneProp = SearchablePositionProp.FindByGuid("BossZoneCenter");
		if (bossZoneProp)
			return bossZoneProp.transform.position;

		return transform.position;
	}

	protected override void OnDrawGizmos()
	{
		base.OnDrawGizmos();

		// The darkness outer radius is drawn around the zone centre only in play mode.
		if(Application.isPlaying)
		{
			Gizmos.color = Color.magenta;
			Gizmos.DrawWireSphere(GetBossZoneCenterPosition(), darknessOuterAreaRadius);
		}
	}

	/// <summary>
	/// Tries up to 12 random directions, each exactly inAndOutRandomPosDistance from the target (a
	/// negative distance is clamped to 0). It returns the first point whose straight path from the
	/// target is unblocked, or the target itself if all 12 tries are blocked.
	/// </summary>
	private Vector2 GetInAndOutRandomPositionNearTarget(Vector2 targetPosition)
	{
		const int maxTryCount = 12;
		float inEffectRadius = Mathf.Max(0f, inAndOutRandomPosDistance);

		for(int i = 0; i < maxTryCount; i++)
		{
			Vector2 offset = BratavexUtility.GetVector2FromAngle(UnityEngine.Random.Range(0f, 360f)) * inEffectRadius;
			Vector2 candidatePosition = targetPosition + offset;

			if(IsInAndOutRandomPositionReachable(targetPosition, offset))
				return candidatePosition;
		}

		return targetPosition;
	}

	private bool IsInAndOutRandomPositionReachable(Vector2 origin, Vector2 offset)
	{
		// A near-zero offset, for example from a radius of 0, has no direction to cast along, so
		// it counts as reachable.
		if(offset.sqrMagnitude <= 0.0001f)
			return true;
		// The point is reachable when a ray from the origin along the offset hits nothing on the
		// blocking layer within the offset's length.
		return Physics2D.Raycast(origin, offset.normalized, offset.magnitude, CombatManager.BlockCharacterLayerMask) == false;
	}

	private float GetInAndOutOuterWarningTime(EInAndOutAttackType attackType)
	{
		// Target-type in-and-out attacks have their own warning time and safe radius; every other
		// attack type shares the default values.
		return attackType == EInAndOutAttackType.Target ? inAndOutTargetOuterWarningTime : inAndOutOuterWarningTime;
	}

	private float GetInAndOutOuterSafeRadius(EInAndOutAttackType attackType)
	{
		return attackType == EInAndOutAttackType.Target ? inAndOutTargetOuterSafeRadius : inAndOutOuterSafeRadius;
	}

	[Server]
	public void SummonUnit()
	{
		// On a client this guard only logs a warning and returns, so the pattern state is never
		// touched there.
		if(!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void Unit_QQQBoss::SummonUnit()' called when server was not active");
			return;
		}
		// 유닛 소환은 꼭 0 상태에서만 가능하게 해주는 props 처리
		if (currentAction != EAnimation.None)
			return;
		// With no prefabs to pick from, the pattern does not start and currentAction stays None.
		if (summonUnitPrefabs == null || summonUnitPrefabs.Length == 0)
			return;

		// Claiming currentAction before the coroutine starts blocks every other pattern until the
		// coroutine sets it back to None.
		currentAction = EAnimation.SummonUnit;
		summonUnitCoroutine = StartCoroutine(SummonUnitCoroutine(summonPoint));
	}

	private IEnumerator SummonUnitCoroutine(Transform summonPoint)
	{
		// After a 0.5 s wind-up, spawns summonUnitCount units with a random pause between each.
		// The loop stops early if the last pattern becomes ready, but the end delay and the reset
		// of currentAction still run.
		yield return new WaitForSeconds(0.5f);

		for(int i = 0; i < summonUnitCount; i++)
		{
			if (isLastPatternReady)
				break;

			CreateSummonUnit(summonPoint, i);

			// 소환 간격만큼 대기
			float waitTime = UnityEngine.Random.Range(summonUnitCreateIntervalMin, summonUnitCreateIntervalMax);
			if(waitTime > 0f)
				yield return new WaitForSeconds(waitTime);
		}
		// The handle is cleared before the end delay because no more units will be spawned, even
		// though the action slot stays claimed until the delay ends.
		summonUnitCoroutine = null;
		yield return new WaitForSeconds(summonUnitPatternEndDelay);
		currentAction = EAnimation.None;
	}

	/// <summary>
	/// Picks random points inside an ellipse with radii summonUnitEllipseRadius and accepts the
	/// first one with an unblocked line from the centre; for example, radii (4,2) and a unit-circle
	/// sample (0.5,-0.5) give offset (2,-1). After summonUnitPositionTryCount failures it returns
	/// the centre and false.
	/// </summary>
	private bool TryGetSummonUnitPosition(Vector2 centerPosition, out Vector2 summonPosition)
	{
		for(int attempt = 0; attempt < summonUnitPositionTryCount; attempt++)
		{
			Vector2 random = UnityEngine.Random.insideUnitCircle;
			Vector2 offset = new Vector2(random.x * summonUnitEllipseRadius.x, random.y * summonUnitEllipseRadius.y);
			Vector2 candidatePosition = centerPosition + offset;

			if(offset.sqrMagnitude > 0.0001f && Physics2D.Raycast(centerPosition, offset.normalized, offset.magnitude, CombatManager.BlockCharacterLayerMask))
				continue;

			summonPosition = candidatePosition;
			return true;
		}

		summonPosition = centerPosition;
		return false;
	}

	private void CreateSummonUnit(Transform summonPoint, int summonIndex)
	{
		// The integer Random.Range excludes its upper bound, so any valid index can be picked; a
		// null entry skips this unit, so the wave ends up smaller.
		GameObject summonPrefab = summonUnitPrefabs[UnityEngine.Random.Range(0, summonUnitPrefabs.Length)];
		if(summonPrefab == null)
			return;

		// 소환 위치 계산
		Vector3 groundSpawnPosition = new Vector3(summonPoint.position.x, transform.position.y);
		float summonCenterY = summonPoint.localPosition.y;
		GameObject summonedObject = Instantiate(summonPrefab, groundSpawnPosition, Quaternion.identity, transform.parent);
		UnitAvatar summonedAvatar = summonedObject.GetComponent<UnitAvatar>();
		UnitAI_NewBasic summonedAI = summonedObject.GetComponent<UnitAI_NewBasic>();
		// Both components are required; if either is missing the object is destroyed and this unit
		// is skipped.
		if (summonedAvatar == null || summonedAI == null)
		{
			Destroy(summonedObject);
			return;
		}

		// 보스와 같은 세력
		summonedAI.Avatar.ChangeFaction(faction);

		// Each unit's ID is offset by its summon index; for example, with randomID 500 the third
		// unit gets 502.
		summonedAI.Avatar.SetRandomID(randomID + summonIndex);
		NetworkServer.Spawn(summonedObject);
		ApplySummonUnitStats(summonedAvatar);

		// Healing to 100% runs after ApplySummonUnitStats, so the unit starts at any raised
		// hard-mode maximum.
		summonedAvatar.NetworkprotectionPoint = 10;
		summonedAvatar.HealPercent(100f, true, false);
		// 죽은 후 Corpse 숨기기
		summonedAvatar.hideCorpseAfterDead = true;

		// Units are tracked here so that KillSummonedUnits can reach them later.
		summonedUnits.Add(summonedAvatar);
		
		if(summonedAvatar.TopdownRigidbody)
		{
			// The unit pops out from the summon point's height with a random horizontal push and a
			// random gravity velocity.
			summonedAvatar.TopdownRigidbody.YPosition = summonCenterY;
			summonedAvatar.TopdownRigidbody.SetExternalForce(UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(summonUnitPopupRadius_Min, summonUnitPopupRadius_Max));
			summonedAvatar.TopdownRigidbody.SetGravityVelocity(UnityEngine.Random.Range(summonUnitPopupGravity_Min, summonUnitPopupGravity_Max));
		}

		// HP 자동 감소 component 부착
		UnitAddon_TimedHPDecay addon = summonedObject.AddComponent<UnitAddon_TimedHPDecay>();
		// decayHp is five times the unit's maximum HP; with 200 max HP it is 1000.
		addon.decayHp = summonedAvatar.MaxHp * 5f;
		addon.decayWaitTimer = new Timer(summonUnitAutoDieTime, false, false);

		// DropItemOnDie 설정
		DropItemOnDie dropItem = summonedAvatar.GetComponent<DropItemOnDie>();
		if (dropItem != null)
		{
			// Summoned units give no money and no experience.
			dropItem.randomDropMoneyPercent = 0f;
			dropItem.SetEXPBonus(0, 0);
		}
	}

	private void ApplySummonUnitStats(UnitAvatar monster)
	{
		// Applies only in hard mode, and each environment key is optional. For example,
		// TENACIOUSBODY 50 raises 200 max HP to 300, and AGILECLAWS 20 adds 20 attack speed and
		// 0.2 to the move speed multiplier.
		if (HardModeManager.Instance.IsHardMode)
		{
			if (DungeonManager.Instance.hardModeEnvironment.TryGetValue("FEROCIOUSCLAWS", out int value1))
				monster.AddCustomStat(ECustomStat.AllDamageBonus, value1);
			if (DungeonManager.Instance.hardModeEnvironment.TryGetValue("TENACIOUSBODY", out int value2))
				monster.NetworkmaxHp = monster.maxHp + (monster.maxHp * (value2 / 100f));
			if (DungeonManager.Instance.hardModeEnvironment.TryGetValue("AGILECLAWS", out int value3))
			{
				monster.AddCustomStat(ECustomStat.AttackSpeed, value3);
				monster.NetworkmoveSpeedMultiplier = monster.moveSpeedMultiplier + (value3 * 0.01f);
			}
		}
	}

	public void KillSummonedUnits()
	{
		// Runs only on the server. The loop walks backwards so RemoveAt does not skip entries,
		// kills any unit still alive, and then the list is cleared either way.
		if(!isServer)
			return;

		for(int i = summonedUnits.Count - 1; i >= 0; i--)
		{
			UnitAvatar summonedUnit = summonedUnits[i];
			if(summonedUnit == null)
			{
				summonedUnits.RemoveAt(i);
				continue;
			}

			if(!summonedUnit.IsDead)
				summonedUnit.ForceDie();
		}

		summonedUnits.Clear();
	}

	[Server]
	public void StartObeliskSummoner(List<Vector2> spawnPositions)
	{
		if(!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void Unit_QQQBoss::StartObeliskSummoner(System.Collections.Generic.List`1<UnityEngine.Vector2>)' called when server was not active");
			return;
		}

		// 유닛 소환은 꼭 0 상태에서만 가능하게 해주는 props 처리
		if (currentAction != EAnimation.None)
			return;
		// The pattern does not start when no summoner slot is free.
		if (ObeliskSummonerFreeSlotCount <= 0 || obeliskSummonerPrefab == null)
			return;
		if (spawnPositions == null || spawnPositions.Count == 0)
			return;

		// Copies at most as many positions as there are free slots; for example, 5 positions with
		// 3 free slots keeps the first 3. They are spawned later by the SummonObeliskSummoner
		// animator event.
		obeliskSummonerSpawnPositions.Clear();
		int spawnCount = Mathf.Min(spawnPositions.Count, ObeliskSummonerFreeSlotCount);
		for (int i = 0; i < spawnCount; i++)
			obeliskSummonerSpawnPositions.Add(spawnPositions[i]);

		currentAction = EAnimation.ObeliskSummoner;
		obeliskSummonerCoroutine = StartCoroutine(ObeliskSummonerCoroutine());
	}

	private IEnumerator ObeliskSummonerCoroutine()
	{
		// Tells clients to play the animation, then holds the action slot for 1.25 s.
		RpcStartObeliskSummonerAnimation();
		yield return new WaitForSeconds(1.25f);
		obeliskSummonerCoroutine = null;
		currentAction = EAnimation.None;
	}

	[AnimatorEvent]
	public void SummonObeliskSummoner()
	{
		// 소환자 패턴 시작 fx
		SpriteFx.Pool.Spawn(obeliskSummonerPatternStartFxPrefab, transform.position, null);

		if (!isServer)
			return;
		if (isLastPatternReady)
			return;

		TrySummonObeliskSummoner();
	}

	[Server]
	public void TrySummonObeliskSummoner()
	{
		if(!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void Unit_QQQBoss::TrySummonObeliskSummoner()' called when server was not active");
			return;
		}

		if (obeliskSummonerPrefab == null)
			return;

		// Free slots are checked again before each spawn. The position list is cleared afterwards
		// so a repeated event cannot spawn the same summoners twice.
		int summonCounter = 0;
		foreach (Vector2 spawnPosition in obeliskSummonerSpawnPositions)
		{
			if (ObeliskSummonerFreeSlotCount <= 0)
				break;

			SpawnObeliskSummoner(spawnPosition, summonCounter);
			summonCounter++;
		}

		obeliskSummonerSpawnPositions.Clear();
	}

	[Server]
	private void SpawnObeliskSummoner(Vector2 spawnPosition, int summonCounter)
	{
		if(!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void Unit_QQQBoss::SpawnObeliskSummoner(UnityEngine.Vector2,System.Int32)' called when server was not active");
			return;
		}

		GameObject spawnedObject = Instantiate(obeliskSummonerPrefab.gameObject, spawnPosition, Quaternion.identity, transform.parent);
		UnitAvatar spawnedAvatar = spawnedObject.GetComponent<UnitAvatar>();
		if (spawnedAvatar == null)
		{
			Destroy(spawnedObject);
			return;
		}

		// Maximum HP is 3.3% of the boss's; a boss with 10000 HP gives 330. The summoner also
		// copies the boss's damage reduction.
		spawnedAvatar.NetworkmaxHp = this.MaxHp * 0.033f;
		spawnedAvatar.HealPercent(100f, true, false);

		int spawnedDamageReduction = GetCustomStat(ECustomStat.DamageReduction);
		spawnedAvatar.AddCustomStat(ECustomStat.DamageReduction, spawnedDamageReduction);

		// 보스와 같은 세력
		spawnedAvatar.ChangeFaction(faction);
		// The serial is incremented before use, so IDs run randomID+1001, +1002 and so on.
		obeliskSummonerSpawnSerial++;
		spawnedAvatar.SetRandomID(randomID + 1000 + obeliskSummonerSpawnSerial);
		spawnedAvatar.hideCorpseAfterDead = true;

		if (spawnedObject.TryGetComponent(out Unit_QQQBossObeliskSummoner spawnedBossObeliskSummoner))
		{
			spawnedBossObeliskSummoner.Initialize(this, bossEnvironmentOnServer);
			// The death callback prunes currentObeliskSummoners.
			spawnedBossObeliskSummoner.OnDie += HandleObeliskSummonerDie;
		}

		if (spawnedObject.TryGetComponent(out UnitAI_QQQBossObeliskSummoner spawnedObeliskSummonerAI))
		{
			// Each later summoner in a batch waits 2.5 s longer before its first attack; the third
			// one (counter 2) waits 5 s extra.
			spawnedObeliskSummonerAI.firstInstallAttackDelayTimer.time += summonCounter * 2.5f;
		}

		NetworkServer.Spawn(spawnedObject);

		RpcCreateObeliskSummonerSpawnFx(spawnPosition, spawnedAvatar.TopdownActor.CenterYPos);
		spawnedAvatar.HealPercent(100f, true, false);
		currentObeliskSummoners.Add(spawnedAvatar);
	}

	private void HandleObeliskSummonerDie(DamageInstance damageInstance)
	{
		// The damage argument is ignored. The whole list is swept, and entries that are destroyed
		// or dead are removed and unsubscribed.
		for (int i = currentObeliskSummoners.Count - 1; i >= 0; i--)
		{
			UnitAvatar summoner = currentObeliskSummoners[i];
			if (summoner == null || summoner.IsDead)
			{
				if (summoner != null)
					summoner.OnDie -= HandleObeliskSummonerDie;
				currentObeliskSummoners.RemoveAt(i);
			}
		}
	}

	public void KillObeliskSummoner()
	{
		if(!isServer)
			return;

		// Unsubscribing before ForceDie keeps HandleObeliskSummonerDie from editing the list while
		// this loop is walking it.
		for(int i = currentObeliskSummoners.Count - 1; i >= 0; i--)
		{
			UnitAvatar summoner = currentObeliskSummoners[i];
			if(summoner != null)
			{
				summoner.OnDie -= HandleObeliskSummonerDie;
				if(summoner.IsDead == false)
					summoner.ForceDie();
			}
		}

		currentObeliskSummoners.Clear();
	}

	[Server]
	public void SetReadyLastPattern()
	{
		if(!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void Unit_QQQBoss::SetReadyLastPattern()' called when server was not active");
			return;
		}

		isLastPatternReady = true;
		// stunImmunity is raised by one rather than set, so it works as a counter.
		stunImmunity += 1;
	}

	[Server]
	public void LastPatternAttack()
	{
		if(!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void Unit_QQQBoss::LastPatternAttack()' called when server was not active");
			return;
		}

		// 마지막 패턴은 꼭 0 상태에서만 가능하게 해주는 props 처리
		if (currentAction != EAnimation.None)
			return;

		// Resets laser, sector and damage state, and restarts both coroutines if they are already
		// running; nothing here sets currentAction back to None.
		currentAction = EAnimation.LastPattern;
		lastPatternLasers.Clear();
		lastPatternSectorBag.Clear();
		lastPatternLastSector = -1;
		lastPatternDamageTimer = new Timer(lastPatternDamageInterval);

		if(lastPatternLaserSpawnCoroutine != null)
			StopCoroutine(lastPatternLaserSpawnCoroutine);
		lastPatternLaserSpawnCoroutine = StartCoroutine(LastPatternLaserSpawnCoroutine());

		if(lastPatternOneShotLaserCoroutine != null)
			StopCoroutine(lastPatternOneShotLaserCoroutine);
		lastPatternOneShotLaserCoroutine = StartCoroutine(LastPatternOneShotLaserCoroutine());
	}

	private IEnumerator LastPatternLaserSpawnCoroutine()
	{
		// The ring centre is fixed once, when the coroutine starts.
		Vector2 center = GetBossZoneCenterPosition() + lastPatternCenterOffset;
		float elapsed = 0f;
		bool callCameraEffect = false;

		// 지속 시간 만큼
		while (elapsed < (lastPatternShrinkTime + lastPatternExtraTime))
		{
			RpcCreateLastPatternLaserFx();

			// t is the fraction of the shrink time that has passed; for example, shrink time 10
			// and elapsed 5 give t 0.5, halfway from the start radius and interval to the end
			// ones. A zero shrink time jumps straight to the end values, which also hold during
			// the extra time.
			float t = lastPatternShrinkTime > 0f ? Mathf.Clamp01(elapsed / lastPatternShrinkTime) : 1f;
			float radius = Mathf.Lerp(lastPatternStartRadius, lastPatternEndRadius, t);
			float interval = Mathf.Lerp(lastPatternStartInterval, lastPatternEndInterval, t);

			for (int i = 0; i < lastPatternLaserCountPerWave; i++)
			{
				float spawnAngle = DrawLastPatternSpawnAngle();
				Vector2 spawnPosition = center + BratavexUtility.GetVector2FromAngle(spawnAngle) * radius;
				// The laser angle is the spawn angle plus 270 degrees plus up to ±jitter; a spawn
				// angle of 30 with no jitter gives 300.
				float laserAngle = spawnAngle + 180f + 90f + UnityEngine.Random.Range(-lastPatternAngleJitter, lastPatternAngleJitter);
				// 1번째 fx만 카메라 진동 효과 적용
				lastPatternLasers.Add(new LastPatternLaser { position = spawnPosition, angle = laserAngle });
				RpcSpawnLastPatternLaserFx(spawnPosition, laserAngle, i == 0);
			}
			yield return new WaitForSeconds(interval);
			// elapsed grows by the interval that was waited, not by measured time.
			elapsed += interval;

			// 지속 연출
			if(elapsed > lastPatternShrinkTime && !callCameraEffect)
			{
				callCameraEffect = true;
				RpcLastPatternContinuousCameraEffect();
			}
		}
		lastPatternLaserSpawnCoroutine = null;
	}

	/// <summary>
	/// Deals sectors from a shuffled bag so each sector is used once per round. With 4 sectors,
	/// each is 90 degrees wide, and drawing sector 2 gives an angle between 180 and 270.
	/// </summary>
	private float DrawLastPatternSpawnAngle()
	{
		int sectorCount = Mathf.Max(1, lastPatternAngleSectorCount);
		if (lastPatternSectorBag.Count == 0)
		{
			for (int i = 0; i < sectorCount; i++)
				lastPatternSectorBag.Add(i);

			// sectorBag 섞기 (Fisher-Yates)
			for (int i = lastPatternSectorBag.Count - 1; i > 0; i--)
			{
				int j = UnityEngine.Random.Range(0, i + 1);
				int temp = lastPatternSectorBag[i];
				lastPatternSectorBag[i] = lastPatternSectorBag[j];
				lastPatternSectorBag[j] = temp;
			}

			// 직전 뽑힌 sector가 다음에 뽑힐 맨 뒤에 있으면 연속 발생 → 다른 위치와 교체
			int lastIndex = lastPatternSectorBag.Count - 1;
			// When the bag is refilled, the sector drawn first is swapped away if it equals the
			// previous draw; this needs at least two sectors, so with one sector repeats cannot be
			// avoided.
			if (lastIndex > 0 && lastPatternSectorBag[lastIndex] == lastPatternLastSector)
			{
				int swapIndex = UnityEngine.Random.Range(0, lastIndex);
				int temp = lastPatternSectorBag[lastIndex];
				lastPatternSectorBag[lastIndex] = lastPatternSectorBag[swapIndex];
				lastPatternSectorBag[swapIndex] = temp;
			}
		}

		int selectedSector = lastPatternSectorBag[lastPatternSectorBag.Count - 1];
		lastPatternSectorBag.RemoveAt(lastPatternSectorBag.Count - 1);
		lastPatternLastSector = selectedSector;

		float sectorAngleRange = 360f / sectorCount;
		return selectedSector * sectorAngleRange + UnityEngine.Random.Range(0f, sectorAngleRange);
	}

	[Server]
	private void AttackLastPatternLasers()
	{
		if(!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void Unit_QQQBoss::AttackLastPatternLasers()' called when server was not active");
			return;
		}

		// The set is cleared on each call, so a behaviour overlapped by several lasers takes
		// damage only once per call.
		lastPatternHitBehaviours.Clear();
		Vector2 boxSize = new Vector2(lastPatternLaserWidth, lastPatternLaserLength);
		for (int i = 0; i < lastPatternLasers.Count; i++)
		{
			LastPatternLaser laser = lastPatternLasers[i];
			// Each laser is a box of width by length rotated by its angle; only the first hitCount
			// entries of the shared colliders buffer are valid.
			int hitCount = BratavexPhysics2D.OverlapBox(laser.position, boxSize, laser.angle, colliders, CombatManager.Topdown1FLayerMask);

			for (int j = 0; j < hitCount; j++)
			{
				Collider2D collider = colliders[j];

				Hitbox hitBox = null;
				if(collider == null)
					continue;
				if(collider.TryGetComponent(out hitBox) == false)
					continue;

				CombatBehaviour hitBehaviour = hitBox.GetCombatBehaviour(0);
				if (hitBehaviour == null)
					continue;
				if(!lastPatternHitBehaviours.Add(hitBehaviour))
					continue;

				UnitAvatar hitAvatar = hitBehaviour as UnitAvatar;
				// Dead avatars and the boss itself are skipped; combat behaviours that are not
				// avatars still take damage.
				if (hitAvatar != null && (hitAvatar.IsDead || hitAvatar == this))
					continue;

				Vector2 hitPoint = collider.ClosestPoint(laser.position);
				Vector2 hitNormal = Vector2.zero;
				// Damage is the standard damage times lastPatternDamageRatio, applied at the
				// collider point closest to the laser centre.
				DamageInstance damage = DamageInstance.GetDamage(this, "LastPatternLaser", hitPoint, GetHostileFactionLayers(EDamageFromType.DirectAttack), this.RequestStandardDamage() * lastPatternDamageRatio, EDamageType.Projectile, EDamageFromType.DirectAttack, hitNormal);
				hitBehaviour.ApplyDamage(damage);
			}
		}
	}

	private IEnumerator LastPatternOneShotLaserCoroutine()
	{
		var pendingShots = new Queue<PendingLaserShot>();
		float elapsed = 0f;
		// Runs until stopped. Every oneShotLaserInterval seconds it warns at a random living
		// player's current position and fires there oneShotLaserWarningTime later; interval 3 and
		// warning 1.5 give warnings at 3 and 6 and shots at 4.5 and 7.5.
		float nextShotTime = oneShotLaserInterval;

		while (true)
		{
			// 경고 생성 (지속 동안)
			if (elapsed >= nextShotTime)
			{
				// The next shot time advances even when no player is alive, so that slot is
				// skipped rather than retried every frame.
				nextShotTime += oneShotLaserInterval;
				UnitAvatar target = FindRandomAlivePlayerAvatar();
				if (target != null)
				{
					Vector2 targetPosition = target.transform.position;
					float shotAngle = UnityEngine.Random.Range(0f, 360f);

					RpcCreateLastPatternOneShotLaserWarning(targetPosition, shotAngle);
					pendingShots.Enqueue(new PendingLaserShot { fireTime = elapsed + oneShotLaserWarningTime, targetPosition = targetPosition, angle = shotAngle });
				}
			}

			// 격발 시간이 되면 경고 위치에서 데미지 체크 + 격발 fx
			while (pendingShots.Count > 0 && elapsed >= pendingShots.Peek().fireTime)
			{
				PendingLaserShot shot = pendingShots.Dequeue();
				AttackLastPatternOneShotLaser(shot.targetPosition, shot.angle);
				RpcSpawnLastPatternOneShotLaserFx(shot.targetPosition, shot.angle);
			}

			yield return null;
			// elapsed advances by the frame time after each yield.
			elapsed += Time.deltaTime;
		}
	}

	// 마지막 패턴의 단발 레이저 타격 판정
	[Server]
	private void AttackLastPatternOneShotLaser(Vector2 position, float angle)
	{
		if(!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void Unit_QQQBoss::AttackLastPatternOneShotLaser(UnityEngine.Vector2,System.Single)' called when server was not active");
			return;
		}

		Vector2 boxSize = new Vector2(oneShotLaserWidth, oneShotLaserLength);
		int hitCount = BratavexPhysics2D.OverlapBox(position, boxSize, angle, colliders, CombatManager.Topdown1FLayerMask);

		// A fresh set per shot lets a unit take damage from every one-shot laser, each at most
		// once.
		HashSet<CombatBehaviour> oneShotHitBehaviours = new HashSet<CombatBehaviour>();
		for (int i = 0; i < hitCount; i++)
		{
			if (colliders[i] == null || colliders[i].TryGetComponent(out Hitbox hitBox) == false)
				continue;

			CombatBehaviour hitBehaviour = hitBox.GetCombatBehaviour(0);
			if (hitBehaviour == null || !oneShotHitBehaviours.Add(hitBehaviour))
				continue;

			UnitAvatar hitAvatar = hitBehaviour as UnitAvatar;
			if (hitAvatar != null && (hitAvatar.IsDead || hitAvatar == this))
				continue;

			Vector2 hitPoint = colliders[i].ClosestPoint(position);
			Vector2 hitNormal = Vector2.zero;
			DamageInstance damage = DamageInstance.GetDamage(this, "LastPatternOneShotLaser", hitPoint, GetHostileFactionLayers(EDamageFromType.DirectAttack), this.RequestStandardDamage() * oneShotLaserDamageRatio, EDamageType.Projectile, EDamageFromType.DirectAttack, hitNormal);
			hitBehaviour.ApplyDamage(damage);
		}
	}

	// 보스의 폼 변환 애니메이션이 끝나는 타이밍에 호출되는 함수들
	[AnimatorEvent]
	public void LastPatternTransformEnd()
	{
		// Marks the transform as finished and, if a boss environment exists, switches it to the
		// final-pattern background.
		lastPatternTransformEnded = true;

		// 돔 차단 연출
		if (BossEnvironment_QQBoss.Current != null)
			(BossEnvironment_QQBoss.Current).SetQQQBossLastPatternBGState();
	}

	public void AllClearLastPatternLaser()
	{
		// Blocks further laser spawns and empties the laser list, so a later
		// AttackLastPatternLasers call finds nothing to hit.
		lastPatternLaserSpawnBlocked = true;
		lastPatternLasers.Clear();
		if (lastPatternLaserSpawnCoroutine != null)
		{
			StopCoroutine(lastPatternLaserSpawnCoroutine);
			lastPatternLaserSpawnCoroutine = null;
		}
		if (lastPatternOneShotLaserCoroutine != null)
		{
			StopCoroutine(lastPatternOneShotLaserCoroutine);
			lastPatternOneShotLaserCoroutine = null;
		}

		foreach (GameObject laserFx in lastPatternLaserFxSpawnedList)
		{
			if (laserFx != null)
				Destroy(laserFx);
		}
		lastPatternLaserFxSpawnedList.Clear();
	}

	// 패턴이 중첩될 위험이 있는지 잘 판단해서 bool 변수 리턴
	[Server]
	public bool FastMove(Vector2 movePosition, Action endAction = null, bool isLastPattern = false)
	{
		if(!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Boolean Unit_QQQBoss::FastMove(UnityEngine.Vector2,System.Action,System.Boolean)' called when server was not active");
			return default(bool);
		}

		// Returns false when any action or another fast move is already in progress. On success it
		// only records the target, timer, callback and final-pattern flag; this method does not
		// move the boss.
		if (currentAction != EAnimation.None || fastMoving)
			return false;

		currentAction = EAnimation.FastMove;
		fastMoving = true;
		fastMoveTargetPosition = movePosition;
		fastMoveTimer = 0f;
		onEndFastMove = endAction;
		isLastPatternFastMoving = isLastPattern;

		return true;
	}
}
