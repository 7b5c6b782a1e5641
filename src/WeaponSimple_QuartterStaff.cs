/*
 * Drives a quarterstaff/spear weapon: basic attacks, a two-swing guarding special, dash attacks
 * and several stat-gated variants (continuous rolling, crystal explosion, flame spear, big
 * throwing spear and dash-count bonuses). Input overrides such as AttackButtonDown and
 * SubAttackButtonDown set animator parameters and triggers. The animation callbacks then pay
 * costs, start guards and choose fire data through GetBasicAttack, GetSpecialAttack and
 * GetDashAttack. The server's LateUpdate repeats held attacks, ticks the rolling-protection shield
 * budget and fires rolling projectiles, while clients spin and stretch the weapon sprites. Guard
 * and dash events from the owner's avatar feed the crystal-explosion, enhanced-riposte and
 * dash-count states, which are shared through SyncVars.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class WeaponSimple_QuartterStaff : WeaponSimple
{
		[Header("Special Attack : Double Swing")]
		public float specialAttackGuardAngle = 200f;
		/// <summary>
		/// Controller whose avatar events this weapon is subscribed to; OnInitialized keeps it so
		/// the handlers can be detached before a new controller is attached.
		/// </summary>
		private WeaponControllerSimple staffController;
		/// <summary>
		/// Cleared on each special-attack press and set once the cost is charged, so later swings
		/// of the same special don't charge again.
		/// </summary>
		private bool specialAttackCostPaid;
		/// <summary>
		/// Held-button flag; the server LateUpdate keeps re-triggering attacks while it stays true.
		/// </summary>
		private bool isAttackButtonDown;
		/// <summary>
		/// Reset at the start of every special swing and set by a perfect guard; picks the enhanced
		/// second-swing fire data and the prop-break callback.
		/// </summary>
		private bool isSecondSpecialAttackEnhanced;
		public NewWeaponFireData secondSpecialAttackFireData;
		public NewWeaponFireData secondSpecialAttackEnhancedFireData;
		/// <summary>
		/// Casting is blocked only while a rolling attack is spinning.
		/// </summary>
		public override bool CanCast
		{
				get
				{
						return !this.isNormalAttackRollingTurnedOn;
				}
		}

		/// <summary>
		/// MP cost of the special attack: a base of 5 reduced by a percentage stat and truncated
		/// toward zero.
		/// </summary>
		public int SpecialAttackCost
		{
				get
				{
						int baseCost = 5;
						// Example: a reduction stat of 30 gives 5 - 1.5 = 3.5, which the int cast
						// turns into 3; a stat of 120 goes negative and is clamped to 0 below.
						float cost = (float)baseCost - (float)baseCost * (this.Networkowner.unitAvatar.GetCustomStatUnsafe("SPECIALATTACKCOSTREDUCTION") / 100f);
						if (cost < 0f)
						{
								cost = 0f;
						}
						return (int)cost;
				}
		}

		[Header("Normal Attack : Rolling")]
		public bool isNormalAttackRolling;
		/// <summary>
		/// True while the spin is running; read by both server and clients in LateUpdate.
		/// </summary>
		[SyncVar]
		public bool isNormalAttackRollingTurnedOn;

		public bool NetworkisNormalAttackRollingTurnedOn
		{
			get => isNormalAttackRollingTurnedOn;
			[param: In]
			set => GeneratedSyncVarSetter(value, ref isNormalAttackRollingTurnedOn, 8uL, null);
		}

		/// <summary>
		/// Fraction of a swing left before the next rolling hit. It counts down on server and
		/// clients alike, and keeps its leftover value when rolling stops.
		/// </summary>
		private float normalAttackRollingTimeServerside;
		private float currentRollingRotationSpeedEachClient;
		public float rollingRotationSpeed = 720f;
		public bool rollingAttackRotationDirection;
		public NewWeaponFireData rollingFireData;
		[Header("Normal Attack : Rolling Protection")]
		public float rollingProtectionTime = 30f;
		/// <summary>
		/// Seconds left in the current rolling-protection period.
		/// </summary>
		private float currentRollingProtectionTime;
		/// <summary>
		/// True while a protection period is counting down; when false, the next server LateUpdate
		/// refills the shield budget.
		/// </summary>
		private bool isRollingProtectionCooldown;
		/// <summary>
		/// Whether the rolling shield is currently applied to the avatar, so it is removed exactly
		/// once.
		/// </summary>
		private bool isRollingProtectionActive;
		/// <summary>
		/// Shield budget for the current period, kept no higher than the avatar's shield as damage
		/// wears it down.
		/// </summary>
		private float remainingRollingProtectionShieldValue;
		[Header("Normal Attack : Crystal Explosion")]
		public bool isCrystalExplosion;
		[SyncVar]
		public bool canCrystalExplosion;

		public bool NetworkcanCrystalExplosion
		{
			get => canCrystalExplosion;
			[param: In]
			set => GeneratedSyncVarSetter(value, ref canCrystalExplosion, 16uL, null);
		}

		/// <summary>
		/// Set when a basic attack is created while the explosion is ready; the ready state is
		/// cleared when that attack ends or is cancelled.
		/// </summary>
		private bool crystalExplosionUsed;
		public NewWeaponFireData crystalExplosionFireData;
		[Header("Enhanced Dash Attack")]
		[SyncVar(hook = "OnLastDashCountChanged")]
		public sbyte lastDashCount;

		public sbyte NetworklastDashCount
		{
			get => lastDashCount;
			[param: In]
			set => GeneratedSyncVarSetter(value, ref lastDashCount, 32uL, OnLastDashCountChanged);
		}

		public GameObject[] dashAttackEnhancedObjects = new GameObject[0];
		public EventReference dashAttackEnhancedSoundEvent;
		public EventReference dashAttackEnhancedLimitSoundEvent;
		/// <summary>
		/// Mirror hook for lastDashCount. It shows only the indicator object matching the new count
		/// and plays a sound when the count rises.
		/// </summary>
		private void OnLastDashCountChanged(sbyte oldValue, sbyte newValue)
		{
				// Turn every indicator off first, so a count of 0 leaves none visible.
				foreach (GameObject enhancedObject in this.dashAttackEnhancedObjects)
				{
					if (enhancedObject)
					{
						enhancedObject.SetActive(false);
					}
				}
				if (this.dashAttackEnhancedObjects.Length != 0 && newValue > 0)
				{
					// Count n lights object n-1, clamped to the array, so counts beyond the array
					// keep the last object lit.
					GameObject item = this.dashAttackEnhancedObjects.SafeRandomAccess(newValue - 1, ArrayExtensions.ERandomAccessType.Clamp);
					if (item)
					{
						item.SetActive(true);
					}
					sbyte dashLimit = (sbyte)KeywordDatabase.GetConstValue("staffSpearT3DashLimit", true);
					// Sounds play only on an increase that stays within the limit. With a limit of
					// 3, 1→2 plays the normal sound, 2→3 plays the limit sound, and a reset to 0
					// plays nothing.
					if (this.Networkowner && this.Networkowner.unitAvatar && oldValue < newValue && newValue <= dashLimit)
					{
						if (newValue == dashLimit)
						{
							if (!this.dashAttackEnhancedLimitSoundEvent.IsNull)
							{
								RuntimeManager.PlayOneShot(this.dashAttackEnhancedLimitSoundEvent, this.Networkowner.transform.position);
							}
						}
						else if (!this.dashAttackEnhancedSoundEvent.IsNull)
						{
							RuntimeManager.PlayOneShot(this.dashAttackEnhancedSoundEvent, this.Networkowner.transform.position);
						}
					}
				}
		}
		[Header("Staff Extend")]
		public float extendPixelPerUnit = 0.1875f;
		/// <summary>
		/// Current extra length of the staff sprite, eased toward the STAFFEXTEND target on
		/// clients.
		/// </summary>
		public float currentStaffExtend;
		[SyncVar]
		public string changedSpecialAttackParameter = "";

		public string NetworkchangedSpecialAttackParameter
		{
			get => changedSpecialAttackParameter;
			[param: In]
			set => GeneratedSyncVarSetter(value, ref changedSpecialAttackParameter, 64uL, null);
		}

		[Header("Change Weapon Action (Special Attack)")]
		[SyncVar]
		public WeaponAddon overrideSpecialAttackAddon;

		public WeaponAddon NetworkoverrideSpecialAttackAddon
		{
			get => overrideSpecialAttackAddon;
			[param: In]
			set => GeneratedSyncVarSetter(value, ref overrideSpecialAttackAddon, 128uL, null);
		}

		[SyncVar]
		public string changedDashAttackParameter = "";

		public string NetworkchangedDashAttackParameter
		{
			get => changedDashAttackParameter;
			[param: In]
			set => GeneratedSyncVarSetter(value, ref changedDashAttackParameter, 256uL, null);
		}

		[Header("Change Weapon Action (Dash Attack)")]
		[SyncVar]
		public WeaponAddon overrideDashAttackAddon;

		public WeaponAddon NetworkoverrideDashAttackAddon
		{
			get => overrideDashAttackAddon;
			[param: In]
			set => GeneratedSyncVarSetter(value, ref overrideDashAttackAddon, 512uL, null);
		}

		[Header("Dash Attack Canceling")]
		public bool canDashAttackCanceling;
		[Header("Throwing Spear")]
		public Animator2D_Basic throwingSpearAnimator;
		/// <summary>
		/// Nonzero between the "THROWSTART" and "THROW" client messages; the throwing-spear
		/// animator's transitions read it.
		/// </summary>
		private int throwAnimationState;
		[Header("Multi Throwing Spear")]
		public NewWeaponFireData[] doubleBasicComboAttacks = new NewWeaponFireData[0];
		[Header("Big Throwing Spear")]
		public bool enableBigThrowingSpear;
		[SyncVar]
		public int currentBigThrowingSpearStack;

		public int NetworkcurrentBigThrowingSpearStack
		{
			get => currentBigThrowingSpearStack;
			[param: In]
			set => GeneratedSyncVarSetter(value, ref currentBigThrowingSpearStack, 1024uL, null);
		}

		public NewWeaponFireData bigThrowingSpearFireData;
		public UI_ThrowingSpearBigBar throwingSpearBigBarPrefab;
		private UI_ThrowingSpearBigBar throwingSpearBigBar;
		protected override void Awake()
		{
				base.Awake();
				// The stack bar is created only when the big spear is enabled and a prefab is set;
				// LateUpdate then updates it only for the locally owned owner.
				if (this.enableBigThrowingSpear && this.throwingSpearBigBarPrefab)
				{
						this.throwingSpearBigBar = UnityEngine.Object.Instantiate<UI_ThrowingSpearBigBar>(this.throwingSpearBigBarPrefab, base.transform);
				}
		}
		private void Start()
		{
				if (this.throwingSpearAnimator)
				{
						// IDLE goes to THROW_START when throwAnimationState becomes nonzero,
						// THROW_START goes to THROW when it returns to 0, and THROW returns to
						// IDLE unconditionally.
						List<FSMTransitionMetadata> transitions = new List<FSMTransitionMetadata>
						{
								new FSMTransitionMetadata("IDLE", "THROW_START", new FSMTransitionCriteria(() => this.throwAnimationState != 0), false),
								new FSMTransitionMetadata("THROW_START", "THROW", new FSMTransitionCriteria(() => this.throwAnimationState == 0), false),
								new FSMTransitionMetadata("THROW", "IDLE", new FSMTransitionCriteria(() => true), true)
						};
						this.throwingSpearAnimator.SetTransition(transitions);
				}
		}
		/// <summary>
		/// While a crystal explosion is ready, basic attacks spawn at the aimed point, lowered by
		/// the shoulder height, instead of at the weapon.
		/// </summary>
		public override Vector3 FirePosition(int idx)
		{
				if (this.canCrystalExplosion && this.Networkowner)
				{
						return this.Networkowner.aimedPositionClientside - new Vector3(0f, this.Networkowner.shoulder.Position.y, 0f);
				}
				return base.FirePosition(idx);
		}
		/// <summary>
		/// Dash attacks always use the base fire position, so a ready crystal explosion never moves
		/// them.
		/// </summary>
		public override Vector3 FirePosition_DashAttack(int idx)
		{
				return base.FirePosition(idx);
		}
		/// <summary>
		/// Per-weapon key that keeps this weapon's effect HUD entries apart from other weapons'.
		/// </summary>
		private string GetWeaponHUDID()
		{
				return string.Format("Weapon_{0}", this.entityId);
		}
		/// <summary>
		/// When the server stops, it drops the ready explosion, its HUD entry and any rolling
		/// shield, so none of them outlive the weapon.
		/// </summary>
		public override void OnStopServer()
		{
				base.OnStopServer();
				this.NetworkcanCrystalExplosion = false;
				if (this.Networkowner)
				{
						this.Networkowner.unitAvatar.DestroyEffectHUD(this.GetWeaponHUDID() + "_STAFF_CRYSTAL_EXPLOSION");
				}
				if (this.isRollingProtectionActive)
				{
						this.Networkowner.unitAvatar.RemoveShield("STAFF_ROLLING_PROTECTION");
						this.isRollingProtectionActive = false;
				}
		}
		private void LateUpdate()
		{
			if(base.isServer)
			{
				// Hold-to-attack: a new attack is triggered only when the owner is idle (swing
				// -1), no dash attack is buffered and the avatar can move.
				if (!this.isNormalAttackRolling && this.isAttackButtonDown && this.Networkowner.currentWeaponSwing == -1 && !this.Networkowner.allowedInputBufferName.Equals("DASHATTACK", StringComparison.OrdinalIgnoreCase) && this.Networkowner.unitAvatar.CanMove && this.Networkowner.unitAvatar.blockMoveByInput <= 0)
				{
						this.Networkowner.NetworkattackDirection = this.Networkowner.aimedPositionClientside - base.transform.position;
						// The combo is chosen in the same order as in AttackButtonDown:
						// guard-extend combo first, then crystal explosion, else 0.
						if (this.Networkowner.unitAvatar.GetCustomStatUnsafe("STAFFGUARDEXTEND") > 0)
						{
								int guardExtendCombo = KeywordDatabase.GetConstValue("staffGuardExtendCombo", true);
								this.Networkowner.SetAnimationInt(AnimHashContainer.Instance.FuryNumHash, guardExtendCombo);
						}
						else
						{
								if (this.canCrystalExplosion)
								{
										int crystalExplosionFuryNum = KeywordDatabase.GetConstValue("staffCrystalExplosionFuryNum", true);
										this.Networkowner.SetAnimationInt(AnimHashContainer.Instance.FuryNumHash, crystalExplosionFuryNum);
								}
								else
								{
										this.Networkowner.SetAnimationInt(AnimHashContainer.Instance.FuryNumHash, 0);
								}
						}
						this.Networkowner.SetAnimationTrigger(AnimHashContainer.Instance.AttackHash);
				}
				// Mirrors the rolling state into the animator every frame.
				this.Networkowner.SetAnimationBool(AnimHashContainer.Instance.RollingAttackHash, this.isNormalAttackRollingTurnedOn);
				// When a protection period expires, the next frame starts a new one. It reloads
				// the timer, refills the budget and removes any shield still applied.
				if (!this.isRollingProtectionCooldown)
				{
						this.isRollingProtectionCooldown = true;
						this.currentRollingProtectionTime = (float)KeywordDatabase.GetConstValue("staffRollingProtectionTime", true);
						// Budget = DamageReduction × STAFFROLLINGPROTECTION / 100; e.g. 40 × 50 /
						// 100 = 20 shield points per period.
						this.remainingRollingProtectionShieldValue = this.Networkowner.unitAvatar.GetCustomStatUnsafe(ECustomStat.DamageReduction.ToString().ToUpperInvariant()) * (this.Networkowner.unitAvatar.GetCustomStatUnsafe("STAFFROLLINGPROTECTION") / 100f);
						if (this.isRollingProtectionActive)
						{
								this.Networkowner.unitAvatar.RemoveShield("STAFF_ROLLING_PROTECTION");
								this.isRollingProtectionActive = false;
						}
				}
				else
				{
						this.currentRollingProtectionTime -= Time.deltaTime;
						if (this.currentRollingProtectionTime <= 0f)
						{
								this.isRollingProtectionCooldown = false;
						}
				}
				if (this.isNormalAttackRollingTurnedOn)
				{
						// The shield is added once per rolling stretch. The budget then follows
						// the avatar's shield downward, so a later roll in the same period re-adds
						// only what is left.
						if (this.remainingRollingProtectionShieldValue > 0f)
						{
								if (!this.isRollingProtectionActive)
								{
										this.Networkowner.unitAvatar.AddShield(this.remainingRollingProtectionShieldValue, "STAFF_ROLLING_PROTECTION");
										this.isRollingProtectionActive = true;
								}
								this.remainingRollingProtectionShieldValue = Mathf.Min(this.remainingRollingProtectionShieldValue, this.Networkowner.unitAvatar.Shield);
						}
				}
				else
				{
						// Stopping the roll removes the shield, but the remaining budget is kept
						// until the period refills.
						if (this.isRollingProtectionActive)
						{
								this.Networkowner.unitAvatar.RemoveShield("STAFF_ROLLING_PROTECTION");
								this.isRollingProtectionActive = false;
						}
				}
			}
				if (this.isNormalAttackRollingTurnedOn)
				{
						// Each frame consumes deltaTime / attackWeightPerSwing of a swing, sped up
						// by ATTACKSPEED percent. With dt 0.02, weight 0.5 and speed 50, the step
						// is 0.04 × 1.5 = 0.06, so a hit lands about every 17 frames.
						float rollStep = Time.deltaTime / this.attackWeightPerSwing;
						rollStep += rollStep * this.Networkowner.unitAvatar.GetCustomStatUnsafe("ATTACKSPEED") / 100f;
						this.normalAttackRollingTimeServerside -= rollStep;
						if (this.normalAttackRollingTimeServerside <= 0f)
						{
								// The first frame of a roll with a zero timer hits at once; after
								// that the timer is reset to a full swing.
								this.normalAttackRollingTimeServerside = 1f;
								if (base.isServer)
								{
									Vector3 fireDirection;
									// The rolling hit is fired toward the aim when
									// rollingAttackRotationDirection is set, otherwise straight
									// up.
									if (this.rollingAttackRotationDirection)
									{
										this.Networkowner.SetAttackDirection(this.Networkowner.aimedPositionClientside);
										fireDirection = this.Networkowner.attackDirection;
									}
									else
									{
										fireDirection = Vector3.up;
									}
									// The manual begin/end pair wraps the projectile so the
									// owner's attack state covers this single hit.
									this.Networkowner.BeginAttackAnimationFullyManual(0);
									this.Networkowner.OnBaisAttackSwing?.Invoke(0);
									this.CreateBasicAttackProjectileFullyManual(this.rollingFireData, 0, this.Networkowner.shoulder.swingPoint.position, fireDirection, null, 0f, 0,1f);
									this.Networkowner.EndAttackAnimationFullyManual();
								}
								if (base.isClient)
								{
									// Clients play the swing effect at a random roll angle,
									// independent of the server's projectile.
									this.CreateSwingFx(this.rollingFireData, true, new Vector3(0f, 0f, UnityEngine.Random.Range(-180f, 180f)));
								}
						}
				}
				if (base.isClient)
				{
						if (this.isNormalAttackRollingTurnedOn)
						{
								// Spin speed ramps at three times the target speed per second,
								// reaching 720°/s in about a third of a second; the negative angle
								// spins clockwise.
								this.currentRollingRotationSpeedEachClient = Mathf.MoveTowards(this.currentRollingRotationSpeedEachClient, (float)this.rollingRotationSpeed, Time.deltaTime * (float)this.rollingRotationSpeed * 3f);
								if (this.mainWeaponRenderer)
								{
										this.mainWeaponRenderer.transform.Rotate(0f, 0f, -this.currentRollingRotationSpeedEachClient * Time.deltaTime);
								}
						}
						else
						{
								this.currentRollingRotationSpeedEachClient = 0f;
								// localEulerAngles.z reads as 0..360, so the angle always unwinds
								// by decreasing; e.g. 350° takes about half a second at 720°/s.
								float weaponAngle = this.mainWeaponRenderer.transform.localEulerAngles.z;
								weaponAngle = Mathf.MoveTowards(weaponAngle, 0f, Time.deltaTime * 720f);
								this.mainWeaponRenderer.transform.localEulerAngles = new Vector3(0f, 0f, weaponAngle);
						}
						if (this.mainWeaponBody && this.mainWeaponBody.weaponStencilRenderer)
						{
								this.mainWeaponBody.weaponStencilRenderer.transform.localEulerAngles = this.mainWeaponRenderer.transform.localEulerAngles;
						}
						if (this.Networkowner && this.Networkowner.unitAvatar && this.mainWeaponBody && this.mainWeaponBody.bladeArea)
						{
								// Target extra length = STAFFEXTEND × extendPixelPerUnit; a stat
								// of 4 gives 0.75 units, reached at 10 units per second.
								float targetExtend = this.Networkowner.unitAvatar.GetCustomStatUnsafe("STAFFEXTEND") * this.extendPixelPerUnit;
								this.currentStaffExtend = Mathf.MoveTowards(this.currentStaffExtend, targetExtend, Time.deltaTime * 10f);
								// All three renderers take the blade area's width and its height
								// plus the extension, so they stay the same size.
								Vector2 size = this.mainWeaponBody.bladeArea.size;
								if (this.mainWeaponBody.weaponSpriteRenderer)
								{
										this.mainWeaponBody.weaponSpriteRenderer.size = new Vector3(size.x, size.y + this.currentStaffExtend);
								}
								if (this.mainWeaponBody.weaponStencilRenderer)
								{
										this.mainWeaponBody.weaponStencilRenderer.size = new Vector3(size.x, size.y + this.currentStaffExtend);
								}
								if (this.mainWeaponBody.bladeAddOnRenderer)
								{
										this.mainWeaponBody.bladeAddOnRenderer.size = new Vector3(size.x, size.y + this.currentStaffExtend);
								}
						}
						if (this.throwingSpearBigBar && this.Networkowner && this.Networkowner.isOwned)
						{
								this.throwingSpearBigBar.transform.position = this.Networkowner.transform.position;
								this.throwingSpearBigBar.currentStack = this.currentBigThrowingSpearStack;
						}
				}
		}
		/// <summary>
		/// Moves the guard and dash subscriptions from the previous controller to the new one, so
		/// reinitialising never leaves duplicate handlers.
		/// </summary>
		protected override void OnInitialized(WeaponControllerSimple controller)
		{
				if (this.staffController)
				{
						this.staffController.unitAvatar.OnGuardSucceeded -= new Action<DamageInstance, bool>(this.HandleGuard);
						this.staffController.unitAvatar.OnDashServerside -= new Action<Vector2, bool>(this.OnBeginDashServerside);
				}
				this.staffController = controller;
				if (this.staffController)
				{
						this.staffController.unitAvatar.OnGuardSucceeded += new Action<DamageInstance, bool>(this.HandleGuard);
						this.staffController.unitAvatar.OnDashServerside += new Action<Vector2, bool>(this.OnBeginDashServerside);
				}
				// The server also drops any leftover crystal-explosion HUD entry from earlier use.
				if (base.isServer && this.Networkowner && this.Networkowner.unitAvatar)
				{
						this.Networkowner.unitAvatar.DestroyEffectHUD(this.GetWeaponHUDID() + "_STAFF_CRYSTAL_EXPLOSION");
				}
		}

		/// <summary>
		/// Runs on every successful guard of the owner. A perfect guard arms the enhanced second
		/// swing, and any guard readies a crystal explosion when that option is on.
		/// </summary>
		private void HandleGuard(DamageInstance damage, bool perfectGuard)
		{
				if (perfectGuard)
				{
						this.isSecondSpecialAttackEnhanced = true;
				}
				if (this.isCrystalExplosion)
				{
						// The HUD entry is created only on the transition to ready, so repeated
						// guards don't stack entries.
						if (!this.canCrystalExplosion)
						{
								this.Networkowner.unitAvatar.CreateEffectHUD("STAFF_CRYSTAL_EXPLOSION", this.GetWeaponHUDID() + "_STAFF_CRYSTAL_EXPLOSION");
						}
						this.NetworkcanCrystalExplosion = true;
				}
		}

		/// <summary>
		/// Counts paid dashes while the dash-bonus stat is active, clamping at the keyword limit;
		/// e.g. with limit 3, a fourth dash sets 4 and then resets to 3.
		/// </summary>
		private void OnBeginDashServerside(Vector2 direction, bool isDashCostPaid)
		{
				if (isDashCostPaid && this.Networkowner.unitAvatar.GetCustomStatUnsafe("SPEARDASHATTACKBONUSBYLASTDASH") > 0)
				{
						this.NetworklastDashCount = (sbyte)(this.lastDashCount + 1);
						sbyte dashLimit = (sbyte)KeywordDatabase.GetConstValue("staffSpearT3DashLimit", true);
						if (this.lastDashCount > dashLimit)
						{
								this.NetworklastDashCount = dashLimit;
						}
				}
		}

		/// <summary>
		/// Cancelling resets the held button, rolling and guard, removes the rolling shield and
		/// consumes a crystal explosion only if an attack already used it.
		/// </summary>
		public override void CancelWeaponAction()
		{
				base.CancelWeaponAction();
				this.isAttackButtonDown = false;
				this.NetworkisNormalAttackRollingTurnedOn = false;
				if (this.Networkowner)
				{
						this.Networkowner.StopGuard();
				}
				if (this.isRollingProtectionActive)
				{
						this.Networkowner.unitAvatar.RemoveShield("STAFF_ROLLING_PROTECTION");
						this.isRollingProtectionActive = false;
				}
				if (this.crystalExplosionUsed)
				{
						this.NetworkcanCrystalExplosion = false;
						this.Networkowner.unitAvatar.DestroyEffectHUD(this.GetWeaponHUDID() + "_STAFF_CRYSTAL_EXPLOSION");
						this.crystalExplosionUsed = false;
				}
		}

		/// <summary>
		/// Chooses between a dash attack, a basic attack and starting the roll, depending on the
		/// rolling option, the owner's swing index and the buffered input.
		/// </summary>
		public override void AttackButtonDown(int dashAttack)
		{
				base.AttackButtonDown(dashAttack);
				this.isAttackButtonDown = true;
				if (!this.isNormalAttackRolling)
				{
						if (dashAttack > 0)
						{
								bool canDashAttack = false;
								// With canceling, a dash attack may start during any swing below
								// 10 (basic swings) as well as from idle; without it, only from
								// idle. A buffered "DASHATTACK" always allows it.
								if (this.canDashAttackCanceling)
								{
										canDashAttack = (this.Networkowner.currentWeaponSwing >= -1 && this.Networkowner.currentWeaponSwing < 10);
								}
								else
								{
										canDashAttack = (this.Networkowner.currentWeaponSwing == -1);
								}
								if (canDashAttack || this.Networkowner.allowedInputBufferName.Equals("DASHATTACK", StringComparison.OrdinalIgnoreCase))
								{
										this.Networkowner.SetAnimationTrigger(AnimHashContainer.Instance.DashAttackHash);
										return;
								}
						}
						// When the dash attack isn't allowed, execution falls through here. A
						// ready crystal explosion may also cut into a swing of 10 or above.
						if (this.Networkowner.currentWeaponSwing == -1 || this.Networkowner.allowedInputBufferName.Equals("ATTACK", StringComparison.OrdinalIgnoreCase) || (this.Networkowner.currentWeaponSwing >= 10 && this.canCrystalExplosion))
						{
								if (this.Networkowner.unitAvatar.GetCustomStatUnsafe("STAFFGUARDEXTEND") > 0)
								{
										int guardExtendCombo = KeywordDatabase.GetConstValue("staffGuardExtendCombo", true);
										this.Networkowner.SetAnimationInt(AnimHashContainer.Instance.FuryNumHash, guardExtendCombo);
								}
								else
								{
										if (this.canCrystalExplosion)
										{
												int crystalExplosionFuryNum = KeywordDatabase.GetConstValue("staffCrystalExplosionFuryNum", true);
												this.Networkowner.SetAnimationInt(AnimHashContainer.Instance.FuryNumHash, crystalExplosionFuryNum);
										}
										else
										{
												this.Networkowner.SetAnimationInt(AnimHashContainer.Instance.FuryNumHash, 0);
										}
								}
								this.Networkowner.SetAnimationTrigger(AnimHashContainer.Instance.AttackHash);
								return;
						}
				}
				else if (this.Networkowner.currentWeaponSwing == -1)
				{
						this.NetworkisNormalAttackRollingTurnedOn = true;
				}
		}

		/// <summary>
		/// Releasing stops repeated attacks and the spin without calling the base method.
		/// </summary>
		public override void AttackButtonUp()
		{
				this.isAttackButtonDown = false;
				this.NetworkisNormalAttackRollingTurnedOn = false;
		}

		public override bool CanSetAttackDirection()
		{
				// Attack direction is locked during swings of 10 and above, which this class
				// treats as special-attack swings.
				return this.Networkowner.currentWeaponSwing < 10;
		}

		public override bool CanSetSubAttackDirection()
		{
				return this.Networkowner.currentWeaponSwing < 10;
		}

		/// <summary>
		/// Starts the special attack after checking its resource. The big throwing spear takes
		/// precedence when enough stack is stored. Payment itself happens later in
		/// StartSpecialAttackAnimation.
		/// </summary>
		public override void SubAttackButtonDown()
		{
				base.SubAttackButtonDown();
				if (this.Networkowner.currentWeaponSwing >= 10)
				{
						return;
				}
				if (this.enableBigThrowingSpear)
				{
						int requiredStack = KeywordDatabase.GetConstValue("staffThrowingSpearBigRequiredStack", true);
						if (this.currentBigThrowingSpearStack >= requiredStack)
						{
							// Example: required stack 5 with 7 stored leaves 2, and the big spear
							// spawns within one unit of the weapon instead of the normal special.
							this.NetworkcurrentBigThrowingSpearStack = this.currentBigThrowingSpearStack - requiredStack;
							this.CreateSpecialAttackProjectileFullyManual(this.bigThrowingSpearFireData, base.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle, Vector2.zero, null, 0f, 0, 0, 0);
							return;
						}
				}
				// The flame spear only checks that the FLAMESWORD combo holds enough swords here;
				// the swords are spent when the animation starts.
				if (this.changedSpecialAttackParameter == "FLAMESPEAR")
				{
						bool hasEnoughFlameSwords = false;
						if (this.Networkowner.unitAvatar.Inventory)
						{
								ComboEffectBase comboEffectBase = this.Networkowner.unitAvatar.Inventory.FindComboEffect("FLAMESWORD");
								if (comboEffectBase)
								{
										ComboEffect_FlameSword comboEffect_FlameSword = comboEffectBase as ComboEffect_FlameSword;
										if (comboEffect_FlameSword != null && comboEffect_FlameSword.currentSword >= KeywordDatabase.GetConstValue("staffFlameSpearCost", true))
										{
												hasEnoughFlameSwords = true;
										}
								}
						}
						if (!hasEnoughFlameSwords)
						{
								// With no client connection the warning is spawned locally;
								// otherwise it is sent to the owning client with a TargetRpc.
								if (base.connectionToClient == null)
								{
										UIManager.Pool.Spawn<UI_DamageParticle>(this.Networkowner.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle).SetDamage("Low <sprite=\"Keyword\" name=FlameSword>!", new Color(0.7f, 0.25f, 0f));
										return;
								}
								this.TargetFlameSpearWarning(base.connectionToClient);
								return;
						}
				}
				else if (this.Networkowner.unitAvatar.MP < this.SpecialAttackCost)
				{
						if (base.connectionToClient == null)
						{
								UIManager.Pool.Spawn<UI_DamageParticle>(this.Networkowner.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle).SetDamage("Low MP!", Color.gray);
								return;
						}
						this.TargetMpWarning(base.connectionToClient);
						return;
				}
				// An override addon sets its own animator values; otherwise the special's variant
				// ints are zeroed.
				if (this.NetworkoverrideSpecialAttackAddon)
				{
						this.NetworkoverrideSpecialAttackAddon.SetAnimationParam();
				}
				else
				{
						this.Networkowner.SetAnimationInt(AnimHashContainer.Instance.ParryNumHash, 0);
						this.Networkowner.SetAnimationInt(AnimHashContainer.Instance.FuryNumHash, 0);
						this.Networkowner.SetAnimationInt(AnimHashContainer.Instance.SweepNumHash, 0);
				}
				// A pending attack trigger is cleared so it cannot fire after the sweep.
				this.Networkowner.ResetAnimationTrigger(AnimHashContainer.Instance.AttackHash);
				this.Networkowner.SetAnimationTrigger(AnimHashContainer.Instance.SweepHash);
				// Marks the cost as unpaid so the first special swing charges it exactly once.
				this.specialAttackCostPaid = false;
				this.NetworkisNormalAttackRollingTurnedOn = false;
		}

		public override void SubAttackButtonUp()
		{
		}

		[TargetRpc]
		private void TargetMpWarning(NetworkConnectionToClient conn)
		{
				UIManager.Pool.Spawn<UI_DamageParticle>(this.Networkowner.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle).SetDamage("Low MP!", Color.gray);
		}

		[TargetRpc]
		private void TargetFlameSpearWarning(NetworkConnectionToClient conn)
		{
				UIManager.Pool.Spawn<UI_DamageParticle>(this.Networkowner.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle).SetDamage("Low <sprite=\"Keyword\" name=FlameSword>!", new Color(0.7f, 0.25f, 0f));
		}

		public override void StartDashAttackAnimation(int idx)
		{
				base.StartDashAttackAnimation(idx);
				// With the dash-bonus stat, dash attacks also guard with the special-attack angle.
				if (this.Networkowner.unitAvatar.GetCustomStatUnsafe("SPEARDASHATTACKBONUSBYLASTDASH") > 0)
				{
						float guardAngle = this.specialAttackGuardAngle;
						this.Networkowner.StartGuardCustomAngle(guardAngle);
				}
		}

		/// <summary>
		/// Charges the special's cost once per press, either flame swords or MP, and starts a
		/// directional guard on swing 10.
		/// </summary>
		public override void StartSpecialAttackAnimation(int idx)
		{
				base.StartSpecialAttackAnimation(idx);
				// A perfect guard after this point sets the flag again, and GetSpecialAttack and
				// OnSpecialAttackCreated read it for this swing.
				this.isSecondSpecialAttackEnhanced = false;
				if (!this.specialAttackCostPaid)
				{
						if (this.changedSpecialAttackParameter == "FLAMESPEAR")
						{
								int flameSpearCost = KeywordDatabase.GetConstValue("staffFlameSpearCost", true);
								if (this.Networkowner.unitAvatar.Inventory)
								{
										ComboEffectBase comboEffectBase = this.Networkowner.unitAvatar.Inventory.FindComboEffect("FLAMESWORD");
										if (comboEffectBase)
										{
												ComboEffect_FlameSword comboEffect_FlameSword = comboEffectBase as ComboEffect_FlameSword;
												// The cost is marked paid only when the FLAMESWORD
												// combo effect is found and is a
												// ComboEffect_FlameSword.
												if (comboEffect_FlameSword != null)
												{
														comboEffect_FlameSword.UseSword(flameSpearCost);
														this.specialAttackCostPaid = true;
												}
										}
								}
						}
						else
						{
								int specialAttackCost = this.SpecialAttackCost;
								this.Networkowner.unitAvatar.UseMp(specialAttackCost);
								this.Networkowner.SetMpConsumedAttackTriggerFromAnimationValue(specialAttackCost);
								this.specialAttackCostPaid = true;
						}
				}
				// Swing 10 guards over specialAttackGuardAngle (200° by default), widened to a
				// full circle by STAFFALLGUARD once MaxMp reaches the keyword threshold.
				if (idx == 10)
				{
						float guardAngle = this.specialAttackGuardAngle;
						if (this.Networkowner.unitAvatar.GetCustomStatUnsafe("STAFFALLGUARD") > 0 && this.Networkowner.unitAvatar.MaxMp >= KeywordDatabase.GetConstValue("staffSpecialGuardBonusMpThreshold", true))
						{
								guardAngle = 360f;
						}
						this.Networkowner.StartGuardCustomAngle(guardAngle);
				}
				this.Networkowner.ResetAnimationTrigger(AnimHashContainer.Instance.AttackHash);
		}

		protected override void OnDashAttackCreated(int idx, ProjectileBase projectile)
		{
				base.OnDashAttackCreated(idx, projectile);
				// Bonus = dash count × stat percent; e.g. 3 dashes at 10% multiplies the damage
				// ratio by 1.3. The count is then cleared, so only the first dash projectile gets
				// it.
				if (this.lastDashCount > 0)
				{
						int bonusPercent = (int)this.lastDashCount * this.Networkowner.unitAvatar.GetCustomStatUnsafe("SPEARDASHATTACKBONUSBYLASTDASH");
						float damageRatioScale = 1f + (float)bonusPercent / 100f;
						projectile.defaultDamageRatio *= damageRatioScale;
						this.NetworklastDashCount = 0;
				}
		}

		protected override void OnSpecialAttackCreated(int idx, ProjectileBase projectile)
		{
				base.OnSpecialAttackCreated(idx, projectile);
				// Only melee projectiles get the hook that reports props destroyed by the enhanced
				// riposte.
				if (this.isSecondSpecialAttackEnhanced)
				{
						MeleeCollision meleeCollision = projectile as MeleeCollision;
						if (meleeCollision != null)
						{
								meleeCollision.AddAttackEvent(new Action<CombatBehaviour, DamageInstance, ProjectileBase>(this.OnAttack_SecondSpecialAttackEnhanced));
						}
				}
		}

		/// <summary>
		/// Fires the prop-destroy battle callback once the struck prop reports it is broken.
		/// </summary>
		private void OnAttack_SecondSpecialAttackEnhanced(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
		{
				BreakableProp breakableProp = victim as BreakableProp;
				if (breakableProp != null && breakableProp.IsBroken && this.Networkowner && this.Networkowner.unitAvatar)
				{
						this.Networkowner.unitAvatar.SendUniversalBattleCallback("DESTORY_PROP_STAFFRIPOSTE", 1, null);
				}
		}

		/// <summary>
		/// Ends the guard started by special or dash swings and consumes a crystal explosion used
		/// by this attack.
		/// </summary>
		public override void EndAttackAnimation()
		{
				base.EndAttackAnimation();
				this.Networkowner.StopGuard();
				if (this.crystalExplosionUsed)
				{
						this.NetworkcanCrystalExplosion = false;
						this.Networkowner.unitAvatar.DestroyEffectHUD(this.GetWeaponHUDID() + "_STAFF_CRYSTAL_EXPLOSION");
						this.crystalExplosionUsed = false;
				}
		}

		/// <summary>
		/// Priority: rolling data, then crystal explosion, then the "DOUBLE" throw variant, then
		/// the base attack.
		/// </summary>
		public override NewWeaponFireData GetBasicAttack(int idx, string parameter)
		{
				if (this.isNormalAttackRollingTurnedOn)
				{
						return this.rollingFireData;
				}
				if (this.canCrystalExplosion)
				{
						return this.crystalExplosionFireData;
				}
				if (parameter == "DOUBLE" && this.doubleBasicComboAttacks.Length != 0)
				{
						// The swing index is clamped to the double-throw array, so extra combo
						// steps reuse its last entry.
						return this.doubleBasicComboAttacks.SafeRandomAccess(idx, ArrayExtensions.ERandomAccessType.Clamp);
				}
				return base.GetBasicAttack(idx, parameter);
		}

		public override string GetBasicAttackParameter(int idx)
		{
				if (this.Networkowner)
				{
						// Chance in percent = STAFFMULTITHROWINGSPEARDOUBLE × Evasion / 100; a
						// stat of 50 with 40 evasion gives a 20% roll.
						float doubleChance = (float)this.Networkowner.unitAvatar.GetCustomStatUnsafe("STAFFMULTITHROWINGSPEARDOUBLE") * (this.Networkowner.unitAvatar.GetCustomStat(ECustomStat.Evasion, false) / 100f);
						if (UnityEngine.Random.Range(0f, 100f) < doubleChance)
						{
								return "DOUBLE";
						}
				}
				return base.GetBasicAttackParameter(idx);
		}

		public override NewWeaponFireData GetSpecialAttack(int idx)
		{
				// An addon's fire data wins only when it returns something; a null result falls
				// back to the staff's own swings.
				if (this.NetworkoverrideSpecialAttackAddon)
				{
						NewWeaponFireData fireData = this.NetworkoverrideSpecialAttackAddon.GetFireData("SPECIALATTACK", idx);
						if (fireData != null)
						{
								return fireData;
						}
				}
				// Swing 10 is the second swing, and it switches to the enhanced data after a
				// perfect guard.
				if (idx == 10)
				{
						if (!this.isSecondSpecialAttackEnhanced)
						{
								return this.secondSpecialAttackFireData;
						}
						return this.secondSpecialAttackEnhancedFireData;
				}
				else
				{
						return base.GetSpecialAttack(idx);
				}
		}

		public override NewWeaponFireData GetDashAttack(int idx)
		{
				// With a dash addon set, its data is returned without falling back to the base
				// dash attack.
				if (this.NetworkoverrideDashAttackAddon)
				{
						return this.NetworkoverrideDashAttackAddon.GetFireData("DASHATTACK", idx);
				}
				return base.GetDashAttack(idx);
		}

		protected override void OnAttack_Basic(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
		{
				base.OnAttack_Basic(victim, damage, projectile);
				if (this.enableBigThrowingSpear)
				{
						UnitAvatar unitAvatar = victim as UnitAvatar;
						// Only hits on unit avatars add to the stack.
						if (!(unitAvatar is UnitAvatar))
						{
							return;
						}
						this.NetworkcurrentBigThrowingSpearStack = this.currentBigThrowingSpearStack + 1;
						// The stack is capped at twice the required amount; with 5 required it
						// stops at 10.
						int maxStack = KeywordDatabase.GetConstValue("staffThrowingSpearBigRequiredStack", true) * 2;
						if (this.currentBigThrowingSpearStack >= maxStack)
						{
								this.NetworkcurrentBigThrowingSpearStack = maxStack;
								return;
						}
				}
		}

		protected override void OnAttack_Dash(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
		{
				base.OnAttack_Dash(victim, damage, projectile);
				if (this.NetworkoverrideDashAttackAddon)
				{
						UnitAvatar unitAvatar = victim as UnitAvatar;
						// Cloud-bottle dashes apply the dark cloud only to living unit avatars,
						// using the keyword damage percent.
						if (unitAvatar != null && unitAvatar && !unitAvatar.IsDead && this.changedDashAttackParameter == "CLOUDBOTTLE")
						{
								ComboEffectBase comboEffectBase = this.Networkowner.unitAvatar.Inventory.FindComboEffect("DARKCLOUD");
								if (comboEffectBase != null)
								{
										ComboEffect_DarkCloud comboEffect_DarkCloud = comboEffectBase as ComboEffect_DarkCloud;
										if (comboEffect_DarkCloud != null)
										{
												comboEffect_DarkCloud.UseCloudToTarget(unitAvatar, KeywordDatabase.GetConstValue("throwCloudBottleDamagePercent", true));
										}
								}
						}
				}
		}

		protected override void BasicAttackCreated(int idx, ProjectileBase projectile)
		{
				base.BasicAttackCreated(idx, projectile);
				// Marks the explosion as used, so it is cleared when this attack ends, and adds
				// the avatar's special-attack damage bonus to the projectile.
				if (this.Networkowner && this.canCrystalExplosion)
				{
						this.crystalExplosionUsed = true;
						projectile.additionalDamagePercent += this.Networkowner.unitAvatar.GetCustomStat(ECustomStat.SpecialAttackDamageBonus);
				}
		}

		public override void ChangeWeaponActionFromServer(string actionName, WeaponAddon addon, string newActionParameter)
		{
				base.ChangeWeaponActionFromServer(actionName, addon, newActionParameter);
				// Action names match case-insensitively; each action keeps its addon and parameter
				// together so both change at once.
				if (actionName.ToUpper() == "SPECIALATTACK")
				{
						this.NetworkoverrideSpecialAttackAddon = addon;
						this.NetworkchangedSpecialAttackParameter = newActionParameter;
						return;
				}
				if (actionName.ToUpper() == "DASHATTACK")
				{
						this.NetworkoverrideDashAttackAddon = addon;
						this.NetworkchangedDashAttackParameter = newActionParameter;
				}
		}

		public override void ResetWeaponActionFromServer(string actionName)
		{
				base.ResetWeaponActionFromServer(actionName);
				// Resetting clears the addon to null and the parameter to an empty string for the
				// named action.
				if (actionName.ToUpper() == "SPECIALATTACK")
				{
						this.NetworkoverrideSpecialAttackAddon = null;
						this.NetworkchangedSpecialAttackParameter = "";
						return;
				}
				if (actionName.ToUpper() == "DASHATTACK")
				{
						this.NetworkoverrideDashAttackAddon = null;
						this.NetworkchangedDashAttackParameter = "";
				}
		}

		protected override void OnClientsideReceivedMessage(string message)
		{
				base.OnClientsideReceivedMessage(message);
				// Client messages drive throwAnimationState for the throwing-spear animator set up
				// in Start; case is ignored.
				if (message.ToUpper() == "THROWSTART")
				{
						this.throwAnimationState = 1;
						return;
				}
				if (message.ToUpper() == "THROW")
				{
						this.throwAnimationState = 0;
				}
		}
}
