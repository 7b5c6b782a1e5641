/*
 * Runs a unit's server-side combat state: hit reactions, stun and snare, run and walk velocity,
 * money, HP, shields, MP and debuffs. StartHitFeedback is the shared path, since stun and snare
 * both call it; it cancels the current action and starts a restore timer whose length depends on
 * the hit level, and StopHitFeedback undoes it. Each [Server] method logs a warning and returns
 * when no server is active. Each client-callable setter sends a command from a client and writes
 * the field directly on the server. The Hook* methods take an old and a new value and drive local
 * visuals and events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using HeathenEngineering.SteamworksIntegration;
using Mirror;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using Random = System.Random;

public partial class UnitAvatar : CombatBehaviour, IRandomID
{
	/// <summary>
	/// A level of zero or below is ignored. Outside a stun, a level lower than the current one is
	/// ignored, so a weaker hit cannot cut short a stronger reaction. For example, current level 2
	/// and incoming level 1 returns here. During a stun, any positive level replaces the current
	/// one.
	/// </summary>
	[Server]
	public void StartHitFeedback(int hitLevel, float staggeringScale = 0, float customTime = 999)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void UnitAvatar::StartHitFeedback(System.Int32,System.Single,System.Single)' called when server was not active");
			return;
		}
		if (hitLevel <= 0) return;
		if (!isInStun)
		{
			if (hitLevel < currentHitStuckLevel) return;
		}
		
		// The previous reaction is stopped first. This releases its block-flying state and fires
		// OnStopHitFeedback before OnStartHitFeedback fires for the new level.
		StopHitFeedback();

		hitStuck = true;
		currentHitStuckLevel = hitLevel;
		CanMove = false;
		CancelCurrentAction();
		// The restore timer restarts from zero. Its duration is chosen below, after
		// OnStartHitFeedback has run.
		hitRestoreTimer.SetTimer(0);
		OnStartHitFeedback(hitLevel);
		
		// Only level 1 scales with staggeringScale: a scale of 0 gives 0.25s and a scale of 2
		// gives 0.75s. Only level 999 reads customTime; every other level lasts 0.66s.
		if (hitLevel == 1) hitRestoreTimer.time = staggeringScale * 0.25f + 0.25f;
		else if (hitLevel == 2) hitRestoreTimer.time = 0.66f;
		else if (hitLevel == 10) hitRestoreTimer.time = 0.66f;
		else if (hitLevel == 999) hitRestoreTimer.time = customTime;
		else hitRestoreTimer.time = 0.66f;

		// Levels above 1 block flying. StopHitFeedback releases it under the same level > 1 test,
		// so the pair stays balanced.
		if (hitLevel > 1 && this.TopdownRigidbody)
		{
			this.TopdownRigidbody.SetBlockFlying(true);
		}

		// Levels above 2, except 10 and 999, set a gravity velocity on bodies of mass 10 or less.
		// A scale of 0 gives 5, and a scale of 1 gives 8.3.
		if (hitLevel > 2 && hitLevel != 10 && hitLevel != 999 && this.TopdownRigidbody)
		{
			if (this.TopdownRigidbody.mass <= 10f)
			{
				this.TopdownRigidbody.SetGravityVelocity(3.3f * staggeringScale + 5f);
			}
		}
	}

	[Server]
	public void StopHitFeedback()
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void UnitAvatar::StopHitFeedback()' called when server was not active");
			return;
		}
		// Does nothing unless a reaction is active, so repeated calls have no effect.
		if (hitStuck)
		{
			hitStuck = false;
			
			if (currentHitStuckLevel > 1 && this.TopdownRigidbody)
			{
				this.TopdownRigidbody.SetBlockFlying(false);
			}
			// Setting the level to -1 lets the next positive level pass StartHitFeedback's level
			// check.
			currentHitStuckLevel = -1;
			OnStopHitFeedback();
			CanMove = true;
		}
	}

	public void DropRemoteInventory()
	{
		if (!Inventory) return;
		if (this.DroppedInventory) return;
		
		Inventory.IsEmpty();
	}

	public void TakeRemoteInventory()
	{
		// Despawns the dropped inventory and clears the reference, so DropRemoteInventory's null
		// check passes again.
		if (!this.DroppedInventory) return;
		
		DroppedInventory.Despawn();
		DroppedInventory = null;
	}
	
	public virtual void OnStartHitFeedback(int hitLevel) { }
	public virtual void OnStopHitFeedback() { }

	[Server]
	public virtual void CancelCurrentAction()
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void UnitAvatar::CancelCurrentAction()' called when server was not active");
			return;
		}
		StopRun(false);
		RpcCancelCurrentAction();
		foreach(var i in stuckActors)
        {
			i.CancelAction();
        }
		if(stopGuardOnCancelAction)
        {
			InactivateGuard();
        }
		ResetAttackDash();
	}

	/// <summary>
	/// Client-side reaction to the cancel: clears the attack phase and returns the animator to its
	/// entry state.
	/// </summary>
	protected virtual void OnRpcCancelCurrentAction()
	{
		attackPhase = EMonsterAttackPhase.None;
		if (TopdownActor.animator)
		{
			TopdownActor.animator.SetEntryState();
		}
	}

	protected virtual IAimable GetAimComponent()
	{
		return null;
	}

	/// <summary>
	/// Returns false and changes nothing if the unit is already stunned, on cooldown, or immune.
	/// Otherwise it sets the cooldown flag before stunning.
	/// </summary>
	[Server]
	public bool StartStun(float time)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Boolean UnitAvatar::StartStun(System.Single)' called when server was not active");
			return false;
		}
        if (isInStun) return false;
		if (stunCooldown) return false;
		if (stunImmunity > 0) return false;
		if (tempStunImmunityTimer > 0f) return false;
		
		stunCooldown = true;
		
		if (monsterType == EMonsterType.Boss || monsterType == EMonsterType.Miniboss)
		{
			
			// Bosses and minibosses add 12s to the cooldown timer, capped at 60. For example, 50
			// becomes 62 and is then clamped to 60.
			stunCooldownTimer.time += 12f;
			if (stunCooldownTimer.time > 60f) stunCooldownTimer.time = 60;
		}

		isInStun = true;
		stunTimer.time = time;
		stunTimer.SetTimer(0);
		// isInStun is already true at this point, so this level-1 reaction skips the level check.
		// With a scale of 0 it lasts 0.25s; customTime is ignored for level 1.
		StartHitFeedback(1, 0, 999);
		
		return true;
	}
	
	[Server]
	public void StopStun()
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void UnitAvatar::StopStun()' called when server was not active");
			return;
		}
		// Only clears the flag; the stun timer and any hit reaction are left as they are.
		if (!isInStun) return;
		
		isInStun = false;
	}
	
	void HookStunValue(bool oldValue, bool newValue)
	{
		
		// Any existing stun effect is despawned first, so a repeated true value never leaves two
		// effects alive.
		if (stunFx)
		{
			stunFx.Despawn();
			stunFx = null;
		}
		if (newValue == true)
		{
			RuntimeManager.PlayOneShot("event:/Scene/stun", transform.position);
			stunFx = SpriteFx.Pool.Spawn("CCStunFx", transform.position);
			// The effect sits at the top of the body (YPos plus height) and is parented to the
			// body so it follows it.
			stunFx.SetBodyYPos(TopdownActor.YPos + TopdownActor.size.y);
			stunFx.SetParent(TopdownActor.body);
		}
	}
	
	[Server]
	public void StartSnare(bool showSnareFx = true, float height = 1.5f)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void UnitAvatar::StartSnare(System.Boolean,System.Single)' called when server was not active");
			return;
		}
		// A second call while snared is ignored. The level-2 hit reaction below also blocks
		// movement and flying for 0.66s.
		if (isSnared) return;
		
		isSnared = true;
		isShowingSnaredFx = showSnareFx;
		CanMove = false;
		
		snareFx = showSnareFx;
		StartHitFeedback(2, 0, 999);
		
		// Gravity velocity and scale are zeroed before the unit is lifted by height along z, so it
		// stays raised. StopSnare restores the scale to 1.
		this.TopdownRigidbody.SetGravityVelocityAndScale(0f,0f);
		ReqSetPositionForSnare(transform.position + new Vector3(0f,0f,height));
		RpcStartSnare(showSnareFx);
	}
	void ReqSetPositionForSnare(Vector3 position)
	{
		// The side with transform authority writes the position directly. Otherwise a client sends
		// it as a command, and the server sends it to the owning client's connection.
		if (transformAuthority)
		{
			transform.position = position;
		}
		else
		{
			if (!isServer) CmdSetPositionForSnare(position);
			else TargetSetPositionForSnare(connectionToClient, position);
		}
	}
	[Server]
	public void StopSnare(bool snareFx = true)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void UnitAvatar::StopSnare(System.Boolean)' called when server was not active");
			return;
		}
		// Stopping with the effect uses a level-5 reaction, which also applies the level > 2
		// gravity velocity to light bodies. Stopping without it uses level 2.
		if (!isSnared) return;

		this.snareFx = snareFx;
		// Clearing isShowingSnaredFx is what lets HookShowingSnaredFxValue remove the snare
		// object.
		if (isShowingSnaredFx) isShowingSnaredFx = false;
		
		if (snareFx)
		{
			StartHitFeedback(5, 0, 999);
		}
		else
		{
			StartHitFeedback(2, 0, 999);
		}
		
		isSnared = false;
		CanMove = true;
		this.TopdownRigidbody.SetGravityScale(1f);
	}
	
	void HookShowingSnaredFxValue(bool oldValue, bool newValue)
	{
		// The existing snare object is always destroyed first. When it is being hidden with
		// snareFx set, a break effect is spawned 3/16 toward the object's facing (the sign of its
		// x scale) and 1/8 up.
		if (snareObject)
		{
			if (!newValue)
			{
				if (snareFx)
				{
					// A failing spawn is swallowed, so the Destroy below still runs.
					try
					{
						SpriteFx.Pool.Spawn("SnareDestroyFx", snareObject.transform.position + new Vector3(Mathf.Sign(snareObject.transform.lossyScale.x) * 3f/16f, 1f/8f));
					}
					catch
					{
						
					}
				}
			}
			Destroy(snareObject);
			snareObject = null;
		}

		if (newValue)
		{
			// The new snare object is a child of the unit, offset by 1/8 right and 1/8 down, with
			// its x scale mirrored.
			snareObject = Instantiate(CombatManager.Instance.snarePrefab, transform.position, Quaternion.identity, transform);
			snareObject.transform.localPosition = new Vector3(1f/8f, -1f/8f);
			snareObject.transform.localScale = new Vector3(-1,1,1);
		}

		// The camera shakes whenever snareFx is set, both when the snare appears and when it goes.
		if (snareFx)
		{
			if (GameCamera.Instance)
			{
				GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Continous, new Vector2(0.25f, 0.25f), 0.07f, 1f);
			}
		}
	}
	
	void HookSnareValue(bool oldValue, bool newValue)
	{
		// While snared, both shoulders of a WeaponControllerSimple are hidden; they are shown
		// again when the value turns false. Units without that component are skipped.
		if (newValue == true)
		{
			var wpc = GetComponent<WeaponControllerSimple>();
			

			if (wpc)
			{
				wpc.shoulder.gameObject.SetActive(false);
				wpc.subShoulder.gameObject.SetActive(false);
			}
		}
		else
		{
			var wpc = GetComponent<WeaponControllerSimple>();

			if (wpc)
			{
				wpc.shoulder.gameObject.SetActive(true);
				wpc.subShoulder.gameObject.SetActive(true);
			}
		}
	}

	void HookMoveSpeedMulValue(float oldValue, float newValue)
	{
		OnMoveSpeedValueChangedClientside?.Invoke(newValue);
	}

	/// <summary>
	/// While running with input magnitude above 0.5, the run velocity grows by msm*40 per second
	/// along the input, capped at moveSpeed*runSpeedMultiplier*msm. For example, 5*2*1 caps it at
	/// 10. When not running, it decays toward zero at 10 units per second. The result adds the
	/// stored run velocity times deltaTime to currentVelocity.
	/// </summary>
	protected virtual Vector3 RunUpdate(Vector3 currentVelocity)
	{
		var runningVelocity = GetRunningVelocity();
		if (this.IsRunning)
		{
			if (Input.magnitude > 0.5f)
			{
				var msm = GetMoveSpeedMultiplier();
				var runMoveSpeed = this.moveSpeed * this.runSpeedMultiplier;
				runningVelocity += msm * 40 * Time.deltaTime * (Vector3)Input;
				if (runningVelocity.sqrMagnitude > runMoveSpeed * runMoveSpeed * msm * msm)
				{
					runningVelocity = msm * runMoveSpeed * runningVelocity.normalized;
				}
			}
		}
		else
		{
			runningVelocity = Vector3.MoveTowards(runningVelocity, Vector3.zero, 10f * Time.deltaTime);
		}

		SetRunningVelocity(runningVelocity);
		return currentVelocity + GetRunningVelocity() * Time.deltaTime;
	}

	protected virtual Vector3 MoveUpdate(Vector3 currentVelocity)
	{
		if (!this.IsRunning)
		{
			// Adds only the shortfall between this frame's target step and the current speed,
			// floored at 0. For example, a target of 0.1 with current 0.04 adds 0.06 along the
			// input. Running skips this entirely.
			var force = this.moveSpeed * GetMoveSpeedMultiplier() * localMoveSpeedMultiplier * Time.deltaTime - currentVelocity.magnitude;
			
			if (force < 0f) force = 0f;

			currentVelocity += (Vector3)Input * force;
		}

		return currentVelocity;
	}

	public void Move(Vector2 dir)
	{
		if(!isServer)
		{
			return;
		}

		// Server only. The direction is normalized, so its length doesn't scale speed; a zero
		// vector stays zero.
		this.input = dir.normalized;
		this.isInputReceived = true;
	}

	public void Stop()
	{	
		if(!isServer)
        {
			return;
        }

		this.input = Vector2.zero;
		this.isInputReceived = false;
	}

	public void StartRun()
	{
		if(!isServer)
		{
			return;
		}

		if (this.isRunning) return;
		
		this.isRunning = true;
		// The run starts from zero velocity, so RunUpdate builds it up.
		this.SetRunningVelocity(Vector3.zero);
	}

	public void StopRun(bool forced)
	{
		if(!isServer)
		{
			return;
		}

		if (!this.isRunning) return;
		this.isRunning = false;
		
		// A normal stop halves the run velocity and lets RunUpdate decay it; a forced stop zeroes
		// it.
		if (!forced)
		{
			SetRunningVelocity(GetRunningVelocity() / 2f);
		}
		else
		{
			SetRunningVelocity(Vector3.zero);
		}
	}
    
	[Server]
    public void ServerCallDashAction(Vector2 direction, bool isDashCostPaid)
    {
	    if (!NetworkServer.active)
	    {
		    Debug.LogWarning("[Server] function 'System.Void UnitAvatar::ServerCallDashAction(UnityEngine.Vector2,System.Boolean)' called when server was not active");
		    return;
	    }
	    OnDashServerside?.Invoke(direction, isDashCostPaid);
    }
	
	[Server]
    public void ServerCallDashEndAction()
    {
	    if (!NetworkServer.active)
	    {
		    Debug.LogWarning("[Server] function 'System.Void UnitAvatar::ServerCallDashEndAction()' called when server was not active");
		    return;
	    }
	    OnDashEndServerside?.Invoke();
    }

    public void Dash(Vector3 aimedPosition)
	{
		// Needs both CanMove and CanDash. Without a dash module nothing happens.
		if (!CanMove) return;
		if (CanDash.IsFalse()) return;

		if (CurrentDashModule) CurrentDashModule.StartDash(aimedPosition);
	}

	public bool GetAttackDashState()
    {
		return this.isAttackDashEnabled;
    }

	public void SetAttackDash(Vector3 velocity, EAttackDashCurveType curve, float time)
    {
		// Only the server sends the RPC; a call on a client does nothing.
		if(isServer)
        {
			RpcSetAttackDash(velocity, curve, time);
        }
    }

	public void ResetAttackDash()
    {
		if (isServer)
		{
			RpcResetAttackDash();
		}
	}
	
	public void SetAttackMove(Vector3 velocity)
	{
		// Purely local: sets fields with no networking.
		isAttackMoveEnabled = true;
		attackMoveVelocity = velocity;
	}

	public void ResetAttackMove()
	{
		isAttackMoveEnabled = false;
		attackMoveVelocity = Vector3.zero;
	}

	public void SetMoney(int m)
	{
		// A client routes the change through a command; the server writes the synced field. No
		// lower bound is applied here.
		if (!isServer)
		{
			CmdSetMoney(m);
		}
		else
		{
			NetworkcurrentMoney = m;
		}
	}

	public void AddMoney(int m)
	{
		if (!isServer)
		{
			CmdAddMoney(m);
		}
		else
		{
			NetworkcurrentMoney += m;
		}
	}

	public bool HasMoney(int m)
	{
		if (this.Money < m) return false;
		return true;
	}

	public void SubMoney(int m)
	{
		if (!isServer)
		{
			CmdSubMoney(m);
		}
		else
		{
			// Negative amounts are rejected only on the server branch.
			if (m < 0)
			{
				Debug.LogError($"SubMoney Is Negative {m}");
				return;
			}
			NetworkcurrentMoney -= m;
		}
	}

	public void GiveMoney(UnitAvatar avatar, int m)
	{
		if (!isServer)
		{
			CmdGiveMoney(avatar, m);
		}
		else
		{
			// Moves m from this unit to avatar on the server. A client sends the transfer as a
			// command.
			NetworkcurrentMoney -= m;
			avatar.NetworkcurrentMoney += m;
		}
	}

	void HandleMoneyChanged(int oldMoney, int newMoney)
	{
		OnMoneyChanged?.Invoke(newMoney);
    }

	[Server]
	public void AddMaxHp(float p, bool keepHpRatio = true)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void UnitAvatar::AddMaxHp(System.Single,System.Boolean)' called when server was not active");
			return;
		}
		// The HP fraction is taken before max HP changes. For example, hp 50 of 100 is 0.5, so if
		// MaxHp then reads 120, hp becomes 60.
		var before = hp / MaxHp;
		maxHp += p;
		if (keepHpRatio && isHPCursed <= 0)
		{
			hp = MaxHp * before;
		}
		this.OnHpChangedServerside?.Invoke(hp);
	}

	[Server]
	public void AddMaxHpPercent(float percent, bool keepHpRatio = true)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void UnitAvatar::AddMaxHpPercent(System.Single,System.Boolean)' called when server was not active");
			return;
		}
		var before = hp / MaxHp;
		// Same ratio handling as AddMaxHp, but raises finalMaxHp instead of maxHp.
		finalMaxHp += percent;
		if (keepHpRatio && isHPCursed <= 0)
		{
			hp = MaxHp * before;
		}
		this.OnHpChangedServerside?.Invoke(hp);
	}

	[Server]
	public void Heal(float amount, bool allowOverHeal = false, bool ignorePenalty = false) // 메시지아님!! 서버에서 호출됨.
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void UnitAvatar::Heal(System.Single,System.Boolean,System.Boolean)' called when server was not active");
			return;
		}
		if (this.IsDead) return;

		if (this.hp >= this.MaxHp && !allowOverHeal) return;

		var healResult = amount;
		if (!ignorePenalty)
		{
			var healingPenalty = GetCustomStatUnsafe("HEALINGPENALTY");
			if (healingPenalty < 0) healingPenalty = 0;
			// Penalties apply one after the other and negative values count as 0. For example, 100
			// with penalties of 20 and 50 gives 80, then 40.
			healResult -= healResult * healingPenalty / 100f;
			var hardModeHealingPenalty = GetCustomStatUnsafe("HARDMODEHEALINGPENALTY");
			if (hardModeHealingPenalty < 0) hardModeHealingPenalty = 0;
			healResult -= healResult * hardModeHealingPenalty / 100f;
			if (healResult < 0f) healResult = 0f;
		}

		this.hp += healResult;
		if (this.hp > this.MaxHp) this.hp = this.MaxHp;
		OnHpChangedServerside?.Invoke(hp);
	}

	public void SetHp(float amount)
	{
		if(!isServer)
        {
			CmdSetHP(amount);
        }
		else
        {
			LocalSetHP(amount);
        }
	}

	[Server]
	private void LocalSetHP(float amount)
    {
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void UnitAvatar::LocalSetHP(System.Single)' called when server was not active");
			return;
		}
        hp = amount;
		this.OnHpChangedServerside?.Invoke(hp);
    }
	
	[Server]
	public void HealPercent(float percent, bool preventOverHeal = true, bool ignorePenalty = false) // 메시지아님!! 서버에서 호출됨.
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void UnitAvatar::HealPercent(System.Single,System.Boolean,System.Boolean)' called when server was not active");
			return;
		}
		if (this.IsDead) return;
		
		// The heal is a percentage of MaxHp: 10 percent of 200 is 20. It is clamped only when
		// preventOverHeal is true.
		var preHeal = MaxHp * (percent / 100);
		var healResult = preHeal;

		if (!ignorePenalty)
		{
			var healingPenalty = GetCustomStatUnsafe("HEALINGPENALTY");
			if (healingPenalty < 0) healingPenalty = 0;
			healResult -= healResult * healingPenalty / 100f;
			var hardModeHealingPenalty = GetCustomStatUnsafe("HARDMODEHEALINGPENALTY");
			if (hardModeHealingPenalty < 0) hardModeHealingPenalty = 0;
			healResult -= healResult * hardModeHealingPenalty / 100f;
			if (healResult < 0f) healResult = 0f;
		}
		this.hp += healResult;
		if (preventOverHeal && this.hp > this.MaxHp) this.hp = this.MaxHp;
		
		this.OnHpChangedServerside?.Invoke(hp);
	}

	public virtual void AddReceivedDamage(float damage)
    {
		receivedDamage += damage;
    }

	[Server]
	public void AddShield(float shield, string key)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void UnitAvatar::AddShield(System.Single,System.String)' called when server was not active");
			return;
		}
		var haveBefore = false;
		// An existing key has its amount replaced, and its maxShield only ever grows. A new key is
		// appended at the end.
		foreach (var i in curShieldDatas)
		{
			if (i.key == key)
			{
				i.shield = shield;
				if (i.maxShield < shield)
				{
					i.maxShield = shield;
				}
				haveBefore = true;
				break;
			}
		}
		if (!haveBefore)
		{
			var data = new ShieldData();
			data.key = key;
			data.shield = shield;
			data.maxShield = shield;
			curShieldDatas.Add(data);
		}
		
		OnShieldChanged?.Invoke();
	}

	[Server]
	public float UseShield(float damage)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Single UnitAvatar::UseShield(System.Single)' called when server was not active");
			return default;
		}
		// Shields absorb damage oldest first. For example, shields of 30 and 50 taking 40 damage:
		// the 30 is removed and 40 remains on the second shield. Leftover damage is returned.
		// Damage exactly equal to a shield leaves it in the list at zero.
		while (damage > 0f && curShieldDatas.Count > 0)
		{
			var first = curShieldDatas.First();
			if (first == null)
			{
				break;
			}
			if (damage > first.shield)
			{
				damage -= first.shield;
				curShieldDatas.Remove(first);
				this.OnRemoveShield?.Invoke(first.key);
			}
			else
			{
				first.shield -= damage;
				damage = 0f;
				break;
			}
		}
		
		this.OnShieldChanged?.Invoke();
		return damage;
	}
	
	public float GetShield(string key)
	{
		// Returns 0 when no shield has the key.
		for (int i = 0; i < curShieldDatas.Count; i++)
		{
			if (curShieldDatas[i].key == key)
			{
				return curShieldDatas[i].shield;
			}
		}
		return 0;
	}

	[Server]
	public void RemoveShield(string key)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void UnitAvatar::RemoveShield(System.String)' called when server was not active");
			return;
		}
		// Scans backward and removes only the last entry with the key.
		for (int i = curShieldDatas.Count - 1; i >= 0; i--)
		{
			if (curShieldDatas[i].key == key)
			{
				curShieldDatas.RemoveAt(i);
				break;
			}
		}
		this.OnShieldChanged?.Invoke();
	}

	public void UseMp(int m)
	{
		// Using MP resets the peace-regen timer and fires the event even when INFINITYMP skips the
		// deduction. The result is floored at 0.
		if (mp < 0) return;
		mpJustUsed = true;
		mpPeaceRegenTimer.SetTimer(0f);
		this.OnMpUsedServerside?.Invoke(m);
		if(GetCustomStatUnsafe("INFINITYMP") <= 0)
        {
			mp -= m;
			if (mp < 0) mp = 0;
		}
	}

	public void HealMp(int p)
	{
		HealMpFloat(p);
	}
	public void HealMpFloat(float p)
	{
		// Fractions are kept in mpStack. For example, with MPREGENMULTIPLE 50, a heal of 1 adds
		// 1.5, so mp gains 1 and 0.5 carries over. The MaxMp cap is checked only when at least one
		// whole point is added.
		var mpRegenMulPercent = 100 + GetCustomStatUnsafe("MPREGENMULTIPLE");
		this.mpStack += p * mpRegenMulPercent / 100f;
		if (mpStack >= 1f)
		{
			mp += (int)mpStack;
			mpStack -= (int)mpStack;
			if (mp > MaxMp) mp = MaxMp;
		}
	}
	
	public void HealMpPercent(int percent)
	{
		// MaxMp*percent is multiplied as integers before the division by 100f. For example, 50 at
		// 10 percent gives 5.
		var result = MaxMp * percent / 100f;
		HealMpFloat(result);
	}

	public void AddMaxMp(int p)
	{
		maxMp += p;
		if (maxMp < 0) maxMp = 0;
	}

	public virtual void ApplyDebuff(CharacterDebuff debuffPrefab, UnitAvatar caster)
	{
		// Returns without effect for a null prefab, a target with debuff immunity, or a null
		// caster.
		if (!debuffPrefab)
		{
			return;
		}

		if(GetCustomStatUnsafe("DEBUFFIMMUNITY") > 0)
        {
			return;
        }

		if(!caster)
        {
			return;
        }
		
		var origin = debuffPrefab;
		try
		{
			// BURN or ELECTRIC become PLASMA when the caster has PLASMAACTIVE, and the mod API may
			// swap the debuff again. Any exception falls back to the original prefab.
			if (debuffPrefab.ID == "BURN" || debuffPrefab.ID == "ELECTRIC")
			{
				if (caster.GetCustomStatUnsafe("PLASMAACTIVE") > 0)
				{
					debuffPrefab = UnitDatabase.GetDebuff("PLASMA");
				}
			}
			debuffPrefab = BratavexModAPI.GetDebuff(debuffPrefab, caster);
		}
		catch (Exception ex)
		{
			Debug.LogError($"Error in set debuff: {ex}");
			debuffPrefab = origin;
		}
		
		if (!debuffPrefab)
		{
			Debug.LogError("Debuff is null, original debuffPrefab: " + origin.ID + ", caster: " + caster.name);
			return;
		}
		CleanupDebuffs();
		
		// If an existing debuff has the same ID from the same caster, it gains a stack and flashes
		// its HUD instead of a new one spawning. With DenySameID, a different caster's copy is
		// dropped; otherwise each caster gets its own instance.
		foreach (var i in debuffs)
		{
			if (i)
			{
				if (i.ID == debuffPrefab.ID)
				{
					if (i.DenySameID)
					{
						if ((i.NetworkAttacker == caster))
						{
							i.AddStack();
							caster.OnAddedDebuffOnTarget?.Invoke(i, i.ID);
							SetEffectHUDFlash(i.GetBuffHUDID());
						}
						return;
					}
					else
					{
						if (i.NetworkAttacker == caster)
						{
							i.AddStack();
							caster.OnAddedDebuffOnTarget?.Invoke(i, i.ID);
							SetEffectHUDFlash(i.GetBuffHUDID());
							return;
						}
					}
				}
			}
		}
		
		var newBuff = Instantiate(debuffPrefab, this.transform.position, Quaternion.identity);
		
		newBuff.InitializeAndSpawn(caster, this, 1f);
		// Subscribing to onDestroy keeps the debuffs list in step: UpdateDebuff unhooks and
		// removes the entry when the instance is destroyed.
		newBuff.onDestroy += this.UpdateDebuff;
		debuffs.Add(newBuff);
		caster.OnAddedDebuffOnTarget?.Invoke(newBuff, newBuff.ID);
		OnAddedDebuff?.Invoke(newBuff);
	}

	void UpdateDebuff(CharacterDebuff debuff)
	{
		if (debuff)
		{
			debuff.onDestroy -= this.UpdateDebuff;
			debuffs.Remove(debuff);
			this.OnRemovedDebuff?.Invoke(debuff);
		}
	}
}
