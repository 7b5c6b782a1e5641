/*
 * Server-side behaviour for a greatsword weapon. Held basic attacks repeat, and a charged special
 * attack costs MP or money and then starts a whirlwind or switches the weapon into a timed
 * transformed state. AttackButtonDown, SubAttackButtonDown and SubAttackButtonUp run on the server
 * and set owner animation parameters. Update advances the shared sweepTimer while sweepSwing is
 * set and counts down the transform. The synced flags drive client visuals through ClientRpc calls
 * and the sweepSwing hook. The charge only starts once the "SweepChargeStart" message sets
 * sweepSwing, and release only pays out if Update has already set sweepRequest.
 */
using FMODUnity;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class WeaponSimple_GreatSword : WeaponSimple
{
	[Header("Trick Weapon")]
	public bool specialAttackToTransform;

	public Animator2D_Basic transformAnimator;

	/// <summary>
	/// Time the transform lasts before Update reverts it. Its ticks are scaled by the BuffDuration
	/// stat.
	/// </summary>
	public Timer transformResetTimer = new Timer(10f);

	[SyncVar]
	public bool isTransformed;

	/// <summary>
	/// Property wrapper for the synced transform flag; server code assigns through this so the
	/// change is marked for sync.
	/// </summary>
	public bool NetworkisTransformed
	{
		get => isTransformed;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref isTransformed, 8uL, null);
	}

	public bool fasterTransformAttack;

	/// <summary>
	/// Attack-speed bonus this weapon has added to the owner so far, kept so it can be taken back
	/// before a larger one is added.
	/// </summary>
	private int addedFasterAttackSpeed;

	public System.Action<bool> OnTransformChangedServerside;

	[Header("Hold To Attack")]
	private bool isAttackButtonDown;

	[Header("Bone Blood")]
	public NewWeaponFireData[] overrideTransformAttack;

	public bool isAlwaysTransformed;

	[Header("Whirlwind")]
	public int sweepCost = 40;

	public int sweepCostBonus;

	/// <summary>
	/// Charge time the special attack needs before release pays out; Update scales its ticks by the
	/// charge-speed options.
	/// </summary>
	public Timer sweepTimer = new Timer(0.7f);

	[SyncVar(hook = "OnSweepSwingChanged")]
	public bool sweepSwing;

	/// <summary>
	/// Assigning through this marks the value for sync and routes changes to OnSweepSwingChanged.
	/// </summary>
	public bool NetworksweepSwing
	{
		get => sweepSwing;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref sweepSwing, 16uL, OnSweepSwingChanged);
	}

	/// <summary>
	/// Set once the charge has completed with enough MP; SubAttackButtonUp only pays and fires when
	/// it is set.
	/// </summary>
	private bool sweepRequest;

	[Header("Quick Sweep")]
	public bool quickSweep;

	public bool superQuickSweep;

	[Header("Whirlwinnd attack speed")]
	public bool rapidWhirlwind;

	[Header("Outside Whirlwind")]
	public bool outsideBonus;

	public GameObject outsideBonusFXPrefab;

	private SpriteFx outsideBonusFX;

	[Header("Charging")]
	public GameObject chargeFxPrefab;

	public GameObject chargeCompleteFxPrefab;

	private SpriteFx currentChargingFx;

	public StudioEventEmitter chargeSoundEvent;

	public StudioEventEmitter chargeCompleteSoundEvent;

	[Header("Outside Double Whirlwind")]
	public bool doubleWhirlwind;

	[Header("Triple Combo")]
	public bool tripleCombo;

	[Header("Long Charge")]
	public bool longCharge;

	[Header("Use MP Basic Attack")]
	public bool useMPBasicAttack;

	[Header("Can Dash Attack")]
	public bool blockDashAttack;

	[Header("Money Whirlwind")]
	public bool moneyWhirlwind;

	/// <summary>
	/// Cleared when the owner stands on a training floor, so the money whirlwind is then free.
	/// </summary>
	private bool moneyWhirlwindUseMoneyRequest = true;

	public NewWeaponFireData[] mpConsumedBasicAttack = new NewWeaponFireData[0];

	private int mpBasicAttackCost = 2;

	/// <summary>
	/// Turning the mode off while transformed also clears the transform and its HUD icon. Turning
	/// it on only adds the icon, because isTransformed itself flips on each paid special attack.
	/// </summary>
	public void SetAlwaysTransformed(bool value)
	{
		isAlwaysTransformed = value;
		if (!value && isTransformed)
		{
			Networkowner.unitAvatar.DestroyEffectHUD("GreatswordTransformed");
			NetworkisTransformed = false;
		}
		if (value && !isTransformed)
		{
			Networkowner.unitAvatar.CreateEffectHUD("GREATSWORD_TRANSFORMED", "GreatswordTransformed");
		}
	}

	/// <summary>
	/// Example: sweepCost 40 with sweepCostBonus 25 gives 30; a SPECIALATTACKCOSTREDUCTION of 50
	/// then gives 15. Each step is clamped at zero and the result is truncated, so 30.6 returns 30.
	/// </summary>
	public int SweepCost
	{
		get
		{
			float cost = (float)sweepCost - (float)sweepCost * ((float)sweepCostBonus / 100f);
			if (cost < 0f)
			{
				cost = 0f;
			}
			cost -= cost * (Networkowner.unitAvatar.GetCustomStatUnsafe("SPECIALATTACKCOSTREDUCTION") / 100f);
			if (cost < 0f)
			{
				cost = 0f;
			}
			return (int)cost;
		}
	}

	public void SetUseMPBasicAttack(bool value, int cost)
	{
		useMPBasicAttack = value;
		mpBasicAttackCost = cost;
	}

	/// <summary>
	/// MP-consumed attacks take priority. Otherwise, while both transform flags are set, indices 3
	/// and 4 map to overrideTransformAttack[0] and [1].
	/// </summary>
	public override NewWeaponFireData GetBasicAttack(int idx, string parameter)
	{
		if (useMPBasicAttack && Networkowner.IsMpConsumedAttack())
		{
			return mpConsumedBasicAttack[idx];
		}
		if ((idx == 3 || idx == 4) && isAlwaysTransformed && isTransformed)
		{
			int overrideIndex = idx - 3;
			return overrideTransformAttack[overrideIndex];
		}
		return base.GetBasicAttack(idx, parameter);
	}

	/// <summary>
	/// The transform animator follows isTransformed. It enters TRANSFORMED when the flag turns on,
	/// plays TRANSFORM_TO_IDLE when it turns off, and returns to IDLE when that state's animation
	/// ends.
	/// </summary>
	private void Start()
	{
		if ((bool)transformAnimator)
		{
			System.Collections.Generic.List<FSMTransitionMetadata> transitions = new System.Collections.Generic.List<FSMTransitionMetadata>
			{
				new FSMTransitionMetadata("IDLE", "TRANSFORMED", new FSMTransitionCriteria(() => isTransformed)),
				new FSMTransitionMetadata("TRANSFORMED", "TRANSFORM_TO_IDLE", new FSMTransitionCriteria(() => !isTransformed)),
				new FSMTransitionMetadata("TRANSFORM_TO_IDLE", "IDLE", new FSMTransitionCriteria(() => true), activateOnEnd: true)
			};
			transformAnimator.SetTransition(transitions);
		}
	}

	[ServerCallback]
	private void Update()
	{
		if (!NetworkServer.active)
		{
			return;
		}
		if (!Networkowner)
		{
			return;
		}
		if (sweepSwing)
		{
			float chargeDelta = Time.deltaTime;
			// Only one multiplier applies, and longCharge wins. With the 0.7 s timer, longCharge
			// needs about 1.17 s and quickSweep about 0.47 s.
			if (longCharge)
			{
				chargeDelta *= 0.6f;
			}
			else if (superQuickSweep)
			{
				chargeDelta *= 100f;
			}
			else if (quickSweep)
			{
				chargeDelta *= 1.5f;
			}
			// The complete effect fires once per charge, because sweepRequest blocks re-entry. The
			// charge also needs enough MP at that moment.
			if (!sweepRequest && sweepTimer.Update(chargeDelta) && Networkowner.unitAvatar.MP >= SweepCost)
			{
				RpcCreateCompleteChargeFx();
				sweepRequest = true;
			}
			Networkowner.NetworkchargingRatioForUI = sweepTimer.Ratio;
		}
		else
		{
			sweepRequest = false;
			sweepTimer.SetTimer();
			Networkowner.NetworkchargingRatioForUI = 0f;
		}
		// A permanent transform never times out.
		if (!isTransformed || isAlwaysTransformed)
		{
			return;
		}
		Networkowner.unitAvatar.SetEffectHUDFillAmount("GreatswordTransformed", transformResetTimer.Ratio);
		float elapsed = Time.deltaTime;
		// With BuffDuration 50, each frame counts as deltaTime / 1.5, so the 10 s timer lasts 15
		// s.
		float durationScale = 1f + Networkowner.unitAvatar.GetCustomStat(ECustomStat.BuffDuration) / 100f;
		if (transformResetTimer.Update(elapsed / durationScale))
		{
			OnTransformChangedServerside?.Invoke(obj: false);
			NetworkisTransformed = false;
			Networkowner.unitAvatar.DestroyEffectHUD("GreatswordTransformed");
		}
	}

	/// <summary>
	/// Hold-to-attack. While the button stays down on the server, it starts a new basic attack as
	/// soon as no swing is playing, no dash-attack input buffer is open, and the owner can move.
	/// This repeats the non-dash branch of AttackButtonDown.
	/// </summary>
	private void LateUpdate()
	{
		// currentWeaponSwing == -1 is the "no swing running" test, also used in AttackButtonDown.
		if (base.isServer && isAttackButtonDown && !sweepSwing && Networkowner.currentWeaponSwing == -1 && !Networkowner.allowedInputBufferName.Equals("DASHATTACK", System.StringComparison.CurrentCultureIgnoreCase) && Networkowner.unitAvatar.CanMove && Networkowner.unitAvatar.blockMoveByInput <= 0)
		{
			if (useMPBasicAttack && Networkowner.unitAvatar.MP >= mpBasicAttackCost)
			{
				Networkowner.unitAvatar.UseMp(mpBasicAttackCost);
				Networkowner.SetMpConsumedAttackTriggerFromAnimationValue(mpBasicAttackCost);
			}
			Networkowner.NetworkattackDirection = Networkowner.aimedPositionClientside - Networkowner.transform.position;
			// FuryNum picks the combo: 2 while transformed, 1 for tripleCombo, else 0.
			if (isTransformed || isAlwaysTransformed)
			{
				Networkowner.SetAnimationInt(AnimHashContainer.Instance.FuryNumHash, 2);
				Networkowner.SetMpConsumedAttackTriggerFromAnimationValue(1);
			}
			else if (tripleCombo)
			{
				Networkowner.SetAnimationInt(AnimHashContainer.Instance.FuryNumHash, 1);
			}
			else
			{
				Networkowner.SetAnimationInt(AnimHashContainer.Instance.FuryNumHash, 0);
			}
			Networkowner.SetAnimationTrigger(AnimHashContainer.Instance.AttackHash);
		}
	}

	public override void OnStopServer()
	{
		base.OnStopServer();
		if ((bool)Networkowner)
		{
			Networkowner.unitAvatar.DestroyEffectHUD("GreatswordTransformed");
		}
	}

	/// <summary>
	/// Stops client-side charge audio and effects. An outside-range effect is asked to end through
	/// EndRequest instead of being despawned at once.
	/// </summary>
	public override void OnStopClient()
	{
		base.OnStopClient();
		if ((bool)chargeSoundEvent)
		{
			chargeSoundEvent.Stop();
		}
		if ((bool)currentChargingFx)
		{
			currentChargingFx.Despawn();
			currentChargingFx = null;
		}
		if (!outsideBonusFX)
		{
			return;
		}
		if (outsideBonusFX.overrideAnimationTransition is SpriteFxAnimation_OutsideRangeFx spriteFxAnimation_OutsideRangeFx)
		{
			spriteFxAnimation_OutsideRangeFx.EndRequest = true;
			outsideBonusFX = null;
		}
		else
		{
			outsideBonusFX.Despawn();
		}
		outsideBonusFX = null;
	}

	/// <summary>
	/// Clears every piece of charge state, so an interrupted charge cannot later be released as a
	/// completed one.
	/// </summary>
	public override void CancelWeaponAction()
	{
		base.CancelWeaponAction();
		NetworksweepSwing = false;
		sweepRequest = false;
		sweepTimer.SetTimer();
		RpcDestroyChargingFx();
		isAttackButtonDown = false;
	}

	/// <summary>
	/// A dash attack is taken when requested, allowed and not charging, and either no swing is
	/// running or the buffer accepts DASHATTACK.
	/// </summary>
	public override void AttackButtonDown(int dashAttack)
	{
		base.AttackButtonDown(dashAttack);
		isAttackButtonDown = true;
		if (dashAttack > 0 && !blockDashAttack && !sweepSwing && (Networkowner.currentWeaponSwing == -1 || Networkowner.allowedInputBufferName.Equals("DASHATTACK", System.StringComparison.CurrentCultureIgnoreCase)))
		{
			Networkowner.SetAnimationTrigger(AnimHashContainer.Instance.DashAttackHash);
		}
		else
		{
			// Otherwise a normal attack starts only when not charging and either idle or the input
			// buffer accepts ATTACK.
			if (sweepSwing || (Networkowner.currentWeaponSwing != -1 && !Networkowner.allowedInputBufferName.Equals("ATTACK", System.StringComparison.CurrentCultureIgnoreCase)))
			{
				return;
			}
			// The MP is spent before the animation starts, and the amount is passed on to mark the
			// attack as MP-consumed.
			if (useMPBasicAttack && Networkowner.unitAvatar.MP >= mpBasicAttackCost)
			{
				Networkowner.unitAvatar.UseMp(mpBasicAttackCost);
				Networkowner.SetMpConsumedAttackTriggerFromAnimationValue(mpBasicAttackCost);
			}
			if (isTransformed || isAlwaysTransformed)
			{
				Networkowner.SetAnimationInt(AnimHashContainer.Instance.FuryNumHash, 2);
				Networkowner.SetMpConsumedAttackTriggerFromAnimationValue(1);
			}
			else if (tripleCombo)
			{
				Networkowner.SetAnimationInt(AnimHashContainer.Instance.FuryNumHash, 1);
			}
			else
			{
				Networkowner.SetAnimationInt(AnimHashContainer.Instance.FuryNumHash, 0);
			}
			Networkowner.SetAnimationTrigger(AnimHashContainer.Instance.AttackHash);
		}
	}

	public override void AttackButtonUp()
	{
		isAttackButtonDown = false;
	}

	/// <summary>
	/// Exposes the transform flag as 0 or 1 under "IsTransformed" and defers every other key to the
	/// base.
	/// </summary>
	public override int GetWeaponParameter(string state)
	{
		if (state == "IsTransformed")
		{
			if (!isTransformed)
			{
				return 0;
			}
			return 1;
		}
		return base.GetWeaponParameter(state);
	}

	/// <summary>
	/// Messages come into the server by name. "SweepChargeStart" begins charging only if a charge
	/// isn't already running, so repeated messages don't respawn the effect.
	/// </summary>
	protected override void OnServerReceivedMessage(string message)
	{
		switch (message)
		{
		case "SweepChargeStart":
			if (!sweepSwing)
			{
				NetworksweepSwing = true;
				RpcCreateChargingFx();
			}
			break;
		case "Transform":
			NetworkisTransformed = true;
			break;
		}
	}

	/// <summary>
	/// Checks the cost before the charge animation starts, so the player gets a warning instead of
	/// a charge that can't pay. Payment itself happens on release in SubAttackButtonUp.
	/// </summary>
	public override void SubAttackButtonDown()
	{
		// During swing 20 the button triggers the sweep immediately, skipping the cost checks.
		if (Networkowner.currentWeaponSwing == 20)
		{
			Networkowner.SetAnimationTrigger(AnimHashContainer.Instance.SweepHash);
			return;
		}
		if (moneyWhirlwind)
		{
			moneyWhirlwindUseMoneyRequest = true;
			var floorGenerators = FloorGenerator.FloorGenerators;
			foreach (FloorGenerator floorGenerator in floorGenerators)
			{
				// Any training floor whose guid matches the player's current floor makes the
				// whirlwind free.
				if (!floorGenerator || !floorGenerator.isTrainingFloor || !(Networkowner.unitAvatar is PlayerAvatar playerAvatar) || playerAvatar.currentFloorGuid != floorGenerator.guid)
				{
					continue;
				}
				moneyWhirlwindUseMoneyRequest = false;
				break;
			}
			if (moneyWhirlwindUseMoneyRequest)
			{
				int constValue = KeywordDatabase.GetConstValue("greatswordMoneyWhirlwindCost");
				if (!Networkowner.unitAvatar.HasMoney(constValue))
				{
					// With no client connection, the warning is spawned locally; otherwise it is
					// sent only to the owning client.
					if (base.connectionToClient == null)
					{
						UI_DamageParticle uI_DamageParticle = UIManager.Pool.Spawn<UI_DamageParticle>(Networkowner.transform.position + (Vector3)Random.insideUnitCircle);
						uI_DamageParticle.SetDamage("No money!", Color.gray);
					}
					else
					{
						TargetMoneyWarning(base.connectionToClient);
					}
					return;
				}
			}
		}
		else if (Networkowner.unitAvatar.MP < SweepCost)
		{
			if (base.connectionToClient == null)
			{
				UI_DamageParticle uI_DamageParticle2 = UIManager.Pool.Spawn<UI_DamageParticle>(Networkowner.transform.position + (Vector3)Random.insideUnitCircle);
				uI_DamageParticle2.SetDamage("Low MP!", Color.gray);
			}
			else
			{
				TargetMpWarning(base.connectionToClient);
			}
			return;
		}
		Networkowner.SetAnimationBool(AnimHashContainer.Instance.IsChargingHash, value: true);
		if (specialAttackToTransform)
		{
			// SweepNum 99 is set at charge start when the special attack transforms; release sets
			// 100.
			Networkowner.SetAnimationInt(AnimHashContainer.Instance.SweepNumHash, 99);
		}
	}

	/// <summary>
	/// With moneyWhirlwind, special attacks take their extra damage percent from the basic-attack
	/// damage stat instead of the base rule.
	/// </summary>
	public override int GetAdditionalSpecialAttackDamagePercent(int idx)
	{
		if (moneyWhirlwind)
		{
			return Networkowner.unitAvatar.GetCustomStat(ECustomStat.BasicAttackDamageBonus);
		}
		return base.GetAdditionalSpecialAttackDamagePercent(idx);
	}

	/// <summary>
	/// Release always ends the charging visuals. It only pays and fires when sweepSwing was on and
	/// the charge had completed.
	/// </summary>
	public override void SubAttackButtonUp()
	{
		Networkowner.NetworkattackDirection = Networkowner.aimedPositionClientside - Networkowner.transform.position;
		Networkowner.SetAnimationBool(AnimHashContainer.Instance.IsChargingHash, value: false);
		if (sweepSwing)
		{
			NetworksweepSwing = false;
			if (sweepRequest)
			{
				bool paid = false;
				if (moneyWhirlwind)
				{
					if (moneyWhirlwindUseMoneyRequest)
					{
						int constValue = KeywordDatabase.GetConstValue("greatswordMoneyWhirlwindCost");
						if (Networkowner.unitAvatar.HasMoney(constValue))
						{
							Networkowner.unitAvatar.SubMoney(constValue);
							TargetMoneyUsed(base.connectionToClient, constValue);
							paid = true;
						}
					}
					else
					{
						paid = true;
					}
				}
				else if (Networkowner.unitAvatar.MP >= SweepCost)
				{
					int sweepCost = SweepCost;
					Networkowner.unitAvatar.UseMp(sweepCost);
					Networkowner.SetMpConsumedAttackTriggerFromAnimationValue(sweepCost);
					paid = true;
				}
				if (paid)
				{
					if (specialAttackToTransform)
					{
						Networkowner.SetAnimationInt(AnimHashContainer.Instance.SweepNumHash, 100);
						// A timed transform restarts its timer and HUD. A permanent one toggles
						// isTransformed on each paid release instead.
						if (!isAlwaysTransformed)
						{
							Networkowner.unitAvatar.CreateEffectHUD("GREATSWORD_TRANSFORMED", "GreatswordTransformed");
							transformResetTimer.SetTimer();
							NetworkisTransformed = true;
							transformAnimator.SetEntryState();
							RpcTransformFx();
						}
						else
						{
							NetworkisTransformed = !isTransformed;
							RpcTransformFx();
						}
						OnTransformChangedServerside?.Invoke(isTransformed);
					}
					else
					{
						Networkowner.SetAnimationTrigger(AnimHashContainer.Instance.SweepHash);
						if (doubleWhirlwind)
						{
							Networkowner.SetAnimationInt(AnimHashContainer.Instance.ParryNumHash, 1);
						}
						else
						{
							Networkowner.SetAnimationInt(AnimHashContainer.Instance.ParryNumHash, 0);
						}
						// SweepNum picks the whirlwind variant: 200 for WOUNDEXPLOSION or
						// moneyWhirlwind, 1 for outsideBonus, else 0. ParryNum 1 selects the
						// double whirlwind.
						if (Networkowner.unitAvatar.GetCustomStatUnsafe("WOUNDEXPLOSION") > 0f || moneyWhirlwind)
						{
							Networkowner.SetAnimationInt(AnimHashContainer.Instance.SweepNumHash, 200);
						}
						else if (outsideBonus)
						{
							Networkowner.SetAnimationInt(AnimHashContainer.Instance.SweepNumHash, 1);
						}
						else
						{
							Networkowner.SetAnimationInt(AnimHashContainer.Instance.SweepNumHash, 0);
						}
					}
				}
			}
		}
		RpcDestroyChargingFx();
	}

	[ClientRpc]
	private void RpcCreateChargingFx()
	{
		if ((bool)chargeSoundEvent)
		{
			chargeSoundEvent.Stop();
			chargeSoundEvent.Play();
		}
		if ((bool)currentChargingFx)
		{
			currentChargingFx.Despawn();
			currentChargingFx = null;
		}
		currentChargingFx = SpriteFx.Pool.Spawn(chargeFxPrefab, mainWeaponBody.hiltArea.transform.position);
		currentChargingFx.SetParent(mainWeaponBody.hiltArea.transform);
	}

	[ClientRpc]
	private void RpcDestroyChargingFx()
	{
		if ((bool)chargeSoundEvent)
		{
			chargeSoundEvent.Stop();
		}
		if ((bool)currentChargingFx)
		{
			currentChargingFx.Despawn();
			currentChargingFx = null;
		}
	}

	[ClientRpc]
	private void RpcCreateCompleteChargeFx()
	{
		if ((bool)chargeCompleteSoundEvent)
		{
			chargeCompleteSoundEvent.Play();
		}
		SpriteFx spriteFx = SpriteFx.Pool.Spawn(chargeCompleteFxPrefab, mainWeaponBody.hiltArea.transform.position);
		spriteFx.SetParent(mainWeaponBody.hiltArea.transform);
	}

	[ClientRpc]
	private void RpcTransformFx()
	{
		// Only the owning client shakes its camera.
		if (base.isOwned && (bool)Networkowner)
		{
			GameCamera.Instance.targetTracker.CreateCameraShaking(Networkowner.transform.position, EShakeCameraType.Continous, new Vector2(0.12f, 0.12f), 0.05f, 1f);
		}
	}

	[TargetRpc]
	private void TargetMpWarning(NetworkConnectionToClient conn)
	{
		UI_DamageParticle uI_DamageParticle = UIManager.Pool.Spawn<UI_DamageParticle>(Networkowner.transform.position + (Vector3)Random.insideUnitCircle);
		uI_DamageParticle.SetDamage("Low MP!", Color.gray);
	}

	[TargetRpc]
	private void TargetMoneyWarning(NetworkConnectionToClient conn)
	{
		UI_DamageParticle uI_DamageParticle = UIManager.Pool.Spawn<UI_DamageParticle>(Networkowner.transform.position + (Vector3)Random.insideUnitCircle);
		uI_DamageParticle.SetDamage("No money!", Color.gray);
	}

	[TargetRpc]
	private void TargetMoneyUsed(NetworkConnectionToClient conn, int amount)
	{
		UI_DamageParticle uI_DamageParticle = UIManager.Pool.Spawn<UI_DamageParticle>(Networkowner.transform.position + (Vector3)Random.insideUnitCircle);
		// Shows the spent amount as a negative number in yellow.
		uI_DamageParticle.SetDamage($"{-amount}<sprite=\"Keyword\" name=Leaf>", new Color(1f, 0.918f, 0.192f, 1f));
	}

	/// <summary>
	/// Each transformed attack (index 3 or 4) removes the old bonus and adds one 4 larger. After
	/// three such attacks the net AttackSpeed change is +12.
	/// </summary>
	protected override void OnCreateBasicAttackServerside(int idx, Vector3 position, Vector3 aimedDelta)
	{
		base.OnCreateBasicAttackServerside(idx, position, aimedDelta);
		if (fasterTransformAttack && (idx == 3 || idx == 4))
		{
			Networkowner.unitAvatar.AddCustomStat(ECustomStat.AttackSpeed, -addedFasterAttackSpeed);
			addedFasterAttackSpeed += 4;
			Networkowner.unitAvatar.AddCustomStat(ECustomStat.AttackSpeed, addedFasterAttackSpeed);
		}
	}

	protected override void OnSpecialAttackCreated(int idx, ProjectileBase projectile)
	{
		base.OnSpecialAttackCreated(idx, projectile);
		if (rapidWhirlwind && (bool)projectile)
		{
			projectile.additionalCriticalChancePercent += KeywordDatabase.GetConstValue("greatswordRapidWhirlwindCriticalChancePercent");
		}
	}

	/// <summary>
	/// Only the owning client with outsideBonus shows the outside-range effect. Any old effect is
	/// ended first, then a new one is spawned when charging starts.
	/// </summary>
	private void OnSweepSwingChanged(bool oldValue, bool newValue)
	{
		if (!outsideBonus || !base.isOwned)
		{
			return;
		}
		if ((bool)outsideBonusFX)
		{
			if (outsideBonusFX.overrideAnimationTransition is SpriteFxAnimation_OutsideRangeFx spriteFxAnimation_OutsideRangeFx)
			{
				spriteFxAnimation_OutsideRangeFx.EndRequest = true;
				outsideBonusFX = null;
			}
			else
			{
				outsideBonusFX.Despawn();
			}
			outsideBonusFX = null;
		}
		if (newValue && (bool)Networkowner)
		{
			float specialRangeBonus = Networkowner.unitAvatar.GetCustomStat(ECustomStat.SpecialAttackRange) / 100f;
			// With WeaponRange 20 and SpecialAttackRange 30, the scale is 1 + 0.2 + 0.3 = 1.5.
			float scale = 1f + Networkowner.unitAvatar.GetCustomStat(ECustomStat.WeaponRange) / 100f + specialRangeBonus;
			outsideBonusFX = SpriteFx.Pool.Spawn(outsideBonusFXPrefab, Networkowner.transform.position);
			outsideBonusFX.SetParent(Networkowner.transform);
			outsideBonusFX.SetScale(new Vector3(scale, scale, 1f));
		}
	}
}
