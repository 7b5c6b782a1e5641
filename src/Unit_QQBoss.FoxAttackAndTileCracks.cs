/*
 * Runs the boss's fox attack, the floor cracks on its diamond grid, the tentacles that grow out of
 * those cracks, and the start of its power-crystal pattern, and sends client RPCs for the matching
 * effects. FoxAttack claims currentAction, winds down competing patterns and starts two coroutines
 * side by side: one cracks the floor around the boss, the other runs the warning, safe position,
 * attack window and cleanup. Animator events and that coroutine share the job of ending
 * invulnerability. Cracks are kept in a per-cell dictionary that blocks duplicates and in a list
 * that tentacle summoning draws from, and tentacles are tracked with stored die handlers and a
 * capped counter. Power crystals are placed by distance from the boss and spacing from the first
 * point, with HP scaled to the boss's MaxHp.
 */
#pragma warning disable 0162

using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public partial class Unit_QQBoss : UnitAvatar, IHardPatternUnit
{
	/// <summary>
	/// Each Rpc method here writes its arguments into a pooled writer in parameter order, sends
	/// them with the method's signature string and identifier, and returns the writer to the pool.
	/// The receiving side must read fields in that same order, so changing parameters means
	/// changing both sides together.
	/// </summary>
	[ClientRpc]
	private void RpcEndLineWarning(int index, bool force)
	{
		NetworkWriterPooled networkWriterPooled = NetworkWriterPool.Get();
		networkWriterPooled.WriteVarInt(index);
		networkWriterPooled.WriteBool(force);
		SendRPCInternal("System.Void Unit_QQBoss::RpcEndLineWarning(System.Int32,System.Boolean)", -1937075297, networkWriterPooled, 0, true);
		NetworkWriterPool.Return(networkWriterPooled);
	}

	[ClientRpc]
	private void RpcCreateLineAttackFx(Vector3 position, Vector2 size, float angle)
	{
		NetworkWriterPooled networkWriterPooled = NetworkWriterPool.Get();
		networkWriterPooled.WriteVector3(position);
		networkWriterPooled.WriteVector2(size);
		networkWriterPooled.WriteFloat(angle);
		SendRPCInternal("System.Void Unit_QQBoss::RpcCreateLineAttackFx(UnityEngine.Vector3,UnityEngine.Vector2,System.Single)", -1913174960, networkWriterPooled, 0, true);
		NetworkWriterPool.Return(networkWriterPooled);
	}

	/// <summary>
	/// Cancels the running line ground-area attack and every line still in its warning phase. The
	/// coroutine field is nulled after stopping so later checks see no attack, and the synced
	/// activated flag is dropped last.
	/// </summary>
	private void StopLineGroundAreaAttack()
	{
		if (lineGroundAreaAttackCoroutine != null)
		{
			StopCoroutine(lineGroundAreaAttackCoroutine);
			lineGroundAreaAttackCoroutine = null;
		}
		ClearPreparingLineGroundAreaAttacks();
		NetworkisLineGroundAreaAttackActivated = false;
	}

	/// <summary>
	/// Each entry gets a forced end-warning RPC for its key, even when its coroutine is already
	/// null. The dictionary is cleared after the loop rather than inside it, because changing a
	/// Dictionary while enumerating it throws.
	/// </summary>
	private void ClearPreparingLineGroundAreaAttacks()
	{
		foreach (KeyValuePair<int, Coroutine> lineAttack in lineGroundAreaAttackCoroutines)
		{
			if (lineAttack.Value != null)
			{
				StopCoroutine(lineAttack.Value);
			}
			RpcEndLineWarning(lineAttack.Key, true);
		}
		lineGroundAreaAttackCoroutines.Clear();
	}

	/// <summary>
	/// Does nothing unless no other action is running, so a fox attack never overlaps another
	/// pattern.
	/// </summary>
	public void FoxAttack()
	{
		if (currentAction != EAnimation.None)
		{
			return;
		}
		NetworkcurrentAction = EAnimation.FoxAttack;
		// Tentacles are killed through ForceDie rather than destroyed, and the mouse-orb clear
		// leaves any slash attack running.
		KillSummonedTentacles(destroyImmediately: false);
		ClearMouseOrbPattern(stopSlashAttack: false);
		StopDiamondExplosions();
		EnablePatternStunImmunity(ref foxAttackStunImmunityApplied);
		// The flag keeps StartInvulnerable from being called twice. Invulnerability is switched
		// off by EndFoxAttack or by the end of FoxAttackCoroutine, whichever of the two finishes
		// last.
		if (!isFoxAttackInvulnerable)
		{
			isFoxAttackInvulnerable = true;
			StartInvulnerable();
		}
		foxAttackTileCrackCoroutine = StartCoroutine(FoxAttackTileCrackCoroutine());
		foxAttackCoroutine = StartCoroutine(FoxAttackCoroutine());
	}

	private IEnumerator FoxAttackTileCrackCoroutine()
	{
		yield return new WaitForSeconds(0.3f);
		// A solid ellipse of radius 2 around the boss is cracked first. Then 20 scattered cracks
		// fill a wider 6 by 4.125 ellipse, starting at 35% of its radii. Points that snap to an
		// already cracked cell are skipped by CreateTileCrack.
		CreateTileCracksInEllipse(base.transform.position, 2f, 2f);
		CreateSparseTileCracksInEllipse(base.transform.position, 6f, 4.125f, 20, 0.35f);
		foxAttackTileCrackCoroutine = null;
	}

	private IEnumerator FoxAttackCoroutine()
	{
		// Timeline with waitTime 5: preTime is 3. The safe-position object appears after 2 s, the
		// protect request goes out 0.6 s later, and after another 2.4 s plus 0.2 s the attack
		// starts at 5.2 s. The whole coroutine runs about 11.2 s.
		float waitTime = 5f;
		// The attack area is the environment's fox attack collider. Its position and size go to
		// clients in the warning RPC and are also stored in synced fields.
		Vector3 position = bossEnvironmentOnServer.foxAttackCollider.transform.position;
		Vector2 size = bossEnvironmentOnServer.foxAttackCollider.size;
		RpcCreateFoxAttackWarning(position, size, waitTime);
		NetworkfoxAttackPosition = position;
		NetworkfoxAttackSize = size;
		NetworkfoxAttackSafePosition = GetFoxAttackSafePosition();

		float preTime = waitTime - 2f;
		NetworkzoomOut = true;
		yield return new WaitForSeconds(waitTime - preTime);
		NetworkisFoxAttackSafePositionObjectSpawned = true;
		yield return new WaitForSeconds(preTime * 0.2f);
		RpcFoxProtectRequest();
		yield return new WaitForSeconds(preTime * 0.8f);
		
		yield return new WaitForSeconds(0.2f);
		// With time 5.5, clients get a 4.5 s end trigger, matching the 1 s plus 4.5 s that
		// createFoxAttack stays on below.
		float time = 5.5f;
		RpcFoxAttackEndTrigger(time - 1f);
		// The protected set is emptied both when the attack flag turns on and when it turns off,
		// so each attack window starts and ends with no entries.
		foxAttackProtectedSet.Clear();
		NetworkcreateFoxAttack = true;
		yield return new WaitForSeconds(1f);
		
		// Cracks are destroyed outright 1 s into the attack instead of being asked to finish.
		ClearTileCracks(force: true);
		yield return new WaitForSeconds(time - 1f);
		NetworkcreateFoxAttack = false;
		foxAttackProtectedSet.Clear();
		NetworkzoomOut = false;
		NetworkisFoxAttackSafePositionObjectSpawned = false;
		yield return new WaitForSeconds(0.5f);
		// Invulnerability ends here only if the animation has already left FoxAttack. Otherwise
		// EndFoxAttack ends it later, because by then foxAttackCoroutine is null.
		if (isFoxAttackInvulnerable && currentAction != EAnimation.FoxAttack)
		{
			StopInvulnerable();
			isFoxAttackInvulnerable = false;
		}
		foxAttackCoroutine = null;
	}

	/// <summary>
	/// insideUnitCircle.normalized gives a random unit direction, so every candidate lies on a
	/// circle of radius foxAttackSafePositionDistance around the attack area. Up to tryCount tries
	/// (at least one) look for a point whose widened radius (safe radius + 1.5) touches no crack.
	/// If every try hits a crack, the point drawn before the loop is returned without being
	/// checked.
	/// </summary>
	private Vector3 GetFoxAttackSafePosition()
	{
		Vector3 position = bossEnvironmentOnServer.foxAttackCollider.transform.position;
		Vector3 alternate = position + (Vector3)Random.insideUnitCircle.normalized * foxAttackSafePositionDistance;
		int tryCount = Mathf.Max(1, foxAttackSafePositionTryCount);
		for (int i = 0; i < tryCount; i++)
		{
			Vector3 candidate = position + (Vector3)Random.insideUnitCircle.normalized * foxAttackSafePositionDistance;
			if (!OverlapsTileCrack(candidate, foxAttackSafeRadius + 1.5f))
			{
				return candidate;
			}
		}
		return alternate;
	}

	/// <summary>
	/// Compares squared distances, so no square roots are needed. A negative radius clamps to 0,
	/// and entries whose crack object is gone are skipped. Example: radius 2.5 gives 6.25, and a
	/// cell centre offset (1.5, 2) from the point also gives 6.25, which counts as an overlap.
	/// </summary>
	private bool OverlapsTileCrack(Vector3 position, float radius)
	{
		if (!bossEnvironmentOnServer)
		{
			return false;
		}
		float sqrRadius = Mathf.Max(0f, radius);
		sqrRadius *= sqrRadius;
		foreach (KeyValuePair<Vector2Int, QQBossAreaCrack> pair in tileCrackSpawnedList)
		{
			if (pair.Value)
			{
				Vector2 cellCenter = bossEnvironmentOnServer.GetDiamondCellCenter(pair.Key.x, pair.Key.y);
				if ((cellCenter - (Vector2)position).sqrMagnitude <= sqrRadius)
				{
					return true;
				}
			}
		}
		return false;
	}

	[ClientRpc]
	public void RpcFoxProtectRequest()
	{
		NetworkWriterPooled networkWriterPooled = NetworkWriterPool.Get();
		SendRPCInternal("System.Void Unit_QQBoss::RpcFoxProtectRequest()", -519068661, networkWriterPooled, 0, true);
		NetworkWriterPool.Return(networkWriterPooled);
	}

	[ClientRpc]
	public void RpcFoxAttackEndTrigger(float screenTime)
	{
		NetworkWriterPooled networkWriterPooled = NetworkWriterPool.Get();
		networkWriterPooled.WriteFloat(screenTime);
		SendRPCInternal("System.Void Unit_QQBoss::RpcFoxAttackEndTrigger(System.Single)", -489739, networkWriterPooled, 0, true);
		NetworkWriterPool.Return(networkWriterPooled);
	}

	/// <summary>
	/// Runs on the receiving client. A failure to open the white fade is logged and swallowed, so
	/// the coroutine still reaches the safe-zone cleanup 3 s later and clears its own field to show
	/// it has finished.
	/// </summary>
	private IEnumerator FoxAttackEndCoroutine(float screenTime)
	{
		foxAttackEndAnimationTrigger.SetValue(true);
		try
		{
			UIManager.Instance.GetElement<UI_FadeScreen>().Open(Color.white, 2f, screenTime);
		}
		catch (System.Exception exception)
		{
			Debug.LogError(exception);
		}
		yield return new WaitForSeconds(3f);
		if ((bool)foxAttackSafeZoneInstance)
		{
			foxAttackSafeZoneInstance.endRequest = true;
			foxAttackSafeZoneInstance = null;
		}
		foxAttackEndCoroutine = null;
	}

	[ClientRpc]
	public void RpcCreateFoxAttackWarning(Vector3 position, Vector2 size, float waitTime)
	{
		NetworkWriterPooled networkWriterPooled = NetworkWriterPool.Get();
		networkWriterPooled.WriteVector3(position);
		networkWriterPooled.WriteVector2(size);
		networkWriterPooled.WriteFloat(waitTime);
		SendRPCInternal("System.Void Unit_QQBoss::RpcCreateFoxAttackWarning(UnityEngine.Vector3,UnityEngine.Vector2,System.Single)", 1745184285, networkWriterPooled, 0, true);
		NetworkWriterPool.Return(networkWriterPooled);
	}

	/// <summary>
	/// The isClient guard keeps the looping effect off a dedicated server. The instance is kept so
	/// EndFoxAttackLoopFx can ask it to finish.
	/// </summary>
	[AnimatorEvent]
	public void CreateFoxAttackLoopFx()
	{
		if (isClient && (bool)foxAttackLoopFxPrefab)
		{
			GameObject loopFxObject = Object.Instantiate(foxAttackLoopFxPrefab, foxAttackPoint.position, Quaternion.identity);
			foxAttackLoopFxInstance = loopFxObject.GetComponent<AnimatorLoopLifecycle>();
		}
	}

	[AnimatorEvent]
	public void EndFoxAttackLoopFx()
	{
		// The reference is dropped after the end request, so a repeated event does nothing.
		if (isClient && (bool)foxAttackLoopFxInstance)
		{
			foxAttackLoopFxInstance.EndRequest = true;
			foxAttackLoopFxInstance = null;
		}
	}

	[AnimatorEvent]
	public void EndFoxAttack()
	{
		// Only the server clears currentAction, which lets FoxAttack and other patterns start
		// again. Invulnerability ends here only if the main coroutine has already finished.
		if (isServer)
		{
			NetworkcurrentAction = EAnimation.None;
			if (isFoxAttackInvulnerable && foxAttackCoroutine == null)
			{
				StopInvulnerable();
				isFoxAttackInvulnerable = false;
			}
			DisablePatternStunImmunity(ref foxAttackStunImmunityApplied);
		}
	}

	/// <summary>
	/// Snaps a world position to its nearest diamond cell and defers to the index overload, which
	/// does the validity and duplicate checks.
	/// </summary>
	[Server]
	public void CreateTileCrack(Vector2 nearPosition)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void Unit_QQBoss::CreateTileCrack(UnityEngine.Vector2)' called when server was not active");
		}
		else if (!(bossEnvironmentOnServer == null))
		{
			Vector2Int index = bossEnvironmentOnServer.GetNearestDiamondCellIndex(nearPosition);
			CreateTileCrack(index);
		}
	}

	/// <summary>
	/// Scans every grid cell, so the cost grows with width times height. Non-positive radii return
	/// early, which also keeps the ellipse tests from dividing by zero.
	/// </summary>
	[Server]
	public void CreateTileCracksInEllipse(Vector2 center, float radiusX, float radiusY)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void Unit_QQBoss::CreateTileCracksInEllipse(UnityEngine.Vector2,System.Single,System.Single)' called when server was not active");
		}
		else
		{
			if (bossEnvironmentOnServer == null || radiusX <= 0f || radiusY <= 0f)
			{
				return;
			}
			for (int y = 0; y < bossEnvironmentOnServer.diamondGridHeight; y++)
			{
				for (int x = 0; x < bossEnvironmentOnServer.diamondGridWidth; x++)
				{
					if (OverlapsEllipseWithDiamondCell(center, radiusX, radiusY, x, y))
					{
						CreateTileCrack(new Vector2Int(x, y));
					}
				}
			}
		}
	}

	/// <summary>
	/// Spreads count points between an inner ring and the ellipse edge. Each point's radius is the
	/// square root of a lerp on squared radii, which keeps points evenly spread by area. Example
	/// with count 20 and innerRadius 0.35: point 0 sits at sqrt(0.1225 + 0.8775 × 0.025) = 0.38 of
	/// the radii, and point 19 at about 0.989.
	/// </summary>
	[Server]
	public void CreateSparseTileCracksInEllipse(Vector2 center, float radiusX, float radiusY, int count, float innerRadius, float angleOffsetRad = 0f)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void Unit_QQBoss::CreateSparseTileCracksInEllipse(UnityEngine.Vector2,System.Single,System.Single,System.Int32,System.Single,System.Single)' called when server was not active");
		}
		else
		{
			if (bossEnvironmentOnServer == null || radiusX <= 0f || radiusY <= 0f || count <= 0)
			{
				return;
			}
			float clampedInnerRadius = Mathf.Clamp01(innerRadius);
			float clampedInnerRadiusSqr = clampedInnerRadius * clampedInnerRadius;
			for (int i = 0; i < count; i++)
			{
				float normalizedRadius = Mathf.Sqrt(Mathf.Lerp(clampedInnerRadiusSqr, 1f, ((float)i + 0.5f) / (float)count));
				// Each point turns a further 2.3999631 rad (about 137.5 degrees), so consecutive
				// points land far apart around the ellipse.
				float angle = angleOffsetRad + (float)i * 2.3999631f;
				Vector2 offset = new Vector2(Mathf.Cos(angle) * radiusX, Mathf.Sin(angle) * radiusY) * normalizedRadius;
				CreateTileCrack(center + offset);
			}
		}
	}

	[Server]
	public void CreateTileCrack(Vector2Int index)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void Unit_QQBoss::CreateTileCrack(UnityEngine.Vector2Int)' called when server was not active");
			return;
		}
		// Out-of-grid indices are ignored, so callers may pass positions near or past the edge.
		if (bossEnvironmentOnServer == null || !bossEnvironmentOnServer.IsDiamondCellIndexValid(index.x, index.y))
		{
			return;
		}
		Vector3 cellCenter = bossEnvironmentOnServer.GetDiamondCellCenter(index.x, index.y);
		// A dictionary entry whose crack was destroyed counts as free and is replaced. A live
		// crack makes the call a no-op.
		if (tileCrackSpawnedList.TryGetValue(index, out var existingCrack) && (bool)existingCrack)
		{
			return;
		}
		GameObject crackObject = Object.Instantiate(tileCrackPrefab, cellCenter, Quaternion.identity, base.transform.parent);
		QQBossAreaCrack crack = crackObject.GetComponent<QQBossAreaCrack>();
		crack.Initialize(this, RequestStandardDamage() * 0.25f);
		// The crack is registered in both collections before Spawn. The dictionary serves per-cell
		// dedupe and safe-position checks, and the list serves tentacle summoning and clearing.
		tileCrackSpawnedList[index] = crack;
		tileCrackList.Add(crack);
		NetworkServer.Spawn(crackObject);
	}

	/// <summary>
	/// Tests an ellipse against a diamond cell in stages: cell centre inside the ellipse, any
	/// corner inside, ellipse centre inside the cell, then any edge crossing the ellipse. This
	/// catches cells larger than the ellipse and edges that cut through it between corners.
	/// </summary>
	private bool OverlapsEllipseWithDiamondCell(Vector2 ellipseCenter, float radiusX, float radiusY, int cellX, int cellY)
	{
		Vector2 cellCenter = bossEnvironmentOnServer.GetDiamondCellCenter(cellX, cellY);
		if (ContainsEllipsePoint(ellipseCenter, radiusX, radiusY, cellCenter))
		{
			return true;
		}

		Vector3[] corners = bossEnvironmentOnServer.GetDiamondCellCorners(cellX, cellY);
		for (int i = 0; i < corners.Length; i++)
		{
			if (ContainsEllipsePoint(ellipseCenter, radiusX, radiusY, corners[i]))
			{
				return true;
			}
		}

		if (bossEnvironmentOnServer.ContainsDiamondCellPoint(ellipseCenter, cellX, cellY))
		{
			return true;
		}

		for (int i = 0; i < corners.Length; i++)
		{
			// Dividing offsets by the radii turns the ellipse into the unit circle and keeps
			// straight edges straight, so an edge test against the circle is exact. The (i + 1) %
			// Length index closes the polygon back to the first corner.
			Vector2 from = ScaleToEllipseSpace(ellipseCenter, radiusX, radiusY, corners[i]);
			Vector2 to = ScaleToEllipseSpace(ellipseCenter, radiusX, radiusY, corners[(i + 1) % corners.Length]);
			if (IsSegmentOverlappingUnitCircle(from, to))
			{
				return true;
			}
		}

		return false;
	}

	private bool ContainsEllipsePoint(Vector2 center, float radiusX, float radiusY, Vector2 point)
	{
		Vector2 offset = point - center;
		// Standard ellipse equation; points exactly on the boundary count as inside.
		return (offset.x * offset.x) / (radiusX * radiusX) + (offset.y * offset.y) / (radiusY * radiusY) <= 1f;
	}

	private Vector2 ScaleToEllipseSpace(Vector2 center, float radiusX, float radiusY, Vector2 point)
	{
		Vector2 offset = point - center;
		return new Vector2(offset.x / radiusX, offset.y / radiusY);
	}

	/// <summary>
	/// Projects the origin onto the segment, clamps to the ends, and checks the closest point.
	/// Example: from (-2, 0.5) to (2, 0.5) gives t = 8/16 = 0.5 and closest point (0, 0.5), whose
	/// squared length is 0.25, so it overlaps. A zero-length segment is tested as a single point.
	/// </summary>
	private bool IsSegmentOverlappingUnitCircle(Vector2 from, Vector2 to)
	{
		Vector2 direction = to - from;
		float sqrLength = direction.sqrMagnitude;
		if (sqrLength <= Mathf.Epsilon)
		{
			return from.sqrMagnitude <= 1f;
		}

		float t = Mathf.Clamp01(Vector2.Dot(-from, direction) / sqrLength);
		Vector2 closestPoint = from + direction * t;
		return closestPoint.sqrMagnitude <= 1f;
	}

	/// <summary>
	/// Prunes destroyed references first, then counts only tentacles that still exist and are not
	/// dead.
	/// </summary>
	public int GetAliveTentacleCount()
	{
		PruneTentacleList();
		int count = 0;
		foreach (Unit_QQBossTentacle tentacle in summonedTentacles)
		{
			if ((bool)tentacle && !tentacle.IsDead)
			{
				count++;
			}
		}
		return count;
	}

	public bool HasTentacleSummonCandidateCrack()
	{
		PruneTileCrackList();
		foreach (QQBossAreaCrack crack in tileCrackList)
		{
			if (IsTentacleSummonCandidateCrack(crack))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Places one tentacle on a random free crack. The cap uses summonedTentacleCount, not the list
	/// size, and returns false without side effects when nothing can be placed.
	/// </summary>
	[Server]
	public bool TrySummonTentacleOnRandomCrack()
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Boolean Unit_QQBoss::TrySummonTentacleOnRandomCrack()' called when server was not active");
			return false;
		}
		if (!tentaclePrefab || summonedTentacleCount >= maxTentacleCount)
		{
			return false;
		}
		PruneTileCrackList();
		List<QQBossAreaCrack> candidates = new();
		foreach (QQBossAreaCrack crack in tileCrackList)
		{
			if (IsTentacleSummonCandidateCrack(crack))
			{
				candidates.Add(crack);
			}
		}
		if (candidates.Count == 0)
		{
			return false;
		}

		QQBossAreaCrack selectedCrack = candidates.GetRandom();
		GameObject tentacleObject = Object.Instantiate(tentaclePrefab.gameObject, selectedCrack.transform.position, Quaternion.identity, base.transform.parent);
		Unit_QQBossTentacle tentacle = tentacleObject.GetComponent<Unit_QQBossTentacle>();
		// A prefab without the tentacle component is destroyed before any counters or lists
		// change.
		if (!tentacle)
		{
			Object.Destroy(tentacleObject);
			return false;
		}

		tentacle.ChangeFaction(faction);
		// The ID is offset from the boss's randomID by 2000 plus the current list size.
		tentacle.SetRandomID(randomID + 2000 + summonedTentacles.Count);
		tentacle.hideCorpseAfterDead = true;
		tentacle.Initialize(this, selectedCrack);
		tentacle.NetworkmaxHp = MaxHp * tentacleMaxHpRatio;
		tentacle.HealPercent(100f);

		// The delegate is stored per tentacle because removing a lambda from OnDie needs the same
		// instance that was added.
		System.Action<DamageInstance> dieHandler = delegate
		{
			HandleSummonedTentacleDie(tentacle);
		};
		tentacle.OnDie += dieHandler;
		summonedTentacleDieHandlers[tentacle] = dieHandler;
		summonedTentacles.Add(tentacle);
		summonedTentacleCount++;
		NetworkServer.Spawn(tentacleObject);
		tentacle.HealPercent(100f);
		RpcCreateTentacleSummonFx(tentacle.transform.position);
		return true;
	}

	[ClientRpc]
	private void RpcCreateTentacleSummonFx(Vector3 position)
	{
		NetworkWriterPooled networkWriterPooled = NetworkWriterPool.Get();
		networkWriterPooled.WriteVector3(position);
		SendRPCInternal("System.Void Unit_QQBoss::RpcCreateTentacleSummonFx(UnityEngine.Vector3)", -1526998012, networkWriterPooled, 0, true);
		NetworkWriterPool.Return(networkWriterPooled);
	}

	/// <summary>
	/// A crack qualifies when it still exists, is not destroyed, and no living tentacle holds it,
	/// so a crack takes one tentacle at a time.
	/// </summary>
	private bool IsTentacleSummonCandidateCrack(QQBossAreaCrack crack)
	{
		if (!crack || crack.IsDestroyed)
		{
			return false;
		}
		foreach (Unit_QQBossTentacle tentacle in summonedTentacles)
		{
			if ((bool)tentacle && !tentacle.IsDead && tentacle.AreaCrack == crack)
			{
				return false;
			}
		}
		return true;
	}

	private void PruneTileCrackList()
	{
		// Walks backwards so RemoveAt never shifts an entry that has not been checked yet.
		for (int i = tileCrackList.Count - 1; i >= 0; i--)
		{
			if (!tileCrackList[i] || tileCrackList[i].IsDestroyed)
			{
				tileCrackList.RemoveAt(i);
			}
		}
	}

	/// <summary>
	/// Server only. force destroys cracks outright, otherwise each crack is asked to destroy
	/// itself. Both collections are emptied either way, so new cracks can take those cells at once,
	/// even while requested ones are still finishing.
	/// </summary>
	private void ClearTileCracks(bool force = false)
	{
		if (!isServer)
		{
			return;
		}
		foreach (QQBossAreaCrack tileCrack in tileCrackList)
		{
			if ((bool)tileCrack)
			{
				if (force)
				{
					NetworkServer.Destroy(tileCrack.gameObject);
				}
				else
				{
					tileCrack.RequestDestroy();
				}
			}
		}
		tileCrackList.Clear();
		tileCrackSpawnedList.Clear();
	}

	private void ClearBossAreaCrackBelow(bool force = false)
	{
		if (!isServer || !bossAreaCrackBelowInstance)
		{
			return;
		}

		if (force)
		{
			NetworkServer.Destroy(bossAreaCrackBelowInstance.gameObject);
		}
		else
		{
			bossAreaCrackBelowInstance.RequestDestroy();
		}
		bossAreaCrackBelowInstance = null;
	}

	private void PruneTentacleList()
	{
		for (int i = summonedTentacles.Count - 1; i >= 0; i--)
		{
			if (!summonedTentacles[i])
			{
				summonedTentacles.RemoveAt(i);
			}
		}
	}

	/// <summary>
	/// The counter drops only when the tentacle was still in the list, and it is floored at 0, so a
	/// repeated die call cannot count it twice.
	/// </summary>
	private void HandleSummonedTentacleDie(Unit_QQBossTentacle tentacle)
	{
		if (!tentacle)
		{
			return;
		}
		UnsubscribeSummonedTentacleDie(tentacle);
		if (summonedTentacles.Remove(tentacle))
		{
			summonedTentacleCount = Mathf.Max(0, summonedTentacleCount - 1);
		}
	}

	private void UnsubscribeSummonedTentacleDie(Unit_QQBossTentacle tentacle)
	{
		if (!tentacle)
		{
			return;
		}
		if (summonedTentacleDieHandlers.TryGetValue(tentacle, out var handler))
		{
			tentacle.OnDie -= handler;
			summonedTentacleDieHandlers.Remove(tentacle);
		}
	}

	/// <summary>
	/// With destroyImmediately the tentacles, and optionally their cracks, are removed now and the
	/// counter resets to 0. Otherwise living tentacles get ForceDie and the counter is left as it
	/// is. Iterating from the end keeps indices valid if entries leave the list during the pass.
	/// </summary>
	private void KillSummonedTentacles(bool destroyImmediately = true, bool destroyAreaCracks = true)
	{
		if (!isServer)
		{
			return;
		}
		for (int i = summonedTentacles.Count - 1; i >= 0; i--)
		{
			Unit_QQBossTentacle tentacle = summonedTentacles[i];
			if (!tentacle)
			{
				continue;
			}
			if (destroyImmediately)
			{
				if (destroyAreaCracks && (bool)tentacle.AreaCrack)
				{
					tentacle.AreaCrack.RequestDestroy();
				}
				UnsubscribeSummonedTentacleDie(tentacle);
				NetworkServer.Destroy(tentacle.gameObject);
			}
			else if (!tentacle.IsDead)
			{
				tentacle.ForceDie();
			}
		}
		summonedTentacles.Clear();
		summonedTentacleDieHandlers.Clear();
		if (destroyImmediately)
		{
			summonedTentacleCount = 0;
		}
	}

	[Server]
	public void PowerCrystalAttack()
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void Unit_QQBoss::PowerCrystalAttack()' called when server was not active");
			return;
		}
		// Like FoxAttack, this starts only when no action is running. Leftover crystals are
		// cleared before the new state is set.
		if (currentAction != EAnimation.None)
		{
			return;
		}
		ClearPowerCrystals();
		NetworkcurrentAction = EAnimation.PowerCrystal;
		NetworkpowerCrystalState = 0;
		ClearMouseOrbPattern(stopSlashAttack: false);
		StopPerimeterBulletGimmick(clearBullets: false);
	}

	[Server]
	private void ClearPowerCrystals()
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void Unit_QQBoss::ClearPowerCrystals()' called when server was not active");
			return;
		}
		foreach (QQBossPowerCrystal powerCrystal in powerCrystalList)
		{
			if ((bool)powerCrystal)
			{
				powerCrystal.DestroySelf();
			}
		}
		powerCrystalList.Clear();
	}

	/// <summary>
	/// Server side of the crystal spawn. Example: with defaultCrystalCount 3 and three or more
	/// living players, four crystals are requested.
	/// </summary>
	[AnimatorEvent]
	public void CreatePowerCrystal()
	{
		if (!isServer)
		{
			return;
		}
		NetworkpowerCrystalState = 1;
		NetworkpowerCrystalExplosionTimer = 0f;
		EnableCrystalLionDamageReduction();
		EnablePatternStunImmunity(ref crystalLionStunImmunityApplied);
		int count = defaultCrystalCount;
		int aliveCount = 0;
		foreach (PlayerSpawner spawner in PlayerSpawner.MultiplayerList)
		{
			if ((bool)spawner && (bool)spawner.PlayerAvatar && !spawner.PlayerAvatar.IsDead)
			{
				aliveCount++;
			}
		}
		if (aliveCount >= 3)
		{
			count++;
		}

		List<Transform> points = SelectPowerCrystalPoints(count);
		foreach (Transform point in points)
		{
			SpawnPowerCrystalAtPosition(point.position);
		}
	}

	/// <summary>
	/// Keeps points at least powerCrystalMinDistance from the boss, but falls back to all points if
	/// too few remain. Example: 2 far points and 4 requested switches to the full list.
	/// </summary>
	private List<Transform> SelectPowerCrystalPoints(int requestedCount)
	{
		List<Transform> allPoints = new List<Transform>();
		foreach (Transform powerCrystalPoint in bossEnvironmentOnServer.powerCrystalPoints)
		{
			if ((bool)powerCrystalPoint)
			{
				allPoints.Add(powerCrystalPoint);
			}
		}

		List<Transform> candidatePoints = new List<Transform>();
		float minDistanceSqr = powerCrystalMinDistance * powerCrystalMinDistance;
		foreach (Transform point in allPoints)
		{
			if (((Vector2)point.position - (Vector2)base.transform.position).sqrMagnitude >= minDistanceSqr)
			{
				candidatePoints.Add(point);
			}
		}

		if (candidatePoints.Count < requestedCount)
		{
			candidatePoints = new List<Transform>(allPoints);
		}

		// The count is capped by the candidates left, and each take removes one candidate, so the
		// take helpers never see an empty list.
		int count = Mathf.Min(requestedCount, candidatePoints.Count);
		List<Transform> selectedPoints = new List<Transform>(count);
		if (count <= 0)
		{
			return selectedPoints;
		}

		// The first crystal goes to the candidate nearest the boss. Each later one goes to the
		// candidate whose distance from that first point is closest to
		// powerCrystalSpacingDistance.
		Transform firstPoint = TakePowerCrystalPointByDistance(candidatePoints, nearest: true);
		selectedPoints.Add(firstPoint);

		while (selectedPoints.Count < count && candidatePoints.Count > 0)
		{
			selectedPoints.Add(TakePowerCrystalPointBySpacing(candidatePoints, firstPoint.position));
		}

		return selectedPoints;
	}

	/// <summary>
	/// Example: with a spacing of 6 and candidates at 4, 7 and 10 from the anchor, the differences
	/// are 2, 1 and 4, so the one at 7 is taken first and then the one at 4.
	/// </summary>
	private Transform TakePowerCrystalPointBySpacing(List<Transform> candidates, Vector3 anchorPosition)
	{
		int bestIndex = 0;
		float bestDifference = Mathf.Abs(Vector2.Distance(candidates[0].position, anchorPosition) - powerCrystalSpacingDistance);
		for (int i = 1; i < candidates.Count; i++)
		{
			float difference = Mathf.Abs(Vector2.Distance(candidates[i].position, anchorPosition) - powerCrystalSpacingDistance);
			if (difference < bestDifference)
			{
				bestIndex = i;
				bestDifference = difference;
			}
		}

		Transform selectedPoint = candidates[bestIndex];
		candidates.RemoveAt(bestIndex);
		return selectedPoint;
	}

	/// <summary>
	/// With nearest false, this returns the farthest point instead. Ties keep the earlier index.
	/// The list must be non-empty.
	/// </summary>
	private Transform TakePowerCrystalPointByDistance(List<Transform> candidates, bool nearest)
	{
		int bestIndex = 0;
		float bestSqrDistance = ((Vector2)candidates[0].position - (Vector2)base.transform.position).sqrMagnitude;
		for (int i = 1; i < candidates.Count; i++)
		{
			float sqrDistance = ((Vector2)candidates[i].position - (Vector2)base.transform.position).sqrMagnitude;
			bool isBetter = nearest ? sqrDistance < bestSqrDistance : sqrDistance > bestSqrDistance;
			if (isBetter)
			{
				bestIndex = i;
				bestSqrDistance = sqrDistance;
			}
		}

		Transform selectedPoint = candidates[bestIndex];
		candidates.RemoveAt(bestIndex);
		return selectedPoint;
	}

	[Server]
	private void SpawnPowerCrystalAtPosition(Vector3 position)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void Unit_QQBoss::SpawnPowerCrystalAtPosition(UnityEngine.Vector3)' called when server was not active");
			return;
		}
		GameObject crystalObject = Object.Instantiate(powerCrystalPrefab, position, Quaternion.identity, base.transform.parent);
		// Crystal HP is 5% of the boss's MaxHp, or 6.25% when the hard pattern is on; for example,
		// 100000 gives 5000 or 6250.
		float maxHpRatio = 0.05f;
		if (HardPatternActivated)
		{
			maxHpRatio += 0.0125f;
		}
		UnitAvatar crystalUnit = crystalObject.GetComponent<UnitAvatar>();
		crystalUnit.NetworkmaxHp = MaxHp * maxHpRatio;
		crystalUnit.HealPercent(100f);
		QQBossPowerCrystal powerCrystal = crystalObject.GetComponent<QQBossPowerCrystal>();
		powerCrystal.Initialize(this);
		NetworkServer.Spawn(crystalObject);
		powerCrystalList.Add(powerCrystal);
	}

	/// <summary>
	/// The server records the fox attack collider's area and restarts the success-attack coroutine.
	/// Clients instead fire their spear progress markers.
	/// </summary>
	[AnimatorEvent]
	public void CreatePowerCrystalSuccessAttack()
	{
		if (isServer)
		{
			NetworkpowerCrystalSuccessAttackPosition = bossEnvironmentOnServer.foxAttackCollider.transform.position;
			NetworkpowerCrystalSuccessAttackSize = bossEnvironmentOnServer.foxAttackCollider.size;
			StopPowerCrystalSuccessAttack();
			powerCrystalSuccessAttackCoroutine = StartCoroutine(PowerCrystalSuccessAttackCoroutine());
		}
		else
		{
			ShootAndClearPowerCrystalSpearProgress();
		}
	}

	private void ShootAndClearPowerCrystalSpearProgress()
	{
		StopPowerCrystalSpearProgressCoroutine();
		foreach (QQBossSpearProgress spearProgress in powerCrystalSpearProgressList)
		{
			if ((bool)spearProgress)
			{
				spearProgress.Shoot();
			}
		}
		powerCrystalSpearProgressList.Clear();
		// -1 marks that no spear progress marker is active after the list is cleared.
		lastActivatedSpearProgressIndex = -1;
	}
}
