/*
 * Collects this unit's presentation and combat-state glue: speech bubble factories, a battle-entry
 * counter, effect-HUD calls sent to the owning client, guard and sub-shield handling, and the
 * visual effects that follow synced values. The public entry points StartBattle, StopBattle and
 * ReceivePotionDrinkEvent run their Local variant directly on the server and send a Cmd otherwise.
 * The Hook methods take old and new values and create or destroy effects, the guard range UI, the
 * faction stencil color and the ally mark. Several effects share curStencilColor and
 * stencilSolidColor, so the faction hook and UpdateFollowerTransparency overwrite each other's
 * result depending on call order.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;

public partial class UnitAvatar : CombatBehaviour, IRandomID
{
	/// <summary>
	/// The Unity bool conversion makes this false both when currentSaying was never set and when
	/// its object was destroyed.
	/// </summary>
	public bool IsSpeechBubbleSpawned()
	{
		if ((bool)currentSaying)
		{
			return currentSaying.IsSpawned;
		}
		return false;
	}

	/// <summary>
	/// Spawns a pooled bubble of the subclass chosen by type at the speaker's current position,
	/// then binds the speaker transform. A type value with no case leaves speechBubble null, and
	/// the Initialize call below then throws.
	/// </summary>
	public static UI_SpeechBubble CreateSpeechBubble(ESpeechBubbleType type, Transform transform, float height, string name, string context, bool showName = true, float time = 2.5f, bool hasPoint = true)
	{
		UI_SpeechBubble speechBubble = null;
		switch (type)
		{
		case ESpeechBubbleType.Normal:
			speechBubble = UIManager.Pool.Spawn<UI_SpeechBubble>(transform.position);
			break;
		case ESpeechBubbleType.Tree:
			speechBubble = UIManager.Pool.Spawn<UI_SpeechBubble_Tree>(transform.position);
			break;
		case ESpeechBubbleType.Askard:
			speechBubble = UIManager.Pool.Spawn<UI_SpeechBubble_Askard>(transform.position);
			break;
		case ESpeechBubbleType.QliphothRabbit:
			speechBubble = UIManager.Pool.Spawn<UI_SpeechBubble_QliphothRabbit>(transform.position);
			break;
		case ESpeechBubbleType.QliphothTree:
			speechBubble = UIManager.Pool.Spawn<UI_SpeechBubble_QliphothTree>(transform.position);
			break;
		}
		// With showName false the bubble gets an empty name string instead of the speaker name.
		speechBubble.Initialize(height, showName ? name : "", context, time, hasPoint);
		speechBubble.speaker = transform;
		return speechBubble;
	}

	/// <summary>
	/// Same subtype selection as the transform overload, but the bubble is placed at a fixed point
	/// and no speaker is assigned.
	/// </summary>
	public static UI_SpeechBubble CreateSpeechBubbleCustomPosition(Vector3 position, ESpeechBubbleType type, float height, string name, string context, bool showName = true, float time = 2.5f, bool hasPoint = true)
	{
		UI_SpeechBubble speechBubble = null;
		switch (type)
		{
		case ESpeechBubbleType.Normal:
			speechBubble = UIManager.Pool.Spawn<UI_SpeechBubble>(position);
			break;
		case ESpeechBubbleType.Tree:
			speechBubble = UIManager.Pool.Spawn<UI_SpeechBubble_Tree>(position);
			break;
		case ESpeechBubbleType.Askard:
			speechBubble = UIManager.Pool.Spawn<UI_SpeechBubble_Askard>(position);
			break;
		case ESpeechBubbleType.QliphothRabbit:
			speechBubble = UIManager.Pool.Spawn<UI_SpeechBubble_QliphothRabbit>(position);
			break;
		case ESpeechBubbleType.QliphothTree:
			speechBubble = UIManager.Pool.Spawn<UI_SpeechBubble_QliphothTree>(position);
			break;
		}
		speechBubble.Initialize(height, showName ? name : "", context, time, hasPoint);
		return speechBubble;
	}

	public static UI_SpeechBubble CreateSpeechBubble(ESpeechBubbleType type, Transform transform, TopdownActorRenderingMetadata topdownActor, string name, string context, bool showName = true, float time = 2.5f, bool hasPoint = true)
	{
		// Height is the actor's YPos plus its sprite height, e.g. YPos 0.5 and size.y 1.2 give
		// 1.7, placing the bubble above the actor's head.
		UI_SpeechBubble speechBubble = CreateSpeechBubble(type, transform, topdownActor.YPos + topdownActor.size.y, name, context, showName, time, hasPoint);
		speechBubble.SetTopdownActor(topdownActor);
		return speechBubble;
	}

	public static UI_SpeechBubble CreateSpeechBubbleCustomCanvas(ESpeechBubbleType type, Transform transform, float height, string name, string context, bool showName = true, float time = 2.5f, bool hasPoint = true)
	{
		// This variant does not use the pool: it loads the prefab from Resources and instantiates
		// a new copy on every call, then roots it in the UIRoot found among its parents.
		UI_SpeechBubble speechBubble = UnityEngine.Object.Instantiate<GameObject>(Resources.Load<GameObject>("UICommon/SpeechBubbleCustomCanvas"), transform.position, Quaternion.identity).GetComponent<UI_SpeechBubble>();
		speechBubble.SetRoot(speechBubble.GetComponentInParent<UIRoot>());
		speechBubble.Initialize(height, showName ? name : "", context, time, hasPoint);
		speechBubble.speaker = transform;
		return speechBubble;
	}

	public void StartBattle()
	{
		if (base.isServer)
		{
			LocalStartBattle();
		}
		else
		{
			CmdStartBattle();
		}
	}

	/// <summary>
	/// isInBattle is a nesting counter rather than a flag: OnStartBattle fires only on the 0 to 1
	/// step. Each StartBattle therefore needs a matching StopBattle, e.g. two starts give 2 and one
	/// stop leaves 1 with no stop event.
	/// </summary>
	[Server]
	private void LocalStartBattle()
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning((object)"[Server] function 'System.Void UnitAvatar::LocalStartBattle()' called when server was not active");
			return;
		}
		if (isInBattle == 0)
		{
			this.OnStartBattle?.Invoke();
		}
		// The sum is cast to sbyte, so the counter wraps past 127.
		NetworkisInBattle = (sbyte)(isInBattle + 1);
	}

	public void StopBattle()
	{
		if (base.isServer)
		{
			LocalStopBattle();
		}
		else
		{
			CmdStopBattle();
		}
	}

	/// <summary>
	/// The counter is decremented before the check, so OnStopBattle fires on the 1 to 0 step. A
	/// stop without a prior start takes the counter to -1 and raises no event.
	/// </summary>
	[Server]
	private void LocalStopBattle()
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning((object)"[Server] function 'System.Void UnitAvatar::LocalStopBattle()' called when server was not active");
			return;
		}
		NetworkisInBattle = (sbyte)(isInBattle - 1);
		if (isInBattle == 0)
		{
			this.OnStopBattle?.Invoke();
		}
	}

	public void ClearGame()
	{
		// The count is raised before the event, so handlers already see the new ClearCount.
		ClearCount++;
		this.OnGameCleared?.Invoke();
	}

	private void OnBeginFalling()
	{
		if (base.isServer)
		{
			// The server path passes 999f as an extra argument that the client command does not
			// send.
			StartHitFeedback(10, 0f, 999f);
		}
		else
		{
			CmdStartHitFeedback(10, 0f);
		}
	}

	/// <summary>
	/// Units with no client connection are skipped. When the server itself owns the object, the
	/// event is raised locally. Otherwise a target call goes to the owning client. The four methods
	/// below follow the same routing for value, fill amount, flash and destroy.
	/// </summary>
	[Server]
	public void CreateEffectHUD(string entityID, string effectName)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning((object)"[Server] function 'System.Void UnitAvatar::CreateEffectHUD(System.String,System.String)' called when server was not active");
		}
		else if (!(base.connectionToClient == null))
		{
			if (base.isOwned)
			{
				this.OnEffectHUDCreated?.Invoke(entityID, effectName);
			}
			else
			{
				TargetCreateEffectHUD(base.connectionToClient, entityID, effectName);
			}
		}
	}

	[Server]
	public void SetEffectHUDValue(string effectName, string value)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning((object)"[Server] function 'System.Void UnitAvatar::SetEffectHUDValue(System.String,System.String)' called when server was not active");
		}
		else if (!(base.connectionToClient == null))
		{
			if (base.isOwned)
			{
				this.OnEffectHUDSetValue?.Invoke(effectName, value);
			}
			else
			{
				TargetSetEffectHUDValue(base.connectionToClient, effectName, value);
			}
		}
	}

	[Server]
	public void SetEffectHUDFillAmount(string effectName, float fillAmount)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning((object)"[Server] function 'System.Void UnitAvatar::SetEffectHUDFillAmount(System.String,System.Single)' called when server was not active");
		}
		else if (!(base.connectionToClient == null))
		{
			if (base.isOwned)
			{
				this.OnEffectHUDSetFillAmount?.Invoke(effectName, fillAmount);
			}
			else
			{
				TargetSetEffectHUDFillAmount(base.connectionToClient, effectName, fillAmount);
			}
		}
	}

	[Server]
	public void SetEffectHUDFlash(string effectName)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning((object)"[Server] function 'System.Void UnitAvatar::SetEffectHUDFlash(System.String)' called when server was not active");
		}
		else if (!(base.connectionToClient == null))
		{
			if (base.isOwned)
			{
				this.OnEffectHUDFlash?.Invoke(effectName);
			}
			else
			{
				TargetSetEffectHUDFlash(base.connectionToClient, effectName);
			}
		}
	}

	[Server]
	public void DestroyEffectHUD(string effectName)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning((object)"[Server] function 'System.Void UnitAvatar::DestroyEffectHUD(System.String)' called when server was not active");
		}
		else if (!(base.connectionToClient == null))
		{
			if (base.isOwned)
			{
				this.OnEffectHUDDestroyed?.Invoke(effectName);
			}
			else
			{
				TargetDestroyEffectHUD(base.connectionToClient, effectName);
			}
		}
	}

	public int GetDungeonEnvironment(string id)
	{
		// Ids missing from dungeonEnvironment read as 0.
		return DungeonManager.Instance.dungeonEnvironment.GetValueOrDefault(id, 0);
	}

	/// <summary>
	/// Any custom aim offset is cleared before the other checks, even when the guard then fails to
	/// activate. A unit with isAvailableGuard false returns before that reset.
	/// </summary>
	public void ActivateGuard(float angle = 190f, bool enablePerfectGuard = true, float latency = 0f, bool ignoreExternalPower = false)
	{
		if (!isAvailableGuard)
		{
			return;
		}
		InactivateGuardCustomAim();
		// Activation needs a living unit with MP or the INFINITYMP stat. The isGuardEnabled check
		// means a repeated call neither changes the angle nor restarts guardStartTimer.
		if (!IsDead && (GetCustomStatUnsafe("INFINITYMP") > 0 || mp > 0) && !isGuardEnabled)
		{
			// GuardAngleBonus is a percentage of the base angle, e.g. 190 with a 20 bonus gives
			// 190 + 38 = 228 degrees.
			NetworkguardAngle = angle + angle * GetCustomStat(ECustomStat.GuardAngleBonus) / 100f;
			isPerfectGuardAvailable = enablePerfectGuard;
			perfectGuardLatencyBonus = latency;
			ignoreExternalPowerOnGuard = ignoreExternalPower;
			NetworkisGuardEnabled = true;
			guardStartTimer = 0f;
		}
	}

	public void InactivateGuard()
	{
		if (isGuardEnabled)
		{
			NetworkisGuardEnabled = false;
		}
	}

	/// <summary>
	/// True spawns a pooled range indicator tied to this unit. False despawns it and nulls the
	/// reference, which turns SetGuardAngleUICustomSprite into a no-op.
	/// </summary>
	private void HookGuardEnabledValue(bool oldValue, bool newValue)
	{
		if (newValue)
		{
			guardAngleUI = UIManager.Pool.Spawn<UI_ShieldDefenseRange>(base.transform.position);
			guardAngleUI.Initialize(this);
		}
		else if ((bool)guardAngleUI)
		{
			guardAngleUI.Despawn();
			guardAngleUI = null;
		}
	}

	public void SetGuardAngleUICustomSprite(Sprite sprite)
	{
		if ((bool)guardAngleUI)
		{
			guardAngleUI.SetCustomSprite(sprite);
		}
	}

	/// <summary>
	/// The offset stays until InactivateGuardCustomAim or the next ActivateGuard resets it to 0.
	/// </summary>
	public void ActivateGuardCustomAim(float angle)
	{
		NetworkguardAngleOffset = angle;
	}

	public void InactivateGuardCustomAim()
	{
		NetworkguardAngleOffset = 0f;
	}

	/// <summary>
	/// Null, destroyed and duplicate shields are ignored. On each add, every shield is moved onto a
	/// circle of radius 1.5 times the actor width. Slot i sits at BaseAimRotationSpeed / count * i
	/// + subShieldTurnAngle, e.g. 360, 3 shields and a turn angle of 0 give 0, 120 and 240.
	/// </summary>
	public void AddSubShield(UnitSubShield subShield)
	{
		if ((bool)subShield && !subShieldList.Contains(subShield))
		{
			subShieldList.Add(subShield);
			for (int i = 0; i < subShieldList.Count; i++)
			{
				Vector3 position = base.transform.position + BratavexUtility.GetVector3FromAngle(BaseAimRotationSpeed / subShieldList.Count * i + subShieldTurnAngle) * (TopdownActor.size.x * 1.5f);
				subShieldList[i].transform.position = position;
			}
			this.OnAddSubShield?.Invoke(subShield);
		}
	}

	/// <summary>
	/// Removal does not re-space the remaining shields; their positions stay until the next
	/// AddSubShield.
	/// </summary>
	public void RemoveSubShield(UnitSubShield subShield)
	{
		if ((bool)subShield && subShieldList.Contains(subShield))
		{
			subShieldList.Remove(subShield);
			this.OnRemoveSubShield?.Invoke(subShield);
		}
	}

	public virtual Vector2 GetGuardDirection()
	{
		// The vector is not normalized; its length is the distance to the looking position.
		return CurrentLookingPosition - (Vector2)base.transform.position;
	}

	public void ReceivePotionDrinkEvent(PotionEffect potion)
	{
		if (base.isServer)
		{
			LocalReceivePotionDrinkEvent(potion);
		}
		else
		{
			CmdReceivePotionDrinkEvent(potion);
		}
	}

	[Server]
	private void LocalReceivePotionDrinkEvent(PotionEffect potion)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning((object)"[Server] function 'System.Void UnitAvatar::LocalReceivePotionDrinkEvent(PotionEffect)' called when server was not active");
		}
		else
		{
			this.OnDrinkPotion?.Invoke(potion);
		}
	}

	public void SetCustomMoveFx(GameObject fxPrefab)
	{
		customMoveFxPrefab = fxPrefab;
	}

	/// <summary>
	/// A custom prefab is returned only when a base moveFxPrefab exists. Without one the result is
	/// null even if a custom prefab was set.
	/// </summary>
	private GameObject GetMoveFxPrefab()
	{
		if (!moveFxPrefab)
		{
			return null;
		}
		if ((bool)customMoveFxPrefab)
		{
			return customMoveFxPrefab;
		}
		return moveFxPrefab;
	}

	public void SetCustomRunFx(GameObject[] fxPrefabs)
	{
		customRunningFxByDirection = fxPrefabs;
	}

	/// <summary>
	/// A non-null custom array wins even when it is empty.
	/// </summary>
	private GameObject[] GetRunningFxPrefab()
	{
		if (customRunningFxByDirection != null)
		{
			return customRunningFxByDirection;
		}
		return runningFxByDirection;
	}

	/// <summary>
	/// Any positive maximum creates the effect and zero or less removes it. Creation does nothing
	/// while an instance already exists.
	/// </summary>
	private void HookMaxSuperArmorValue(float oldValue, float newValue)
	{
		if (newValue > 0f)
		{
			CreateSuperArmorFx();
		}
		else
		{
			DestroySuperArmorFx();
		}
	}

	/// <summary>
	/// Parry and counter invincibility share one effect, which stays while either counter is above
	/// zero. This hook and the counter hook below check each other's value before destroying it.
	/// </summary>
	private void HookParryInvincibleValue(sbyte oldValue, sbyte newValue)
	{
		if (newValue > 0 || isCounterInvincibleApplied > 0)
		{
			CreateParryFx();
		}
		else
		{
			DestroyParryFx();
		}
	}

	private void HookCounterInvincibleValue(sbyte oldValue, sbyte newValue)
	{
		if (newValue > 0 || parryInvincibleApplied > 0)
		{
			CreateParryFx();
		}
		else
		{
			DestroyParryFx();
		}
	}

	private void HookLeaderValue(UnitAvatar oldValue, UnitAvatar newValue)
	{
		SetTransparencyRenderMode(newValue);
	}

	/// <summary>
	/// A PlayerAvatar leader gives owner index 1 when it is locally owned and 0 otherwise. Any
	/// other or missing leader gives -1, which UpdateFollowerTransparency handles with full
	/// opacity. Exceptions are logged and not rethrown.
	/// </summary>
	public void SetTransparencyRenderMode(UnitAvatar newValue)
	{
		try
		{
			if ((bool)newValue && newValue is PlayerAvatar playerAvatar)
			{
				isTransparencyRenderModeTurnedOn = true;
				if (!playerAvatar.isOwned)
				{
					transparencyRenderModeOwnerIndex = 0;
				}
				else
				{
					transparencyRenderModeOwnerIndex = 1;
				}
			}
			else
			{
				isTransparencyRenderModeTurnedOn = false;
				transparencyRenderModeOwnerIndex = -1;
			}
			UpdateFollowerTransparency(transparencyRenderModeOwnerIndex);
		}
		catch (Exception ex)
		{
			Debug.LogError((object)$"HookLeaderValue Error : {ex}");
		}
	}

	/// <summary>
	/// Without a stencil renderer, or when this unit is the observer, the method returns before
	/// UpdateAllyMark runs.
	/// </summary>
	private void HookFactionValue(string oldValue, string newValue)
	{
		if ((UnityEngine.Object)stencilSolidColor == null)
		{
			Debug.LogWarning((object)(base.name + " : Stencil Solid Color is null"));
			return;
		}
		if ((bool)GameCamera.Instance && (bool)GameCamera.Instance.Observer)
		{
			UnitAvatar observer = GameCamera.Instance.Observer;
			if (observer != null)
			{
				if (observer == this)
				{
					return;
				}
				long observerLayer = RuntimeFactionManager.Instance.FindFactionLayer(observer.faction);
				// The new faction's hostile layers and the observer's faction layer are bitmasks,
				// e.g. 0b0110 & 0b0100 is nonzero and picks the enemy color.
				if ((CalculateHostileFactionLayers(newValue) & observerLayer) != 0)
				{
					curStencilColor = stencilEnemyColor;
				}
				else
				{
					curStencilColor = stencilAllyColor;
				}
				stencilSolidColor.color = curStencilColor;
			}
		}
		UpdateAllyMark();
	}

	/// <summary>
	/// Units in the observer's own faction are left untouched, so an existing mark is neither
	/// created nor removed. A relation at or above RelationValueCannotAttack creates the mark, and
	/// anything lower removes it.
	/// </summary>
	private void UpdateAllyMark()
	{
		if (!GameCamera.Instance || !GameCamera.Instance.Observer)
		{
			return;
		}
		UnitAvatar observer = GameCamera.Instance.Observer;
		if (observer != null && observer.faction != faction)
		{
			if (RuntimeFactionManager.Instance.GetRelationValue(observer.faction, faction) >= RelationValueCannotAttack)
			{
				CreateAllyMark();
			}
			else
			{
				DestroyAllyMark();
			}
		}
	}

	private void CreateAllyMark()
	{
		// At most one mark exists. It is parented to this unit, so it moves with the unit and is
		// destroyed with it.
		if (AllowAllyMark && !allyMarkInstance)
		{
			allyMarkInstance = UnityEngine.Object.Instantiate(CombatManager.Instance.allyMarkPrefab, base.transform);
			allyMarkInstance.GetComponent<AllyMark>().target = this;
		}
	}

	private void DestroyAllyMark()
	{
		if ((bool)allyMarkInstance)
		{
			UnityEngine.Object.Destroy(allyMarkInstance);
			allyMarkInstance = null;
		}
	}

	/// <summary>
	/// golemCharmOffsetReservation counts the users of each slot. Round i picks the first slot
	/// whose count is at most i, so every slot is used once before any is reused. For example,
	/// counts [1,0,1] give slot 1 in round 0. When every slot has reached 50 users, or
	/// golemCharmOffsets is null, the fallback offset comes back with idx -1.
	/// </summary>
	public Vector2 IssueGolemCharmOffset(out int idx)
	{
		if (golemCharmOffsets != null)
		{
			for (int i = 0; i < 50; i++)
			{
				for (int j = 0; j < golemCharmOffsets.Length; j++)
				{
					if (golemCharmOffsetReservation[j] <= i)
					{
						golemCharmOffsetReservation[j]++;
						idx = j;
						return golemCharmOffsets[j];
					}
				}
			}
			Debug.LogWarning((object)$"Golem Charm Offset Reservation is full : {50}");
		}
		idx = -1;
		return new Vector2(-0.75f, 1.375f);
	}

	public void ReturnGolemCharmOffset(int idx)
	{
		// The range check lets the -1 fallback index be passed back without effect. The bound is
		// the reservation array's length.
		if (golemCharmOffsets != null && idx >= 0 && idx < golemCharmOffsetReservation.Length)
		{
			golemCharmOffsetReservation[idx]--;
		}
	}

	private void CreateSuperArmorFx()
	{
		if ((bool)superArmorFxInstance)
		{
			return;
		}
		if ((bool)CombatManager.Instance)
		{
			// The effect is parented to the body at local origin. A multi-sprite animator gets the
			// effect renderer added so it animates with the body. Otherwise the current body
			// sprite is copied once and does not follow later frames.
			superArmorFxInstance = UnityEngine.Object.Instantiate(CombatManager.Instance.superArmorFxPrefab, TopdownActor.body);
			superArmorFxInstance.transform.localPosition = new Vector3(0f, 0f, 0f);
			SpriteRenderer fxRenderer = superArmorFxInstance.GetComponent<SpriteRenderer>();
			if ((bool)TopdownActor.animator && TopdownActor.animator is Animator2D_MultipleSpriteRenderer multipleSpriteAnimator)
			{
				multipleSpriteAnimator.spriteRenderers.Add(fxRenderer);
			}
			else if (TopdownActor.bodyRenderer != null)
			{
				fxRenderer.sprite = TopdownActor.bodyRenderer.sprite;
			}
		}
	}

	private void DestroySuperArmorFx()
	{
		if ((bool)superArmorFxInstance)
		{
			if ((bool)TopdownActor.animator && TopdownActor.animator is Animator2D_MultipleSpriteRenderer multipleSpriteAnimator)
			{
				// The renderer is removed from the animator's list before the object is destroyed,
				// so the animator does not keep a destroyed renderer.
				multipleSpriteAnimator.spriteRenderers.Remove(superArmorFxInstance.GetComponent<SpriteRenderer>());
			}
			UnityEngine.Object.Destroy(superArmorFxInstance);
			superArmorFxInstance = null;
		}
	}

	private void CreateParryFx()
	{
		if ((bool)parryFxInstance)
		{
			return;
		}
		if ((bool)CombatManager.Instance)
		{
			parryFxInstance = UnityEngine.Object.Instantiate(CombatManager.Instance.parryFxPrefab, TopdownActor.body);
			parryFxInstance.transform.localPosition = new Vector3(0f, 0f, 0f);
			SpriteRenderer fxRenderer = parryFxInstance.GetComponent<SpriteRenderer>();
			if ((bool)TopdownActor.animator && TopdownActor.animator is Animator2D_MultipleSpriteRenderer multipleSpriteAnimator)
			{
				multipleSpriteAnimator.spriteRenderers.Add(fxRenderer);
			}
			else if (TopdownActor.bodyRenderer != null)
			{
				fxRenderer.sprite = TopdownActor.bodyRenderer.sprite;
			}
		}
	}

	private void DestroyParryFx()
	{
		if ((bool)parryFxInstance)
		{
			if ((bool)parryFxInstance)
			{
				if ((bool)TopdownActor.animator && TopdownActor.animator is Animator2D_MultipleSpriteRenderer multipleSpriteAnimator)
				{
					multipleSpriteAnimator.spriteRenderers.Remove(parryFxInstance.GetComponent<SpriteRenderer>());
				}
				UnityEngine.Object.Destroy(parryFxInstance);
				parryFxInstance = null;
			}
		}
	}

	/// <summary>
	/// PartyMemberFX, default 1, applies to another player's followers, and MyFX, default 0,
	/// applies to the local player's followers. Index -1 keeps option 0 and takes the default
	/// branch. Option 1 halves opacity, 2 sets it to 0.15, 3 hides the unit, and any other value
	/// restores full opacity and curStencilColor.
	/// </summary>
	public virtual void UpdateFollowerTransparency(int ownerIndex)
	{
		int fxOption = 0;
		if (ownerIndex == 0)
		{
			fxOption = OptionsBinding.Instance.Options.GetInt("PartyMemberFX", 1);
		}
		else if (ownerIndex == 1)
		{
			fxOption = OptionsBinding.Instance.Options.GetInt("MyFX", 0);
		}
		switch (fxOption)
		{
		case 1:
			if ((bool)TopdownRigidbody)
			{
				TopdownRigidbody.baseAlpha = 0.5f;
			}
			if ((bool)TopdownActor && (bool)TopdownActor.Shadow)
			{
				TopdownActor.Shadow.SetAlpha(0.5f);
			}
			if ((bool)stencilSolidColor)
			{
				Color color = stencilAllyColor;
				// Option 1 scales the ally color's own alpha, while option 2 sets the alpha
				// outright. Both use the ally color regardless of the faction-chosen color.
				color.a *= 0.5f;
				stencilSolidColor.color = color;
			}
			break;
		case 2:
			if ((bool)TopdownRigidbody)
			{
				TopdownRigidbody.baseAlpha = 0.15f;
			}
			if ((bool)TopdownActor && (bool)TopdownActor.Shadow)
			{
				TopdownActor.Shadow.SetAlpha(0.15f);
			}
			if ((bool)stencilSolidColor)
			{
				Color color = stencilAllyColor;
				color.a = 0.15f;
				stencilSolidColor.color = color;
			}
			break;
		case 3:
			if ((bool)TopdownRigidbody)
			{
				TopdownRigidbody.baseAlpha = 0f;
			}
			if ((bool)TopdownActor && (bool)TopdownActor.Shadow)
			{
				TopdownActor.Shadow.SetAlpha(0f);
			}
			if ((bool)stencilSolidColor)
			{
				stencilSolidColor.color = Color.clear;
			}
			break;
		default:
			if ((bool)TopdownRigidbody)
			{
				TopdownRigidbody.baseAlpha = 1f;
			}
			if ((bool)TopdownActor && (bool)TopdownActor.Shadow)
			{
				TopdownActor.Shadow.SetAlpha(1f);
			}
			if ((bool)stencilSolidColor)
			{
				stencilSolidColor.color = curStencilColor;
			}
			break;
		}
	}

	public GameObject GetBuffStackUIParentInstance()
	{
		// The parent is created lazily once, at the unit's position at that moment, and is not
		// parented to the unit. The result is null when no instance exists and CombatManager is
		// absent.
		if (!buffStackUIParentInstance && (bool)CombatManager.Instance)
		{
			buffStackUIParentInstance = UnityEngine.Object.Instantiate(CombatManager.Instance.buffStackUIPrefab);
			buffStackUIParentInstance.transform.position = base.transform.position;
		}
		return buffStackUIParentInstance;
	}
}
