/*
 * Turns Unity Input System callbacks into actions on the local player's avatar and into UI
 * shortcuts, and runs as a scene singleton. SetPlayerObject must run first: it caches the player's
 * components, and Update and most handlers return early until a player object is set. Each frame,
 * Update moves the avatar from the stored move vector, refreshes the auto-aim target on a timer
 * and places the avatar's aim object. The button handlers read that aim position to cast quick
 * slots, fire, reload or dash. Cast mode on gamepad swaps the "Player" and "UI" maps for the
 * "Magic_Joystick" map, and OnDisable or setting BlockAvatarInput releases every held action.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

public class PlayerInputController : MonoBehaviour
{
	/// <summary>
	/// Set by the first instance to reach Awake; a later instance destroys its own GameObject, and
	/// OnDestroy clears the reference only if it still points to this instance.
	/// </summary>
	public static PlayerInputController Instance { get; private set; }

	[Header("UI Input")]
	public InputSystemUIInputModule uiInputModule;

	public UIInputModule customdUIInputModule;

	[Header("Player Input")]
	public PlayerInput playerInput;

	/// <summary>
	/// Backing field for BlockAvatarInput. While it is true, Update stops driving movement, and the
	/// action handlers return before casting, dashing or pinging.
	/// </summary>
	private bool blockAvatarInput;

	[Header("Use Magics")]
	public int currentQuickSlotIdx;

	[Header("Player Components")]
	private GameObject playerObject;

	private PlayerAvatar avatar;

	private PlayerLocalDataStorage localDataStorage;

	private PlayerSpawner connectSpawner;

	private InteractableChecker interactableChecker;

	private SkillController skillController;

	private WeaponControllerSimple weaponController;

	private ItemController itemController;

	private LevelController playerLevelController;

	private IntegratedActionController integratedActionController;

	[Header("Messages")]
	public LocalizedString cannotOpenInBattleState = new LocalizedString("");

	[Header("Interactive")]
	private bool interactiveClicked;

	/// <summary>
	/// Stick aiming in Update places the aim object this many units (7) from the avatar; Update
	/// writes the literal 7f rather than this constant.
	/// </summary>
	public const float MaxAimDistance = 7f;

	/// <summary>
	/// Control scheme names compared against PlayerInput.currentControlScheme; other methods in
	/// this class compare the same literal strings directly.
	/// </summary>
	public const string GamepadScheme = "Gamepad";

	public const string KeyboardAndMouseScheme = "Keyboard&Mouse";

	/// <summary>
	/// Result of IsPointerOverClickableUI, stored at the end of each Update; the fire, sub-fire,
	/// reload, quick cast and ping handlers read it to ignore pointer presses that land on
	/// clickable UI.
	/// </summary>
	private bool isAnyUIHovered;

	/// <summary>
	/// Latch that lets HandleOnSubFire cast once per press: it is set on the first pressed callback
	/// and cleared on release or in OnDisable.
	/// </summary>
	private bool subFirePressed;

	/// <summary>
	/// Pointer position of the last raycast. While the pointer stays at exactly this position,
	/// IsPointerOverClickableUI returns cachedClickableUIResult without raycasting again.
	/// </summary>
	private Vector2 cachedPointerPosition;

	private bool cachedClickableUIResult;

	/// <summary>
	/// Reused raycast buffer, cleared before each RaycastAll, so hover checks do not allocate a new
	/// list each time the pointer moves.
	/// </summary>
	private List<RaycastResult> raycastResultsCache = new List<RaycastResult>(16);

	[Header("Movement and aim")]
	private Vector2 moveInput;

	/// <summary>
	/// Last aim direction, from the avatar toward the point Update aimed at. It is not normalized
	/// and keeps its value when no new aim is given; HandleOnDash dashes toward the avatar position
	/// plus this vector.
	/// </summary>
	private Vector2 aimedDiretion;

	/// <summary>
	/// Raw value of the aim action. For keyboard and mouse, Update treats it as a screen position
	/// and converts it with ScreenToWorldPoint; otherwise it is used as a stick vector and compared
	/// against the 0.16 dead zone.
	/// </summary>
	private Vector2 aimInput;

	[Header("Auto Aim")]
	public UnitAvatar autoAimedTarget;

	/// <summary>
	/// Auto-aim is recomputed only when this 0.05-second timer fires in Update, not every frame;
	/// UpdateCastModeJoystickMap resets it with SetTimer(999f).
	/// </summary>
	public Timer autoAimRefreshTimer = new Timer(0.05f);

	[Header("Joystick Magic")]
	private InputActionMap joystickMagicMap;

	private InputActionMap uiMap;

	private InputActionMap playerCommonMap;

	/// <summary>
	/// Mirrors whether the joystick magic map is active. The ...J handlers return at once while it
	/// is false, and HandleOnDash treats dash as released while it is true.
	/// </summary>
	private bool joystiockMagicMapEnabled;

	/// <summary>
	/// Set by OnApplicationQuit so that OnDisable skips its cleanup while the application shuts
	/// down.
	/// </summary>
	private bool isApplicationQuitting;

	/// <summary>
	/// Set in Awake when a command-line argument equals "-test_mode", ignoring case, and enables
	/// the keyboard cheats in Update. It is separate from ScreenFader.IsTestMode, which gates the
	/// developer command panel.
	/// </summary>
	public bool isTestMode;

	/// <summary>
	/// Setting true also stops the running countdown and runs OnDisable's reset (attack release,
	/// cast mode off, move and interaction state cleared, joystick map off) while the component
	/// stays enabled. Setting false only clears the flag. localDataStorage is used directly, so
	/// SetPlayerObject must have run before it is set to true.
	/// </summary>
	public bool BlockAvatarInput
	{
		get
		{
			return blockAvatarInput;
		}
		set
		{
			blockAvatarInput = value;
			if (value)
			{
				localDataStorage.StopRunningCountdown();
				OnDisable();
			}
		}
	}

	/// <summary>
	/// Taken from the player object in SetPlayerObject; it is null until then.
	/// </summary>
	public CombatBehaviour CombatBehaviour { get; private set; }

	/// <summary>
	/// Applies the cast-mode input maps. When switching off, it first calls each ...J handler while
	/// joystiockMagicMapEnabled is still true, so their guard passes and each one calls CastStop
	/// for its slot, 0 to 7. Setting the flag first would make them return early. The map Enable
	/// and Disable calls below run on every call, not only when the state changes.
	/// </summary>
	private void SetEnableJoystickMap(bool enable)
	{
		if (joystiockMagicMapEnabled != enable)
		{
			if (!enable)
			{
				try
				{
					// A default CallbackContext carries no action, so each handler computes
					// isPressed as false and takes its release path.
					HandleOnQuickCast1J(default(InputAction.CallbackContext));
					HandleOnQuickCast2J(default(InputAction.CallbackContext));
					HandleOnQuickCast3J(default(InputAction.CallbackContext));
					HandleOnQuickCast4J(default(InputAction.CallbackContext));
					HandleOnQuickCast5J(default(InputAction.CallbackContext));
					HandleOnQuickCast6J(default(InputAction.CallbackContext));
					HandleOnQuickCast7J(default(InputAction.CallbackContext));
					HandleOnQuickCast8J(default(InputAction.CallbackContext));
				}
				catch (Exception e)
				{
					Debug.LogError(e);
				}
			}
			joystiockMagicMapEnabled = enable;
		}
		// Entering joystick mode: calling HandleOnFire and HandleOnSubFire with a default context
		// runs their release paths, so CastStop is called on slot 100 (or currentQuickSlotIdx in
		// cast mode) and on slot 101, and subFirePressed is cleared.
		if (joystiockMagicMapEnabled)
		{
			joystickMagicMap.Enable();
			playerCommonMap.Disable();
			uiMap.Disable();
			HandleOnFire(default(InputAction.CallbackContext));
			HandleOnSubFire(default(InputAction.CallbackContext));
			if ((bool)localDataStorage)
			{
				localDataStorage.StopRunningCountdown();
			}
		}
		else
		{
			// These null checks let this branch run even when Awake returned before looking up the
			// maps, as it does for a destroyed duplicate.
			if (joystickMagicMap != null)
			{
				joystickMagicMap.Disable();
			}
			if (playerCommonMap != null)
			{
				playerCommonMap.Enable();
			}
			if (uiMap != null)
			{
				uiMap.Enable();
			}
		}
	}

	/// <summary>
	/// Keeps a single instance and sets the starting map state: "Player" and "Magic_Keyboard" are
	/// enabled and "Magic_Joystick" is disabled, while "UI" is found but left as it is. It then
	/// scans the command-line arguments for the test-mode flag.
	/// </summary>
	private void Awake()
	{
		if ((bool)Instance)
		{
			UnityEngine.Object.Destroy(base.gameObject);
			return;
		}
		Instance = this;
		// Maps are found by name, so a renamed map in the input actions asset leaves the field
		// null and the Enable calls below then throw.
		playerCommonMap = playerInput.actions.FindActionMap("Player");
		joystickMagicMap = playerInput.actions.FindActionMap("Magic_Joystick");
		uiMap = playerInput.actions.FindActionMap("UI");
		playerCommonMap.Enable();
		joystickMagicMap.Disable();
		playerInput.actions.FindActionMap("Magic_Keyboard").Enable();
		string[] commandLineArgs = Environment.GetCommandLineArgs();
		if (commandLineArgs == null)
		{
			return;
		}
		foreach (string arg in commandLineArgs)
		{
			if (arg.ToLower() == "-test_mode")
			{
				isTestMode = true;
			}
		}
	}

	/// <summary>
	/// Restores the normal cursor, because Update switches it to the golden type whenever no UI
	/// control stack is open.
	/// </summary>
	private void OnDestroy()
	{
		if (Instance == this)
		{
			Instance = null;
		}
		if ((bool)UI_Cursor.Current)
		{
			UI_Cursor.Current.SetCursorType(UI_Cursor.ECursorType.Normal);
		}
	}

	private void OnApplicationQuit()
	{
		isApplicationQuitting = true;
	}

	/// <summary>
	/// Releases everything the player might be holding: the attack button, cast mode, the dash
	/// countdown and movement on the avatar, local move input, the sub-fire latch, a running
	/// interaction, the quick slot bar's cast mode and the joystick magic map. The BlockAvatarInput
	/// setter also calls it.
	/// </summary>
	private void OnDisable()
	{
		if (isApplicationQuitting)
		{
			return;
		}
		if ((bool)avatar)
		{
			avatar.AttackButtonUp();
			avatar.SetCastMode(on: false);
			avatar.localDataStorage.StopRunningCountdown();
			avatar.localDataStorage.Stop();
		}
		moveInput = default(Vector2);
		subFirePressed = false;
		if (interactiveClicked)
		{
			interactiveClicked = false;
			interactableChecker.OnInteractionStop();
		}
		UI_SkillQuickSlotBar element = UIManager.Instance.GetElement<UI_SkillQuickSlotBar>();
		if ((bool)element)
		{
			element.SetCastMode(enable: false);
		}
		SetEnableJoystickMap(enable: false);
	}

	/// <summary>
	/// Runs on both focus gain and focus loss. Under CastModeInputType 0, where
	/// HandleOnActivateCastMode makes cast mode follow the held button, it clears cast mode, the
	/// auto-aim target and the joystick map. The dash countdown is stopped under either setting.
	/// </summary>
	private void OnApplicationFocus(bool focusStatus)
	{
		if ((bool)avatar)
		{
			if (OptionsBinding.Instance.Options.GetInt("CastModeInputType", 0) == 0)
			{
				autoAimedTarget = null;
				avatar.SetCastMode(on: false);
				UIManager.Instance.GetElement<UI_SkillQuickSlotBar>().SetCastMode(enable: false);
				SetEnableJoystickMap(enable: false);
			}
			if ((bool)localDataStorage)
			{
				localDataStorage.StopRunningCountdown();
			}
		}
	}

	/// <summary>
	/// Per-frame work, in this order: cursor type and interaction permission from the UI control
	/// stack, test-mode cheats, movement, then, only with no control stack, the auto-aim refresh
	/// and aim-object placement. Last comes the hover check that later button handlers read.
	/// Nothing runs until SetPlayerObject has supplied a player with a PlayerAvatar.
	/// </summary>
	private void Update()
	{
		if (!playerObject || !avatar)
		{
			return;
		}
		// The scheme decides how aimInput is read: as a screen position for the mouse, as a stick
		// vector otherwise.
		bool isKeyboardAndMouse = playerInput.currentControlScheme.Equals("Keyboard&Mouse");
		Vector2 mouseWorldPosition = default(Vector2);
		if (isKeyboardAndMouse)
		{
			mouseWorldPosition = (GameCamera.Instance ? ((Vector2)GameCamera.Instance.Camera.ScreenToWorldPoint(aimInput)) : Vector2.zero);
		}
		// Stays true when there is no UIManager, so movement still runs in that case, but the aim
		// block below also requires a UIManager.
		bool noControlStack = true;
		if ((bool)UIManager.Instance)
		{
			noControlStack = UIManager.Instance.CurrentControlStack == null;
			if (noControlStack)
			{
				UI_Cursor.Current.SetCursorType(UI_Cursor.ECursorType.Golden);
			}
			else
			{
				UI_Cursor.Current.SetCursorType(UI_Cursor.ECursorType.Normal);
			}
			if ((bool)interactableChecker)
			{
				// Interaction is allowed only with no UI control stack and a living avatar.
				interactableChecker.canDoInteractive = UIManager.Instance.CurrentControlStack == null && !avatar.IsDead;
			}
		}
		// Test-mode keys work only with no control stack. Semicolon applies damage to every living
		// creature hostile to the avatar, right bracket stuns them for 1 second, and quote heals
		// the avatar by 100 percent. The creature loops walk AllCreatures from the end backwards.
		if (isTestMode && UIManager.Instance.CurrentControlStack == null)
		{
			if (Keyboard.current.semicolonKey.wasPressedThisFrame)
			{
				GameLogWriter.Instance.WriteLog("[Test Mode Cheat] Kill all emeny", Color.white);
				for (int i = CombatManager.Instance.AllCreatures.Count - 1; i >= 0; i--)
				{
					UnitAvatar creature = CombatManager.Instance.AllCreatures[i];
					if ((bool)creature && !creature.IsDead && RuntimeFactionManager.Instance.GetRelationBehaviour(creature.faction, avatar.faction, creature.attackableTargetSelector) == ERelationBehaviour.Hostile)
					{
						creature.ApplyDamage(DamageInstance.GetDamage(null, null, creature.transform.position, 4294967295L, 10000000f, EDamageType.Fall, EDamageFromType.None, Vector2.zero, 5, 1f));
					}
				}
			}
			if (Keyboard.current.rightBracketKey.wasPressedThisFrame)
			{
				GameLogWriter.Instance.WriteLog("[Test Mode Cheat] Stun all emeny", Color.white);
				for (int i = CombatManager.Instance.AllCreatures.Count - 1; i >= 0; i--)
				{
					UnitAvatar creature = CombatManager.Instance.AllCreatures[i];
					if ((bool)creature && !creature.IsDead && RuntimeFactionManager.Instance.GetRelationBehaviour(creature.faction, avatar.faction, creature.attackableTargetSelector) == ERelationBehaviour.Hostile)
					{
						creature.StartStun(1f);
					}
				}
			}
			if (Keyboard.current.quoteKey.wasPressedThisFrame)
			{
				avatar.HealPercent(100f);
				GameLogWriter.Instance.WriteLog("[Test Mode Cheat] 100% Heal", Color.white);
			}
		}
		// Read further down to aim along the move direction when a mouse user holds no weapon.
		bool isMoving = false;
		if (!BlockAvatarInput)
		{
			// 0.16 is a squared dead zone: a stick at (0.3, 0.3) gives 0.18 and moves the avatar,
			// while (0.2, 0.3) gives 0.13 and stops it.
			if (ValidateScreenFader_PlayerMove() && noControlStack && moveInput.sqrMagnitude > 0.16f)
			{
				avatar.localDataStorage.Move(moveInput);
				isMoving = true;
			}
			else
			{
				avatar.localDataStorage.Stop();
			}
		}
		if (noControlStack && (bool)UIManager.Instance)
		{
			// Only when the timer reports that the 0.05-second interval has passed is the target
			// cleared and searched again; between refreshes the previous autoAimedTarget is kept.
			if (autoAimRefreshTimer.Update(Time.deltaTime))
			{
				autoAimedTarget = null;
				UIManager.Instance.GetElement<UI_TargetingCursor>().SetTarget(null);
				bool hasCastableQuickSlot = false;
				if ((bool)integratedActionController)
				{
					// Any Magic or Active quick slot is enough to show the targeting cursor,
					// without auto-aiming, even outside cast mode.
					for (int i = 0; i < integratedActionController.quickSlotsWeapon.Length; i++)
					{
						if (integratedActionController.quickSlotsWeapon[i].Type == QuickSlotType.Magic || integratedActionController.quickSlotsWeapon[i].Type == QuickSlotType.Active)
						{
							hasCastableQuickSlot = true;
							break;
						}
					}
				}
				// Cursor visibility, first match wins. Cast mode on, then a ranged weapon, are
				// both shown with the default auto-aiming argument; next, any castable quick slot
				// is shown with autoAiming false; otherwise the cursor is hidden.
				if ((bool)avatar && avatar.activeMagicCastModeClientside)
				{
					UIManager.Instance.GetElement<UI_TargetingCursor>().SetVisible(visible: true);
				}
				else if ((bool)weaponController && (bool)weaponController.currentWeapon && weaponController.currentWeapon.isRangedWeapon)
				{
					UIManager.Instance.GetElement<UI_TargetingCursor>().SetVisible(visible: true);
				}
				else if (hasCastableQuickSlot)
				{
					UIManager.Instance.GetElement<UI_TargetingCursor>().SetVisible(visible: true, autoAiming: false);
				}
				else
				{
					UIManager.Instance.GetElement<UI_TargetingCursor>().SetVisible(visible: false, autoAiming: false);
				}
				// Mouse auto-aim is opt-in (KeyboardAimSupport defaults to 0) and picks the
				// nearest enemy within a squared radius of 4, that is 2 units, of the cursor.
				// Gamepad aim support defaults to on. With the aim stick past the dead zone it
				// picks the enemy best aligned with the stick; otherwise, or if that finds none,
				// it picks the nearest enemy within 10 units of the avatar.
				if (isKeyboardAndMouse)
				{
					if ((bool)OptionsBinding.Instance && OptionsBinding.Instance.Options.GetInt("KeyboardAimSupport", 0) == 1)
					{
						autoAimedTarget = SearchTargetNearestPoint(avatar, mouseWorldPosition, 4f);
					}
				}
				else if ((bool)OptionsBinding.Instance && OptionsBinding.Instance.Options.GetInt("GamepadAimSupport", 1) == 1)
				{
					if (aimInput.sqrMagnitude > 0.16f)
					{
						autoAimedTarget = SearchTargetNearestAngle(avatar, aimInput);
					}
					if (!autoAimedTarget)
					{
						autoAimedTarget = SearchTargetNearestPoint(avatar, avatar.transform.position, 100f);
					}
				}
				if ((bool)autoAimedTarget)
				{
					UIManager.Instance.GetElement<UI_TargetingCursor>().SetTarget(autoAimedTarget);
				}
			}
			avatar.autoAimedTarget = autoAimedTarget;
			// Aim-object placement in priority order. First, the auto-aimed target when the
			// targeting cursor reports AutoAiming. For the mouse: the cursor's world position if a
			// weapon is held, else the move direction while moving, else the aim object is left
			// unchanged. For the gamepad: 7 units along the aim stick, else the avatar plus the
			// move vector, else the last aimedDiretion. Example: stick (0, 1) puts the aim object
			// 7 units above the avatar.
			if ((bool)autoAimedTarget && UIManager.Instance.GetElement<UI_TargetingCursor>().AutoAiming)
			{
				avatar.NetworkaimObject.transform.position = autoAimedTarget.transform.position;
				aimedDiretion = autoAimedTarget.transform.position - avatar.transform.position;
			}
			else if (isKeyboardAndMouse)
			{
				if (weaponController.HasWeapon())
				{
					avatar.NetworkaimObject.transform.position = mouseWorldPosition;
					aimedDiretion = mouseWorldPosition - (Vector2)avatar.transform.position;
				}
				else if (isMoving)
				{
					avatar.NetworkaimObject.transform.position = avatar.transform.position + (Vector3)moveInput;
					aimedDiretion = moveInput;
				}
			}
			else if (aimInput.sqrMagnitude > 0.16f)
			{
				avatar.NetworkaimObject.transform.position = avatar.transform.position + (Vector3)aimInput * 7f;
				aimedDiretion = aimInput;
			}
			else if (moveInput.sqrMagnitude > 0.16f)
			{
				avatar.NetworkaimObject.transform.position = avatar.transform.position + (Vector3)moveInput;
				aimedDiretion = moveInput;
			}
			else
			{
				avatar.NetworkaimObject.transform.position = avatar.transform.position + (Vector3)aimedDiretion;
			}
		}
		// Runs even while UI is open, so the hover state is current when the handlers fire.
		isAnyUIHovered = IsPointerOverClickableUI();
	}

	/// <summary>
	/// Points the aim object at a world position and updates aimedDiretion to match. The next
	/// Update may move the aim object again, because its placement runs every frame while no UI
	/// control stack is open.
	/// </summary>
	public void ForceAimToPosition(Vector2 position)
	{
		avatar.NetworkaimObject.transform.position = position;
		aimedDiretion = position - (Vector2)avatar.transform.position;
	}

	/// <summary>
	/// Reports whether the pointer is over UI that reacts to clicks, not merely over any UI.
	/// IsPointerOverGameObject acts as a first filter. A mouse takes precedence over touch, and
	/// touch counts only while the primary touch is pressed. The full raycast runs only when the
	/// pointer position changes; otherwise the cached answer is returned, so UI that changes under
	/// a still pointer keeps its old result until the pointer moves.
	/// </summary>
	private bool IsPointerOverClickableUI()
	{
		if (!EventSystem.current)
		{
			return false;
		}
		if (!EventSystem.current.IsPointerOverGameObject())
		{
			return false;
		}
		Vector2 pointerPosition;
		if (Mouse.current != null)
		{
			pointerPosition = Mouse.current.position.ReadValue();
		}
		else
		{
			if (!(Touchscreen.current != null) || !Touchscreen.current.primaryTouch.press.isPressed)
			{
				return false;
			}
			pointerPosition = Touchscreen.current.primaryTouch.position.ReadValue();
		}
		if (pointerPosition == cachedPointerPosition)
		{
			return cachedClickableUIResult;
		}
		cachedPointerPosition = pointerPosition;
		PointerEventData eventData = new PointerEventData(EventSystem.current)
		{
			position = pointerPosition
		};
		raycastResultsCache.Clear();
		EventSystem.current.RaycastAll(eventData, raycastResultsCache);
		bool isClickable = false;
		// A hit counts when it is an interactable Selectable, or when it has a click handler and
		// its nearest Selectable (itself included) is missing or interactable. The first match in
		// raycast order ends the scan.
		foreach (RaycastResult raycastResult in raycastResultsCache)
		{
			GameObject hitObject = raycastResult.gameObject;
			Selectable selectable = hitObject.GetComponent<Selectable>();
			if (selectable != null && selectable.IsInteractable())
			{
				isClickable = true;
				break;
			}
			if (hitObject.GetComponent<IPointerClickHandler>() != null)
			{
				Selectable parentSelectable = hitObject.GetComponentInParent<Selectable>();
				if (parentSelectable == null || parentSelectable.IsInteractable())
				{
					isClickable = true;
					break;
				}
			}
		}
		cachedClickableUIResult = isClickable;
		return isClickable;
	}

	/// <summary>
	/// Must run before input is handled. It caches the player's components once, searching the
	/// children for InteractableChecker. Calling it again with another object replaces every cached
	/// reference, and a component missing from the object leaves its field null.
	/// </summary>
	public void SetPlayerObject(GameObject target)
	{
		playerObject = target;
		CombatBehaviour = playerObject.GetComponent<CombatBehaviour>();
		avatar = playerObject.GetComponent<PlayerAvatar>();
		connectSpawner = playerObject.GetComponent<PlayerSpawner>();
		playerLevelController = playerObject.GetComponent<LevelController>();
		skillController = playerObject.GetComponent<SkillController>();
		weaponController = playerObject.GetComponent<WeaponControllerSimple>();
		itemController = playerObject.GetComponent<ItemController>();
		localDataStorage = playerObject.GetComponent<PlayerLocalDataStorage>();
		integratedActionController = playerObject.GetComponent<IntegratedActionController>();
		interactableChecker = playerObject.GetComponentInChildren<InteractableChecker>();
	}

	/// <summary>
	/// Only stores the vector, which Update applies; the callback is ignored while the component is
	/// disabled.
	/// </summary>
	public void HandleOnMove(InputAction.CallbackContext input)
	{
		if (!base.enabled)
		{
			return;
		}
		moveInput = input.ReadValue<Vector2>();
	}

	/// <summary>
	/// Stores the aim value the same way; Update interprets it according to the control scheme.
	/// </summary>
	public void HandleOnAim(InputAction.CallbackContext input)
	{
		if (!base.enabled)
		{
			return;
		}
		aimInput = input.ReadValue<Vector2>();
	}

	/// <summary>
	/// Dash starts when the action is pressed and aimedDiretion has a length of at least 0.1
	/// (squared 0.01). It dashes toward the avatar position plus aimedDiretion and starts the
	/// running countdown. An open UI, an active fader, blocked input, a release, or joystick magic
	/// mode stops the countdown instead. A press with a near-zero aim direction does nothing and
	/// leaves the countdown as it was.
	/// </summary>
	public void HandleOnDash(InputAction.CallbackContext input)
	{
		if (!base.enabled || !playerObject)
		{
			return;
		}
		bool isPressed = !joystiockMagicMapEnabled && input.action != null && input.action.IsPressed();
		if (UIManager.Instance.CurrentControlStack != null)
		{
			localDataStorage.StopRunningCountdown();
			return;
		}
		if (!ValidateScreenFader_PlayerMove() || BlockAvatarInput)
		{
			localDataStorage.StopRunningCountdown();
			return;
		}
		if (isPressed)
		{
			if (aimedDiretion.sqrMagnitude < 0.01f)
			{
				return;
			}
			Vector3 lookAt = avatar.transform.position + (Vector3)aimedDiretion;
			avatar.Dash(lookAt);
			localDataStorage.StartRunningCountdown();
		}
		else
		{
			localDataStorage.StopRunningCountdown();
		}
	}

	public void HandleOnFire(InputAction.CallbackContext input)
	{
		if (!base.enabled || !playerObject)
		{
			return;
		}
		// Fire handles every callback phase. A callback where the action is not pressed stops slot
		// 100, or currentQuickSlotIdx in cast mode, before any UI check, so a release is acted on
		// even while a panel is open.
		bool isPressed = input.action != null && input.action.IsPressed();
		bool wasReleased = input.action != null && input.action.WasReleasedThisFrame();
		if (!isPressed)
		{
			if (avatar.activeMagicCastModeClientside)
			{
				integratedActionController.CastStop(currentQuickSlotIdx);
			}
			else
			{
				integratedActionController.CastStop(100);
			}
		}
		// With a UI control stack open, a press skips every open dialogue source it finds, since
		// these checks are not exclusive. A release clicks the world map if it is open and binds
		// slot 100 on the first UI_CharacterStatusPanel in the stack, passing whether the control
		// was the mouse's left or right button.
		if (UIManager.Instance.CurrentControlStack != null)
		{
			if (isPressed)
			{
				UI_ConversationPanel conversationPanel = UIManager.Instance.GetElement<UI_ConversationPanel>();
				if (conversationPanel.IsOpened)
				{
					conversationPanel.SkipRequest();
				}
				UI_CutSceneConversationEventPanel cutSceneConversationPanel = UIManager.Instance.GetElement<UI_CutSceneConversationEventPanel>();
				if (cutSceneConversationPanel.IsOpened)
				{
					Debug.Log("Skip Button");
					cutSceneConversationPanel.SkipRequest();
				}
				if ((bool)NetworkCutScenePlayer.CurrentPlayingServerside)
				{
					NetworkCutScenePlayer.CurrentPlayingServerside.SkipRequest();
				}
				if ((bool)SImpleConversationProp.CurrentConversationProp)
				{
					SImpleConversationProp.CurrentConversationProp.SkipCurrentSpeechBubble();
				}
			}
			if (wasReleased && UIManager.Instance.GetElement<UI_NewWorldMapPanel>().IsOpened)
			{
				avatar.RequestWorldMapMouseClick();
			}
			if (wasReleased)
			{
				bool onQuickSlot = input.control != null && (input.control.path.Contains("Mouse/left") || input.control.path.Contains("Mouse/right"));
				foreach (UIBase controlUI in UIManager.Instance.CurrentControlStack)
				{
					if (controlUI is UI_CharacterStatusPanel statusPanel)
					{
						statusPanel.BindQuickSkill(100, onQuickSlot);
						break;
					}
				}
			}
		}
		else
		{
			if (!ValidateScreenFader_PlayerMove() || BlockAvatarInput)
			{
				return;
			}
			// There is no once-per-press latch here, so Cast runs on each pressed callback; a
			// press over clickable UI does not cast.
			if (isPressed && !isAnyUIHovered)
			{
				if (avatar.activeMagicCastModeClientside)
				{
					Cast(currentQuickSlotIdx);
				}
				else
				{
					integratedActionController.Cast(100, GetAimedPosition(), autoAimedTarget);
				}
			}
		}
	}

	public void HandleOnPing(InputAction.CallbackContext input)
	{
		if (!base.enabled || !playerObject)
		{
			return;
		}
		// Read before the gates; the ping is created on release only.
		bool wasReleased = input.action.WasReleasedThisFrame();
		if (!ValidateScreenFader_PlayerMove() || UIManager.Instance.CurrentControlStack != null || isAnyUIHovered)
		{
			return;
		}
		if (BlockAvatarInput)
		{
			return;
		}
		if (wasReleased)
		{
			connectSpawner.CreateMultiplayPing();
		}
	}

	/// <summary>
	/// Same shape as HandleOnFire, for slot 101, plus the subFirePressed latch, which makes the
	/// cast happen once per press.
	/// </summary>
	public void HandleOnSubFire(InputAction.CallbackContext input)
	{
		if (!base.enabled || !playerObject)
		{
			return;
		}
		bool isPressed = input.action != null && input.action.IsPressed();
		bool wasReleased = input.action != null && input.action.WasReleasedThisFrame();
		if (!isPressed)
		{
			subFirePressed = false;
			integratedActionController.CastStop(101);
		}
		if (UIManager.Instance.CurrentControlStack != null)
		{
			if (wasReleased)
			{
				bool onQuickSlot = input.control != null && (input.control.path.Contains("Mouse/left") || input.control.path.Contains("Mouse/right"));
				foreach (UIBase controlUI in UIManager.Instance.CurrentControlStack)
				{
					if (controlUI is UI_CharacterStatusPanel statusPanel)
					{
						statusPanel.BindQuickSkill(101, onQuickSlot);
						break;
					}
				}
			}
		}
		else
		{
			if (!ValidateScreenFader_PlayerMove() || BlockAvatarInput)
			{
				return;
			}
			if (isPressed && !subFirePressed)
			{
				subFirePressed = true;
				// The latch is set before this check, so a mouse press that begins over clickable
				// UI casts nothing until the button is released and pressed again.
				if (isAnyUIHovered && input.control != null && input.control.path.Contains("Mouse"))
				{
					return;
				}
				integratedActionController.Cast(101, GetAimedPosition(), autoAimedTarget);
			}
		}
	}

	/// <summary>
	/// Reload uses slot 102. Each pressed callback stops the cast and restarts it at the current
	/// aim, and a release stops it. There is no UI branch, so while a control stack is open only
	/// the stop on release takes effect.
	/// </summary>
	public void HandleOnReload(InputAction.CallbackContext input)
	{
		if (!base.enabled || !playerObject)
		{
			return;
		}
		bool isPressed = input.action != null && input.action.IsPressed();
		if (!isPressed)
		{
			integratedActionController.CastStop(102);
		}
		if (UIManager.Instance.CurrentControlStack == null && ValidateScreenFader_PlayerMove() && !BlockAvatarInput && isPressed)
		{
			// Only mouse left and right clicks are filtered by hover here, whereas the quick casts
			// filter any control path containing "Mouse".
			if (isAnyUIHovered && input.control != null && (input.control.path.Contains("Mouse/left") || input.control.path.Contains("Mouse/right")))
			{
				return;
			}
			integratedActionController.CastStop(102);
			integratedActionController.Cast(102, GetAimedPosition(), autoAimedTarget);
		}
	}

	/// <summary>
	/// Switches cast mode. CastModeInputType 0 means hold, so cast mode follows whether the button
	/// is held; any other value toggles it on each performed callback. An open control stack forces
	/// hold and clears cast mode, unless UI_CharacterStatusPanel is open without UI_ShopPanel.
	/// Leaving cast mode stops every quick slot, and entering it stops slots 100, 101 and 102. On
	/// gamepad the joystick magic map follows cast mode; other schemes only update the quick slot
	/// bar.
	/// </summary>
	public void HandleOnActivateCastMode(InputAction.CallbackContext input)
	{
		if (!base.enabled || !playerObject)
		{
			return;
		}
		bool holdToCast = OptionsBinding.Instance.Options.GetInt("CastModeInputType", 0) == 0;
		// Checks AllControlStack here, not CurrentControlStack.
		bool uiBlocking = UIManager.Instance.AllControlStack.Count > 0;
		if (uiBlocking)
		{
			holdToCast = true;
			if (UIManager.Instance.GetElement<UI_CharacterStatusPanel>().IsOpened && !UIManager.Instance.GetElement<UI_ShopPanel>().IsOpened)
			{
				uiBlocking = false;
			}
		}
		if (uiBlocking)
		{
			autoAimedTarget = null;
			avatar.SetCastMode(on: false);
			SetEnableJoystickMap(enable: false);
			UIManager.Instance.GetElement<UI_SkillQuickSlotBar>().SetCastMode(enable: false);
		}
		else
		{
			if (holdToCast)
			{
				if (input.action.IsPressed())
				{
					avatar.SetCastMode(on: true);
				}
				else
				{
					avatar.SetCastMode(on: false);
				}
				if (!avatar.activeMagicCastModeClientside)
				{
					for (int i = 0; i < integratedActionController.quickSlots.Length; i++)
					{
						integratedActionController.CastStop(i);
					}
				}
				else
				{
					integratedActionController.CastStop(100);
					integratedActionController.CastStop(101);
					integratedActionController.CastStop(102);
				}
			}
			else if (input.performed)
			{
				avatar.SetCastMode(!avatar.activeMagicCastModeClientside);
				if (!avatar.activeMagicCastModeClientside)
				{
					for (int j = 0; j < integratedActionController.quickSlots.Length; j++)
					{
						integratedActionController.CastStop(j);
					}
				}
				else
				{
					integratedActionController.CastStop(100);
					integratedActionController.CastStop(101);
					integratedActionController.CastStop(102);
				}
			}
			if (playerInput.currentControlScheme == "Gamepad")
			{
				SetEnableJoystickMap(avatar.activeMagicCastModeClientside);
			}
			else
			{
				UIManager.Instance.GetElement<UI_SkillQuickSlotBar>().SetCastMode(avatar.activeMagicCastModeClientside);
			}
		}
	}

	/// <summary>
	/// Turns cast mode and the joystick map off, clears the auto-aim target and resets the refresh
	/// timer; the PlayerInput argument is not read.
	/// </summary>
	public void UpdateCastModeJoystickMap(PlayerInput input)
	{
		autoAimedTarget = null;
		autoAimRefreshTimer.SetTimer(999f);
		if ((bool)avatar)
		{
			avatar.SetCastMode(on: false);
		}
		SetEnableJoystickMap(enable: false);
		UIManager.Instance.GetElement<UI_SkillQuickSlotBar>().SetCastMode(enable: false);
	}

	/// <summary>
	/// Casts the given slot at the aim object's position with the current auto-aim target.
	/// </summary>
	private void Cast(int idx)
	{
		integratedActionController.Cast(idx, GetAimedPosition(), autoAimedTarget);
	}

	/// <summary>
	/// The direction argument is not read; like Cast, it aims at GetAimedPosition, here for slot 0.
	/// Cast2 to Cast8 do the same for slots 1 to 7.
	/// </summary>
	private void Cast1(Vector2 direction)
	{
		integratedActionController.Cast(0, GetAimedPosition(), autoAimedTarget);
	}

	private void Cast2(Vector2 direction)
	{
		integratedActionController.Cast(1, GetAimedPosition(), autoAimedTarget);
	}

	private void Cast3(Vector2 direction)
	{
		integratedActionController.Cast(2, GetAimedPosition(), autoAimedTarget);
	}

	private void Cast4(Vector2 direction)
	{
		integratedActionController.Cast(3, GetAimedPosition(), autoAimedTarget);
	}

	private void Cast5(Vector2 direction)
	{
		integratedActionController.Cast(4, GetAimedPosition(), autoAimedTarget);
	}

	private void Cast6(Vector2 direction)
	{
		integratedActionController.Cast(5, GetAimedPosition(), autoAimedTarget);
	}

	private void Cast7(Vector2 direction)
	{
		integratedActionController.Cast(6, GetAimedPosition(), autoAimedTarget);
	}

	private void Cast8(Vector2 direction)
	{
		integratedActionController.Cast(7, GetAimedPosition(), autoAimedTarget);
	}

	/// <summary>
	/// Quick cast 1 maps to slot index 0, and HandleOnQuickCast2 to 8 repeat this for indices 1 to
	/// 7. A non-pressed callback stops the slot first. With a control stack open, a release binds
	/// the slot on UI_CharacterStatusPanel; otherwise a press casts it unless a mouse control is
	/// used over clickable UI. Cast mode is not checked, so these handlers cast whether it is on or
	/// off.
	/// </summary>
	public void HandleOnQuickCast1(InputAction.CallbackContext input)
	{
		if (!base.enabled || !playerObject)
		{
			return;
		}
		bool isPressed = input.action != null && input.action.IsPressed();
		bool wasReleased = input.action != null && input.action.WasReleasedThisFrame();
		if (!isPressed)
		{
			integratedActionController.CastStop(0);
		}
		if (UIManager.Instance.CurrentControlStack != null)
		{
			if (wasReleased)
			{
				bool onQuickSlot = input.control != null && (input.control.path.Contains("Mouse/left") || input.control.path.Contains("Mouse/right"));
				foreach (UIBase controlUI in UIManager.Instance.CurrentControlStack)
				{
					if (controlUI is UI_CharacterStatusPanel statusPanel)
					{
						statusPanel.BindQuickSkill(0, onQuickSlot);
						break;
					}
				}
			}
		}
		else
		{
			if (!ValidateScreenFader_PlayerMove() || BlockAvatarInput)
			{
				return;
			}
			if (isPressed)
			{
				if (isAnyUIHovered && input.control != null && input.control.path.Contains("Mouse"))
				{
					return;
				}
				integratedActionController.Cast(0, GetAimedPosition(), autoAimedTarget);
			}
		}
	}

	/// <summary>
	/// Slot index 1, same flow as HandleOnQuickCast1.
	/// </summary>
	public void HandleOnQuickCast2(InputAction.CallbackContext input)
	{
		if (!base.enabled || !playerObject)
		{
			return;
		}
		bool isPressed = input.action != null && input.action.IsPressed();
		bool wasReleased = input.action != null && input.action.WasReleasedThisFrame();
		if (!isPressed)
		{
			integratedActionController.CastStop(1);
		}
		if (UIManager.Instance.CurrentControlStack != null)
		{
			if (wasReleased)
			{
				bool onQuickSlot = input.control != null && (input.control.path.Contains("Mouse/left") || input.control.path.Contains("Mouse/right"));
				foreach (UIBase controlUI in UIManager.Instance.CurrentControlStack)
				{
					if (controlUI is UI_CharacterStatusPanel statusPanel)
					{
						statusPanel.BindQuickSkill(1, onQuickSlot);
						break;
					}
				}
			}
		}
		else
		{
			if (!ValidateScreenFader_PlayerMove() || BlockAvatarInput)
			{
				return;
			}
			if (isPressed)
			{
				if (isAnyUIHovered && input.control != null && input.control.path.Contains("Mouse"))
				{
					return;
				}
				integratedActionController.Cast(1, GetAimedPosition(), autoAimedTarget);
			}
		}
	}

	/// <summary>
	/// Slot index 2, same flow as HandleOnQuickCast1.
	/// </summary>
	public void HandleOnQuickCast3(InputAction.CallbackContext input)
	{
		if (!base.enabled || !playerObject)
		{
			return;
		}
		bool isPressed = input.action != null && input.action.IsPressed();
		bool wasReleased = input.action != null && input.action.WasReleasedThisFrame();
		if (!isPressed)
		{
			integratedActionController.CastStop(2);
		}
		if (UIManager.Instance.CurrentControlStack != null)
		{
			if (wasReleased)
			{
				bool onQuickSlot = input.control != null && (input.control.path.Contains("Mouse/left") || input.control.path.Contains("Mouse/right"));
				foreach (UIBase controlUI in UIManager.Instance.CurrentControlStack)
				{
					if (controlUI is UI_CharacterStatusPanel statusPanel)
					{
						statusPanel.BindQuickSkill(2, onQuickSlot);
						break;
					}
				}
			}
		}
		else
		{
			if (!ValidateScreenFader_PlayerMove() || BlockAvatarInput)
			{
				return;
			}
			if (isPressed)
			{
				if (isAnyUIHovered && input.control != null && input.control.path.Contains("Mouse"))
				{
					return;
				}
				integratedActionController.Cast(2, GetAimedPosition(), autoAimedTarget);
			}
		}
	}

	/// <summary>
	/// Slot index 3, same flow as HandleOnQuickCast1.
	/// </summary>
	public void HandleOnQuickCast4(InputAction.CallbackContext input)
	{
		if (!base.enabled || !playerObject)
		{
			return;
		}
		bool isPressed = input.action != null && input.action.IsPressed();
		bool wasReleased = input.action != null && input.action.WasReleasedThisFrame();
		if (!isPressed)
		{
			integratedActionController.CastStop(3);
		}
		if (UIManager.Instance.CurrentControlStack != null)
		{
			if (wasReleased)
			{
				bool onQuickSlot = input.control != null && (input.control.path.Contains("Mouse/left") || input.control.path.Contains("Mouse/right"));
				foreach (UIBase controlUI in UIManager.Instance.CurrentControlStack)
				{
					if (controlUI is UI_CharacterStatusPanel statusPanel)
					{
						statusPanel.BindQuickSkill(3, onQuickSlot);
						break;
					}
				}
			}
		}
		else
		{
			if (!ValidateScreenFader_PlayerMove() || BlockAvatarInput)
			{
				return;
			}
			if (isPressed)
			{
				if (isAnyUIHovered && input.control != null && input.control.path.Contains("Mouse"))
				{
					return;
				}
				integratedActionController.Cast(3, GetAimedPosition(), autoAimedTarget);
			}
		}
	}

	/// <summary>
	/// Slot index 4, same flow as HandleOnQuickCast1.
	/// </summary>
	public void HandleOnQuickCast5(InputAction.CallbackContext input)
	{
		if (!base.enabled || !playerObject)
		{
			return;
		}
		bool isPressed = input.action != null && input.action.IsPressed();
		bool wasReleased = input.action != null && input.action.WasReleasedThisFrame();
		if (!isPressed)
		{
			integratedActionController.CastStop(4);
		}
		if (UIManager.Instance.CurrentControlStack != null)
		{
			if (wasReleased)
			{
				bool onQuickSlot = input.control != null && (input.control.path.Contains("Mouse/left") || input.control.path.Contains("Mouse/right"));
				foreach (UIBase controlUI in UIManager.Instance.CurrentControlStack)
				{
					if (controlUI is UI_CharacterStatusPanel statusPanel)
					{
						statusPanel.BindQuickSkill(4, onQuickSlot);
						break;
					}
				}
			}
		}
		else
		{
			if (!ValidateScreenFader_PlayerMove() || BlockAvatarInput)
			{
				return;
			}
			if (isPressed)
			{
				if (isAnyUIHovered && input.control != null && input.control.path.Contains("Mouse"))
				{
					return;
				}
				integratedActionController.Cast(4, GetAimedPosition(), autoAimedTarget);
			}
		}
	}

	/// <summary>
	/// Slot index 5, same flow as HandleOnQuickCast1.
	/// </summary>
	public void HandleOnQuickCast6(InputAction.CallbackContext input)
	{
		if (!base.enabled || !playerObject)
		{
			return;
		}
		bool isPressed = input.action != null && input.action.IsPressed();
		bool wasReleased = input.action != null && input.action.WasReleasedThisFrame();
		if (!isPressed)
		{
			integratedActionController.CastStop(5);
		}
		if (UIManager.Instance.CurrentControlStack != null)
		{
			if (wasReleased)
			{
				bool onQuickSlot = input.control != null && (input.control.path.Contains("Mouse/left") || input.control.path.Contains("Mouse/right"));
				foreach (UIBase controlUI in UIManager.Instance.CurrentControlStack)
				{
					if (controlUI is UI_CharacterStatusPanel statusPanel)
					{
						statusPanel.BindQuickSkill(5, onQuickSlot);
						break;
					}
				}
			}
		}
		else
		{
			if (!ValidateScreenFader_PlayerMove() || BlockAvatarInput)
			{
				return;
			}
			if (isPressed)
			{
				if (isAnyUIHovered && input.control != null && input.control.path.Contains("Mouse"))
				{
					return;
				}
				integratedActionController.Cast(5, GetAimedPosition(), autoAimedTarget);
			}
		}
	}

	/// <summary>
	/// Slot index 6, same flow as HandleOnQuickCast1.
	/// </summary>
	public void HandleOnQuickCast7(InputAction.CallbackContext input)
	{
		if (!base.enabled || !playerObject)
		{
			return;
		}
		bool isPressed = input.action != null && input.action.IsPressed();
		bool wasReleased = input.action != null && input.action.WasReleasedThisFrame();
		if (!isPressed)
		{
			integratedActionController.CastStop(6);
		}
		if (UIManager.Instance.CurrentControlStack != null)
		{
			if (wasReleased)
			{
				bool onQuickSlot = input.control != null && (input.control.path.Contains("Mouse/left") || input.control.path.Contains("Mouse/right"));
				foreach (UIBase controlUI in UIManager.Instance.CurrentControlStack)
				{
					if (controlUI is UI_CharacterStatusPanel statusPanel)
					{
						statusPanel.BindQuickSkill(6, onQuickSlot);
						break;
					}
				}
			}
		}
		else
		{
			if (!ValidateScreenFader_PlayerMove() || BlockAvatarInput)
			{
				return;
			}
			if (isPressed)
			{
				if (isAnyUIHovered && input.control != null && input.control.path.Contains("Mouse"))
				{
					return;
				}
				integratedActionController.Cast(6, GetAimedPosition(), autoAimedTarget);
			}
		}
	}

	/// <summary>
	/// Slot index 7, same flow as HandleOnQuickCast1.
	/// </summary>
	public void HandleOnQuickCast8(InputAction.CallbackContext input)
	{
		if (!base.enabled || !playerObject)
		{
			return;
		}
		bool isPressed = input.action != null && input.action.IsPressed();
		bool wasReleased = input.action != null && input.action.WasReleasedThisFrame();
		if (!isPressed)
		{
			integratedActionController.CastStop(7);
		}
		if (UIManager.Instance.CurrentControlStack != null)
		{
			if (wasReleased)
			{
				bool onQuickSlot = input.control != null && (input.control.path.Contains("Mouse/left") || input.control.path.Contains("Mouse/right"));
				foreach (UIBase controlUI in UIManager.Instance.CurrentControlStack)
				{
					if (controlUI is UI_CharacterStatusPanel statusPanel)
					{
						statusPanel.BindQuickSkill(7, onQuickSlot);
						break;
					}
				}
			}
		}
		else
		{
			if (!ValidateScreenFader_PlayerMove() || BlockAvatarInput)
			{
				return;
			}
			if (isPressed)
			{
				if (isAnyUIHovered && input.control != null && input.control.path.Contains("Mouse"))
				{
					return;
				}
				integratedActionController.Cast(7, GetAimedPosition(), autoAimedTarget);
			}
		}
	}

	/// <summary>
	/// Gamepad counterpart for slot index 0, gated by joystiockMagicMapEnabled rather than enabled
	/// or playerObject. Unlike HandleOnQuickCast1, binding happens on press with isMouseClick
	/// false, casting requires cast mode, and each cast also calls Click on the quick slot bar.
	/// HandleOnQuickCast2J to 8J repeat this for indices 1 to 7.
	/// </summary>
	public void HandleOnQuickCast1J(InputAction.CallbackContext input)
	{
		if (!joystiockMagicMapEnabled)
		{
			return;
		}
		bool isPressed = input.action != null && input.action.IsPressed();
		if (!isPressed)
		{
			integratedActionController.CastStop(0);
		}
		if (UIManager.Instance.CurrentControlStack != null)
		{
			if (isPressed)
			{
				foreach (UIBase controlUI in UIManager.Instance.CurrentControlStack)
				{
					if (controlUI is UI_CharacterStatusPanel statusPanel)
					{
						statusPanel.BindQuickSkill(0, isMouseClick: false);
						break;
					}
				}
			}
		}
		else
		{
			if (!ValidateScreenFader_PlayerMove() || BlockAvatarInput)
			{
				return;
			}
			if (isPressed && avatar.activeMagicCastModeClientside)
			{
				Cast(0);
				UIManager.Instance.GetElement<UI_SkillQuickSlotBar>().Click(0);
			}
		}
	}

	/// <summary>
	/// Slot index 1, same flow as HandleOnQuickCast1J.
	/// </summary>
	public void HandleOnQuickCast2J(InputAction.CallbackContext input)
	{
		if (!joystiockMagicMapEnabled)
		{
			return;
		}
		bool isPressed = input.action != null && input.action.IsPressed();
		if (!isPressed)
		{
			integratedActionController.CastStop(1);
		}
		if (UIManager.Instance.CurrentControlStack != null)
		{
			if (isPressed)
			{
				foreach (UIBase controlUI in UIManager.Instance.CurrentControlStack)
				{
					if (controlUI is UI_CharacterStatusPanel statusPanel)
					{
						statusPanel.BindQuickSkill(1, isMouseClick: false);
						break;
					}
				}
			}
		}
		else
		{
			if (!ValidateScreenFader_PlayerMove() || BlockAvatarInput)
			{
				return;
			}
			if (isPressed && avatar.activeMagicCastModeClientside)
			{
				Cast(1);
				UIManager.Instance.GetElement<UI_SkillQuickSlotBar>().Click(1);
			}
		}
	}

	/// <summary>
	/// Slot index 2, same flow as HandleOnQuickCast1J.
	/// </summary>
	public void HandleOnQuickCast3J(InputAction.CallbackContext input)
	{
		if (!joystiockMagicMapEnabled)
		{
			return;
		}
		bool isPressed = input.action != null && input.action.IsPressed();
		if (!isPressed)
		{
			integratedActionController.CastStop(2);
		}
		if (UIManager.Instance.CurrentControlStack != null)
		{
			if (isPressed)
			{
				foreach (UIBase controlUI in UIManager.Instance.CurrentControlStack)
				{
					if (controlUI is UI_CharacterStatusPanel statusPanel)
					{
						statusPanel.BindQuickSkill(2, isMouseClick: false);
						break;
					}
				}
			}
		}
		else
		{
			if (!ValidateScreenFader_PlayerMove() || BlockAvatarInput)
			{
				return;
			}
			if (isPressed && avatar.activeMagicCastModeClientside)
			{
				Cast(2);
				UIManager.Instance.GetElement<UI_SkillQuickSlotBar>().Click(2);
			}
		}
	}

	/// <summary>
	/// Slot index 3, same flow as HandleOnQuickCast1J.
	/// </summary>
	public void HandleOnQuickCast4J(InputAction.CallbackContext input)
	{
		if (!joystiockMagicMapEnabled)
		{
			return;
		}
		bool isPressed = input.action != null && input.action.IsPressed();
		if (!isPressed)
		{
			integratedActionController.CastStop(3);
		}
		if (UIManager.Instance.CurrentControlStack != null)
		{
			if (isPressed)
			{
				foreach (UIBase controlUI in UIManager.Instance.CurrentControlStack)
				{
					if (controlUI is UI_CharacterStatusPanel statusPanel)
					{
						statusPanel.BindQuickSkill(3, isMouseClick: false);
						break;
					}
				}
			}
		}
		else
		{
			if (!ValidateScreenFader_PlayerMove() || BlockAvatarInput)
			{
				return;
			}
			if (isPressed && avatar.activeMagicCastModeClientside)
			{
				Cast(3);
				UIManager.Instance.GetElement<UI_SkillQuickSlotBar>().Click(3);
			}
		}
	}

	/// <summary>
	/// Slot index 4, same flow as HandleOnQuickCast1J.
	/// </summary>
	public void HandleOnQuickCast5J(InputAction.CallbackContext input)
	{
		if (!joystiockMagicMapEnabled)
		{
			return;
		}
		bool isPressed = input.action != null && input.action.IsPressed();
		if (!isPressed)
		{
			integratedActionController.CastStop(4);
		}
		if (UIManager.Instance.CurrentControlStack != null)
		{
			if (isPressed)
			{
				foreach (UIBase controlUI in UIManager.Instance.CurrentControlStack)
				{
					if (controlUI is UI_CharacterStatusPanel statusPanel)
					{
						statusPanel.BindQuickSkill(4, isMouseClick: false);
						break;
					}
				}
			}
		}
		else
		{
			if (!ValidateScreenFader_PlayerMove() || BlockAvatarInput)
			{
				return;
			}
			if (isPressed && avatar.activeMagicCastModeClientside)
			{
				Cast(4);
				UIManager.Instance.GetElement<UI_SkillQuickSlotBar>().Click(4);
			}
		}
	}

	/// <summary>
	/// Slot index 5, same flow as HandleOnQuickCast1J.
	/// </summary>
	public void HandleOnQuickCast6J(InputAction.CallbackContext input)
	{
		if (!joystiockMagicMapEnabled)
		{
			return;
		}
		bool isPressed = input.action != null && input.action.IsPressed();
		if (!isPressed)
		{
			integratedActionController.CastStop(5);
		}
		if (UIManager.Instance.CurrentControlStack != null)
		{
			if (isPressed)
			{
				foreach (UIBase controlUI in UIManager.Instance.CurrentControlStack)
				{
					if (controlUI is UI_CharacterStatusPanel statusPanel)
					{
						statusPanel.BindQuickSkill(5, isMouseClick: false);
						break;
					}
				}
			}
		}
		else
		{
			if (!ValidateScreenFader_PlayerMove() || BlockAvatarInput)
			{
				return;
			}
			if (isPressed && avatar.activeMagicCastModeClientside)
			{
				Cast(5);
				UIManager.Instance.GetElement<UI_SkillQuickSlotBar>().Click(5);
			}
		}
	}

	/// <summary>
	/// Slot index 6, same flow as HandleOnQuickCast1J.
	/// </summary>
	public void HandleOnQuickCast7J(InputAction.CallbackContext input)
	{
		if (!joystiockMagicMapEnabled)
		{
			return;
		}
		bool isPressed = input.action != null && input.action.IsPressed();
		if (!isPressed)
		{
			integratedActionController.CastStop(6);
		}
		if (UIManager.Instance.CurrentControlStack != null)
		{
			if (isPressed)
			{
				foreach (UIBase controlUI in UIManager.Instance.CurrentControlStack)
				{
					if (controlUI is UI_CharacterStatusPanel statusPanel)
					{
						statusPanel.BindQuickSkill(6, isMouseClick: false);
						break;
					}
				}
			}
		}
		else
		{
			if (!ValidateScreenFader_PlayerMove() || BlockAvatarInput)
			{
				return;
			}
			if (isPressed && avatar.activeMagicCastModeClientside)
			{
				Cast(6);
				UIManager.Instance.GetElement<UI_SkillQuickSlotBar>().Click(6);
			}
		}
	}

	/// <summary>
	/// Slot index 7, same flow as HandleOnQuickCast1J.
	/// </summary>
	public void HandleOnQuickCast8J(InputAction.CallbackContext input)
	{
		if (!joystiockMagicMapEnabled)
		{
			return;
		}
		bool isPressed = input.action != null && input.action.IsPressed();
		if (!isPressed)
		{
			integratedActionController.CastStop(7);
		}
		if (UIManager.Instance.CurrentControlStack != null)
		{
			if (isPressed)
			{
				foreach (UIBase controlUI in UIManager.Instance.CurrentControlStack)
				{
					if (controlUI is UI_CharacterStatusPanel statusPanel)
					{
						statusPanel.BindQuickSkill(7, isMouseClick: false);
						break;
					}
				}
			}
		}
		else
		{
			if (!ValidateScreenFader_PlayerMove() || BlockAvatarInput)
			{
				return;
			}
			if (isPressed && avatar.activeMagicCastModeClientside)
			{
				Cast(7);
				UIManager.Instance.GetElement<UI_SkillQuickSlotBar>().Click(7);
			}
		}
	}

	/// <summary>
	/// Out of battle with unspent stat points, a press opens the level controller instead of using
	/// an item. Otherwise a press goes to UseItemKeyDown, and a release always goes to
	/// UseItemKeyUp.
	/// </summary>
	public void HandleOnUseItem(InputAction.CallbackContext input)
	{
		if (!base.enabled || !playerObject || !ValidateScreenFader_PlayerMove() || UIManager.Instance.CurrentControlStack != null || BlockAvatarInput)
		{
			return;
		}
		if (!avatar.IsInBattle && input.action.IsPressed() && playerLevelController.AvailableStatPoint > 0)
		{
			playerLevelController.Open();
		}
		else if (input.action.IsPressed())
		{
			itemController.UseItemKeyDown();
		}
		else
		{
			itemController.UseItemKeyUp();
		}
	}

	/// <summary>
	/// Only the sign of the scroll value matters: any positive value steps +1, any negative value
	/// −1, and zero is ignored. In cast mode the index moves to the next slot holding a magic, an
	/// active or a weaponButton other than −1, wrapping at both ends. Outside cast mode the item
	/// controller selects the next item slot if CanSelect allows it.
	/// </summary>
	public void HandleOnSelectNextQuickSlotItem(InputAction.CallbackContext input)
	{
		if (!base.enabled || !playerObject || !ValidateScreenFader_PlayerMove() || UIManager.Instance.CurrentControlStack != null || BlockAvatarInput)
		{
			return;
		}
		float scroll = input.ReadValue<float>();
		if (!(Mathf.Abs(scroll) > float.Epsilon))
		{
			return;
		}
		int step = Mathf.RoundToInt(Mathf.Sign(scroll));
		if (avatar.activeMagicCastModeClientside)
		{
			int startIdx = currentQuickSlotIdx;
			bool found = false;
			// Example with 8 slots: from index 7 with step +1 the index wraps to 0, and from 0
			// with step −1 it wraps to 7. If no other slot qualifies, the loop stops on returning
			// to startIdx, so the index ends where it began; the start slot is tested last.
			do
			{
				currentQuickSlotIdx += step;
				if (currentQuickSlotIdx >= integratedActionController.quickSlots.Length)
				{
					currentQuickSlotIdx = 0;
				}
				else if (currentQuickSlotIdx < 0)
				{
					currentQuickSlotIdx = Mathf.Max(0, integratedActionController.quickSlots.Length - 1);
				}
				if (integratedActionController.quickSlots[currentQuickSlotIdx].magic != null || integratedActionController.quickSlots[currentQuickSlotIdx].active != null || integratedActionController.quickSlots[currentQuickSlotIdx].weaponButton != -1)
				{
					found = true;
					break;
				}
			}
			while (currentQuickSlotIdx != startIdx && !found);
			UIManager.Instance.GetElement<UI_SkillQuickSlotBar>().SetQuickSlotIdx(currentQuickSlotIdx);
		}
		else
		{
			if (!itemController.CanSelect)
			{
				return;
			}
			itemController.SelectNextQuickSlot(step);
		}
	}

	/// <summary>
	/// With a control stack open, a press does the first match of: skip the conversation, skip the
	/// cut-scene conversation, acquire all in the inventory viewer, skip the playing network cut
	/// scene, skip the current speech bubble. Without a stack, a press starts interaction only if
	/// the checker reports at least one interactable, and a release stops it only if a start was
	/// sent. It is gated by the stricter ValidateScreenFader_UI.
	/// </summary>
	public void HandleOnInteractive(InputAction.CallbackContext input)
	{
		if (!base.enabled || !playerObject || !ValidateScreenFader_UI())
		{
			return;
		}
		if (UIManager.Instance.CurrentControlStack != null)
		{
			if (input.action.IsPressed())
			{
				if (UIManager.Instance.GetElement<UI_ConversationPanel>().IsOpened)
				{
					UIManager.Instance.GetElement<UI_ConversationPanel>().SkipRequest();
					return;
				}
				if (UIManager.Instance.GetElement<UI_CutSceneConversationEventPanel>().IsOpened)
				{
					UIManager.Instance.GetElement<UI_CutSceneConversationEventPanel>().SkipRequest();
					return;
				}
				if (UIManager.Instance.GetElement<UI_InventoryViewer>().IsOpened)
				{
					UIManager.Instance.GetElement<UI_InventoryViewer>().AcquireAll();
					return;
				}
				if ((bool)NetworkCutScenePlayer.CurrentPlayingServerside)
				{
					NetworkCutScenePlayer.CurrentPlayingServerside.SkipRequest();
					return;
				}
				if ((bool)SImpleConversationProp.CurrentConversationProp)
				{
					SImpleConversationProp.CurrentConversationProp.SkipCurrentSpeechBubble();
				}
			}
		}
		else
		{
			if (BlockAvatarInput)
			{
				return;
			}
			if (input.action.IsPressed())
			{
				if (interactableChecker.CurrentInteractableCount > 0)
				{
					interactiveClicked = true;
					interactableChecker.OnInteractionStart();
				}
			}
			else if (interactiveClicked)
			{
				interactiveClicked = false;
				interactableChecker.OnInteractionStop();
			}
		}
	}

	/// <summary>
	/// Acts only on performed callbacks with a control stack open. The first open item wins, in
	/// this order: reward panel skip, conversation, cut-scene conversation, network cut scene,
	/// speech bubble.
	/// </summary>
	public void HandleOnSubmit(InputAction.CallbackContext input)
	{
		if (!base.enabled || !input.performed || !playerObject || !ValidateScreenFader_UI())
		{
			return;
		}
		if (UIManager.Instance.CurrentControlStack != null && input.action.IsPressed())
		{
			if (UIManager.Instance.GetElement<UI_SephiriteRewardPanel>().IsOpened)
			{
				UIManager.Instance.GetElement<UI_SephiriteRewardPanel>().Skip();
				return;
			}
			if (UIManager.Instance.GetElement<UI_ConversationPanel>().IsOpened)
			{
				UIManager.Instance.GetElement<UI_ConversationPanel>().SkipRequest();
				return;
			}
			if (UIManager.Instance.GetElement<UI_CutSceneConversationEventPanel>().IsOpened)
			{
				UIManager.Instance.GetElement<UI_CutSceneConversationEventPanel>().SkipRequest();
				return;
			}
			if ((bool)NetworkCutScenePlayer.CurrentPlayingServerside)
			{
				NetworkCutScenePlayer.CurrentPlayingServerside.SkipRequest();
				return;
			}
			if ((bool)SImpleConversationProp.CurrentConversationProp)
			{
				SImpleConversationProp.CurrentConversationProp.SkipCurrentSpeechBubble();
			}
		}
	}

	/// <summary>
	/// Same priority list as HandleOnSubmit, without the reward panel.
	/// </summary>
	public void HandleOnClick(InputAction.CallbackContext input)
	{
		if (!base.enabled || !input.performed || !playerObject || !ValidateScreenFader_UI())
		{
			return;
		}
		if (UIManager.Instance.CurrentControlStack != null && input.action.IsPressed())
		{
			if (UIManager.Instance.GetElement<UI_ConversationPanel>().IsOpened)
			{
				UIManager.Instance.GetElement<UI_ConversationPanel>().SkipRequest();
				return;
			}
			if (UIManager.Instance.GetElement<UI_CutSceneConversationEventPanel>().IsOpened)
			{
				UIManager.Instance.GetElement<UI_CutSceneConversationEventPanel>().SkipRequest();
				return;
			}
			if ((bool)NetworkCutScenePlayer.CurrentPlayingServerside)
			{
				NetworkCutScenePlayer.CurrentPlayingServerside.SkipRequest();
				return;
			}
			if ((bool)SImpleConversationProp.CurrentConversationProp)
			{
				SImpleConversationProp.CurrentConversationProp.SkipCurrentSpeechBubble();
			}
		}
	}

	/// <summary>
	/// Opens chat input only when no UI control stack is open.
	/// </summary>
	public void HandleChat(InputAction.CallbackContext input)
	{
		if (base.enabled && input.performed && (bool)playerObject && ValidateScreenFader_UI() && UIManager.Instance.CurrentControlStack == null)
		{
			UIManager.Instance.GetElement<UI_ChatInput>().Chat();
		}
	}

	/// <summary>
	/// Toggles UI_CharacterStatusPanel. Opening is refused in battle with a message; otherwise the
	/// first match applies: combine with an open reward panel, combine with an open UI_StatsPanel
	/// while UI_AbilityPanel is closed, plain open with no stack or from a non-d-pad control over
	/// the level-up or world map panel, or combine with the game-over label once it reports
	/// IsReadyStatsPanel. Closing happens only for keyboard and mouse with InventoryMode 0, and it
	/// also closes the reward, shop, UI_MysticPotPanel, UI_TabletMixPanel and UI_ItemBoxPanel
	/// panels if they are open.
	/// </summary>
	public void HandleOnOpenCharacterStatusPanel(InputAction.CallbackContext input)
	{
		if (!base.enabled || !input.performed || !playerObject || !ValidateScreenFader_UI() || UIManager.Instance.GetElement<UI_MessageBox_InputYesNo>().IsOpened)
		{
			return;
		}
		// True when the triggering control's path contains "dpad"; such presses do not open panels
		// over the level-up, world map or game-over UI.
		bool isDpad = input.control.path.Contains("dpad");
		UI_CharacterStatusPanel element = UIManager.Instance.GetElement<UI_CharacterStatusPanel>();
		if (!element.IsOpened)
		{
			if (avatar.IsInBattle)
			{
				UIManager.Instance.GetElement<UI_SystemMessage>().Open(cannotOpenInBattleState.ToString(), 3f, false);
			}
			else if (UIManager.Instance.GetElement<UI_SephiriteRewardPanel>().IsOpened)
			{
				element.ControlCombine(UIManager.Instance.GetElement<UI_SephiriteRewardPanel>(), false);
				element.Open();
			}
			else if (UIManager.Instance.GetElement<UI_StatsPanel>().IsOpened && !UIManager.Instance.GetElement<UI_AbilityPanel>().IsOpened)
			{
				element.ControlCombine(UIManager.Instance.GetElement<UI_StatsPanel>(), lastArray: true);
				element.Open();
			}
			else if (UIManager.Instance.CurrentControlStack == null || (UIManager.Instance.CurrentControlStack.Contains(UIManager.Instance.GetElement<UI_LevelUpPanel>()) && !isDpad))
			{
				element.Open();
			}
			else if (UIManager.Instance.CurrentControlStack == null || (UIManager.Instance.CurrentControlStack.Contains(UIManager.Instance.GetElement<UI_NewWorldMapPanel>()) && !isDpad))
			{
				element.Open();
			}
			else if ((UIManager.Instance.CurrentControlStack == null || (UIManager.Instance.CurrentControlStack.Contains(UIManager.Instance.GetElement<UI_GameOverLabel>()) && !isDpad)) && UIManager.Instance.GetElement<UI_GameOverLabel>().IsReadyStatsPanel)
			{
				element.ControlCombine(UIManager.Instance.GetElement<UI_GameOverLabel>(), lastArray: false);
				element.Open();
			}
		}
		else
		{
			if (element.InventoryMode != 0)
			{
				return;
			}
			if (playerInput.currentControlScheme == "Keyboard&Mouse")
			{
				element.Close(throwAllTempStorage: true);
				if (UIManager.Instance.GetElement<UI_SephiriteRewardPanel>().IsOpened)
				{
					UIManager.Instance.GetElement<UI_SephiriteRewardPanel>().Close();
				}
				if (UIManager.Instance.GetElement<UI_ShopPanel>().IsOpened)
				{
					UIManager.Instance.GetElement<UI_ShopPanel>().Close();
				}
				if (UIManager.Instance.GetElement<UI_MysticPotPanel>().IsOpened)
				{
					UIManager.Instance.GetElement<UI_MysticPotPanel>().Close();
				}
				if (UIManager.Instance.GetElement<UI_TabletMixPanel>().IsOpened)
				{
					UIManager.Instance.GetElement<UI_TabletMixPanel>().Close();
				}
				if (UIManager.Instance.GetElement<UI_ItemBoxPanel>().IsOpened)
				{
					UIManager.Instance.GetElement<UI_ItemBoxPanel>().Close();
				}
			}
		}
	}

	/// <summary>
	/// Toggles UI_StatsPanel: an open panel closes from any scheme. Opening is refused in battle.
	/// Otherwise, combining with the reward panel is an independent check, followed by a chain that
	/// combines with the character status panel or the ability panel, then tries a plain open, then
	/// the game-over label.
	/// </summary>
	public void HandleOpenStatsPanel(InputAction.CallbackContext input)
	{
		if (!base.enabled || !input.performed || !playerObject || !ValidateScreenFader_UI() || UIManager.Instance.GetElement<UI_MessageBox_InputYesNo>().IsOpened)
		{
			return;
		}
		bool isDpad = input.control.path.Contains("dpad");
		UI_StatsPanel element = UIManager.Instance.GetElement<UI_StatsPanel>();
		if (element.IsOpened)
		{
			element.Close();
			return;
		}
		if (avatar.IsInBattle)
		{
			UIManager.Instance.GetElement<UI_SystemMessage>().Open(cannotOpenInBattleState.ToString(), 3f, false);
			return;
		}
		if (UIManager.Instance.GetElement<UI_SephiriteRewardPanel>().IsOpened)
		{
			element.ControlCombine(UIManager.Instance.GetElement<UI_SephiriteRewardPanel>(), true);
			element.Open();
		}
		if (UIManager.Instance.GetElement<UI_CharacterStatusPanel>().IsOpened)
		{
			element.ControlCombine(UIManager.Instance.GetElement<UI_CharacterStatusPanel>(), true);
			element.Open();
		}
		else if (UIManager.Instance.GetElement<UI_AbilityPanel>().IsOpened)
		{
			element.ControlCombine(UIManager.Instance.GetElement<UI_AbilityPanel>(), true);
			element.Open();
		}
		else if (UIManager.Instance.CurrentControlStack == null || (UIManager.Instance.CurrentControlStack.Contains(UIManager.Instance.GetElement<UI_LevelUpPanel>()) && !isDpad))
		{
			element.Open();
		}
		else if (UIManager.Instance.CurrentControlStack == null || (UIManager.Instance.CurrentControlStack.Contains(UIManager.Instance.GetElement<UI_NewWorldMapPanel>()) && !isDpad))
		{
			element.Open();
		}
		else if ((UIManager.Instance.CurrentControlStack == null || (UIManager.Instance.CurrentControlStack.Contains(UIManager.Instance.GetElement<UI_GameOverLabel>()) && !isDpad)) && UIManager.Instance.GetElement<UI_GameOverLabel>().IsReadyStatsPanel)
		{
			element.ControlCombine(UIManager.Instance.GetElement<UI_GameOverLabel>(), false);
			element.Open();
		}
	}

	/// <summary>
	/// Available only once the "RebuildHomeClear" destiny switch is set. When the panel is closed,
	/// it opens only with no control stack and outside battle.
	/// </summary>
	public void HandleOpenPassivePanel(InputAction.CallbackContext input)
	{
		if (!base.enabled || !input.performed || !playerObject || !ValidateScreenFader_UI() || UIManager.Instance.GetElement<UI_MessageBox_InputYesNo>().IsOpened || !SwitchManager.GetDestinySwitch("RebuildHomeClear"))
		{
			return;
		}
		bool isDpad = input.control.path.Contains("dpad");
		UI_PassivePanel element = UIManager.Instance.GetElement<UI_PassivePanel>();
		if (element.IsOpened)
		{
			// The condition reduces to: keyboard and mouse, or any non-d-pad control. A d-pad
			// press on gamepad makes both parts false, so the panel stays open.
			if (playerInput.currentControlScheme == "Keyboard&Mouse" || (!isDpad && playerInput.currentControlScheme != "Keyboard&Mouse"))
			{
				element.Close();
			}
		}
		else if (UIManager.Instance.CurrentControlStack == null)
		{
			if (avatar.IsInBattle)
			{
				UIManager.Instance.GetElement<UI_SystemMessage>().Open(cannotOpenInBattleState.ToString(), 3f, false);
			}
			else
			{
				element.Open();
			}
		}
	}

	/// <summary>
	/// Gated by the destiny switch, a "TreeShopItem_14_PurchasedCount" above zero and the
	/// "PresetSelectorDeathCheck" save flag. Closing requires the passive, fruit skewer, costume,
	/// dimension pocket and journal panels all to be closed, plus the same scheme and d-pad rule as
	/// the passive panel. Opening requires no control stack.
	/// </summary>
	public void HandleOpenPresetPanel(InputAction.CallbackContext input)
	{
		if (!base.enabled || !input.performed || !playerObject || !ValidateScreenFader_UI())
		{
			return;
		}
		if (UIManager.Instance.GetElement<UI_MessageBox_InputYesNo>().IsOpened || !SwitchManager.GetDestinySwitch("RebuildHomeClear") || SaveManager.Current.GetInt("TreeShopItem_14_PurchasedCount", 0) <= 0 || !SaveManager.Current.GetBool("PresetSelectorDeathCheck", fallback: false))
		{
			return;
		}
		bool isDpad = input.control.path.Contains("dpad");
		UI_PresetPanel element = UIManager.Instance.GetElement<UI_PresetPanel>();
		if (element.IsOpened)
		{
			if (!UIManager.Instance.GetElement<UI_PassivePanel>().IsOpened && !UIManager.Instance.GetElement<UI_FruitSkewerPanel>().IsOpened && !UIManager.Instance.GetElement<UI_CostumePanel>().IsOpened && !UIManager.Instance.GetElement<UI_DimensionPocketPanel>().IsOpened && !UIManager.Instance.GetElement<UI_JournalPanel>().IsOpened && (playerInput.currentControlScheme == "Keyboard&Mouse" || (!isDpad && playerInput.currentControlScheme != "Keyboard&Mouse")))
			{
				element.Close();
			}
		}
		else if (UIManager.Instance.CurrentControlStack == null)
		{
			// Only a dungeon environment with a non-zero "IsInDungeon" combined with battle
			// refuses the open; outside a dungeon, battle does not block it.
			if ((bool)DungeonManager.Instance && DungeonManager.Instance.dungeonEnvironment.TryGetValue("IsInDungeon", out var value) && value != 0 && avatar.IsInBattle)
			{
				UIManager.Instance.GetElement<UI_SystemMessage>().Open(cannotOpenInBattleState.ToString(), 3f, false);
			}
			else
			{
				element.Open();
			}
		}
	}

	/// <summary>
	/// Opens or closes UI_StatsPanel, the same panel as HandleOpenStatsPanel, but with no d-pad
	/// rule, and closing happens only for keyboard and mouse. Opening takes the first match:
	/// refused in battle, combine with the reward panel, combine with the character status panel,
	/// then a plain open with no stack or over the level-up or world map panel.
	/// </summary>
	public void HandleOpenLevelUpPanel(InputAction.CallbackContext input)
	{
		if (!base.enabled || !input.performed || !playerObject || !ValidateScreenFader_UI() || UIManager.Instance.GetElement<UI_MessageBox_InputYesNo>().IsOpened)
		{
			return;
		}
		UI_StatsPanel element = UIManager.Instance.GetElement<UI_StatsPanel>();
		if (!element.IsOpened)
		{
			if (avatar.IsInBattle)
			{
				UIManager.Instance.GetElement<UI_SystemMessage>().Open(cannotOpenInBattleState.ToString(), 3f, false);
			}
			else if (UIManager.Instance.GetElement<UI_SephiriteRewardPanel>().IsOpened)
			{
				element.ControlCombine(UIManager.Instance.GetElement<UI_SephiriteRewardPanel>(), false);
				element.Open();
			}
			else if (UIManager.Instance.GetElement<UI_CharacterStatusPanel>().IsOpened)
			{
				element.ControlCombine(UIManager.Instance.GetElement<UI_CharacterStatusPanel>(), true);
				element.Open();
			}
			else if (UIManager.Instance.CurrentControlStack == null || UIManager.Instance.CurrentControlStack.Contains(UIManager.Instance.GetElement<UI_LevelUpPanel>()))
			{
				element.Open();
			}
			else if (UIManager.Instance.CurrentControlStack == null || UIManager.Instance.CurrentControlStack.Contains(UIManager.Instance.GetElement<UI_NewWorldMapPanel>()))
			{
				element.Open();
			}
		}
		else if (playerInput.currentControlScheme == "Keyboard&Mouse")
		{
			element.Close();
		}
	}

	/// <summary>
	/// Opens the developer command panel only when ScreenFader.IsTestMode is true and no control
	/// stack is open.
	/// </summary>
	public void HandleOnOpenDevCommandPanel(InputAction.CallbackContext input)
	{
		if (base.enabled && input.performed && (bool)playerObject && ValidateScreenFader_UI() && UIManager.Instance.CurrentControlStack == null && ScreenFader.Instance.IsTestMode)
		{
			UIManager.Instance.GetElement<UI_DevCommandlinePanel>().Open();
		}
	}

	/// <summary>
	/// Refused when the run's "CurrentGame" value is 0 (6 when unset), during battle, or while the
	/// yes/no box is open. It opens only with no control stack and shows the avatar's current
	/// floor; it closes for keyboard and mouse or for any non-d-pad control.
	/// </summary>
	public void HandleOnOpenMapPanel(InputAction.CallbackContext input)
	{
		if (!base.enabled || !input.performed || !playerObject || SaveManager.CurrentRun.GetInt("CurrentGame", 6) == 0 || !ValidateScreenFader_UI() || UIManager.Instance.GetElement<UI_MessageBox_InputYesNo>().IsOpened || avatar.IsInBattle)
		{
			return;
		}
		bool isDpad = input.control.path.Contains("dpad");
		UI_MapPanel element = UIManager.Instance.GetElement<UI_MapPanel>();
		if (!element.IsOpened)
		{
			if (UIManager.Instance.CurrentControlStack == null)
			{
				element.Open();
				element.Show(avatar.currentFloorGuid);
			}
		}
		else if (playerInput.currentControlScheme == "Keyboard&Mouse")
		{
			element.Close();
		}
		else if (!isDpad)
		{
			element.Close();
		}
	}

	/// <summary>
	/// Gate for gameplay actions: true when there is no ScreenFader; otherwise FadingState must be
	/// 0 or FadeEnd and currentLoadingScreenType must be −1.
	/// </summary>
	private bool ValidateScreenFader_PlayerMove()
	{
		ScreenFader instance = ScreenFader.Instance;
		if ((bool)instance)
		{
			if (instance.FadingState != 0 && instance.FadingState != ScreenFader.EFadingState.FadeEnd)
			{
				return false;
			}
			if (instance.currentLoadingScreenType != -1)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Stricter gate for UI shortcuts: FadingState must be 0, and FadeEnd is not accepted
	/// separately as it is in ValidateScreenFader_PlayerMove.
	/// </summary>
	private bool ValidateScreenFader_UI()
	{
		ScreenFader instance = ScreenFader.Instance;
		if ((bool)instance)
		{
			if (instance.FadingState != 0)
			{
				return false;
			}
			if (instance.currentLoadingScreenType != -1)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Aim point shared by every Cast call: the position of the aim object that Update places, with
	/// z dropped by the Vector2 conversion.
	/// </summary>
	private Vector2 GetAimedPosition()
	{
		return avatar.NetworkaimObject.transform.position;
	}

	/// <summary>
	/// Returns the creature closest to a point among those that are alive, are not the avatar, have
	/// canBeTarget not false and sit in one of the avatar's hostile faction layers. sqrRadius is
	/// compared with squared distances, so Update's 4 means 2 units around the mouse and 100 means
	/// 10 units around the avatar. A tie keeps the earlier creature, and the result is null if none
	/// qualifies.
	/// </summary>
	public static UnitAvatar SearchTargetNearestPoint(UnitAvatar avatar, Vector2 mouseWorldPosition, float sqrRadius)
	{
		UnitAvatar result = null;
		foreach (UnitAvatar creature in CombatManager.Instance.AllCreatures)
		{
			if (!creature || !(creature != avatar) || creature.canBeTarget.IsFalse() || creature.IsDead || (avatar.GetHostileFactionLayers(EDamageFromType.None) & RuntimeFactionManager.Instance.FindFactionLayer(creature.faction)) == 0L)
			{
				continue;
			}
			Vector2 offset = (Vector2)creature.transform.position - mouseWorldPosition;
			if (!(offset.sqrMagnitude > sqrRadius))
			{
				if (!result)
				{
					result = creature;
					continue;
				}
				Vector2 resultOffset = (Vector2)result.transform.position - mouseWorldPosition;
				if (offset.sqrMagnitude < resultOffset.sqrMagnitude)
				{
					result = creature;
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Returns the hostile creature within 10 units (squared 100) whose direction from the avatar
	/// has the largest dot product with input. Example: with stick (1, 0), an enemy at offset (3,
	/// 1) scores about 0.95 and one at (0, 5) scores 0, so the first is chosen. Because bestDot
	/// starts at −1, a lone enemy off to the side or behind is still chosen unless it lies exactly
	/// opposite a unit-length stick.
	/// </summary>
	public static UnitAvatar SearchTargetNearestAngle(UnitAvatar avatar, Vector2 input)
	{
		UnitAvatar result = null;
		float bestDot = -1f;
		foreach (UnitAvatar creature in CombatManager.Instance.AllCreatures)
		{
			if (!(creature == avatar) && (bool)creature && !creature.canBeTarget.IsFalse() && !creature.IsDead && (avatar.GetHostileFactionLayers(EDamageFromType.None) & RuntimeFactionManager.Instance.FindFactionLayer(creature.faction)) != 0L && !(((Vector2)creature.transform.position - (Vector2)avatar.transform.position).sqrMagnitude > 100f))
			{
				Vector2 normalized = (creature.transform.position - avatar.transform.position).normalized;
				float dot = Vector2.Dot(input, normalized);
				if (dot > bestDot)
				{
					bestDot = dot;
					result = creature;
				}
			}
		}
		return result;
	}
}
