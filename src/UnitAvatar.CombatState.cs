/*
 * Holds the networked combat state of a unit, mostly Mirror SyncVars, SyncLists and
 * SyncDictionaries, along with timers, colours and effect prefabs. On the server, changes to
 * custom stats, their amps and the highest-elemental bonus only raise the
 * requestUpdateHighestElementalBonus flag. UpdateHighestElementalBonus then rewrites the four
 * damage entries of calculatedBonusStats so that the bonus goes to whichever damage stat is
 * currently largest. The protection-point hook plays feedback when points drop and keeps one
 * effect instance alive while the value is positive.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using FMODUnity;
using Mirror;
using UnityEngine;
using UnityEngine.Events;
using System.Runtime.InteropServices;
using Random = UnityEngine.Random;

public partial class UnitAvatar : CombatBehaviour, IRandomID
{
	[SyncVar]
	public int randomID = -1;

	public bool ShowEnemyViewerUI { get; protected set; } = true;

	#region Elemental Bonus

	/// <summary>
	/// Runs only on the server and does not recalculate anything itself; it only raises the flag,
	/// and the flag is raised only when the bonus is enabled (zero or more). A key counts as
	/// elemental if ElementalIndexOf finds it or it is in ElementalConversionKeySet.
	/// </summary>
	private void OnCustomStatChanged(SyncIDictionary<string, int>.Operation op, string key, int item)
	{
		if (!isServer)
			return;

		bool isElementalKey = ElementalIndexOf(key) >= 0 || ElementalConversionKeySet.Contains(key);
		if (isElementalKey && highestElementalBonus >= 0)
			requestUpdateHighestElementalBonus = true;
	}

	/// <summary>
	/// Unlike the custom-stat hook, this checks only ElementalIndexOf and not
	/// ElementalConversionKeySet, so an amp change on a conversion key alone does not raise the
	/// flag.
	/// </summary>
	private void OnCustomStatAmpChanged(SyncIDictionary<string, int>.Operation op, string key, int item)
	{
		if (isServer && ElementalIndexOf(key) >= 0 && highestElementalBonus >= 0)
			requestUpdateHighestElementalBonus = true;
	}

	public void SendUniversalBattleCallback(string message, int param)
	{
		// The null-conditional call makes this a no-op when nothing is subscribed.
		OnUniversalBattleCallback?.Invoke(message, param);
	}

	private void HookHighestElementalBonusValue(int oldValue, int newValue)
	{
		// Raises the flag on every server-side change, including a change to a negative value, so
		// that the next update clears the previously granted bonus.
		if (isServer)
			requestUpdateHighestElementalBonus = true;
	}

	private void UpdateHighestElementalBonus()
	{
		// All four entries are zeroed first so that a stat that is no longer the highest loses its
		// bonus; when the bonus is negative, the method returns with all four left at zero.
		calculatedBonusStats["PHYSICALDAMAGE"] = 0;
		calculatedBonusStats["FIREDAMAGE"] = 0;
		calculatedBonusStats["ICEDAMAGE"] = 0;
		calculatedBonusStats["LIGHTNINGDAMAGE"] = 0;

		if (highestElementalBonus < 0)
			return;

		int physical = GetCustomStatUnsafe("PHYSICALDAMAGE");
		int fire = GetCustomStatUnsafe("FIREDAMAGE");
		int ice = GetCustomStatUnsafe("ICEDAMAGE");
		int lightning = GetCustomStatUnsafe("LIGHTNINGDAMAGE");
		// Ties are not broken: each stat equal to the maximum gets the full bonus. For example,
		// with physical 5, fire 5, ice 2, lightning 0 and a bonus of 10, both PHYSICALDAMAGE and
		// FIREDAMAGE become 10. If every stat is zero or less, none of them get it.
		int highest = Mathf.Max(physical, fire, ice, lightning);

		if (highest == physical && physical > 0)
			calculatedBonusStats["PHYSICALDAMAGE"] = highestElementalBonus;
		if (highest == fire && fire > 0)
			calculatedBonusStats["FIREDAMAGE"] = highestElementalBonus;
		if (highest == ice && ice > 0)
			calculatedBonusStats["ICEDAMAGE"] = highestElementalBonus;
		if (highest == lightning && lightning > 0)
			calculatedBonusStats["LIGHTNINGDAMAGE"] = highestElementalBonus;
	}

	#endregion

	#region Protection Point

	private void HookProtectionPointValue(int oldValue, int newValue)
	{
		// A drop in points means damage was absorbed, so the absorb sound is played (when the
		// event is set) and the overlay shows the damaged state. A rise skips this feedback.
		if (newValue < oldValue && CombatManager.Instance != null)
		{
			var absorbSound = CombatManager.Instance.protectionPointAbsorbSoundEvent;
			if (!absorbSound.IsNull)
				RuntimeManager.PlayOneShot(absorbSound, transform.position);

			if (unitOverlaySprite)
				unitOverlaySprite.SetDamaged();
		}

		if (newValue > 0)
		{
			if (protectionPointFxInstance == null)
			{
				Transform parent = transform;
				Vector2 offset = Vector2.zero;
				// When the actor has a body, the effect is attached to it and lifted by half the
				// body height; otherwise it sits at the unit's own origin.
				if (TopdownActor.body)
				{
					parent = TopdownActor.body;
					offset = new Vector2(0f, TopdownActor.size.y / 2f);
				}

				protectionPointFxInstance = Instantiate(CombatManager.Instance.protectionPointFxPrefab, parent).GetComponent<ProtectionPoint>();
				protectionPointFxInstance.transform.localPosition = offset;
				protectionPointFxInstance.SetPoint(newValue);
				protectionPointFxInstance.SetParentSize(TopdownActor.size.y);
				return;
			}

			// Only one effect instance exists at a time; later positive values just update its
			// point count.
			protectionPointFxInstance.SetPoint(newValue);
			return;
		}

		if (protectionPointFxInstance != null)
		{
			// The field is cleared after Destroy so that the next positive value creates a new
			// instance instead of reusing a destroyed one.
			protectionPointFxInstance.Destroy();
			protectionPointFxInstance = null;
		}
	}

	#endregion
	
	[Header("이름")]
	[SyncVar] public string defaultNameKey = "";
	public bool stopGuardOnCancelAction = true;

	#region Scene Unique Identifier
	public string unitID = "";
	[System.NonSerialized] public string followerDamageId = "";
	#endregion
	
	public Color stencilAllyColor = new Color(0.106f, 0.961f, 0.961f, 0.6f);
	public Color stencilEnemyColor = new Color(0.961f, 0.22f, 0.106f, 1.0f);
		
	private Color curStencilColor = new Color32(255, 255, 255, 105);

	
	public bool showHPBarWhenDamaged = true;


	private Timer mpPeaceRegenTimer = new Timer(0.85f);

	

	#region 보호막

	[Header("보호막")]
	readonly SyncList<ShieldData> curShieldDatas = new SyncList<ShieldData>();

	#endregion


	[Header("능력치")]
	[SyncVar] public float maxHp = 100.0f;

	/// <summary>
	/// These entries are overwritten by UpdateHighestElementalBonus, which zeroes PHYSICALDAMAGE,
	/// FIREDAMAGE, ICEDAMAGE and LIGHTNINGDAMAGE on each run.
	/// </summary>
	public readonly SyncDictionary<string, int> calculatedBonusStats = new SyncDictionary<string, int>();

	/// <summary>
	/// Changes here are reported to the server through OnCustomStatChanged when that hook is
	/// registered, and UpdateHighestElementalBonus reads the four damage values from this state
	/// through GetCustomStatUnsafe.
	/// </summary>
	public readonly SyncDictionary<string, int> customStats = new SyncDictionary<string, int>();

	[Header("Custom Stats Amp")]
	public readonly SyncDictionary<string, int> customStatsAmp = new SyncDictionary<string, int>();

	public List<StatusInstance> orphanedStatusInstancesServerside = new List<StatusInstance>();


	//Particle
	private Color chaosDamageColor = new Color(0.502f, 0.157f, 0.788f, 1f);
	
	[Header("Starting Item")]
	public StartingItemData[] randomlyStartingItems = System.Array.Empty<StartingItemData>();

	[Header("타깃으로 지정될 수 있음")]
	[SyncVar] public sbyte canBeTarget = 1;
	public EPersonality attackableTargetSelector = EPersonality.Aggressive;


	[Header("맞음")]
	public Color damageParticleColor = Color.white;
	public Color damageParticleColor_Crit = Color.yellow;

	private Timer hitRestoreTimer = new Timer(0.75f);

	
	public bool useCorpseColor = true;

	#region 죽음
	
	private Timer corpseHidingTimer = new Timer(2f, false, false);

	#endregion

	#region Buff

	[Header("Buff")]
	private Dictionary<string, CharacterBuff> buffs = new Dictionary<string, CharacterBuff>();


	#endregion
	
	#region Debuff

	private List<CharacterDebuff> debuffs = new List<CharacterDebuff>();

	#endregion

	#region Invincible

	private Timer tempInvulnerableTimer = new Timer(0f);

	[Header("부활무적")]
	public Timer reviveInvulnerableTimer = new Timer(1f);
	public float invincibleTime = 0.3f;

	private Timer parrySuccessBonusTimer = new Timer(0.35f);

	#endregion

	#region Falling

	[Header("Falling")]
	private Timer restoreFallingTimer = new Timer(2);

	#endregion

	#region Stun

	private Timer stunTimer = new Timer(1f);
	private Timer stunCooldownTimer = new Timer(0f);
	
	

	#endregion

	#region Snare

	private bool snareFx = true;
	
	#endregion

	#region MoveSpeed
		
	[Header("Move Speed")]
	[SyncVar] public float moveSpeed = 4.4f;
	[SyncVar(hook = nameof(HookMoveSpeedMulValue))] public float moveSpeedMultiplier = 1f;
	
	[SyncVar] public float localMoveSpeedMultiplier = 1.0f;
    
	public Timer moveFxTimer = new Timer(0.33f);
	#endregion

	public Vector2 input = Vector2.zero;


	#region Running

	[Header("Running")]
	public float runSpeedMultiplier = 1.66f;
	[SyncVar] public sbyte CanRun = 1;
		
	public GameObject[] runningFxByDirection = System.Array.Empty<GameObject>();
	private Timer runningFxTimer = new Timer(0.2f);

	#endregion

	#region Attack

	private Vector3 attackDash = Vector3.zero;
	private Vector3 defaultAttackDash = Vector3.zero;
	private Timer attackDashTimer = new Timer(1f);

	private Vector3 attackMoveVelocity = Vector3.zero;

	#endregion

	[Header("External Force")]
	

	
	#region Dash

	[Header("Dash")]
	public NestedBoolean CanDash = NestedBoolean.True;
	public bool IsCreateDashFxEnabled { get; set; } = true;
	#endregion

	#region Guard

	private Timer guardStaggerTimer = new Timer(0.3f);
	
	[Header("Guard Fx")]
	public GameObject[] randomGuardFxPrefab = System.Array.Empty<GameObject>();
	[Header("Perfect Guard Fx")]			
	public GameObject[] randomPerfectGuardFxPrefab = System.Array.Empty<GameObject>();
	public LocalizedString perfectGuardText = new LocalizedString("UI_ShieldPerfectGuard");

	public LocalizedString guardBreakText = new LocalizedString("UI_ShieldBreak");

	private bool isAvailableGuard = true;
	private Timer guardAvailabilityRestoreTimer = new Timer(6f);

	[HideInInspector]
	public List<UnitSubShield> subShieldList = new List<UnitSubShield>();

	#endregion



	[Header("Steering Aim")]
	public bool useSteeringAim = true;
	public bool lookAtAimedDir = true;
	public float steeringSpeed = 1f;
	
		

	public Vector2 AimedPosition { get; protected set; } = Vector2.zero;

	public Vector2 currentLookingLocalPosition_Server = Vector2.zero;
	public Vector2 currentLookingLocalPosition_Client = Vector2.zero;

	[SyncVar] public Vector2 currentLookingLocalPosition = Vector2.zero;

	/// <summary>
	/// Assigning through this property passes the value to GeneratedSyncVarSetter together with
	/// this SyncVar's dirty bit, which marks it for synchronisation; null is passed as the hook, so
	/// no change callback runs.
	/// </summary>
	public Vector2 NetworkcurrentLookingLocalPosition
	{
		get => currentLookingLocalPosition;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref currentLookingLocalPosition, 8796093022208uL, null);
	}
	
	[UnityEngine.Header("Attack Waiting Material")]
	public EMonsterAttackPhase attackPhase = EMonsterAttackPhase.None;


	#region Follower
	/// <summary>
	/// A synced list, so the set of followers seen by clients follows the server's copy.
	/// </summary>
	public readonly SyncList<UnitAvatar> followers = new SyncList<UnitAvatar>();
	#endregion

	protected bool initializeTransitionOnStart = true;
	private bool autoDisableLeaderOnDie = true;

	public float finalDamageMultiplier = 1f;

	protected List<Bullet> createdBulletList = new List<Bullet>();
}
