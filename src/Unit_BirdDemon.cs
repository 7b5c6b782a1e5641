/*
 * Runs a networked boss whose attack patterns start on the server and are mirrored to clients.
 * Each pattern method sets the replicated patternState and sends a ClientRpc that raises a
 * Trigger. SetAnimationTransition turns those triggers into animation states. Follow-up methods
 * such as CreateFirstAttack, FireCircleBullet or CreateMeleeAttack then spawn the damage on the
 * server, while matching Rpc methods draw warnings and effects on clients. Update carries the
 * per-frame work: fast movement, outer tornado bullets, delayed falling bullets and shield expiry
 * on the server, and warning tracking, shield and tornado visuals on clients. CancelCurrentAction
 * resets server state, and OnRpcCancelCurrentAction clears client triggers and warnings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using FMODUnity;
using System.Runtime.InteropServices;

public partial class Unit_BirdDemon : UnitAvatar, IHardPatternUnit
{
	/// <summary>
	/// Set only by EndAppear. The FSM leaves APPEAR for IDLE once it is true, so the skip path
	/// (RpcSkipAppear) flips it on every client.
	/// </summary>
	public bool IsAppeared { get; private set; }

	/// <summary>
	/// Read-only view of isFastMoving. FastMove sets it on the server and only EndFastMove or
	/// ForceStopFastMove clear it.
	/// </summary>
	public bool IsFastMoving
	{
		get { return this.isFastMoving; }
	}

	/// <summary>
	/// When true, both slashes of the double attack also queue falling bullets, the circle pattern
	/// spawns a third ring, melee strips follow each other faster (0.125 s instead of 0.2 s), and
	/// the tornado lands on its target after a ring of falling bullets.
	/// </summary>
	public bool HardPatternActivated { get; set; }

	/// <summary>
	/// Idle means no pattern is running. Update and the FSM exits of RANGE_ATTACK and
	/// OUTER_TORNADO_LOOP branch on the current value.
	/// </summary>
	public enum EPatternState
	{
		Idle,
		DoubleAttack,
		CircleBullet,
		RangeAttack,
		Tornado,
		Stomp,
		OuterTornado,
		MeleeAttack,
		RapidAttack,
	}
	/// <summary>
	/// Written only on the server and replicated, so client Update can show the outer tornado
	/// object and the client FSM can leave looping states when the server moves back to Idle.
	/// </summary>
	[SyncVar]
	public Unit_BirdDemon.EPatternState patternState = Unit_BirdDemon.EPatternState.Idle;

	/// <summary>
	/// Each value multiplies RequestStandardDamage(). doubleAttack_FirstAttackDamage is also used
	/// for every rapid-attack slash, and tornadoBulletDamage for the outer tornado bullets.
	/// </summary>
	[Header("Damage")]
	public float doubleAttack_FirstAttackDamage = 1f;
	public float doubleAttack_SecondAttackDamage = 1f;
	public float doubleAttack_FallingBulletDamage = 0.5f;
	public float rangeAttackDamage = 1f;
	public float tornadoBulletDamage = 0.25f;
	public float tornadoLastBulletDamage = 1f;

	[Header("Stomp")]
	public Trigger stompTrigger = new Trigger(false);
	public NewWeaponFireData stompAttackFireData;

	/// <summary>
	/// Set by RangeAttack and cleared by CancelCurrentAction. DoubleAttack does not set it, so
	/// hard-mode falling bullets from the slashes follow whatever RangeAttack last stored, or fall
	/// back to CurrentLookingPosition when it is null.
	/// </summary>
	private Transform attackTarget;

	[Header("Collision")]
	private RaycastHit2D[] hits = new RaycastHit2D[10];

	/// <summary>
	/// The same list instance is handed to every slash and melee explosion. DoubleAttack clears it
	/// when its pattern starts; the rapid and melee attacks reuse it as it stands.
	/// </summary>
	private List<CombatBehaviour> patternSharedTarget = new List<CombatBehaviour>();

	[Header("Appear")]
	private Trigger appearTrigger = new Trigger(false);

	[Header("Pattern : FastMove")]
	public float fastMoveSpeed = 20f;
	/// <summary>
	/// While isMoveStopFxActive is set, one moveStopFxPrefab is spawned at the boss each time this
	/// timer's Update reports true.
	/// </summary>
	public Timer moveStopFxIntervalTimer = new Timer(0.1f);
	public GameObject moveStopFxPrefab;
	private bool isMoveStopFxActive;
	/// <summary>
	/// Fast-move state is armed by FastMove and released by StartFastMove. moveTargetPosition is
	/// the destination Update steers toward.
	/// </summary>
	private Vector3 moveTargetPosition = Vector3.zero;
	private bool isFastMoving;
	/// <summary>
	/// Update reports the move finished once the remaining distance drops below this value.
	/// FastMove sets it, with a default of 1.
	/// </summary>
	private float fastMoveStopDistance = 1f;
	/// <summary>
	/// Gate between arming and moving. Update only moves the body while both startFastMove and
	/// isFastMoving are true.
	/// </summary>
	private bool startFastMove;
	private Trigger fastMoveTrigger = new Trigger(false);
	private Trigger fastMoveEndTrigger = new Trigger(false);
	/// <summary>
	/// Invoked at most once, by EndFastMove, then cleared. ForceStopFastMove drops it without
	/// invoking it.
	/// </summary>
	private Action onFastMoveEnd;

	[Header("Pattern : Circle Bullet")]
	public GameObject circleBulletPrefab;
	public GameObject circleBulletPrefab2;
	public float circleBulletFireDistance = 1f;
	public int circleBulletCount = 36;
	public float circleBulletWarningTime = 0.5f;
	private Trigger circleBulletTrigger = new Trigger(false);
	private List<UI_AOEWarning_RangeAttackLine> circleBulletWarningInstances = new List<UI_AOEWarning_RangeAttackLine>();

	/// <summary>
	/// Kept so CancelCurrentAction can stop the ring sequence before a later ring spawns.
	/// </summary>
	private Coroutine currentCircleBulletCoroutine;

	[Header("Pattern : Circle Bullet -> Image")]
	public SpriteRenderer circlePatternImageSpriteRenderer;
	/// <summary>
	/// Client-side fade. Update adds 2 per second while circlePatternImageActive is true and snaps
	/// to 0 otherwise, so the image is half visible 0.25 s after RpcCircleBullet.
	/// </summary>
	private float circlePatternImageAlpha;
	private bool circlePatternImageActive;

	[Header("Pattern : Circle Bullet -> Shield")]
	public float circleBulletShield = 0.15f;
	public Timer circleBulletShieldTimer = new Timer(8f);
	public GameObject shieldImage;
	public GameObject shieldOnFxPrefab;
	public GameObject shieldOffFxPrefab;

	[Header("Pattern : Rapid Attack")]
	public NewWeaponFireData rapidSlashFireData;
	private Vector2 rapidAttackDirection = Vector2.zero;
	private Trigger rapidAttackTrigger = new Trigger(false);
	/// <summary>
	/// Handle for RapidAttackCoroutine, stopped by CancelCurrentAction.
	/// </summary>
	private Coroutine rapidAttackCoroutine;
	/// <summary>
	/// Client-side warning that Update re-aims every frame toward CurrentLookingPosition. The
	/// reference is dropped once the pooled instance reports it is no longer spawned.
	/// </summary>
	private UI_AOEWarning_MeleeAttackLine rapidAttackWarningInstance;

	[Header("Air Slash Attack")]
	public NewWeaponFireData firstSlashFireData;
	public NewWeaponFireData secondSlashFireData;
	public GameObject firstAttackFxPrefab;
	/// <summary>
	/// The x offsets are multiplied by TopdownRigidbody.Direction in the fx Rpc methods, so they
	/// mirror with the boss's facing.
	/// </summary>
	public Vector3 firstAttackFxOffset = Vector3.zero;
	public GameObject secondAttackFxPrefab;
	public Vector3 secondAttackFxOffset = Vector3.zero;
	/// <summary>
	/// Stored by DoubleAttack from the target or look position. CreateFirstAttackWarning,
	/// CreateFirstAttack and CreateSecondAttack all derive their base angle from it, so
	/// DoubleAttack must run first.
	/// </summary>
	private Vector2 firstAttackDirection = Vector2.zero;
	/// <summary>
	/// Holds the seven warnings of the current double attack. They are despawned before a new set
	/// is drawn and on cancel.
	/// </summary>
	private List<UI_AOEWarning_MeleeAttackLine> firstAttackWarningInstance = new List<UI_AOEWarning_MeleeAttackLine>();
	private Trigger doubleAttackTrigger = new Trigger(false);
	public float firstAttackWarningTime = 0.5f;

	[Header("Pattern : Falling Bullet")]
	public NewWeaponFireData fallingBulletFireData;
	/// <summary>
	/// One pending falling bullet. When its timer fires, Update drops it at attackTarget's position
	/// at that moment, or at fallbackPosition when the target is null or destroyed.
	/// </summary>
	public class DelayBulletData
	{
		public Timer timer;
		public Transform attackTarget;
		public Vector2 fallbackPosition;
		public bool allowRandomOffset;
	}

	public int fallingBulletCount = 2;
	public float fallingBulletWaitTime = 2f;
	public float fallingBulletInterval = 0.5f;
	public float fallingBulletStart = 10f;
	public float fallingBulletWarningTime = 0.5f;
	public float fallingBulletWarningRadius = 1.25f;
	/// <summary>
	/// Processed every server frame by Update. Entries are removed as soon as they fire, and
	/// CancelCurrentAction clears the whole list.
	/// </summary>
	private List<DelayBulletData> fallingBulletDataList = new List<DelayBulletData>();

	[Header("Pattern : Melee Attack")]
	public Vector2 meleeAttackSize = new Vector2(5f, 4f);
	public GameObject meleeAttackPrefab;
	private Trigger meleeAttackTrigger = new Trigger(false);
	/// <summary>
	/// Bounds of the arena passed to MeleeAttack. Together with the 50/50 orientation flag they
	/// shape both the warnings and the explosions.
	/// </summary>
	private Vector2 meleeAttackZoneBottomLeft = Vector2.zero;
	private Vector2 meleeAttackZoneTopRight = Vector2.zero;
	private bool meleeAttackDirectionVertical;

	[Header("Range Attack")]
	public int rangeAttackCount = 5;
	public GameObject rangeAttackBulletPrefab;
	public GameObject rangeAttackBulletPrefab_hard;
	public float rangeAttackWarningTime = 0.5f;
	private Trigger rangeAttackTrigger = new Trigger(false);
	/// <summary>
	/// Random base angle for the current volley. It is shared by the warning and the shot, so the
	/// bullets leave along the warned lines.
	/// </summary>
	private float rangeAttackFireAngle;
	private Trigger rangeAttackFireTrigger = new Trigger(false);
	private List<UI_AOEWarning_RangeAttackLine> rangeAttackWarningInstances = new List<UI_AOEWarning_RangeAttackLine>();
	/// <summary>
	/// Handle for the five-volley sequence. RangeAttack restarts it and CancelCurrentAction stops
	/// it.
	/// </summary>
	private Coroutine rangeAttackCoroutine;

	[Header("Pattern : Tornado (-> Area Attack)")]
	public float tornadoPatternTime = 5f;
	public GameObject areaAttackPrefab;
	public float tornadoDelay = 0.1f;
	public float tornadoInterval = 1.5f;
	public float tornadoWarningTime = 0.5f;
	public GameObject tornadoFeatherFxPrefab;
	/// <summary>
	/// Drives the feather effects for tornado points. It runs on every instance, server and clients
	/// alike, because Update does not check the network role there.
	/// </summary>
	public Timer tornadoFeatherFxIntervalTimer = new Timer(0.1f);
	public int tornadoFeatherCount = 3;
	public float tornadoFeatherAngle = 45f;
	/// <summary>
	/// Replicated point lists for feather effects. Update indexes tornadoFeatherFxAngleList (and
	/// the _Hard list) with the same index, so each angle list must hold at least one entry per
	/// point.
	/// </summary>
	public readonly SyncList<Vector2> tornadoFeatherPointList = new SyncList<Vector2>();
	public readonly SyncList<Vector2> tornadoFeatherPointList_Hard = new SyncList<Vector2>();
	private List<float> tornadoFeatherFxAngleList = new List<float>();
	private List<float> tornadoFeatherFxAngleList_Hard = new List<float>();
	private Trigger flyTrigger = new Trigger(false);
	public GameObject flyFxPrefab;
	/// <summary>
	/// Replicated flight flag. Clients hide the shield image while it is true, and
	/// CancelCurrentAction lands the boss through EndFly when it is set.
	/// </summary>
	[SyncVar]
	public bool isFly;
	private Trigger flyEndTrigger = new Trigger(false);
	/// <summary>
	/// Set by TornadoCoroutine and consumed by Fly, so Fly only takes effect once, after a tornado
	/// has started.
	/// </summary>
	private bool readyToFly;
	/// <summary>
	/// Handle for TornadoCoroutine, stopped by CancelCurrentAction.
	/// </summary>
	private Coroutine tornadoCoroutine;
	/// <summary>
	/// Seventeen landing offsets for hard-mode falling bullets. TornadoCoroutine doubles each one
	/// and adds up to 0.5 of jitter, so (3, 2.25) lands about (6, 4.5) from the end position.
	/// </summary>
	private Vector2[] tornadoEndHardPosition = new Vector2[]
	{
		new Vector2(0, 0),
		new Vector2(2f, 0),
		new Vector2(-2f, 0),
		new Vector2(0, 1.5f),
		new Vector2(0, -1.5f),
		new Vector2(1, 0.75f),
		new Vector2(-1, 0.75f),
		new Vector2(-1, -0.75f),
		new Vector2(1, -0.75f),
		new Vector2(2, 1.5f),
		new Vector2(-2, 1.5f),
		new Vector2(-2, -1.5f),
		new Vector2(2, -1.5f),
		new Vector2(3, 2.25f),
		new Vector2(-3, 2.25f),
		new Vector2(-3, -2.25f),
		new Vector2(3, -2.25f),
	};

	[Header("Outer Tornado")]
	public Vector2 outLB = Vector2.zero;
	public Vector2 outRT = Vector2.zero;
	public Vector2 innerLB = Vector2.zero;
	public Vector2 innerRT = Vector2.zero;
	public Trigger outerTornadoTrigger = new Trigger(false);
	/// <summary>
	/// Length of the outer tornado pattern. When it fires, the server returns patternState to Idle,
	/// which ends the client loop animation.
	/// </summary>
	public Timer outerTornadoTimer = new Timer(8f);
	/// <summary>
	/// Each time this fires during the outer tornado, the server shakes the camera and spawns one
	/// edge bullet.
	/// </summary>
	public Timer outerTornadoCreateTimer = new Timer(0.1f);
	public Timer outerTornadoDistortionTimer = new Timer(0.66f);
	public GameObject outerTornadoObject;
	public GameObject outerTornadoBulletPrefab;

	[Header("True Die")]
	[SyncVar(hook = "OnTrueDiePhaseChanged")]
	public int trueDiePhase;

	/// <summary>
	/// The setter goes through Mirror's generated SyncVar setter, which records the change for
	/// replication and calls OnTrueDiePhaseChanged with the old and new values.
	/// </summary>
	public int NetworktrueDiePhase
	{
		get => trueDiePhase;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref trueDiePhase, 281474976710656uL, OnTrueDiePhaseChanged);
	}

	/// <summary>
	/// Fragments that OnTrueDiePhaseChanged activates and detaches into the scene root at phase 2.
	/// </summary>
	public Unit_LibraryLivingStatue_Fragment[] trueDiePartsObject = new Unit_LibraryLivingStatue_Fragment[0];
	public GameObject trueDieBigFxPrefab;
	public StudioEventEmitter trueDieSound;

	/// <summary>
	/// Subscribes to both feather SyncLists' change callbacks. OnDestroy removes the same handlers.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		tornadoFeatherPointList.Callback += this.OnTornadoFeatherPointChanged;
		tornadoFeatherPointList_Hard.Callback += this.OnTornadoFeatherPointChanged_Hard;
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		tornadoFeatherPointList.Callback -= this.OnTornadoFeatherPointChanged;
		tornadoFeatherPointList_Hard.Callback -= this.OnTornadoFeatherPointChanged_Hard;
	}

	/// <summary>
	/// Runs on both server and clients. Sections guarded by isClient or isServer split visuals from
	/// gameplay, and the first two blocks run on every instance.
	/// </summary>
	protected override void Update()
	{
		base.Update();
		if (this.isMoveStopFxActive && this.moveStopFxPrefab != null)
		{
			if (this.moveStopFxIntervalTimer.Update(Time.deltaTime))
			{
				SpriteFx.Pool.Spawn(this.moveStopFxPrefab, base.transform.position, null);
			}
		}
		// Each tick spawns tornadoFeatherCount feathers per point, spaced 360/count degrees (120
		// for 3). They sit on an ellipse of radii 1.75*1.25 by 0.5*1.25, so direction (1, 0) gives
		// offset (2.1875, 0).
		if (this.tornadoFeatherFxIntervalTimer.Update(Time.deltaTime))
		{
			if (this.tornadoFeatherPointList.Count > 0)
			{
				for (int i = 0; i < this.tornadoFeatherPointList.Count; i++)
				{
					for (int j = 0; j < this.tornadoFeatherCount; j++)
					{
						Vector2 featherDirection = BratavexUtility.GetVector2FromAngle(this.tornadoFeatherFxAngleList[i] + 360f / this.tornadoFeatherCount * j);
						Vector2 featherOffset = new Vector2(featherDirection.x * 1.75f, featherDirection.y * 0.5f) * 1.25f;
						Vector2 featherPosition = this.tornadoFeatherPointList[i] + featherOffset + Vector2.up * 0.08f;
						SpriteFx featherFx = SpriteFx.Pool.Spawn(this.tornadoFeatherFxPrefab, featherPosition, null);
						featherFx.SetScale(new Vector3((float)BratavexUtility.GetRandomSign(0), 1f, 1f));
						// The base angle advances after every feather, so with 3 feathers and 45
						// degrees each point's ring turns 135 degrees per tick.
						this.tornadoFeatherFxAngleList[i] += this.tornadoFeatherAngle;
					}
				}
			}
			// Same pass for the hard list, using its own angle list so the two rings rotate
			// independently.
			if (this.tornadoFeatherPointList_Hard.Count > 0)
			{
				for (int k = 0; k < this.tornadoFeatherPointList_Hard.Count; k++)
				{
					for (int l = 0; l < this.tornadoFeatherCount; l++)
					{
						Vector2 hardFeatherDirection = BratavexUtility.GetVector2FromAngle(this.tornadoFeatherFxAngleList_Hard[k] + 360f / this.tornadoFeatherCount * l);
						Vector2 hardFeatherOffset = new Vector2(hardFeatherDirection.x * 1.75f, hardFeatherDirection.y * 0.5f) * 1.25f;
						Vector2 hardFeatherPosition = this.tornadoFeatherPointList_Hard[k] + hardFeatherOffset + Vector2.up * 0.08f;
						SpriteFx hardFeatherFx = SpriteFx.Pool.Spawn(this.tornadoFeatherFxPrefab, hardFeatherPosition, null);
						hardFeatherFx.SetScale(new Vector3((float)BratavexUtility.GetRandomSign(0), 1f, 1f));
						this.tornadoFeatherFxAngleList_Hard[k] += this.tornadoFeatherAngle;
					}
				}
			}
		}
		if (base.isClient)
		{
			if (this.rapidAttackWarningInstance != null)
			{
				if (this.rapidAttackWarningInstance.IsSpawned)
				{
					// The offset is half the warning's 4-unit x size, placing the warning's centre
					// 2 units out along the look direction, as RpcRapidAttack does when it is
					// created.
					Vector2 warningSize = new Vector2(4f, 9f);
					Vector2 warningOffset = (this.CurrentLookingPosition - (Vector2)base.transform.position).normalized * warningSize.x * 0.5f;
					float warningAngle = BratavexUtility.GetAngleFromVector((Vector2)((Vector3)this.CurrentLookingPosition - base.transform.position).normalized);
					this.rapidAttackWarningInstance.transform.position = base.transform.position + (Vector3)warningOffset;
					this.rapidAttackWarningInstance.SetMatrix(warningSize, warningAngle);
				}
				else
				{
					this.rapidAttackWarningInstance = null;
				}
			}
			// The outer tornado object is shown exactly while the replicated state is
			// OuterTornado, and a weak radial distortion pulses each time its timer fires.
			if (this.patternState == Unit_BirdDemon.EPatternState.OuterTornado)
			{
				if (!this.outerTornadoObject.activeSelf)
				{
					this.outerTornadoObject.SetActive(true);
				}
				if (this.outerTornadoDistortionTimer.Update(Time.deltaTime))
				{
					GameCamera.Instance.radialDistortion.Play(base.transform.position, RadialDistortion.Type.Weak);
				}
			}
			else
			{
				if (this.outerTornadoObject.activeSelf)
				{
					this.outerTornadoObject.SetActive(false);
				}
			}
			if (this.circlePatternImageSpriteRenderer)
			{
				if (this.circlePatternImageActive)
				{
					this.circlePatternImageAlpha += Time.deltaTime * 2f;
				}
				else
				{
					this.circlePatternImageAlpha = 0f;
				}
				Color color = new Color(1f, 1f, 1f, this.circlePatternImageAlpha);
				this.circlePatternImageSpriteRenderer.color = color;
			}
			// The shield image follows the shield value but stays hidden in flight, matching the
			// off and on effects played by Fly and EndFly.
			if (base.Shield > 0f && !this.isFly)
			{
				if (this.shieldImage && !this.shieldImage.activeSelf)
				{
					this.shieldImage.SetActive(true);
				}
			}
			else
			{
				if (this.shieldImage && this.shieldImage.activeSelf)
				{
					this.shieldImage.SetActive(false);
				}
			}
		}
		if (base.isServer)
		{
			// The expiry timer only advances while a shield exists. The off effect is skipped in
			// flight because the image is already hidden then.
			if (base.Shield > 0f && this.circleBulletShieldTimer.Update(Time.deltaTime))
			{
				base.RemoveShield("CIRCLE_BULLET_SHIELD");
				if (!this.isFly)
				{
					this.RpcCreateShieldOffFx();
				}
			}
			// Each create tick shakes the camera and fires one bullet from a random point on the
			// outer box edge. The edge point and the boss position go in the same argument slots
			// FireRangeAttackBullet uses for fire and aim positions.
			if (this.patternState == Unit_BirdDemon.EPatternState.OuterTornado)
			{
				if (this.outerTornadoCreateTimer.Update(Time.deltaTime))
				{
					GameCamera.Instance.targetTracker.CreateCameraShaking(base.transform.position, EShakeCameraType.Continous, Vector2.one * 0.0235f, 0.22f, 1f);
					Vector2 boxCenter = (this.outLB + this.outRT) / 2f;
					// If the random sample is the zero vector, normalized returns zero, every
					// cross is 0, and the bullet starts at the box centre.
					Vector2 randomDirection = UnityEngine.Random.insideUnitCircle.normalized;
					Vector2 bottomLeft = this.outLB;
					Vector2 topRight = this.outRT;
					Vector2 topLeft = new Vector2(bottomLeft.x, topRight.y);
					Vector2 bottomRight = new Vector2(topRight.x, bottomLeft.y);
					Vector2[] corners = new Vector2[] { bottomLeft, topLeft, topRight, bottomRight };
					// If outLB equals outRT, every side has zero length, cross is 0 for all four,
					// and the bullet spawns at the box centre.
					Vector2 edgePoint = boxCenter;
					float farthestSqrDistance = 0f;
					// Finds where a ray from the centre of the outer box, in a random direction,
					// leaves the box. Each side is tested as a segment: cross is the 2D cross
					// product of the ray and the side, and near-parallel sides (|cross| < 1e-6) are
					// skipped. rayDistance is the distance along the ray and sidePosition the
					// position along the side, which must lie in 0..1. The farthest hit wins, which
					// resolves corner hits. Example: with outLB (-10,-5), outRT (10,5) and direction
					// (1,0), only the right side gives rayDistance > 0 and sidePosition in range, so
					// the point is (10,0).
					for (int m = 0; m < 4; m++)
					{
						Vector2 sideStart = corners[m];
						Vector2 sideEnd = corners[(m + 1) % 4];
						Vector2 rayDirection = randomDirection;
						float cross = rayDirection.x * (sideStart.y - sideEnd.y) - rayDirection.y * (sideStart.x - sideEnd.x);
						if (Mathf.Abs(cross) >= 1E-06f)
						{
							float rayDistance = ((boxCenter.x - sideStart.x) * (sideStart.y - sideEnd.y) - (boxCenter.y - sideStart.y) * (sideStart.x - sideEnd.x)) / cross;
							float sidePosition = ((boxCenter.x - sideStart.x) * rayDirection.y - (boxCenter.y - sideStart.y) * rayDirection.x) / cross;
							if (rayDistance > 0f && sidePosition >= 0f && sidePosition <= 1f)
							{
								Vector2 hitPoint = boxCenter + rayDirection * rayDistance;
								float hitSqrDistance = (hitPoint - boxCenter).sqrMagnitude;
								if (hitSqrDistance > farthestSqrDistance)
								{
									edgePoint = hitPoint;
									farthestSqrDistance = hitSqrDistance;
								}
							}
						}
					}
					Vector2 spawnPosition = edgePoint;
					Vector2 bossPosition = base.transform.position;
					Bullet.Pool.Spawn(this.outerTornadoBulletPrefab, spawnPosition, false, EDamageFromType.DirectAttack, "BasicAttack", base.RequestStandardDamage() * this.tornadoBulletDamage, 0, 0f, this, base.GetHostileFactionLayers(EDamageFromType.DirectAttack), 0f, spawnPosition, bossPosition, null, null, 0f, EDamageElementalType.Physical, true);
				}
				if (this.outerTornadoTimer.Update(Time.deltaTime))
				{
					this.patternState = Unit_BirdDemon.EPatternState.Idle;
				}
			}
			// Needs both FastMove (arming) and StartFastMove (release). On arrival only
			// startFastMove is cleared; isFastMoving stays true, and FastMove ignores new
			// requests, until EndFastMove runs.
			if (this.IsFastMoving && this.startFastMove)
			{
				this.Aim(this.moveTargetPosition);
				Vector2 toMoveTarget = this.moveTargetPosition - base.transform.position;
				// The step is normalized, so the boss covers fastMoveSpeed * deltaTime per frame
				// no matter how far away the target is.
				this.TopdownRigidbody.RequestMove(this.fastMoveSpeed * Time.deltaTime * toMoveTarget.normalized);
				if (toMoveTarget.magnitude < this.fastMoveStopDistance)
				{
					this.startFastMove = false;
					this.RpcFastMoveEnd();
				}
			}
			// Fires pending falling bullets whose timers have elapsed. The timers are spaced by
			// CreateFallingBulletData, so one entry may fire per frame while others keep waiting.
			if (this.fallingBulletDataList.Count > 0)
			{
				for (int n = 0; n < this.fallingBulletDataList.Count; n++)
				{
					if (this.fallingBulletDataList[n].timer.Update(Time.deltaTime))
					{
						if (this.fallingBulletDataList[n].attackTarget)
						{
							this.CreateFallBullet(this.fallingBulletDataList[n].attackTarget.position, this.fallingBulletDataList[n].allowRandomOffset);
						}
						else
						{
							this.CreateFallBullet(this.fallingBulletDataList[n].fallbackPosition, this.fallingBulletDataList[n].allowRandomOffset);
						}
						// The post-decrement keeps n on the element that shifts into the removed
						// slot, so no entry is skipped in the same frame.
						this.fallingBulletDataList.RemoveAt(n--);
					}
				}
			}
		}
	}

	/// <summary>
	/// Every pattern enters from IDLE when its trigger is raised and returns to IDLE through an
	/// edge whose criteria is always true and whose last argument is true.
	/// </summary>
	public override List<FSMTransitionMetadata> SetAnimationTransition()
	{
		List<FSMTransitionMetadata> transitions = base.SetAnimationTransition();
		transitions.Add(new FSMTransitionMetadata("IDLE", "APPEAR", new FSMTransitionCriteria(() => this.appearTrigger.IsTriggered()), false));
		transitions.Add(new FSMTransitionMetadata("APPEAR", "IDLE", new FSMTransitionCriteria(() => this.IsAppeared), false));
		// Two exits from APPEAR: one as soon as IsAppeared is set, one through the always-true
		// edge.
		transitions.Add(new FSMTransitionMetadata("APPEAR", "IDLE", new FSMTransitionCriteria(() => true), true));
		transitions.Add(new FSMTransitionMetadata("IDLE", "MOVE_READY", new FSMTransitionCriteria(() => this.fastMoveTrigger.IsTriggered()), false));
		transitions.Add(new FSMTransitionMetadata("MOVE_READY", "MOVE", new FSMTransitionCriteria(() => true), true));
		// Lets the boss drop back from MOVE_READY to IDLE when the end trigger arrives before
		// MOVE, as after ForceStopFastMove.
		transitions.Add(new FSMTransitionMetadata("MOVE_READY", "IDLE", new FSMTransitionCriteria(() => this.fastMoveEndTrigger.IsTriggered()), false));
		transitions.Add(new FSMTransitionMetadata("MOVE", "MOVE_STOP", new FSMTransitionCriteria(() => this.fastMoveEndTrigger.IsTriggered()), false));
		transitions.Add(new FSMTransitionMetadata("MOVE_STOP", "IDLE", new FSMTransitionCriteria(() => true), true));
		transitions.Add(new FSMTransitionMetadata("IDLE", "DOUBLE_ATTACK", new FSMTransitionCriteria(() => this.doubleAttackTrigger.IsTriggered()), false));
		transitions.Add(new FSMTransitionMetadata("DOUBLE_ATTACK", "IDLE", new FSMTransitionCriteria(() => true), true));
		transitions.Add(new FSMTransitionMetadata("IDLE", "RAPID_ATTACK", new FSMTransitionCriteria(() => this.rapidAttackTrigger.IsTriggered()), false));
		transitions.Add(new FSMTransitionMetadata("RAPID_ATTACK", "IDLE", new FSMTransitionCriteria(() => true), true));
		transitions.Add(new FSMTransitionMetadata("IDLE", "MELEE_ATTACK", new FSMTransitionCriteria(() => this.meleeAttackTrigger.IsTriggered()), false));
		transitions.Add(new FSMTransitionMetadata("MELEE_ATTACK", "IDLE", new FSMTransitionCriteria(() => true), true));
		transitions.Add(new FSMTransitionMetadata("IDLE", "CIRCLE_BULLET", new FSMTransitionCriteria(() => this.circleBulletTrigger.IsTriggered()), false));
		transitions.Add(new FSMTransitionMetadata("CIRCLE_BULLET", "IDLE", new FSMTransitionCriteria(() => true), true));
		transitions.Add(new FSMTransitionMetadata("IDLE", "RANGE_ATTACK", new FSMTransitionCriteria(() => this.rangeAttackTrigger.IsTriggered()), false));
		// Each volley flips RANGE_ATTACK to RANGE_ATTACK_FIRE and back. The pattern leaves only
		// when patternState is no longer RangeAttack, which happens at the end of
		// RangeAttackCoroutine, on EndAttackAnimation or on cancel.
		transitions.Add(new FSMTransitionMetadata("RANGE_ATTACK", "RANGE_ATTACK_FIRE", new FSMTransitionCriteria(() => this.rangeAttackFireTrigger.IsTriggered()), false));
		transitions.Add(new FSMTransitionMetadata("RANGE_ATTACK_FIRE", "RANGE_ATTACK", new FSMTransitionCriteria(() => true), true));
		transitions.Add(new FSMTransitionMetadata("RANGE_ATTACK", "RANGE_ATTACK_END", new FSMTransitionCriteria(() => this.patternState != Unit_BirdDemon.EPatternState.RangeAttack), false));
		transitions.Add(new FSMTransitionMetadata("RANGE_ATTACK_END", "IDLE", new FSMTransitionCriteria(() => true), true));
		transitions.Add(new FSMTransitionMetadata("IDLE", "FLY", new FSMTransitionCriteria(() => this.flyTrigger.IsTriggered()), false));
		transitions.Add(new FSMTransitionMetadata("FLY", "FLY_DOWN", new FSMTransitionCriteria(() => this.flyEndTrigger.IsTriggered()), false));
		transitions.Add(new FSMTransitionMetadata("FLY_DOWN", "IDLE", new FSMTransitionCriteria(() => true), true));
		transitions.Add(new FSMTransitionMetadata("IDLE", "STOMP", new FSMTransitionCriteria(() => this.stompTrigger.IsTriggered()), false));
		transitions.Add(new FSMTransitionMetadata("STOMP", "IDLE", new FSMTransitionCriteria(() => true), true));
		transitions.Add(new FSMTransitionMetadata("IDLE", "OUTER_TORNADO", new FSMTransitionCriteria(() => this.outerTornadoTrigger.IsTriggered()), false));
		transitions.Add(new FSMTransitionMetadata("OUTER_TORNADO", "OUTER_TORNADO_LOOP", new FSMTransitionCriteria(() => true), true));
		// The loop holds until the server's outer tornado timer or a cancel moves patternState
		// away from OuterTornado.
		transitions.Add(new FSMTransitionMetadata("OUTER_TORNADO_LOOP", "OUTER_TORNADO_END", new FSMTransitionCriteria(() => this.patternState != Unit_BirdDemon.EPatternState.OuterTornado), false));
		transitions.Add(new FSMTransitionMetadata("OUTER_TORNADO_END", "IDLE", new FSMTransitionCriteria(() => true), true));
		// True death can interrupt idle, airborne and falling states once the replicated phase
		// becomes positive. TRUE_DIE then always advances to TRUE_DIE2.
		transitions.Add(new FSMTransitionMetadata("IDLE", "TRUE_DIE", new FSMTransitionCriteria(() => this.trueDiePhase > 0), false));
		transitions.Add(new FSMTransitionMetadata("AIRBORNE", "TRUE_DIE", new FSMTransitionCriteria(() => this.trueDiePhase > 0), false));
		transitions.Add(new FSMTransitionMetadata("DEADAIRBORNE", "TRUE_DIE", new FSMTransitionCriteria(() => this.trueDiePhase > 0), false));
		transitions.Add(new FSMTransitionMetadata("FALL", "TRUE_DIE", new FSMTransitionCriteria(() => this.trueDiePhase > 0), false));
		transitions.Add(new FSMTransitionMetadata("DEADFALL", "TRUE_DIE", new FSMTransitionCriteria(() => this.trueDiePhase > 0), false));
		transitions.Add(new FSMTransitionMetadata("TRUE_DIE", "TRUE_DIE2", new FSMTransitionCriteria(() => true), true));
		return transitions;
	}

	/// <summary>
	/// Server-side reset. Stored coroutines are stopped so none later spawns attacks or writes
	/// patternState, pending falling bullets are dropped, and readyToFly is cleared so a late Fly
	/// call does nothing. A boss caught in flight lands where it stands through EndFly, which
	/// restores targetability and ends invulnerability.
	/// </summary>
	public override void CancelCurrentAction()
	{
		base.CancelCurrentAction();
		this.DespawnAllBullet();
		this.attackTarget = null;
		this.patternState = Unit_BirdDemon.EPatternState.Idle;
		this.isFastMoving = false;
		this.steeringSpeed = 1f;
		this.rangeAttackFireAngle = 0f;
		this.fallingBulletDataList.Clear();
		if (this.currentCircleBulletCoroutine != null)
		{
			base.StopCoroutine(this.currentCircleBulletCoroutine);
			this.currentCircleBulletCoroutine = null;
		}
		if (this.rangeAttackCoroutine != null)
		{
			base.StopCoroutine(this.rangeAttackCoroutine);
			this.rangeAttackCoroutine = null;
		}
		if (this.tornadoCoroutine != null)
		{
			base.StopCoroutine(this.tornadoCoroutine);
			this.tornadoCoroutine = null;
		}
		if (this.rapidAttackCoroutine != null)
		{
			base.StopCoroutine(this.rapidAttackCoroutine);
			this.rapidAttackCoroutine = null;
		}
		// Only the normal feather point list is cleared here; the hard list keeps its points.
		this.tornadoFeatherPointList.Clear();
		this.readyToFly = false;
		if (this.isFly)
		{
			this.EndFly(base.transform.position);
		}
		this.lookAtAimedDir = true;
	}

	/// <summary>
	/// Client-side reset. All pattern triggers are lowered so no queued animation starts after a
	/// cancel, every warning still held is despawned, and the shadow hidden by ReadyAppear is
	/// restored unless the boss is dead.
	/// </summary>
	protected override void OnRpcCancelCurrentAction()
	{
		base.OnRpcCancelCurrentAction();
		this.isMoveStopFxActive = false;
		this.fastMoveTrigger.SetValue(false);
		this.fastMoveEndTrigger.SetValue(false);
		this.rapidAttackTrigger.SetValue(false);
		this.circleBulletTrigger.SetValue(false);
		this.doubleAttackTrigger.SetValue(false);
		this.rangeAttackTrigger.SetValue(false);
		this.stompTrigger.SetValue(false);
		this.outerTornadoTrigger.SetValue(false);
		this.meleeAttackTrigger.SetValue(false);
		this.flyTrigger.SetValue(false);
		this.flyEndTrigger.SetValue(false);
		this.circlePatternImageActive = false;
		foreach (UI_AOEWarning_MeleeAttackLine firstAttackWarning in this.firstAttackWarningInstance)
		{
			if (firstAttackWarning != null)
			{
				firstAttackWarning.Despawn();
			}
		}
		this.firstAttackWarningInstance.Clear();
		if (this.rapidAttackWarningInstance != null)
		{
			this.rapidAttackWarningInstance.Despawn();
			this.rapidAttackWarningInstance = null;
		}
		foreach (UI_AOEWarning_RangeAttackLine circleBulletWarning in this.circleBulletWarningInstances)
		{
			if (circleBulletWarning != null)
			{
				circleBulletWarning.Despawn();
			}
		}
		foreach (UI_AOEWarning_RangeAttackLine rangeAttackWarning in this.rangeAttackWarningInstances)
		{
			if (rangeAttackWarning != null)
			{
				rangeAttackWarning.Despawn();
			}
		}
		this.circleBulletWarningInstances.Clear();
		this.rangeAttackWarningInstances.Clear();
		if (!base.IsDead)
		{
			this.TopdownActor.SetActiveShadow(true);
		}
	}

	/// <summary>
	/// On the server the boss stops turning toward its aim while the attack animation plays.
	/// EndAttackAnimation turns it back on.
	/// </summary>
	public void BeginAttackAnimation()
	{
		if (this.isServer)
		{
			this.lookAtAimedDir = false;
		}
	}

	/// <summary>
	/// Runs on both sides. Clients despawn the warnings of the pattern named by the replicated
	/// state, then the server returns to Idle and restores steering and aim-facing.
	/// </summary>
	public void EndAttackAnimation()
	{
		switch (this.patternState)
		{
		case Unit_BirdDemon.EPatternState.CircleBullet:
			foreach (UI_AOEWarning_RangeAttackLine circleBulletWarning in this.circleBulletWarningInstances)
			{
				circleBulletWarning.Despawn();
			}
			this.circleBulletWarningInstances.Clear();
			break;
		case Unit_BirdDemon.EPatternState.RangeAttack:
			foreach (UI_AOEWarning_RangeAttackLine rangeAttackWarning in this.rangeAttackWarningInstances)
			{
				rangeAttackWarning.Despawn();
			}
			this.rangeAttackWarningInstances.Clear();
			break;
		}
		if (this.isServer)
		{
			this.patternState = Unit_BirdDemon.EPatternState.Idle;
			this.steeringSpeed = 1f;
			this.lookAtAimedDir = true;
		}
	}

	/// <summary>
	/// Disables the movement collider on death so the body no longer blocks movement.
	/// </summary>
	protected override void DieClientside()
	{
		base.DieClientside();
		this.TopdownRigidbody.MovementCollider.enabled = false;
	}

	/// <summary>
	/// Appearance sequence, in order: ReadyAppear lifts the body 20 units with gravity off and
	/// hides the shadow, Appear plays the animation on clients, and SetGround restores gravity and
	/// height.
	/// </summary>
	public void ReadyAppear()
	{
		if (this.isServer)
		{
			this.TopdownRigidbody.SetGravityScale(0f);
			this.TopdownRigidbody.YPosition = 20f;
			this.TopdownActor.SetActiveShadow(false);
		}
	}

	public void Appear()
	{
		if (this.isServer)
		{
			this.RpcAppearTrigger();
		}
	}

	public void SetGround()
	{
		if (this.isServer)
		{
			this.TopdownRigidbody.SetGravityScale(1f);
			this.TopdownRigidbody.YPosition = 0f;
		}
	}

	[ClientRpc]
	public void RpcAppearTrigger()
	{
		this.appearTrigger.SetValue(true);
	}

	/// <summary>
	/// Sends a ClientRpc, so it has to run on the server. It grounds the body at once, and clients
	/// restore the shadow and mark the boss as appeared.
	/// </summary>
	public void SkipAppear()
	{
		this.RpcSkipAppear();
		this.TopdownRigidbody.SetGravityScale(1f);
		this.TopdownRigidbody.YPosition = 0f;
	}

	[ClientRpc]
	public void RpcSkipAppear()
	{
		this.TopdownActor.SetActiveShadow(true);
		this.EndAppear();
	}

	/// <summary>
	/// Only sets the local flag. Each side that needs IsAppeared must call it, as RpcSkipAppear
	/// does on clients.
	/// </summary>
	public void EndAppear()
	{
		this.IsAppeared = true;
	}

	/// <summary>
	/// Arms a dash without moving. Steering drops to 0 so the facing set by Aim stays fixed, and
	/// the body only starts moving after StartFastMove. Calls while a dash is armed or running are
	/// ignored, and a null onMoveEnd leaves any stored callback in place.
	/// </summary>
	public void FastMove(Vector2 targetPosition, Action onMoveEnd = null, float stopDistance = 1f)
	{
		if (base.isServer)
		{
			if (!this.isFastMoving)
			{
				this.moveTargetPosition = targetPosition;
				this.Aim(targetPosition);
				this.isFastMoving = true;
				this.steeringSpeed = 0f;
				this.startFastMove = false;
				if (onMoveEnd != null)
				{
					this.onFastMoveEnd = onMoveEnd;
				}
				this.fastMoveStopDistance = stopDistance;
				this.RpcFastMove();
			}
		}
	}

	/// <summary>
	/// Cancels an armed or running dash. The callback is cleared before EndFastMove so it never
	/// runs, and the end trigger lets the FSM leave MOVE or MOVE_READY.
	/// </summary>
	public void ForceStopFastMove()
	{
		if (base.isServer)
		{
			if (this.isFastMoving)
			{
				this.onFastMoveEnd = null;
				this.EndFastMove();
				this.startFastMove = false;
				this.RpcFastMoveEnd();
			}
		}
	}

	[ClientRpc]
	public void RpcFastMove()
	{
		this.fastMoveTrigger.SetValue(true);
	}

	[ClientRpc]
	public void RpcFastMoveEnd()
	{
		this.fastMoveEndTrigger.SetValue(true);
	}

	/// <summary>
	/// Completes the dash on the server: clears the flag, restores steering to 1, then invokes and
	/// drops the stored callback once. It must be called after arrival, or later FastMove calls
	/// stay ignored.
	/// </summary>
	public void EndFastMove()
	{
		if (base.isServer)
		{
			if (this.isFastMoving)
			{
				this.isFastMoving = false;
				this.steeringSpeed = 1f;
				if (this.onFastMoveEnd != null)
				{
					this.onFastMoveEnd();
				}
				this.onFastMoveEnd = null;
			}
		}
	}

	/// <summary>
	/// Releases an armed dash. It has no effect when FastMove has not armed one.
	/// </summary>
	public void StartFastMove()
	{
		if (base.isServer)
		{
			if (this.isFastMoving)
			{
				this.startFastMove = true;
			}
		}
	}

	/// <summary>
	/// These flags are local and not replicated. Each instance that calls them controls its own
	/// move-stop effect spawning in Update.
	/// </summary>
	public void ActivateMoveStopFx()
	{
		this.isMoveStopFxActive = true;
	}

	public void InactivateMoveStopFx()
	{
		this.isMoveStopFxActive = false;
	}

	/// <summary>
	/// Steering slows to 0.33, so the boss keeps turning gradually while the slashes and the
	/// tracking warning follow its facing.
	/// </summary>
	public void RapidAttack()
	{
		if (base.isServer)
		{
			this.steeringSpeed = 0.33f;
			this.patternState = Unit_BirdDemon.EPatternState.RapidAttack;
			this.RpcRapidAttack();
		}
	}

	[ClientRpc]
	public void RpcRapidAttack()
	{
		this.rapidAttackTrigger.SetValue(true);
		// The warning is drawn when there is no CombatManager or it reports warnings visible for
		// this unit. Any previous rapid warning is despawned first so only one tracks the boss.
		if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
		{
			if (this.rapidAttackWarningInstance != null)
			{
				this.rapidAttackWarningInstance.Despawn();
			}
			Vector2 lookDirection = (this.CurrentLookingPosition - (Vector2)base.transform.position).normalized;
			float warningAngle = BratavexUtility.GetAngleFromVector(lookDirection);
			Vector2 warningSize = new Vector2(4f, 9f);
			Vector2 warningOffset = lookDirection * warningSize.x * 0.5f;
			this.rapidAttackWarningInstance = AOEWarningFactory.CreateAoe_MeleeAttackLine((Vector2)base.transform.position + warningOffset, warningSize, warningAngle, 0.75f, 0.001f, AOEWarningFactory.HostileWarningColor);
		}
	}

	public void CreateRapidAttack()
	{
		if (base.isServer)
		{
			this.rapidAttackCoroutine = base.StartCoroutine(this.RapidAttackCoroutine());
		}
	}

	/// <summary>
	/// Six slashes 0.15 s apart. Each aims 10 units along the facing at that moment, so a turning
	/// boss sweeps its slashes.
	/// </summary>
	private IEnumerator RapidAttackCoroutine()
	{
		for (int i = 0; i < 6; i++)
		{
			Vector2 lookOffset = this.CurrentLookingPosition - (Vector2)base.transform.position;
			this.rapidSlashFireData.CreateAttack(EDamageFromType.DirectAttack, base.RequestStandardDamage() * this.doubleAttack_FirstAttackDamage, "BasicAttack", false, this, base.transform.position, (Vector2)base.transform.position + lookOffset.normalized * 10f, 0f, null, this.patternSharedTarget, 1f, null, false, 0f, 1f, 0, null);
			yield return new WaitForSeconds(0.15f);
		}
		this.rapidAttackCoroutine = null;
		yield break;
	}

	/// <summary>
	/// Aims at the target when one is given and stores the slash direction toward it, falling back
	/// to CurrentLookingPosition when the target is null or destroyed. The shared target list is
	/// cleared so this pattern's slashes start fresh.
	/// </summary>
	public void DoubleAttack(Transform target)
	{
		if (base.isServer)
		{
			this.steeringSpeed = 1f;
			if (target != null)
			{
				this.Aim(target.position);
			}
			Vector2 targetPosition = (target ? (Vector2)target.position : this.CurrentLookingPosition);
			this.firstAttackDirection = targetPosition - (Vector2)base.transform.position;
			this.patternState = Unit_BirdDemon.EPatternState.DoubleAttack;
			this.patternSharedTarget.Clear();
			this.RpcDoubleAttack();
		}
	}

	[ClientRpc]
	public void RpcDoubleAttack()
	{
		this.doubleAttackTrigger.SetValue(true);
	}

	/// <summary>
	/// The 4 by 9 area is sent with the stored direction, so every client draws the same fan
	/// whatever its local facing.
	/// </summary>
	public void CreateFirstAttackWarning()
	{
		if (this.isServer)
		{
			Vector2 areaSize = new Vector2(4f, 9f);
			this.RpcCreateFirstAttackWarning(this.firstAttackDirection, areaSize);
		}
	}

	[ClientRpc]
	private void RpcCreateFirstAttackWarning(Vector2 attackDirection, Vector2 areaSize)
	{
		// The shake plays on every client even when the warnings are hidden.
		GameCamera.Instance.targetTracker.CreateCameraShaking(base.transform.position, EShakeCameraType.Continous, Vector2.one * 0.04375f, 0.2f, 1f);
		if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
		{
			foreach (UI_AOEWarning_MeleeAttackLine firstAttackWarning in this.firstAttackWarningInstance)
			{
				if (firstAttackWarning != null)
				{
					firstAttackWarning.Despawn();
				}
			}
			this.firstAttackWarningInstance.Clear();
			float baseAngle = BratavexUtility.GetAngle(base.transform.position, base.transform.position + (Vector3)attackDirection);
			// 51.42857 is 360/7, so seven lines cover the full circle starting at the attack
			// direction. For base 0 they sit at 0, 51.4, 102.9, up to 308.6 degrees.
			float angleStep = 51.42857f;
			for (int i = 0; i < 7; i++)
			{
				float slashAngle = baseAngle + angleStep * (float)i;
				Vector2 warningOffset = BratavexUtility.GetVector2FromAngle(slashAngle) * areaSize.x * 0.5f;
				this.firstAttackWarningInstance.Add(AOEWarningFactory.CreateAoe_MeleeAttackLine((Vector2)base.transform.position + warningOffset, areaSize, slashAngle, 0.6f, 0.001f, AOEWarningFactory.HostileWarningColor));
			}
		}
	}

	/// <summary>
	/// Fires seven slashes on the same angles as the warning fan, each aimed 10 units out. In hard
	/// mode it also queues fallingBulletCount delayed bullets, by default two at 2 s and 2.5 s.
	/// </summary>
	public void CreateFirstAttack()
	{
		if (base.isServer)
		{
			float baseAngle = BratavexUtility.GetAngle(base.transform.position, base.transform.position + (Vector3)this.firstAttackDirection);
			float angleStep = 51.42857f;
			for (int i = 0; i < 7; i++)
			{
				float slashAngle = baseAngle + angleStep * (float)i;
				this.firstSlashFireData.CreateAttack(EDamageFromType.DirectAttack, base.RequestStandardDamage() * this.doubleAttack_FirstAttackDamage, "BasicAttack", false, this, base.transform.position, (Vector2)base.transform.position + BratavexUtility.GetVector2FromAngle(slashAngle) * 10f, 0f, null, this.patternSharedTarget, 1f, null, false, 0f, 1f, 0, null);
			}
			if (this.HardPatternActivated)
			{
				this.CreateFallingBulletData(this.attackTarget, this.CurrentLookingPosition, this.fallingBulletWaitTime, this.fallingBulletCount, this.fallingBulletInterval, true);
			}
			this.RpcCreateFirstAttackFx();
		}
	}

	[ClientRpc]
	public void RpcCreateFirstAttackFx()
	{
		Vector3 fxOffset = new Vector3(this.firstAttackFxOffset.x * (float)this.TopdownRigidbody.Direction, this.firstAttackFxOffset.y, this.firstAttackFxOffset.z);
		SpriteFx attackFx = SpriteFx.Pool.Spawn(this.firstAttackFxPrefab, base.transform.position + fxOffset, null);
		attackFx.SetScale(new Vector3((float)this.TopdownRigidbody.Direction, 1f, 1f));
	}

	/// <summary>
	/// Same fan rotated 30 degrees from the first set, with the second damage multiplier. In hard
	/// mode it queues another batch of falling bullets, so two batches can be pending.
	/// </summary>
	public void CreateSecondAttack()
	{
		if (base.isServer)
		{
			float baseAngle = BratavexUtility.GetAngle(base.transform.position, base.transform.position + (Vector3)this.firstAttackDirection);
			float angleStep = 51.42857f;
			for (int i = 0; i < 7; i++)
			{
				float slashAngle = baseAngle + angleStep * (float)i + 30f;
				this.secondSlashFireData.CreateAttack(EDamageFromType.DirectAttack, base.RequestStandardDamage() * this.doubleAttack_SecondAttackDamage, "BasicAttack", false, this, base.transform.position, (Vector2)base.transform.position + BratavexUtility.GetVector2FromAngle(slashAngle) * 10f, 0f, null, this.patternSharedTarget, 1f, null, false, 0f, 1f, 0, null);
			}
			if (this.HardPatternActivated)
			{
				this.CreateFallingBulletData(this.attackTarget, this.CurrentLookingPosition, this.fallingBulletWaitTime, this.fallingBulletCount, this.fallingBulletInterval, true);
			}
			this.RpcCreateSecondAttackFx();
		}
	}

	[ClientRpc]
	public void RpcCreateSecondAttackFx()
	{
		Vector3 fxOffset = new Vector3(this.secondAttackFxOffset.x * (float)this.TopdownRigidbody.Direction, this.secondAttackFxOffset.y, this.secondAttackFxOffset.z);
		SpriteFx attackFx = SpriteFx.Pool.Spawn(this.secondAttackFxPrefab, base.transform.position + fxOffset, null);
		attackFx.SetScale(new Vector3((float)this.TopdownRigidbody.Direction, 1f, 1f));
	}

	/// <summary>
	/// Queues count bullets whose delays grow by interval. With waitTime 2, count 2 and interval
	/// 0.5 the timers are 2 s and 2.5 s. A count of 0 adds nothing.
	/// </summary>
	private void CreateFallingBulletData(Transform attackTarget, Vector2 fallbackPosition, float waitTime, int count = 1, float interval = 0f, bool allowRandomOffset = true)
	{
		for (int i = 0; i < count; i++)
		{
			this.fallingBulletDataList.Add(new Unit_BirdDemon.DelayBulletData
			{
				timer = new Timer(waitTime + interval * (float)i),
				attackTarget = attackTarget,
				fallbackPosition = fallbackPosition,
				allowRandomOffset = allowRandomOffset
			});
		}
	}

	/// <summary>
	/// Lands the bullet up to 2 units from the given point when the offset is allowed. The same
	/// final point is sent to clients for the ellipse warning drawn from the boss.
	/// </summary>
	private void CreateFallBullet(Vector2 position, bool allowRandomOffset)
	{
		if (base.isServer)
		{
			Vector2 fallPosition = position;
			if (allowRandomOffset)
			{
				fallPosition += UnityEngine.Random.insideUnitCircle * 2f;
			}
			this.fallingBulletFireData.CreateAttack(EDamageFromType.DirectAttack, base.RequestStandardDamage() * this.doubleAttack_FallingBulletDamage, "BasicAttack", false, this, base.transform.position, fallPosition, this.fallingBulletStart, null, null, 1f, null, false, 0f, 1f, 0, null);
			this.RpcFallingWarning(base.transform.position, fallPosition);
		}
	}

	[ClientRpc]
	public void RpcFallingWarning(Vector3 motionFrom, Vector3 motionTo)
	{
		if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
		{
			AOEWarningFactory.CreateAoe_Ellipse(motionFrom, motionTo, AOEWarningFactory.HostileWarningColor, this.fallingBulletWarningRadius, this.fallingBulletWarningTime);
		}
	}

	/// <summary>
	/// Freezes steering, stores the arena bounds and picks the orientation with a 50/50 roll before
	/// starting the animation.
	/// </summary>
	public void MeleeAttack(Vector2 bosszoneBottomLeft, Vector2 bosszoneTopRight)
	{
		if (base.isServer)
		{
			this.steeringSpeed = 0f;
			this.patternState = Unit_BirdDemon.EPatternState.MeleeAttack;
			this.meleeAttackZoneBottomLeft = bosszoneBottomLeft;
			this.meleeAttackZoneTopRight = bosszoneTopRight;
			this.meleeAttackDirectionVertical = UnityEngine.Random.Range(0, 2) == 0;
			this.RpcMeleeAttackStart();
		}
	}

	[ClientRpc]
	public void RpcMeleeAttackStart()
	{
		this.meleeAttackTrigger.SetValue(true);
	}

	/// <summary>
	/// Vertical strips span the zone's full height at the boss's x and step 1.25 sideways, 7 steps;
	/// horizontal strips span the full width and step in y, 4 steps. Example: zone (-10,-5) to
	/// (10,5), boss at (3,2), vertical gives centre (3,0), size (1,10) and 13 strips from x -4.5 to
	/// 10.5.
	/// </summary>
	public void CreateMeleeAttackWarning()
	{
		if (this.isServer)
		{
			Vector3 center = base.transform.position;
			if (this.meleeAttackDirectionVertical)
			{
				center.y = (this.meleeAttackZoneBottomLeft.y + this.meleeAttackZoneTopRight.y) / 2f;
			}
			else
			{
				center.x = (this.meleeAttackZoneBottomLeft.x + this.meleeAttackZoneTopRight.x) / 2f;
			}
			Vector2 size = new Vector2(1f, 1f);
			if (this.meleeAttackDirectionVertical)
			{
				size.y = this.meleeAttackZoneTopRight.y - this.meleeAttackZoneBottomLeft.y;
			}
			else
			{
				size.x = this.meleeAttackZoneTopRight.x - this.meleeAttackZoneBottomLeft.x;
			}
			int stepCount = 4;
			if (this.meleeAttackDirectionVertical)
			{
				stepCount += 3;
			}
			Vector2 stepOffset;
			if (this.meleeAttackDirectionVertical)
			{
				stepOffset = new Vector2(1.25f, 0f);
			}
			else
			{
				stepOffset = new Vector2(0f, 1.25f);
			}
			this.RpcCreateMeleeAttackWarning(this.HardPatternActivated, center, size, stepOffset, stepCount);
		}
	}

	[ClientRpc]
	private void RpcCreateMeleeAttackWarning(bool hard, Vector2 position, Vector2 size, Vector2 offset, int count)
	{
		// The hard flag travels as an argument, so clients pace the warnings with the server's
		// setting.
		base.StartCoroutine(this.MeleeAttackWarningCoroutine(hard, position, size, offset, count));
	}

	/// <summary>
	/// Draws the centre strip, then a pair at plus and minus i steps every 0.125 s (hard) or 0.2 s.
	/// Each warning lasts 0.8 s, matching the pacing of MeleeAttackCoroutine.
	/// </summary>
	private IEnumerator MeleeAttackWarningCoroutine(bool hard, Vector2 position, Vector2 size, Vector2 offset, int count)
	{
		if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
		{
			for (int i = 0; i < count; i++)
			{
				if (i > 0)
				{
					if (hard)
					{
						yield return new WaitForSeconds(0.125f);
					}
					else
					{
						yield return new WaitForSeconds(0.2f);
					}
				}
				if (i == 0)
				{
					AOEWarningFactory.CreateAoe_Rectangle(position, position, AOEWarningFactory.HostileWarningColor, size, 0.8f);
				}
				else
				{
					AOEWarningFactory.CreateAoe_Rectangle(position + offset * (float)i, position + offset * (float)i, AOEWarningFactory.HostileWarningColor, size, 0.8f);
					AOEWarningFactory.CreateAoe_Rectangle(position - offset * (float)i, position - offset * (float)i, AOEWarningFactory.HostileWarningColor, size, 0.8f);
				}
			}
		}
		yield break;
	}

	public void CreateMeleeAttack()
	{
		if (this.isServer)
		{
			base.StartCoroutine(this.MeleeAttackCoroutine());
		}
	}

	/// <summary>
	/// Same strip layout and pacing as the warnings, but the centre is recomputed from the boss's
	/// position on every step, so strips only line up with the warnings while the boss stays put.
	/// </summary>
	private IEnumerator MeleeAttackCoroutine()
	{
		int count = 4;
		if (this.meleeAttackDirectionVertical)
		{
			count += 3;
		}
		int i = 0;
		while (i < count)
		{
			if (i > 0)
			{
				if (this.HardPatternActivated)
				{
					yield return new WaitForSeconds(0.125f);
				}
				else
				{
					yield return new WaitForSeconds(0.2f);
				}
			}
			Vector2 center = base.transform.position;
			if (this.meleeAttackDirectionVertical)
			{
				center.y = (this.meleeAttackZoneBottomLeft.y + this.meleeAttackZoneTopRight.y) / 2f;
			}
			else
			{
				center.x = (this.meleeAttackZoneBottomLeft.x + this.meleeAttackZoneTopRight.x) / 2f;
			}
			Vector2 size = new Vector2(1f, 1f);
			if (this.meleeAttackDirectionVertical)
			{
				size.y = this.meleeAttackZoneTopRight.y - this.meleeAttackZoneBottomLeft.y;
			}
			else
			{
				size.x = this.meleeAttackZoneTopRight.x - this.meleeAttackZoneBottomLeft.x;
			}
			Vector2 stepOffset;
			if (this.meleeAttackDirectionVertical)
			{
				stepOffset = new Vector2(1.25f, 0f);
			}
			else
			{
				stepOffset = new Vector2(0f, 1.25f);
			}
			if (i == 0)
			{
				this.CreateMeleeAttack(center, size);
			}
			else
			{
				this.CreateMeleeAttack(center + stepOffset * (float)i, size);
				this.CreateMeleeAttack(center - stepOffset * (float)i, size);
			}
			i = i + 1;
		}
		yield break;
	}

	/// <summary>
	/// Instantiates rather than pools each explosion, deals full standard damage, passes the shared
	/// target list to it and spawns it over the network.
	/// </summary>
	private void CreateMeleeAttack(Vector2 position, Vector2 size)
	{
		if (this.isServer)
		{
			GameObject explosionObject = UnityEngine.Object.Instantiate<GameObject>(this.meleeAttackPrefab, position, Quaternion.identity);
			WideAreaExplosion explosion = explosionObject.GetComponent<WideAreaExplosion>();
			explosion.owner = this;
			explosion.attackFaction = base.GetHostileFactionLayers(EDamageFromType.DirectAttack);
			explosion.damage = base.RequestStandardDamage();
			explosion.size = size;
			explosion.SetSharedTarget(this.patternSharedTarget);
			NetworkServer.Spawn(explosionObject);
		}
	}

	/// <summary>
	/// Starts the ring pattern. A shield of MaxHp times circleBulletShield is granted only when
	/// none is up, and the expiry timer's progress is reset so the shield lasts a full interval.
	/// </summary>
	[Server]
	public void CircleBullet()
	{
		if (base.isServer)
		{
			this.patternState = Unit_BirdDemon.EPatternState.CircleBullet;
			this.RpcCircleBullet();
			if (base.Shield == 0f)
			{
				base.AddShield(this.MaxHp * this.circleBulletShield, "CIRCLE_BULLET_SHIELD");
				this.circleBulletShieldTimer.Ratio = 0f;
				this.RpcCreateShieldOnFx();
			}
		}
	}

	[ClientRpc]
	private void RpcCreateShieldOnFx()
	{
		SpriteFx.Pool.Spawn(this.shieldOnFxPrefab, this.shieldImage.transform.position, null);
	}

	[ClientRpc]
	private void RpcCreateShieldOffFx()
	{
		SpriteFx.Pool.Spawn(this.shieldOffFxPrefab, this.shieldImage.transform.position, null);
	}

	[ClientRpc]
	private void RpcCircleBullet()
	{
		this.circleBulletTrigger.SetValue(true);
		this.circlePatternImageActive = true;
	}

	/// <summary>
	/// Called on both sides. The server starts the ring sequence and clients stop the fading image.
	/// </summary>
	public void FireCircleBullet()
	{
		if (this.isServer)
		{
			this.currentCircleBulletCoroutine = base.StartCoroutine(this.CircleBulletCoroutine());
		}
		if (base.isClient)
		{
			this.circlePatternImageActive = false;
		}
	}

	/// <summary>
	/// Spawns the first ring at the body centre, then the second ring from the other prefab 0.75 s
	/// later, and a third ring after another 0.75 s in hard mode, each with its own Initialize
	/// arguments.
	/// </summary>
	private IEnumerator CircleBulletCoroutine()
	{
		GameObject firstRing = UnityEngine.Object.Instantiate<GameObject>(this.circleBulletPrefab, this.TopdownActor.Position_Center, Quaternion.identity);
		firstRing.GetComponent<Unit_BirdDemon_CircleBullet>().Initialize(this, 30f, 8f);
		NetworkServer.Spawn(firstRing);
		yield return new WaitForSeconds(0.75f);
		GameObject spawnTarget = UnityEngine.Object.Instantiate<GameObject>(this.circleBulletPrefab2, this.TopdownActor.Position_Center, Quaternion.identity);
		spawnTarget.GetComponent<Unit_BirdDemon_CircleBullet>().Initialize(this, 20f, 16f);
		NetworkServer.Spawn(spawnTarget);
		if (this.HardPatternActivated)
		{
			yield return new WaitForSeconds(0.75f);
			GameObject spawnTarget2 = UnityEngine.Object.Instantiate<GameObject>(this.circleBulletPrefab, this.TopdownActor.Position_Center, Quaternion.identity);
			spawnTarget2.GetComponent<Unit_BirdDemon_CircleBullet>().Initialize(this, -15f, 9f);
			NetworkServer.Spawn(spawnTarget2);
		}
		yield return new WaitForSeconds(0.01f);
		this.currentCircleBulletCoroutine = null;
		yield break;
	}

	[ClientRpc]
	private void RpcRangeAttack()
	{
		this.rangeAttackTrigger.SetValue(true);
	}

	/// <summary>
	/// Stores the target for homing and restarts the volley sequence if one was still running, so
	/// only one sequence fires.
	/// </summary>
	[Server]
	public void RangeAttack(Transform target)
	{
		if (base.isServer)
		{
			this.steeringSpeed = 1f;
			if (target != null)
			{
				this.Aim(target.position);
			}
			this.attackTarget = target;
			this.patternState = Unit_BirdDemon.EPatternState.RangeAttack;
			if (this.rangeAttackCoroutine != null)
			{
				base.StopCoroutine(this.rangeAttackCoroutine);
			}
			this.rangeAttackCoroutine = base.StartCoroutine(this.RangeAttackCoroutine());
			this.RpcRangeAttack();
		}
	}

	/// <summary>
	/// Five volleys: 0.85 s lead-in, then each volley warns for 0.25 s and fires, with 0.3 s gaps,
	/// about 3.3 s in total. It ends in Idle so the FSM leaves RANGE_ATTACK.
	/// </summary>
	private IEnumerator RangeAttackCoroutine()
	{
		yield return new WaitForSeconds(0.85f);
		yield return this.RangeAttackFireCoroutine();
		yield return new WaitForSeconds(0.3f);
		yield return this.RangeAttackFireCoroutine();
		yield return new WaitForSeconds(0.3f);
		yield return this.RangeAttackFireCoroutine();
		yield return new WaitForSeconds(0.3f);
		yield return this.RangeAttackFireCoroutine();
		yield return new WaitForSeconds(0.3f);
		yield return this.RangeAttackFireCoroutine();
		yield return new WaitForSeconds(0.01f);
		this.rangeAttackCoroutine = null;
		this.patternState = Unit_BirdDemon.EPatternState.Idle;
		yield break;
	}

	/// <summary>
	/// A fresh random angle per volley. Warning and bullets share it through the field, so both use
	/// the same directions.
	/// </summary>
	private IEnumerator RangeAttackFireCoroutine()
	{
		this.rangeAttackFireAngle = UnityEngine.Random.Range(0f, 360f);
		this.RpcCreateRangeAttackWarning(this.rangeAttackFireAngle);
		yield return new WaitForSeconds(0.25f);
		this.FireRangeAttackBullet(this.rangeAttackFireAngle);
		yield break;
	}

	/// <summary>
	/// Despawns the previous volley's lines, then draws one line per bullet from 0.5 to 2 units
	/// out. With count 5 and angle 10 the lines point at 10, 82, 154, 226 and 298 degrees.
	/// </summary>
	[ClientRpc]
	private void RpcCreateRangeAttackWarning(float fireAngle)
	{
		if (this.rangeAttackWarningInstances.Count > 0)
		{
			foreach (UI_AOEWarning_RangeAttackLine rangeAttackWarning in this.rangeAttackWarningInstances)
			{
				rangeAttackWarning.Despawn();
			}
			this.rangeAttackWarningInstances.Clear();
		}
		if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
		{
			for (int i = 0; i < this.rangeAttackCount; i++)
			{
				Vector2 direction = BratavexUtility.GetVector2FromAngle(i * 360f / this.rangeAttackCount + fireAngle);
				Vector2 lineStart = (Vector2)base.transform.position + direction * 0.5f;
				Vector2 lineEnd = (Vector2)base.transform.position + direction * 2f;
				this.rangeAttackWarningInstances.Add(AOEWarningFactory.CreateAoe_RangeAttackLine(lineStart, lineEnd, AOEWarningFactory.HostileWarningColor, this.rangeAttackWarningTime));
			}
		}
	}

	/// <summary>
	/// Picks the homing target in order: the stored target if it is a living unit, else the nearest
	/// unit within 5 of the look point, else the nearest within 10 of the boss. With none found,
	/// homingPower is set to 0.
	/// </summary>
	private void FireRangeAttackBullet(float fireAngle)
	{
		if (this.isServer)
		{
			UnitAvatar homingTarget;
			if (!(this.attackTarget != null && this.attackTarget.TryGetComponent<UnitAvatar>(out homingTarget) && !homingTarget.IsDead))
			{
				homingTarget = PlayerInputController.SearchTargetNearestPoint(this, this.CurrentLookingPosition, 5f);
				if (homingTarget == null)
				{
					homingTarget = PlayerInputController.SearchTargetNearestPoint(this, base.transform.position, 10f);
				}
			}
			GameObject bulletPrefab = this.rangeAttackBulletPrefab;
			for (int i = 0; i < this.rangeAttackCount; i++)
			{
				Vector2 direction = BratavexUtility.GetVector2FromAngle(i * 360f / this.rangeAttackCount + fireAngle);
				// Bullets leave 0.5 units out and aim 5 units out along the warned direction.
				Vector2 firePosition = (Vector2)base.transform.position + direction * 0.5f;
				Vector2 aimPosition = (Vector2)base.transform.position + direction * 5f;
				Bullet bullet = Bullet.Pool.Spawn(bulletPrefab, firePosition, false, EDamageFromType.DirectAttack, "BasicAttack", base.RequestStandardDamage() * this.rangeAttackDamage, 0, 0f, this, base.GetHostileFactionLayers(EDamageFromType.DirectAttack), 0f, firePosition, aimPosition, null, null, 0f, EDamageElementalType.Physical, true);
				if (homingTarget != null)
				{
					bullet.SetHomingTarget(homingTarget);
				}
				else
				{
					bullet.homingPower = 0f;
				}
			}
			this.RpcFireRangeAttackBullet();
		}
	}

	[ClientRpc]
	private void RpcFireRangeAttackBullet()
	{
		this.rangeAttackFireTrigger.SetValue(true);
	}

	public void Stomp()
	{
		if (base.isServer)
		{
			this.patternState = Unit_BirdDemon.EPatternState.Stomp;
			this.RpcStomp();
		}
	}

	[ClientRpc]
	private void RpcStomp()
	{
		this.stompTrigger.SetValue(true);
	}

	/// <summary>
	/// The camera shake plays on every instance that calls this. Only the server creates the stomp
	/// attack, centred on the boss.
	/// </summary>
	public void CreateStompAttack()
	{
		GameCamera.Instance.targetTracker.CreateCameraShaking(base.transform.position, EShakeCameraType.Impact, Vector2.up * 0.2f, 0.25f, 1f);
		if (base.isServer)
		{
			this.stompAttackFireData.CreateAttack(EDamageFromType.DirectAttack, base.RequestStandardDamage(), "BasicAttack", false, this, base.transform.position, base.transform.position, 0f, null, null, 1f, null, false, 0f, 1f, 0, null);
		}
	}

	/// <summary>
	/// The patterns are GameObjects whose BoxCollider2D children mark the areas to blast. The
	/// flight animation starts together with the server coroutine.
	/// </summary>
	public void Tornado(List<GameObject> patterns, UnitAvatar endTarget, Vector3 fallbackPosition)
	{
		if (base.isServer)
		{
			this.patternState = Unit_BirdDemon.EPatternState.Tornado;
			this.tornadoCoroutine = base.StartCoroutine(this.TornadoCoroutine(patterns, endTarget, fallbackPosition));
			this.RpcFlyStart();
		}
	}

	/// <summary>
	/// Blasts four random patterns 0.4 s apart, five when HP is below half. The second pick is not
	/// removed and can repeat. The list needs at least three patterns, four in the five-blast case,
	/// or indexing fails.
	/// </summary>
	private IEnumerator TornadoCoroutine(List<GameObject> patterns, UnitAvatar endTarget, Vector3 fallbackPosition)
	{
		this.readyToFly = true;
		yield return new WaitForSeconds(this.tornadoDelay);
		List<GameObject> patternList = new List<GameObject>(patterns);
		// This HP check is separate from HardPatternActivated, which decides the landing.
		bool hard = base.HpRatio < 0.5f;
		int random = UnityEngine.Random.Range(0, patternList.Count);
		GameObject pattern = patternList[random];
		patternList.RemoveAt(random);
		BoxCollider2D[] colliders = pattern.GetComponentsInChildren<BoxCollider2D>();
		yield return this.CreateAreaAttack(colliders, 0.625f);
		yield return new WaitForSeconds(0.4f);
		int random2 = UnityEngine.Random.Range(0, patternList.Count);
		BoxCollider2D[] colliders2 = patternList[random2].GetComponentsInChildren<BoxCollider2D>();
		yield return this.CreateAreaAttack(colliders2, 0.625f);
		yield return new WaitForSeconds(0.4f);
		int random3 = UnityEngine.Random.Range(0, patternList.Count);
		GameObject pattern2 = patternList[random3];
		patternList.RemoveAt(random3);
		BoxCollider2D[] colliders3 = pattern2.GetComponentsInChildren<BoxCollider2D>();
		yield return this.CreateAreaAttack(colliders3, 0.625f);
		yield return new WaitForSeconds(0.4f);
		int random4 = UnityEngine.Random.Range(0, patternList.Count);
		GameObject pattern3 = patternList[random4];
		patternList.RemoveAt(random4);
		BoxCollider2D[] colliders4 = pattern3.GetComponentsInChildren<BoxCollider2D>();
		yield return this.CreateAreaAttack(colliders4, 0.625f);
		if (hard)
		{
			yield return new WaitForSeconds(0.4f);
			int random5 = UnityEngine.Random.Range(0, patternList.Count);
			GameObject pattern4 = patternList[random5];
			patternList.RemoveAt(random5);
			BoxCollider2D[] colliders5 = pattern4.GetComponentsInChildren<BoxCollider2D>();
			yield return this.CreateAreaAttack(colliders5, 0.625f);
		}
		// In hard mode the boss lands on the target's look position after 0.25 s (fallbackPosition
		// if the target is null); otherwise it lands at fallbackPosition after 1 s.
		Vector2 endPosition;
		if (this.HardPatternActivated)
		{
			yield return new WaitForSeconds(0.25f);
			if (endTarget == null)
			{
				endPosition = fallbackPosition;
			}
			else
			{
				endPosition = endTarget.CurrentLookingPosition;
			}
		}
		else
		{
			yield return new WaitForSeconds(1f);
			endPosition = fallbackPosition;
		}
		// Clamped into the outer box. With box (-10,-5) to (10,5), a fallback of (15,2) becomes
		// (10,2).
		endPosition.x = Mathf.Clamp(endPosition.x, this.outLB.x, this.outRT.x);
		endPosition.y = Mathf.Clamp(endPosition.y, this.outLB.y, this.outRT.y);
		if (this.HardPatternActivated)
		{
			// Queues the seventeen offsets as falling bullets, each 0.5 s out with no further
			// random offset, then waits 1.5 s so they land before the boss does.
			foreach (Vector2 offset in this.tornadoEndHardPosition)
			{
				this.CreateFallingBulletData(null, endPosition + offset * 2f + UnityEngine.Random.insideUnitCircle * 0.5f, 0.5f, 1, 0f, false);
			}
			yield return new WaitForSeconds(1.5f);
		}
		this.ReqSetPosition(endPosition, true);
		this.EndFly(endPosition);
		yield break;
	}

	/// <summary>
	/// Copies the positions and sizes before the wait, so the blasts hit where the warnings were
	/// drawn. Each explosion deals 0.75 of standard damage, and the caller's yield lasts the full
	/// warning time.
	/// </summary>
	private IEnumerator CreateAreaAttack(BoxCollider2D[] colliders, float time)
	{
		Vector3[] positions = new Vector3[colliders.Length];
		Vector2[] sizes = new Vector2[colliders.Length];
		for (int i = 0; i < colliders.Length; i++)
		{
			positions[i] = colliders[i].transform.position;
			sizes[i] = colliders[i].size;
		}
		this.RpcCreateOrderedExplosionWarning(positions, sizes, time);
		yield return new WaitForSeconds(time);
		for (int j = 0; j < colliders.Length; j++)
		{
			GameObject explosionObject = UnityEngine.Object.Instantiate<GameObject>(this.areaAttackPrefab, positions[j], Quaternion.identity);
			WideAreaExplosion explosion = explosionObject.GetComponent<WideAreaExplosion>();
			explosion.owner = this;
			explosion.attackFaction = this.GetHostileFactionLayers(EDamageFromType.DirectAttack);
			explosion.damage = this.RequestStandardDamage() * 0.75f;
			explosion.size = sizes[j];
			NetworkServer.Spawn(explosionObject);
		}
		yield break;
	}

	/// <summary>
	/// Draws one rectangle per collider for the warning duration. Errors are logged rather than
	/// thrown, and sizes must be at least as long as positions.
	/// </summary>
	[ClientRpc]
	public void RpcCreateOrderedExplosionWarning(Vector3[] positions, Vector2[] sizes, float time)
	{
		try
		{
			for (int i = 0; i < positions.Length; i++)
			{
				Vector3 position = positions[i];
				Vector2 size = sizes[i];
				AOEWarningFactory.CreateAoe_Rectangle(position, position, AOEWarningFactory.HostileWarningColor, size, time);
			}
		}
		catch (Exception ex)
		{
			Debug.LogError(ex);
		}
	}

	[ClientRpc]
	public void RpcFlyStart()
	{
		this.flyTrigger.SetValue(true);
	}

	/// <summary>
	/// Takes effect only once per tornado, through readyToFly. Becoming invulnerable and lowering
	/// canBeTarget are balanced by EndFly. The shield off effect matches the shield image hiding in
	/// flight.
	/// </summary>
	public void Fly()
	{
		if (base.isServer)
		{
			if (this.readyToFly)
			{
				this.readyToFly = false;
				this.isFly = true;
				this.StartInvulnerable();
				this.canBeTarget -= 1;
				if (base.Shield > 0f)
				{
					this.RpcCreateShieldOffFx();
				}
			}
		}
	}

	/// <summary>
	/// Clients also disable the movement collider in flight, and RpcEndFly turns it back on.
	/// </summary>
	public void CreateFlyFx()
	{
		if (base.isServer)
		{
			this.RpcCreateFlyFx();
		}
	}

	[ClientRpc]
	public void RpcCreateFlyFx()
	{
		SpriteFx.Pool.Spawn(this.flyFxPrefab, base.transform.position, null);
		this.TopdownRigidbody.MovementCollider.enabled = false;
	}

	/// <summary>
	/// Reverses Fly: clears isFly, ends invulnerability and raises canBeTarget again. Landing
	/// effects go to clients, and the shield on effect plays when a shield is still up.
	/// </summary>
	private void EndFly(Vector2 endPosition)
	{
		this.isFly = false;
		this.StopInvulnerable();
		this.canBeTarget += 1;
		this.RpcEndFly(endPosition);
		if (base.Shield > 0f)
		{
			this.RpcCreateShieldOnFx();
		}
	}

	[ClientRpc]
	public void RpcEndFly(Vector2 endPosition)
	{
		this.TopdownRigidbody.MovementCollider.enabled = true;
		GameCamera.Instance.targetTracker.CreateCameraShaking(endPosition, EShakeCameraType.Continous, Vector2.one * 0.0235f, 0.22f, 1f);
		SpriteFx.Pool.Spawn(this.flyFxPrefab, endPosition, null);
		this.flyEndTrigger.SetValue(true);
	}

	/// <summary>
	/// Only sets the state and the trigger. Update spawns the bullets and returns to Idle when
	/// outerTornadoTimer fires.
	/// </summary>
	public void OuterTornado()
	{
		if (base.isServer)
		{
			this.patternState = Unit_BirdDemon.EPatternState.OuterTornado;
			this.RpcOuterTornado();
		}
	}

	[ClientRpc]
	public void RpcOuterTornado()
	{
		this.outerTornadoTrigger.SetValue(true);
	}

	/// <summary>
	/// Acts only at phase 2: hides the body and shadow, disables the rigidbody, plays the large
	/// effect and sound, shakes the camera, then activates the fragments and detaches them so they
	/// stay in the scene.
	/// </summary>
	private void OnTrueDiePhaseChanged(int oldValue, int newValue)
	{
		if (newValue == 2)
		{
			if (this.TopdownActor.bodyRenderer)
			{
				this.TopdownActor.bodyRenderer.enabled = false;
			}
			if (this.TopdownActor.Shadow)
			{
				this.TopdownActor.Shadow.gameObject.SetActive(false);
			}
			if (this.TopdownRigidbody)
			{
				this.TopdownRigidbody.enabled = false;
			}
			if (this.trueDieBigFxPrefab)
			{
				SpriteFx bigFx = SpriteFx.Pool.Spawn(this.trueDieBigFxPrefab, base.transform.position, null);
				bigFx.SetBodyYPos(0.5f);
			}
			if (this.trueDieSound)
			{
				this.trueDieSound.Play();
			}
			GameCamera.Instance.targetTracker.CreateCameraShaking(base.transform.position, EShakeCameraType.Continous, new Vector2(0.0625f, 0.0625f), 0.2f, 1f);
			foreach (Unit_LibraryLivingStatue_Fragment fragment in this.trueDiePartsObject)
			{
				if (fragment)
				{
					fragment.gameObject.SetActive(true);
					fragment.transform.SetParent(null);
				}
			}
		}
	}
}
