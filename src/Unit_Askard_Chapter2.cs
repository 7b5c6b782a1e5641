/*
 * Runs a two-phase networked boss. Server-side coroutines drive each attack pattern, while
 * ClientRpc methods replay the matching animation triggers, warnings and effects on every client,
 * and SyncVars carry the phase and the long-running darkness and dying flags. A pattern usually
 * sends an animation trigger, then waits until an animation event (AttackReadyEndAnimation or
 * AttackAnimation) invokes onPatternReady or onPatternAttack before it spawns anything. Tentacle
 * patterns don't spawn directly: they queue TentaclePointData into tentaclePointDataList, and the
 * server's Update turns each entry into a bullet or a lasting tentacle once its delay has passed.
 * Fast moves are also stepped in Update from curMovePoint and curFastMoveSpeed, and coroutines
 * poll IsMoving to wait for arrival. CancelCurrentAction tears down every in-flight pattern and
 * the objects it spawned, and OnRpcCancelCurrentAction clears the client-side triggers and
 * warnings.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

[RequireComponent(typeof(UnitAI_Askard_Chapter2))]
public class Unit_Askard_Chapter2 : UnitAvatar, IHardPatternUnit
{
	/// <summary>
	/// A queued tentacle spawn. The server's Update ticks it each frame, and once its timer reports
	/// done, Update spawns a one-shot tentacle bullet at point, or a persistent AskardTentacle if
	/// SetRemain was called, then drops the entry.
	/// </summary>
	private class TentaclePointData
	{
		public Vector3 point;

		/// <summary>
		/// Per-point delay, so patterns can stagger spawns: arms and lines pass a delay that grows
		/// with distance from the boss, and fill and wave pass 0.
		/// </summary>
		private Timer delayTimer;

		/// <summary>
		/// Set only through SetRemain, which PickRemainTentacle calls on the entries it chooses.
		/// </summary>
		public bool IsRemain { get; private set; }

		/// <summary>
		/// Patterns in this class always pass an explicit time, so the 0.35 s default applies only
		/// to callers that leave it out.
		/// </summary>
		public TentaclePointData(Vector3 point, float time = 0.35f)
		{
			this.point = point;
			delayTimer = new Timer(time);
		}

		public void SetRemain()
		{
			IsRemain = true;
		}

		/// <summary>
		/// Update treats a true result as "due", then spawns and removes the entry.
		/// </summary>
		public bool Update(float deltaTime)
		{
			return delayTimer.Update(deltaTime);
		}
	}

	/// <summary>
	/// Read only by the animation FSM: together with currentPhase, it decides whether IDLE moves to
	/// PHASE_1_IDLE or PHASE_2_IDLE.
	/// </summary>
	[SyncVar]
	public bool isBattlePhase;

	/// <summary>
	/// 0 is the first phase and PhaseUp increments it. Patterns choose counts, spacing and prefabs
	/// from it with switches whose default arm covers values above 1, and the FSM splits on
	/// currentPhase &lt; 1 versus &gt;= 1.
	/// </summary>
	[SyncVar]
	public int currentPhase;

	/// <summary>
	/// Writes through this property go through Mirror's SyncVar setter, so the new value is flagged
	/// for replication to clients.
	/// </summary>
	public int NetworkcurrentPhase
	{
		get => currentPhase;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref currentPhase, 140737488355328uL, null);
	}

	/// <summary>
	/// A second animator with its own small FSM, set up in Start, that follows only the darkness
	/// and dying flags plus its own skip trigger.
	/// </summary>
	[Header("Askard")]
	public Animator2D_Basic redSpriteAnimator;

	/// <summary>
	/// Darkness sets this after its opening wait and clears it at the very end. Both animators
	/// enter PHASE_2_DARKNESS while it is true and leave when it turns false.
	/// </summary>
	[SyncVar]
	public bool isRuningDarknessAnimation;

	/// <summary>
	/// Same Mirror setter wrapper as NetworkcurrentPhase, for the darkness animation flag.
	/// </summary>
	public bool NetworkisRuningDarknessAnimation
	{
		get => isRuningDarknessAnimation;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref isRuningDarknessAnimation, 281474976710656uL, null);
	}

	/// <summary>
	/// Set by StartDead and cleared by DeadLoopEnd. The FSM stays in PHASE_2_DIE_LOOP until it
	/// turns false, and only then moves to PHASE_2_DIE_END.
	/// </summary>
	[SyncVar]
	public bool isRuningDyingAnimation;

	/// <summary>
	/// Same Mirror setter wrapper, for the dying flag.
	/// </summary>
	public bool NetworkisRuningDyingAnimation
	{
		get => isRuningDyingAnimation;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref isRuningDyingAnimation, 562949953421312uL, null);
	}

	/// <summary>
	/// Handshake between a pattern coroutine and the animation. The coroutine stores a delegate
	/// that flips a local flag and spins on that flag, and AttackReadyEndAnimation invokes and
	/// clears it on the server, so the coroutine waits until that animation event arrives or the
	/// action is cancelled.
	/// </summary>
	private System.Action onPatternReady;

	/// <summary>
	/// Same handshake as onPatternReady, but fired by AttackAnimation at the hit frame. Point and
	/// glitch patterns also swap the attack effect inside the delegate.
	/// </summary>
	private System.Action onPatternAttack;

	/// <summary>
	/// Multicast: StartPhaseUp adds to it, and PhaseUpEnd invokes every added callback once, then
	/// clears the field.
	/// </summary>
	private System.Action onPhaseUpEnd;

	/// <summary>
	/// Arena center used to clamp the point-pattern dash target (±11 x, ±5.5 y) and the laser aim
	/// (±7 x, ±4 y).
	/// </summary>
	[SyncVar]
	public Vector3 centerPoint = Vector3.zero;

	/// <summary>
	/// Captured in Start. LaserCoroutine flies the boss back here after each laser.
	/// </summary>
	private Vector3 defaultPosition = Vector3.zero;

	/// <summary>
	/// One-shot animation triggers. The FSM criteria in SetAnimationTransition poll IsTriggered,
	/// RpcSetAnimationTrigger sets them on clients by index, and OnRpcCancelCurrentAction resets
	/// the attack-related ones.
	/// </summary>
	private Trigger battleStartTrigger = new Trigger();

	private Trigger attackReadyTrigger = new Trigger();

	private Trigger attackDoingTrigger = new Trigger();

	private Trigger rangeAttackTrigger = new Trigger();

	private Trigger laserAttackTrigger = new Trigger();

	private Trigger laserFireTrigger = new Trigger();

	private Trigger laserEndTrigger = new Trigger();

	private Trigger stompAttackTrigger = new Trigger();

	private Trigger stompStartTrigger = new Trigger();

	private Trigger simpleBulletAttackTrigger = new Trigger();

	private Trigger attackDoingCycleTrigger = new Trigger();

	private Trigger attackDoingCycleEndTrigger = new Trigger();

	private Trigger attackSecondTrigger = new Trigger();

	private Trigger summonStaffTrigger = new Trigger();

	private Trigger phaseUpTrigger = new Trigger();

	private Trigger forceChangePhase2AnimationTrigger = new Trigger();

	private Trigger skipDramaticDieTrigger = new Trigger();

	private Trigger skipDramaticDie_RedTrigger = new Trigger();

	/// <summary>
	/// Interval between hover dust puffs. Update scales its tick by fastMoveHoveringFxTimeMult
	/// during a fast move, so with 0.2 s and 4x, puffs come every 0.05 s while dashing.
	/// </summary>
	public Timer hoveringDustFxTimer = new Timer(0.2f);

	/// <summary>
	/// Offsets are indexed by hoveringFxPointIndex, which alternates 0 and 1, so each list needs at
	/// least two entries. The L and R lists are used as a mirrored pair.
	/// </summary>
	public List<Vector3> hoveringDustFxPoints_L = new List<Vector3>();

	public List<Vector3> hoveringDustFxPoints_R = new List<Vector3>();

	[Header("Fx")]
	public GameObject phaseChangeFxPrefab;

	public GameObject ImpactFxPrefab;

	public GameObject hoveringFxPrefab;

	public GameObject hoveringDustFxPrefab;

	/// <summary>
	/// Gates the server's dust puffs. It is turned off while stomping, during darkness and on
	/// death, and turned back on at landing, at the end of darkness, in StartHovering, and when a
	/// stomp is cancelled mid-air.
	/// </summary>
	private bool isHovering;

	/// <summary>
	/// Alternates between 0 and 1 after each puff, choosing which of the two dust offsets is used.
	/// </summary>
	private int hoveringFxPointIndex;

	public GameObject attackFxPrefab;

	public GameObject smallAttackFxPrefab;

	public GameObject rangeAttackFxPrefab;

	public GameObject secondAttackFxPrefab;

	public GameObject attackPointFxPrefab;

	public GameObject attackPointCycleFxPrefab;

	public GameObject attackPointDoingFxPrefab;

	/// <summary>
	/// Set by the running pattern and read by CreateAttackFx, which maps it to an index for
	/// RpcOnCreateAttackFx. CancelCurrentAction nulls it, so a late CreateAttackFx sends -1 and
	/// spawns nothing.
	/// </summary>
	public GameObject selectedAttackFxPrefab;

	/// <summary>
	/// Client-side handle to the last spawned attack effect, so RpcRemoveAttackFx can despawn it.
	/// </summary>
	private SpriteFx curAttackFx;

	[Header("Fast Move")]
	public float fastMoveSpeed = 60f;

	/// <summary>
	/// Lower bound on fast-move speed, so the final approach doesn't crawl as the remaining
	/// distance shrinks.
	/// </summary>
	public float fastMoveMinimumSpeed = 1f;

	public float fastMoveHoveringFxTimeMult = 4f;

	/// <summary>
	/// Copied from fastMoveSpeed by StartFastMove. ChangeFastMoveInfo can then override it, and the
	/// point and glitch patterns set it to 150.
	/// </summary>
	private float curFastMoveSpeed;

	public Material fastMoveMaterial;

	/// <summary>
	/// Interval between silhouette afterimages during a fast move.
	/// </summary>
	public Timer movingFxTimer = new Timer(0.1f);

	/// <summary>
	/// Wind-up before a fast move starts moving. StartFastMove resets it to 0, the move sound plays
	/// when it completes, and LaserCoroutine waits its length before turning invulnerable.
	/// </summary>
	public Timer movingDelayTimer = new Timer(0.25f, false, false);

	private Vector3 curMovePoint;

	/// <summary>
	/// Runs only when the move arrives normally through EndFastMove. ForceEndFastMove and
	/// cancellation drop it without calling it.
	/// </summary>
	private System.Action onEndFastMove;

	public AskardTentacle tentaclePrefab;

	public GameObject tentacleWarningFxPrefab;

	[Header("Tentacle")]
	public List<GameObject> tentacleBulletPrefabs = new List<GameObject>();

	public Vector3 tentacleAttackPoint;

	/// <summary>
	/// Random sideways jitter, in units, for each fill or wave tentacle, across the line direction:
	/// ±0.6 by default.
	/// </summary>
	public float tentacleOffset = 0.6f;

	/// <summary>
	/// The four extents set how far fill and wave lines reach from their line transforms. Vertical
	/// lines run from +top to -bottom (13 units with the defaults), and horizontal lines from
	/// +right to -left (22 units).
	/// </summary>
	public float tentacleAreaTop = 7f;

	public float tentacleAreaBottom = 6f;

	public float tentacleAreaLeft = 11f;

	public float tentacleAreaRight = 11f;

	/// <summary>
	/// Queued points closer than this to the boss are never picked to remain as persistent
	/// tentacles.
	/// </summary>
	public float noRemainTentacleRadius = 2f;

	/// <summary>
	/// Persistent tentacles spawned from remain points. CancelCurrentAction and Darkness break them
	/// all, and the glitch pattern breaks those within 2 units of its center.
	/// </summary>
	private List<AskardTentacle> tentacleList = new List<AskardTentacle>();

	public AskardGlitchObject_Tentacle tentaclePatternGlitchPrefab;

	public AskardTentacle_Glitch tentacleGlitchPrefab;

	/// <summary>
	/// At most one glitch tentacle is tracked. Darkness hides and re-shows it, and remain
	/// candidates within 2 units of it are rejected.
	/// </summary>
	private AskardTentacle_Glitch curGlitchTentacle;

	/// <summary>
	/// Decoy objects that mimic the boss during glitch variants. Each glitch pattern destroys them
	/// at its end, and CancelCurrentAction does too.
	/// </summary>
	private List<AskardGlitchObject_Tentacle> tentacleGlitchs = new List<AskardGlitchObject_Tentacle>();

	[Header("Homing Bullet")]
	public GameObject homingBulletPrefab;

	public GameObject homingBulletGlitchPrefab;

	public GameObject bulletCreateFxPrefab;

	public float homingBulletWarningTime = 1f;

	/// <summary>
	/// Client-side ellipse warnings. Each homing warning RPC despawns the previous set before
	/// creating five new ones.
	/// </summary>
	private List<UI_AOEWarning> homingWarningInstances = new List<UI_AOEWarning>();

	/// <summary>
	/// Homing bullets from the current pattern. On cancel, bulletPrefab is cleared on each explode
	/// module before the bullets are despawned.
	/// </summary>
	private List<Bullet> createdHomingBulletList = new List<Bullet>();

	[Header("Laser Bullet")]
	public GameObject laserBulletPrefab;

	public GameObject laserBulletPhase2Prefab;

	public GameObject laserReadyFxPrefab;

	public GameObject laserReadyPhase2FxPrefab;

	public Transform laserReadyFxPoint;

	private SpriteFx laserReadyFx;

	/// <summary>
	/// Seconds the boss holds its aim before the sweep warning appears.
	/// </summary>
	public float laserFireWaitTime = 2f;

	/// <summary>
	/// Length of the sweep warning shown before the laser spawns. The coroutine waits it out as two
	/// waits that add up to this value.
	/// </summary>
	public float laserWarningTime = 1f;

	/// <summary>
	/// Half-width of the laser sweep. The beam starts this many degrees to one side of the target
	/// and ends the same amount on the other side: 60° in total with the default.
	/// </summary>
	public float laserStartAngle = 30f;

	/// <summary>
	/// Angular acceleration of the sweep, in degrees per second squared. The turn speed starts at 0
	/// and grows by this much each second.
	/// </summary>
	public float laserMoveSpeedAngle = 200f;

	public AskardLaserWarning laserWarningPrefab;

	public AskardGlitchObject_Laser laserGlitchPrefab;

	/// <summary>
	/// Perch points for the laser. LaserCoroutine picks one for the boss and, in glitch mode, two
	/// more distinct ones for decoys, so glitch mode needs at least three points.
	/// </summary>
	public List<Transform> laserPoints = new List<Transform>();

	private BulletMoveModule_Laser curLaser;

	/// <summary>
	/// Client-side warnings keyed by laser point index. Indices come from laserPoints.IndexOf, so
	/// the list order must match on server and clients.
	/// </summary>
	private Dictionary<int, List<AskardLaserWarning>> laserWarnings = new Dictionary<int, List<AskardLaserWarning>>();

	private List<AskardGlitchObject_Laser> laserGlitchs = new List<AskardGlitchObject_Laser>();

	/// <summary>
	/// Client-side line warning. Update keeps turning it toward the looking position until
	/// laserTargetLocked is set.
	/// </summary>
	private UI_AOEWarning_MeleeAttackLine laserWarningInstance;

	/// <summary>
	/// Set when LaserCoroutine fixes its aim, which freezes the warning rotation in Update. It is
	/// cleared at the end of the laser and on cancel.
	/// </summary>
	[SyncVar]
	public bool laserTargetLocked;

	/// <summary>
	/// Same Mirror setter wrapper, for the laser aim lock.
	/// </summary>
	public bool NetworklaserTargetLocked
	{
		get => laserTargetLocked;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref laserTargetLocked, 2251799813685248uL, null);
	}

	private Vector3 laserTargetPoint = Vector3.zero;

	[Header("Simple Bullet")]
	public GameObject simpleBulletPrefab;

	[Header("Stomp")]
	public MeleeCollision stompCollisionPrefab;

	public GameObject stompReadyFxPrefab;

	public GameObject stompReadyBackFxPrefab;

	public GameObject stompFxPrefab;

	private SpriteFx stompReadyFx;

	private SpriteFx stompReadyBackFx;

	public Transform stompReadyFxPoint;

	public Transform stompFxPoint;

	/// <summary>
	/// Stomp progress: 0 before lift-off, 1 while hanging or falling with gravity changed, 2 after
	/// landing. CancelCurrentAction uses 1 to know it must restore gravity and hovering.
	/// </summary>
	private int stompPhase;

	/// <summary>
	/// Seconds the boss hangs before dropping when there are no glitch decoys.
	/// </summary>
	public float stompWaitTime = 2f;

	/// <summary>
	/// Written into the z of the stomp position before ReqSetPosition, giving the height the boss
	/// drops from.
	/// </summary>
	public float stompPosition = 4f;

	public float stompPositionAccelSpeed = 5f;

	/// <summary>
	/// Number of ring bullets on landing: with 8, they sit 45° apart.
	/// </summary>
	public int stompBulletCount = 8;

	public GameObject stompBulletPrefab;

	public AskardGlitchObject_Stomp stompGlitchPrefab;

	/// <summary>
	/// Stagger between decoy stomps. The real stomp also waits two of these extra in glitch mode.
	/// </summary>
	public float stompGlitchWaitTime = 0.75f;

	/// <summary>
	/// Distance from the target at which glitch stomp decoys are placed, before the y squash and
	/// random jitter.
	/// </summary>
	public float stompGlitchDistance = 3f;

	/// <summary>
	/// Stomp decoys from the current pattern. They are cleared at the start of each stomp and
	/// destroyed on cancel.
	/// </summary>
	private List<AskardGlitchObject_Stomp> stompGlitchs = new List<AskardGlitchObject_Stomp>();

	[Header("Darkness")]
	public StudioEventEmitter darknessSoundEvent;

	public AskardDarknessLaser darknessLaserPrefab;

	public AskardDarknessLaser darknessLaserPrefab_AllPlayer;

	public GameObject darknessLineBulletPrefab;

	public GameObject darknessCenterBulletPrefab;

	public GameObject darknessPlayerLightPrefab;

	private GameObject darknessPlayerLightInstance;

	/// <summary>
	/// True while every player is confined to the darkness box. The end of Darkness,
	/// CancelCurrentAction and OnStopServer each release players when it is set.
	/// </summary>
	private bool darknessPlayerPrevent;

	private Coroutine curDarknessCoroutine;

	public float darknessLineBulletTime = 5f;

	/// <summary>
	/// Spacing between successive pairs in the final line volley.
	/// </summary>
	public float lastLineDistance = 1.5f;

	public float lastLineCenterArea = 1.5f;

	public float lastLineDelay = 0.2f;

	/// <summary>
	/// Anchor for Darkness: the dash target, the camera lock point, the center of the player
	/// confinement box, and the spot the boss snaps back to.
	/// </summary>
	[SyncVar]
	public Vector3 darknessTeleportPoint = Vector3.zero;

	private Trigger darknessAnimationTrigger = new Trigger();

	/// <summary>
	/// Pending tentacle spawns shared by all tentacle patterns. Only the server's Update consumes
	/// it, and CancelCurrentAction empties it.
	/// </summary>
	private List<TentaclePointData> tentaclePointDataList = new List<TentaclePointData>();

	[Header("Tentacle Pattern : Point")]
	public float tentaclePointDistance = 1.5f;

	public float tentaclePointMoveDelay = 0.5f;

	public float tentaclePointAttackDelay = 0.2f;

	/// <summary>
	/// Cap, in degrees, on how far arm and line directions may wander. The wobble grows by a
	/// fraction of this each step until it reaches it.
	/// </summary>
	public float tentaclePointRandomAngle = 5f;

	[Header("Tentacle Pattern : Line")]
	public float tentacleLineDelay = 0.2f;

	public float tentacleLineMoveDelay = 0.2f;

	/// <summary>
	/// Step length along the line pattern's path. The path has at most 20 steps: 30 units with the
	/// default.
	/// </summary>
	public float tentacleLineMoveLength = 1.5f;

	/// <summary>
	/// Base sideways offset of line tentacles. It is scaled by 1.35, and each path step adds 0.1
	/// more.
	/// </summary>
	public float tentacleLineDistance = 0.75f;

	private Vector3 savedTargetPosition = Vector3.zero;

	private Transform currentTarget;

	[Header("Tentacle Pattern : Fill")]
	public int tentacleCountFillLine = 7;

	public int tentacleCountFillLine_H = 16;

	public float tentacleFillDelay = 1f;

	/// <summary>
	/// Index 0 holds lines that extend vertically and index 1 lines that extend horizontally (dir 0
	/// and 1 in the fill and wave code). Order follows the SetTentacleLine calls, so both must be
	/// registered before a fill or wave runs.
	/// </summary>
	private List<List<Transform>> tentacleFillLines = new List<List<Transform>>();

	[Header("Tentacle Pattern : Wave")]
	public int tentacleCountWaveLine = 7;

	public int tentacleCountWaveLine_H = 16;

	public float tentacleWaveDelay = 0.25f;

	/// <summary>
	/// Alternate halves of each registered line set, split by even and odd index, used for wave
	/// passes.
	/// </summary>
	private List<List<Transform>> tentacleWaveLines_A = new List<List<Transform>>();

	private List<List<Transform>> tentacleWaveLines_B = new List<List<Transform>>();

	/// <summary>
	/// Rectangle from remain lb to rt. Remain candidates outside it, including its boundary as
	/// inside, are rejected.
	/// </summary>
	private Vector2 remainArea_lb;

	private Vector2 remainArea_rt;

	[Header("Damage Multiplier")]
	public float tentacleDamage = 1f;

	public float tentacleMeleeDamage = 1f;

	public float tentacleRangeDamage = 1f;

	public float darknessLaserDamage = 1f;

	public float darknessCenterBulletDamage = 1f;

	public float homingBulletDamage = 1f;

	public float laserBulletDamage = 1f;

	public float stompDamage = 1f;

	public float stompCircleDamage = 1f;

	/// <summary>
	/// Stopped by CancelCurrentAction. Each pattern nulls it itself as its final step.
	/// </summary>
	private Coroutine currentPatternCoroutine;

	[Header("Impact")]
	public NewWeaponFireData impactFireData;

	[Header("Pattern : Bloody Rain")]
	public GameObject bloodRainBulletPrefab;

	/// <summary>
	/// Tracked apart from the pattern coroutine, so a bloody rain can run alongside other patterns.
	/// Darkness and cancel stop it.
	/// </summary>
	private Coroutine bloodyRainCoroutine;

	[Header("Sound")]
	public StudioEventEmitter fill_SoundEvent;

	public StudioEventEmitter wave_SoundEvent;

	public StudioEventEmitter Line_SoundEvent;

	public StudioEventEmitter point_SoundEvent;

	public StudioEventEmitter move_SoundEvent;

	/// <summary>
	/// Shared buffer for tile overlap checks, so each check examines at most five colliders.
	/// </summary>
	private static Collider2D[] hits = new Collider2D[5];

	/// <summary>
	/// Mirrors the rigidbody's fly state, so SetFlyState is called only when the state actually
	/// changes.
	/// </summary>
	private bool isFlying;

	/// <summary>
	/// In hard mode, point tentacles grow six arms instead of four, and the homing pattern adds
	/// three extra bullets.
	/// </summary>
	public bool HardPatternActivated { get; set; }

	/// <summary>
	/// Set at the start of each pattern and reset to None at its end or on cancel. Fill and wave
	/// check it between lines and stop if it has changed.
	/// </summary>
	public Unit_Askard.EAction CurrentAction { get; private set; }

	public bool IsMoving { get; private set; }

	public bool HasGlitchTentacle => curGlitchTentacle != null;

	/// <summary>
	/// Replaces the whole list. Laser warning indices depend on this order.
	/// </summary>
	public void SetLaserPoints(Transform[] points)
	{
		laserPoints.Clear();
		laserPoints.AddRange(points);
	}

	/// <summary>
	/// Editor-only view of queued tentacle points, as small black circles.
	/// </summary>
	protected override void OnDrawGizmos()
	{
		base.OnDrawGizmos();
		Gizmos.color = Color.black;
		foreach (TentaclePointData tentaclePointData in tentaclePointDataList)
		{
			Gizmos.DrawWireSphere(tentaclePointData.point, 0.25f);
		}
	}

	/// <summary>
	/// Builds the main animator's state graph. IDLE picks the phase-1 or phase-2 branch from
	/// isBattlePhase and currentPhase. Both phases reuse the same triggers, so a trigger such as
	/// attackReadyTrigger drives whichever branch the FSM is in. The wave fall ends on
	/// TopdownRigidbody.IsGrounded, which matches StompCoroutine waiting for the same condition.
	/// Two ANY transitions let the forced phase-2 trigger and the die skip cut in from every state.
	/// </summary>
	public override List<FSMTransitionMetadata> SetAnimationTransition()
	{
		return new List<FSMTransitionMetadata>
		{
			new FSMTransitionMetadata("IDLE", "PHASE_2_DIE", new FSMTransitionCriteria(() => isRuningDyingAnimation)),
			new FSMTransitionMetadata("IDLE", "PHASE_1_IDLE", new FSMTransitionCriteria(() => isBattlePhase && currentPhase < 1)),
			new FSMTransitionMetadata("IDLE", "PHASE_2_IDLE", new FSMTransitionCriteria(() => isBattlePhase && currentPhase >= 1)),
			new FSMTransitionMetadata("PHASE_1_IDLE", "PHASE_2_IDLE", new FSMTransitionCriteria(() => isBattlePhase && currentPhase >= 1)),
			new FSMTransitionMetadata("ANY", "PHASE_2_IDLE", new FSMTransitionCriteria(() => forceChangePhase2AnimationTrigger.IsTriggered())),
			new FSMTransitionMetadata("IDLE", "PHASE_1_START", new FSMTransitionCriteria(() => battleStartTrigger.IsTriggered())),
			new FSMTransitionMetadata("PHASE_1_START", "PHASE_1_IDLE", new FSMTransitionCriteria(() => true), true),
			new FSMTransitionMetadata("PHASE_1_IDLE", "PHASE_1_ATTACK_READY", new FSMTransitionCriteria(() => attackReadyTrigger.IsTriggered())),
			new FSMTransitionMetadata("PHASE_1_ATTACK_READY", "PHASE_1_ATTACK_DOING", new FSMTransitionCriteria(() => attackDoingTrigger.IsTriggered()), true),
			new FSMTransitionMetadata("PHASE_1_ATTACK_READY", "PHASE_1_ATTACK_DOING_CYCLE", new FSMTransitionCriteria(() => attackDoingCycleTrigger.IsTriggered()), true),
			new FSMTransitionMetadata("PHASE_1_ATTACK_DOING_CYCLE", "PHASE_1_ATTACK_DOING_CYCLE_END", new FSMTransitionCriteria(() => attackDoingCycleEndTrigger.IsTriggered())),
			new FSMTransitionMetadata("PHASE_1_ATTACK_DOING", "PHASE_1_ATTACK_END", new FSMTransitionCriteria(() => true), true),
			new FSMTransitionMetadata("PHASE_1_ATTACK_DOING_CYCLE_END", "PHASE_1_ATTACK_END", new FSMTransitionCriteria(() => true), true),
			new FSMTransitionMetadata("PHASE_1_IDLE", "PHASE_1_ATTACK_SECOND", new FSMTransitionCriteria(() => attackSecondTrigger.IsTriggered())),
			new FSMTransitionMetadata("PHASE_1_ATTACK_END", "PHASE_1_ATTACK_READY", new FSMTransitionCriteria(() => attackReadyTrigger.IsTriggered()), true),
			new FSMTransitionMetadata("PHASE_1_ATTACK_END", "PHASE_1_ATTACK_SECOND", new FSMTransitionCriteria(() => attackSecondTrigger.IsTriggered()), true),
			new FSMTransitionMetadata("PHASE_1_ATTACK_END", "PHASE_1_IDLE", new FSMTransitionCriteria(() => true), true),
			new FSMTransitionMetadata("PHASE_1_ATTACK_SECOND", "PHASE_1_ATTACK_READY", new FSMTransitionCriteria(() => attackReadyTrigger.IsTriggered()), true),
			new FSMTransitionMetadata("PHASE_1_ATTACK_SECOND", "PHASE_1_IDLE", new FSMTransitionCriteria(() => true), true),
			new FSMTransitionMetadata("PHASE_1_IDLE", "PHASE_1_RANGEATTACK", new FSMTransitionCriteria(() => rangeAttackTrigger.IsTriggered())),
			new FSMTransitionMetadata("PHASE_1_RANGEATTACK", "PHASE_1_IDLE", new FSMTransitionCriteria(() => true), true),
			new FSMTransitionMetadata("PHASE_1_IDLE", "PHASE_1_LASER_BEGIN", new FSMTransitionCriteria(() => laserAttackTrigger.IsTriggered())),
			new FSMTransitionMetadata("PHASE_1_LASER_BEGIN", "PHASE_1_LASER_LOOP", new FSMTransitionCriteria(() => true), true),
			new FSMTransitionMetadata("PHASE_1_LASER_LOOP", "PHASE_1_LASER_END", new FSMTransitionCriteria(() => laserEndTrigger.IsTriggered())),
			new FSMTransitionMetadata("PHASE_1_LASER_END", "PHASE_1_IDLE", new FSMTransitionCriteria(() => true), true),
			new FSMTransitionMetadata("PHASE_1_IDLE", "PHASE_1_WAVE_BEGIN", new FSMTransitionCriteria(() => stompAttackTrigger.IsTriggered())),
			new FSMTransitionMetadata("PHASE_1_WAVE_BEGIN", "PHASE_1_WAVE_FALL", new FSMTransitionCriteria(() => stompStartTrigger.IsTriggered())),
			new FSMTransitionMetadata("PHASE_1_WAVE_FALL", "PHASE_1_WAVE_LANDING", new FSMTransitionCriteria(() => TopdownRigidbody.IsGrounded)),
			new FSMTransitionMetadata("PHASE_1_WAVE_LANDING", "PHASE_1_IDLE", new FSMTransitionCriteria(() => true)),
			new FSMTransitionMetadata("PHASE_1_IDLE", "PHASE_1_SIMPLEBULLET", new FSMTransitionCriteria(() => simpleBulletAttackTrigger.IsTriggered())),
			new FSMTransitionMetadata("PHASE_1_SIMPLEBULLET", "PHASE_1_IDLE", new FSMTransitionCriteria(() => true), true),
			new FSMTransitionMetadata("PHASE_1_IDLE", "PHASE_2_DIE", new FSMTransitionCriteria(() => isRuningDyingAnimation)),
			new FSMTransitionMetadata("PHASE_1_IDLE", "PHASE_1_SUMMONSTAFF", new FSMTransitionCriteria(() => summonStaffTrigger.IsTriggered())),
			new FSMTransitionMetadata("PHASE_1_SUMMONSTAFF", "PHASE_1_STAFFIDLE", new FSMTransitionCriteria(() => true), true),
			new FSMTransitionMetadata("PHASE_1_STAFFIDLE", "PHASE_1_PHASEUP", new FSMTransitionCriteria(() => phaseUpTrigger.IsTriggered())),
			new FSMTransitionMetadata("PHASE_1_PHASEUP", "PHASE_2_IDLE", new FSMTransitionCriteria(() => true), true),
			new FSMTransitionMetadata("PHASE_2_IDLE", "PHASE_2_ATTACK_READY", new FSMTransitionCriteria(() => attackReadyTrigger.IsTriggered())),
			new FSMTransitionMetadata("PHASE_2_ATTACK_READY", "PHASE_2_ATTACK_DOING", new FSMTransitionCriteria(() => attackDoingTrigger.IsTriggered()), true),
			new FSMTransitionMetadata("PHASE_2_ATTACK_READY", "PHASE_2_ATTACK_DOING_CYCLE", new FSMTransitionCriteria(() => attackDoingCycleTrigger.IsTriggered()), true),
			new FSMTransitionMetadata("PHASE_2_ATTACK_DOING_CYCLE", "PHASE_2_ATTACK_DOING_CYCLE_END", new FSMTransitionCriteria(() => attackDoingCycleEndTrigger.IsTriggered())),
			new FSMTransitionMetadata("PHASE_2_ATTACK_DOING", "PHASE_2_ATTACK_END", new FSMTransitionCriteria(() => true), true),
			new FSMTransitionMetadata("PHASE_2_ATTACK_DOING_CYCLE_END", "PHASE_2_ATTACK_END", new FSMTransitionCriteria(() => true), true),
			new FSMTransitionMetadata("PHASE_2_IDLE", "PHASE_2_ATTACK_SECOND", new FSMTransitionCriteria(() => attackSecondTrigger.IsTriggered())),
			new FSMTransitionMetadata("PHASE_2_ATTACK_END", "PHASE_2_ATTACK_READY", new FSMTransitionCriteria(() => attackReadyTrigger.IsTriggered()), true),
			new FSMTransitionMetadata("PHASE_2_ATTACK_END", "PHASE_2_ATTACK_SECOND", new FSMTransitionCriteria(() => attackSecondTrigger.IsTriggered()), true),
			new FSMTransitionMetadata("PHASE_2_ATTACK_END", "PHASE_2_IDLE", new FSMTransitionCriteria(() => true), true),
			new FSMTransitionMetadata("PHASE_2_ATTACK_SECOND", "PHASE_2_ATTACK_READY", new FSMTransitionCriteria(() => attackReadyTrigger.IsTriggered()), true),
			new FSMTransitionMetadata("PHASE_2_ATTACK_SECOND", "PHASE_2_IDLE", new FSMTransitionCriteria(() => true), true),
			new FSMTransitionMetadata("PHASE_2_IDLE", "PHASE_2_RANGEATTACK", new FSMTransitionCriteria(() => rangeAttackTrigger.IsTriggered())),
			new FSMTransitionMetadata("PHASE_2_RANGEATTACK", "PHASE_2_IDLE", new FSMTransitionCriteria(() => true), true),
			new FSMTransitionMetadata("PHASE_2_IDLE", "PHASE_2_DARKNESS", new FSMTransitionCriteria(() => isRuningDarknessAnimation)),
			new FSMTransitionMetadata("PHASE_2_DARKNESS", "PHASE_2_DARKNESS_END", new FSMTransitionCriteria(() => !isRuningDarknessAnimation), true),
			new FSMTransitionMetadata("PHASE_2_DARKNESS_END", "PHASE_2_IDLE", new FSMTransitionCriteria(() => true), true),
			new FSMTransitionMetadata("PHASE_2_IDLE", "PHASE_2_LASER_BEGIN", new FSMTransitionCriteria(() => laserAttackTrigger.IsTriggered())),
			new FSMTransitionMetadata("PHASE_2_LASER_BEGIN", "PHASE_2_LASER_LOOP", new FSMTransitionCriteria(() => true), true),
			new FSMTransitionMetadata("PHASE_2_LASER_LOOP", "PHASE_2_LASER_END", new FSMTransitionCriteria(() => laserEndTrigger.IsTriggered())),
			new FSMTransitionMetadata("PHASE_2_LASER_END", "PHASE_2_IDLE", new FSMTransitionCriteria(() => true), true),
			new FSMTransitionMetadata("PHASE_2_IDLE", "PHASE_2_WAVE_BEGIN", new FSMTransitionCriteria(() => stompAttackTrigger.IsTriggered())),
			new FSMTransitionMetadata("PHASE_2_WAVE_BEGIN", "PHASE_2_WAVE_FALL", new FSMTransitionCriteria(() => stompStartTrigger.IsTriggered())),
			new FSMTransitionMetadata("PHASE_2_WAVE_FALL", "PHASE_2_WAVE_LANDING", new FSMTransitionCriteria(() => TopdownRigidbody.IsGrounded)),
			new FSMTransitionMetadata("PHASE_2_WAVE_LANDING", "PHASE_2_IDLE", new FSMTransitionCriteria(() => true)),
			new FSMTransitionMetadata("PHASE_2_IDLE", "PHASE_2_DIE", new FSMTransitionCriteria(() => isRuningDyingAnimation)),
			new FSMTransitionMetadata("PHASE_2_DIE", "PHASE_2_DIE_LOOP", new FSMTransitionCriteria(() => true), true),
			new FSMTransitionMetadata("PHASE_2_DIE_LOOP", "PHASE_2_DIE_END", new FSMTransitionCriteria(() => !isRuningDyingAnimation)),
			new FSMTransitionMetadata("ANY", "PHASE_2_DIE_END", new FSMTransitionCriteria(() => skipDramaticDieTrigger.IsTriggered()))
		};
	}

	/// <summary>
	/// Stores the spawn position as the laser return point, then gives the red overlay animator a
	/// reduced graph that follows only the darkness and dying flags and its own skip trigger.
	/// </summary>
	protected override void Start()
	{
		base.Start();
		defaultPosition = base.transform.position;
		redSpriteAnimator.SetTransition(new List<FSMTransitionMetadata>
		{
			new FSMTransitionMetadata("IDLE", "PHASE_2_DARKNESS", new FSMTransitionCriteria(() => isRuningDarknessAnimation)),
			new FSMTransitionMetadata("PHASE_2_DARKNESS", "IDLE", new FSMTransitionCriteria(() => !isRuningDarknessAnimation), true),
			new FSMTransitionMetadata("IDLE", "PHASE_2_DIE", new FSMTransitionCriteria(() => isRuningDyingAnimation)),
			new FSMTransitionMetadata("PHASE_2_DIE", "PHASE_2_DIE_LOOP", new FSMTransitionCriteria(() => true), true),
			new FSMTransitionMetadata("PHASE_2_DIE_LOOP", "PHASE_2_DIE_END", new FSMTransitionCriteria(() => !isRuningDyingAnimation)),
			new FSMTransitionMetadata("ANY", "PHASE_2_DIE_END", new FSMTransitionCriteria(() => skipDramaticDie_RedTrigger.IsTriggered()))
		});
	}

	/// <summary>
	/// The laser warning part runs on every instance. Everything after the isServer check is
	/// server-only: hover dust, queued tentacle spawns and fast-move stepping, in that order.
	/// </summary>
	protected override void Update()
	{
		base.Update();
		// Until the laser aim is locked, the client warning line keeps rotating from the ready
		// point toward the looking position.
		if (laserWarningInstance && !laserTargetLocked)
		{
			Vector3 toLookingPosition = (Vector3)base.CurrentLookingPosition - laserReadyFxPoint.position;
			laserWarningInstance.SetAngle(BratavexUtility.GetAngleFromVector(toLookingPosition.normalized));
		}
		if (!isServer)
		{
			return;
		}
		// When the scaled timer elapses, the server sends an RPC with the current offset index,
		// then flips the index between 0 and 1.
		if (isHovering && hoveringDustFxTimer.Update(Time.deltaTime * ((!IsMoving) ? 1f : fastMoveHoveringFxTimeMult)))
		{
			RpcCreateHoveringDust(hoveringFxPointIndex);
			hoveringFxPointIndex++;
			hoveringFxPointIndex %= 2;
		}
		// Walks the queue by index and decrements i after each RemoveAt, so the entry that slides
		// into slot i isn't skipped.
		if (tentaclePointDataList.Count > 0)
		{
			for (int i = 0; i < tentaclePointDataList.Count; i++)
			{
				if (!tentaclePointDataList[i].Update(Time.deltaTime))
				{
					continue;
				}
				TentaclePointData tentaclePointData = tentaclePointDataList[i];
				RpcCreateTentacleFx(tentaclePointData.point);
				// Remain points become networked tentacles under the boss's parent, with melee and
				// range damage taken from the tentacle multipliers. Adding them to tentacleList
				// lets cancel and Darkness break them later.
				if (tentaclePointData.IsRemain)
				{
					AskardTentacle askardTentacle = Object.Instantiate(tentaclePrefab, tentaclePointData.point, Quaternion.identity, base.transform.parent);
					NetworkServer.Spawn(askardTentacle.gameObject);
					askardTentacle.ownerAI = GetComponent<UnitAI_BossBasic>();
					askardTentacle.SetDamage(RequestStandardDamage() * tentacleMeleeDamage, RequestStandardDamage() * tentacleRangeDamage);
					tentacleList.Add(askardTentacle);
				}
				else
				{
					// Other points fire a pooled one-shot bullet, with a random prefab from
					// tentacleBulletPrefabs, which therefore needs at least one entry. Its start
					// and end positions are both the point.
					Bullet bullet = Bullet.Pool.Spawn(tentacleBulletPrefabs[Random.Range(0, tentacleBulletPrefabs.Count)], tentaclePointData.point, false, EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage() * tentacleDamage, 25, 5f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack), 0f, tentaclePointData.point, tentaclePointData.point);
					bullet.SetOwner(this);
				}
				tentaclePointDataList.RemoveAt(i--);
			}
		}
		if (!IsMoving)
		{
			return;
		}
		// Movement begins only after the wind-up timer has finished. Until then, the frame the
		// timer reports done plays the move sound.
		if (movingDelayTimer.Check())
		{
			// Afterimages are only spawned while more than 0.5 units remain.
			Vector3 toMovePoint = curMovePoint - base.transform.position;
			if (toMovePoint.magnitude > 0.5f && movingFxTimer.Update(Time.deltaTime))
			{
				RpcCreateSilFx();
			}
			// A 10% lerp step is proportional to the remaining distance, and multiplying it by
			// curFastMoveSpeed gives the speed. For example, 10 units away with speed 60 gives a
			// step of 1 and 60 units/s. Near the end, the clamp keeps at least
			// fastMoveMinimumSpeed.
			Vector3 moveStep = Vector3.Lerp(base.transform.position, curMovePoint, 0.1f) - base.transform.position;
			TopdownRigidbody.RequestMove(moveStep.normalized * Mathf.Clamp(moveStep.magnitude * curFastMoveSpeed, fastMoveMinimumSpeed, float.MaxValue) * Time.deltaTime);
			// The move counts as arrived within 0.75 units, so the boss can stop up to that far
			// short of curMovePoint.
			if (toMovePoint.magnitude <= 0.75f)
			{
				EndFastMove();
			}
		}
		else if (movingDelayTimer.Update(Time.deltaTime))
		{
			RpcPlayMoveSoundEvent();
		}
	}

	/// <summary>
	/// Breaks the tracked glitch tentacle and forgets it. Nothing happens when none is present.
	/// </summary>
	public void DestroyGlitchTentacle()
	{
		if ((bool)curGlitchTentacle)
		{
			curGlitchTentacle.BreakForce();
			curGlitchTentacle = null;
		}
	}

	/// <summary>
	/// Server-side teardown of whatever pattern is running. It releases confined players, leaves
	/// flight, destroys decoys, ends any move, breaks tentacles, despawns the laser and bullets,
	/// stops all three coroutine slots, restores a mid-air stomp, clears the handshake delegates,
	/// and removes the attack effect on clients.
	/// </summary>
	public override void CancelCurrentAction()
	{
		base.CancelCurrentAction();
		// Same release as at the end of Darkness, needed because stopping the coroutine skips its
		// own release.
		if (darknessPlayerPrevent)
		{
			darknessPlayerPrevent = false;
			foreach (PlayerSpawner multiplayer in PlayerSpawner.MultiplayerList)
			{
				if ((bool)multiplayer && (bool)multiplayer.PlayerAvatar.TopdownRigidbody.preventPositionServer)
				{
					multiplayer.PlayerAvatar.TopdownRigidbody.preventPositionServer.ResetPreventPositionServerAuthority();
				}
			}
		}
		// Leaves flight the way LaserCoroutine does at its end, and turns off tile pass-through.
		if (isFlying)
		{
			TopdownRigidbody.SetFlyState(isFlying: false);
		}
		isFlying = false;
		TopdownRigidbody.canMoveThroughTileLayer = false;
		foreach (AskardGlitchObject_Stomp stompGlitch in stompGlitchs)
		{
			if (stompGlitch != null)
			{
				stompGlitch.Destroy();
			}
		}
		stompGlitchs.Clear();
		foreach (AskardGlitchObject_Laser laserGlitch in laserGlitchs)
		{
			if (laserGlitch != null)
			{
				laserGlitch.Destroy();
			}
		}
		laserGlitchs.Clear();
		foreach (AskardGlitchObject_Tentacle tentacleGlitch in tentacleGlitchs)
		{
			tentacleGlitch.Destroy();
		}
		tentacleGlitchs.Clear();
		laserTargetLocked = false;
		// ForceEndFastMove is used rather than EndFastMove, so the cancelled move's arrival
		// callback never runs.
		if (IsMoving)
		{
			ForceEndFastMove();
		}
		// Pending tentacle spawns are discarded before they spawn.
		tentaclePointDataList.Clear();
		foreach (AskardTentacle tentacle in tentacleList)
		{
			if (tentacle != null)
			{
				tentacle.BreakForce();
			}
		}
		tentacleList.Clear();
		// The laser bullet is destroyed only if it is still spawned, since it may already have
		// ended.
		if ((bool)curLaser && curLaser.Bullet.IsSpawned)
		{
			curLaser.Bullet.DestroySelf(true);
		}
		curLaser = null;
		foreach (Bullet createdHomingBullet in createdHomingBulletList)
		{
			if (createdHomingBullet != null && createdHomingBullet.IsSpawned && createdHomingBullet.DestroyModule is BulletDestroyModule_Explode bulletDestroyModule_Explode)
			{
				bulletDestroyModule_Explode.bulletPrefab = null;
			}
		}
		createdHomingBulletList.Clear();
		DespawnAllBullet();
		// The coroutines are stopped here. The cleanup at their ends doesn't run, which is why
		// this method repeats it.
		if (currentPatternCoroutine != null)
		{
			StopCoroutine(currentPatternCoroutine);
			currentPatternCoroutine = null;
		}
		if (curDarknessCoroutine != null)
		{
			StopCoroutine(curDarknessCoroutine);
			curDarknessCoroutine = null;
		}
		if (bloodyRainCoroutine != null)
		{
			StopCoroutine(bloodyRainCoroutine);
			bloodyRainCoroutine = null;
		}
		// Stage 1 means the stomp set gravity to zero. Restoring gravity scale 1 lets the boss
		// come back down, and hovering resumes.
		if (stompPhase == 1)
		{
			stompPhase = 0;
			TopdownRigidbody.SetGravityVelocityAndScale(0f, 1f);
			isHovering = true;
		}
		// Clearing the prefab and both delegates means a late animation event finds nothing to
		// resume and no effect to spawn.
		selectedAttackFxPrefab = null;
		onPatternReady = null;
		onPatternAttack = null;
		CurrentAction = Unit_Askard.EAction.None;
		RpcRemoveAttackFx();
	}

	/// <summary>
	/// Client-side half of the cancel. It clears the attack triggers so the FSM doesn't act on a
	/// stale one, and despawns homing, laser and stomp warnings and effects. The battle start,
	/// staff, phase-up and die triggers are left as they are.
	/// </summary>
	protected override void OnRpcCancelCurrentAction()
	{
		base.OnRpcCancelCurrentAction();
		attackReadyTrigger.SetValue(value: false);
		attackDoingTrigger.SetValue(value: false);
		rangeAttackTrigger.SetValue(value: false);
		laserAttackTrigger.SetValue(value: false);
		laserFireTrigger.SetValue(value: false);
		laserEndTrigger.SetValue(value: false);
		stompAttackTrigger.SetValue(value: false);
		stompStartTrigger.SetValue(value: false);
		simpleBulletAttackTrigger.SetValue(value: false);
		attackDoingCycleTrigger.SetValue(value: false);
		attackDoingCycleEndTrigger.SetValue(value: false);
		attackSecondTrigger.SetValue(value: false);
		if (homingWarningInstances.Count > 0)
		{
			for (int i = 0; i < homingWarningInstances.Count; i++)
			{
				homingWarningInstances[i].Despawn();
			}
			homingWarningInstances.Clear();
		}
		if (laserWarningInstance != null)
		{
			laserWarningInstance.Despawn();
			laserWarningInstance = null;
		}
		if (laserReadyFx != null)
		{
			laserReadyFx.Despawn();
			laserReadyFx = null;
		}
		if (stompReadyFx != null)
		{
			stompReadyFx.Despawn();
			stompReadyFx = null;
		}
		if (stompReadyBackFx != null)
		{
			stompReadyBackFx.Despawn();
			stompReadyBackFx = null;
		}
	}

	/// <summary>
	/// Turns off the movement collider on each client once the boss dies.
	/// </summary>
	protected override void DieClientside()
	{
		base.DieClientside();
		TopdownRigidbody.MovementCollider.enabled = false;
	}

	/// <summary>
	/// Ignored while a move is already running, so a second call doesn't redirect the boss.
	/// Resetting the wind-up timer means movement starts about 0.25 s later unless
	/// ChangeFastMoveInfo skips the delay.
	/// </summary>
	public void StartFastMove(Vector3 movePos, System.Action endAction = null)
	{
		if (!IsMoving && isServer)
		{
			IsMoving = true;
			curMovePoint = movePos;
			movingDelayTimer.SetTimer(0f);
			curFastMoveSpeed = fastMoveSpeed;
			onEndFastMove = endAction;
		}
	}

	[ClientRpc]
	public void RpcPlayMoveSoundEvent()
	{
		move_SoundEvent.Play();
	}

	/// <summary>
	/// Does nothing unless a move is running, so it must come after StartFastMove, as the patterns
	/// call it in the same frame. Setting the timer ratio to 1 skips the wind-up.
	/// </summary>
	public void ChangeFastMoveInfo(float speed, bool ignoreDelay)
	{
		if (IsMoving && isServer)
		{
			if (ignoreDelay)
			{
				movingDelayTimer.Ratio = 1f;
			}
			curFastMoveSpeed = speed;
		}
	}

	/// <summary>
	/// Normal arrival: clears IsMoving, then runs and drops the stored callback.
	/// </summary>
	private void EndFastMove()
	{
		if (IsMoving && isServer)
		{
			IsMoving = false;
			onEndFastMove?.Invoke();
			onEndFastMove = null;
		}
	}

	/// <summary>
	/// Ends the move without running its callback. Coroutines use it when a dash takes too long.
	/// </summary>
	private void ForceEndFastMove()
	{
		if (IsMoving && isServer)
		{
			IsMoving = false;
			onEndFastMove = null;
		}
	}

	/// <summary>
	/// Stores the target and starts Darkness in its own coroutine slot, separate from
	/// currentPatternCoroutine.
	/// </summary>
	public void StartDarkness(Transform target, bool phaseStartMode = false)
	{
		if (isServer)
		{
			currentTarget = target;
			curDarknessCoroutine = StartCoroutine(Darkness(phaseStartMode));
		}
	}

	/// <summary>
	/// Client setup for darkness: no movement collider, camera locked 2 units below the teleport
	/// point, dark light color, and a light attached to the local player. Any previous light is
	/// destroyed first, so a repeated RPC doesn't stack lights.
	/// </summary>
	[ClientRpc]
	public void RpcStartDarkness()
	{
		TopdownRigidbody.MovementCollider.enabled = false;
		darknessAnimationTrigger.SetValue(value: true);
		if ((bool)darknessSoundEvent)
		{
			darknessSoundEvent.Play();
		}
		GameCamera.Instance.targetTracker.LockPosition(darknessTeleportPoint + Vector3.down * 2f);
		GameCamera.Instance.sunAndMoon.dayCycle.SetCustomLightColor(new Color(0.12f, 0.05f, 0.05f, 1f), applySun: false, 0.75f);
		GameCamera.Instance.SetCameraAmbientLightColor(new Color(1f, 1f, 1f, 0.25f));
		if ((bool)CombatManager.Instance && (bool)CombatManager.Instance.CurrentPlayer)
		{
			if ((bool)darknessPlayerLightInstance)
			{
				Object.Destroy(darknessPlayerLightInstance);
				darknessPlayerLightInstance = null;
			}
			darknessPlayerLightInstance = Object.Instantiate(darknessPlayerLightPrefab, CombatManager.Instance.CurrentPlayer.transform);
			darknessPlayerLightInstance.transform.localPosition = Vector3.zero;
		}
	}

	/// <summary>
	/// Reverses RpcStartDarkness on each client: re-enables the collider, removes the player light,
	/// unlocks the camera and restores lighting.
	/// </summary>
	[ClientRpc]
	public void RpcOnEndDarkness()
	{
		TopdownRigidbody.MovementCollider.enabled = true;
		if ((bool)darknessPlayerLightInstance)
		{
			Object.Destroy(darknessPlayerLightInstance);
			darknessPlayerLightInstance = null;
		}
		GameCamera.Instance.targetTracker.UnlockPosition();
		GameCamera.Instance.sunAndMoon.dayCycle.ResetCustomLightColor();
		GameCamera.Instance.SetCameraAmbientLightColor(Color.white);
	}

	[ClientRpc]
	public void RpcSetShadow(bool value)
	{
		TopdownActor.SetActiveShadow(value);
	}

	/// <summary>
	/// If the server stops while players are still confined, it releases them here, since no
	/// coroutine is left to do it.
	/// </summary>
	public override void OnStopServer()
	{
		base.OnStopServer();
		if (darknessPlayerPrevent)
		{
			darknessPlayerPrevent = false;
			foreach (PlayerSpawner multiplayer in PlayerSpawner.MultiplayerList)
			{
				if ((bool)multiplayer && (bool)multiplayer.PlayerAvatar.TopdownRigidbody.preventPositionServer)
				{
					multiplayer.PlayerAvatar.TopdownRigidbody.preventPositionServer.ResetPreventPositionServerAuthority();
				}
			}
		}
	}

	/// <summary>
	/// Client-side teardown that restores camera and lighting whether or not darkness was running.
	/// </summary>
	public override void OnStopClient()
	{
		base.OnStopClient();
		if ((bool)darknessPlayerLightInstance)
		{
			Object.Destroy(darknessPlayerLightInstance);
			darknessPlayerLightInstance = null;
		}
		GameCamera.Instance.targetTracker.UnlockPosition();
		GameCamera.Instance.sunAndMoon.dayCycle.ResetCustomLightColor();
		GameCamera.Instance.SetCameraAmbientLightColor(Color.white);
	}

	/// <summary>
	/// Sequence: optional dash to the teleport point, become untargetable and invulnerable, confine
	/// players, darken clients, clear tentacles and bullets, run timed rounds of aimed lines, fire
	/// a final volley with a center bullet, snap back, restore clients, release players, and
	/// finally become vulnerable again. phaseStartMode skips the dash and waits 3 s instead of 1.5
	/// s before the rounds.
	/// </summary>
	private IEnumerator Darkness(bool phaseStartMode = false)
	{
		CurrentAction = Unit_Askard.EAction.Darkness;
		if (bloodyRainCoroutine != null)
		{
			StopCoroutine(bloodyRainCoroutine);
			bloodyRainCoroutine = null;
		}
		if ((bool)curGlitchTentacle)
		{
			curGlitchTentacle.Hide();
		}
		// The dash is cut off after 0.75 s, so a blocked path can't stall the pattern.
		if (!phaseStartMode)
		{
			StartFastMove(darknessTeleportPoint);
			float dashElapsed = 0f;
			while (IsMoving)
			{
				dashElapsed += Time.deltaTime;
				if (dashElapsed > 0.75f)
				{
					ForceEndFastMove();
					break;
				}
				yield return null;
			}
		}
		// Matched by the increment at the end of this coroutine.
		canBeTarget--;
		Vector2 toLookingPosition = (Vector2)base.CurrentLookingPosition - (Vector2)base.transform.position;
		RpcSetDir(Mathf.Sign(toLookingPosition.x));
		// Confinement box around the teleport point. With the point at (0,0), x runs from -10 to
		// 10 and y from -7.625 to 3.625.
		float top = darknessTeleportPoint.y + 3.625f;
		float bottom = darknessTeleportPoint.y - 7.625f;
		float right = darknessTeleportPoint.x + 10f;
		float left = darknessTeleportPoint.x - 10f;
		// Confines each player's server position to the box. The flag prevents a second
		// confinement while one is active.
		if (!darknessPlayerPrevent)
		{
			darknessPlayerPrevent = true;
			foreach (PlayerSpawner multiplayer in PlayerSpawner.MultiplayerList)
			{
				if ((bool)multiplayer && (bool)multiplayer.PlayerAvatar.TopdownRigidbody.preventPositionServer)
				{
					multiplayer.PlayerAvatar.TopdownRigidbody.preventPositionServer.PreventPositionServerAuthority(new Vector3(left, bottom), new Vector3(right, top));
				}
			}
		}
		// Invulnerable and untargetable for the whole sequence, until 2 s after the clients are
		// restored.
		StartInvulnerable();
		RpcStartDarkness();
		// Tentacles and bullets are cleared only after this 0.5 s, once the clients have started
		// the darkness visuals.
		yield return new WaitForSeconds(0.5f);
		foreach (AskardTentacle tentacle in tentacleList)
		{
			if (tentacle != null)
			{
				tentacle.BreakForce();
			}
		}
		tentacleList.Clear();
		DespawnAllBullet();
		isRuningDarknessAnimation = true;
		isHovering = false;
		RpcSetShadow(value: false);
		// phaseStartMode holds 3 s instead of 1.5 s before the first round.
		if (!phaseStartMode)
		{
			yield return new WaitForSeconds(1.5f);
		}
		else
		{
			yield return new WaitForSeconds(3f);
		}
		// The loop runs exactly once and scopes the round and volley variables.
		for (int patternCount = 0; patternCount < 1; patternCount++)
		{
			float roundElapsed = 0f;
			int randomDir;
			while (roundElapsed < darknessLineBulletTime)
			{
				// One edge is chosen per round and shared by every player's line in that round.
				randomDir = Random.Range(0, 4);
				foreach (PlayerSpawner multiplayer in PlayerSpawner.MultiplayerList)
				{
					if (!multiplayer)
					{
						continue;
					}
					// Aims near each player with up to one unit of random jitter, then clamps into
					// the box so the line starts on the box edge.
					Vector3 aimPos = multiplayer.transform.position + (Vector3)Random.insideUnitCircle * Random.Range(0f, 1f);
					aimPos.x = Mathf.Clamp(aimPos.x, left, right);
					aimPos.y = Mathf.Clamp(aimPos.y, bottom, top);
					Vector3 lineStartPos = aimPos;
					float lineAngle = 0f;
					// Edge 0 is the bottom (angle 0), 1 the left (-90), 2 the top (180) and 3 the
					// right (90). Only one coordinate moves to the edge, so the line runs through
					// the aim point.
					switch (randomDir)
					{
					case 0:
						lineStartPos.y = bottom;
						lineAngle = 0f;
						break;
					case 1:
						lineStartPos.x = left;
						lineAngle = -90f;
						break;
					case 2:
						lineStartPos.y = top;
						lineAngle = 180f;
						break;
					case 3:
						lineStartPos.x = right;
						lineAngle = 90f;
						break;
					}
					AskardDarknessLaser askardDarknessLaser = Object.Instantiate(darknessLaserPrefab, lineStartPos, Quaternion.identity);
					askardDarknessLaser.Initialize(this, darknessLaserDamage, lineAngle, 0.4f);
					// Passing the player's object makes that player's connection the owner of the
					// line aimed at them.
					NetworkServer.Spawn(askardDarknessLaser.gameObject, multiplayer.gameObject);
				}
				// The gap shrinks linearly from 1.25 s to 0.45 s until 85% of
				// darknessLineBulletTime. With 5 s, rounds fall at about 0, 1.25, 2.27, 3.09,
				// 3.76, 4.30 and 4.75 s: seven rounds.
				float elapsedRatio = roundElapsed / darknessLineBulletTime;
				float roundGap = Mathf.Lerp(1.25f, 0.45f, Mathf.Clamp(elapsedRatio / 0.85f, 0f, 1f));
				roundElapsed += roundGap;
				yield return new WaitForSeconds(roundGap);
			}
			yield return new WaitForSeconds(1f);
			// The final volley comes from one random edge. The left and right centers sit 2 units
			// below the teleport point's y.
			int lastDir = Random.Range(0, 4);
			Vector3 lineCenterPos = Vector3.zero;
			switch (lastDir)
			{
			case 0:
				lineCenterPos = new Vector3(darknessTeleportPoint.x, bottom);
				break;
			case 1:
				lineCenterPos = new Vector3(left, darknessTeleportPoint.y - 2f);
				break;
			case 2:
				lineCenterPos = new Vector3(darknessTeleportPoint.x, top);
				break;
			case 3:
				lineCenterPos = new Vector3(right, darknessTeleportPoint.y - 2f);
				break;
			}
			// Four pairs, outermost first (pairIndex 3 down to 0), one line on each side of the
			// center per pair. The last Initialize argument grows by lastLineDelay per pairIndex,
			// exactly as the spawn time shrinks, so spawn time plus that value is 1.6 s for every
			// pair with the defaults.
			int i = 4;
			for (int pairIndex = i - 1; pairIndex >= 0; pairIndex--)
			{
				// sideSign takes 1, then -1, mirroring each pair across the center.
				for (int sideSign = 1; sideSign >= -1; sideSign -= 2)
				{
					Vector3 edgeAxis = Vector3.zero;
					float lastLineAngle = 0f;
					switch (lastDir)
					{
					case 0:
						edgeAxis = Vector3.right;
						lastLineAngle = 0f;
						break;
					case 2:
						edgeAxis = Vector3.right;
						lastLineAngle = 180f;
						break;
					case 1:
						edgeAxis = Vector3.up;
						lastLineAngle = -90f;
						break;
					case 3:
						edgeAxis = Vector3.up;
						lastLineAngle = 90f;
						break;
					}
					// Each pair of lines sits symmetrically at ±(pairIndex * lastLineDistance +
					// lastLineCenterArea) from the center, along the edge, and leaves a gap of 2 *
					// lastLineCenterArea in the middle. With the defaults 1.5 / 1.5, the offsets
					// are 1.5, 3, 4.5 and 6.
					Vector3 lastLinePos = lineCenterPos + (edgeAxis * pairIndex * lastLineDistance + edgeAxis * lastLineCenterArea) * sideSign;
					AskardDarknessLaser askardDarknessLaser = Object.Instantiate(darknessLaserPrefab_AllPlayer, lastLinePos, Quaternion.identity);
					askardDarknessLaser.Initialize(this, darknessLaserDamage, lastLineAngle, lastLineDelay * pairIndex + 1f);
					NetworkServer.Spawn(askardDarknessLaser.gameObject);
				}
				// This wait spaces out the pairs. It is the same lastLineDelay used in each pair's
				// last Initialize argument.
				yield return new WaitForSeconds(lastLineDelay);
			}
			yield return new WaitForSeconds(0.5f);
			// Pushes the center one unit outward past the chosen edge before the center bullet is
			// fired.
			switch (lastDir)
			{
			case 0:
				lineCenterPos += Vector3.down;
				break;
			case 1:
				lineCenterPos += Vector3.left;
				break;
			case 2:
				lineCenterPos += Vector3.up;
				break;
			case 3:
				lineCenterPos += Vector3.right;
				break;
			}
			// -90 * lastDir gives 0, -90, -180 and -270, the same headings as lastLineAngle for
			// each edge (-180 is 180, and -270 is 90). The center bullet travels with the final
			// lines, down the gap between the innermost pair.
			Bullet.Pool.Spawn(darknessCenterBulletPrefab, lineCenterPos, false, EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage() * darknessCenterBulletDamage, 75, 8.5f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack), 0f, lineCenterPos, lineCenterPos + BratavexUtility.GetVector3FromAngle(-90f * lastDir) * 5f);
		}
		// Snaps the boss back to the teleport point before the clients are restored.
		ReqSetPosition(darknessTeleportPoint, true);
		yield return new WaitForSeconds(3f);
		// Clients are restored first. Players are released right after, and the boss stays
		// invulnerable for 2 s more.
		RpcOnEndDarkness();
		if (darknessPlayerPrevent)
		{
			foreach (PlayerSpawner multiplayer in PlayerSpawner.MultiplayerList)
			{
				if ((bool)multiplayer && (bool)multiplayer.PlayerAvatar.TopdownRigidbody.preventPositionServer)
				{
					multiplayer.PlayerAvatar.TopdownRigidbody.preventPositionServer.ResetPreventPositionServerAuthority();
				}
			}
			darknessPlayerPrevent = false;
		}
		yield return new WaitForSeconds(2f);
		StopInvulnerable();
		canBeTarget++;
		RpcSetShadow(value: true);
		if ((bool)curGlitchTentacle)
		{
			curGlitchTentacle.Show();
		}
		isRuningDarknessAnimation = false;
		isHovering = true;
		CurrentAction = Unit_Askard.EAction.None;
	}

	/// <summary>
	/// Sets the rectangle that remain candidates must fall inside. Before it is called, both
	/// corners are (0,0).
	/// </summary>
	public void SetTentacleRemainArea(Vector2 lb, Vector2 rt)
	{
		remainArea_lb = lb;
		remainArea_rt = rt;
	}

	/// <summary>
	/// Destructive on its argument: out-of-area points, points within noRemainTentacleRadius of the
	/// boss and points within 2 units of the glitch tentacle are removed, then up to remainCount
	/// random survivors are flagged and removed. Callers pass a copy, so their own list keeps every
	/// point, and because the entries are shared references, SetRemain also flags the object that
	/// is later queued.
	/// </summary>
	private void PickRemainTentacle(List<TentaclePointData> tentacleList, int remainCount)
	{
		int i = 0;
		while (i < tentacleList.Count)
		{
			TentaclePointData tentaclePointData = tentacleList[i];
			// Points exactly on the rectangle's edges count as inside.
			if (remainArea_lb.x > tentaclePointData.point.x || remainArea_lb.y > tentaclePointData.point.y || remainArea_rt.x < tentaclePointData.point.x || remainArea_rt.y < tentaclePointData.point.y)
			{
				tentacleList.RemoveAt(i);
				continue;
			}
			// i only advances when nothing was removed, since a removal shifts the next point into
			// slot i.
			bool keepPoint = true;
			Vector2 offsetFromBoss = tentaclePointData.point - base.transform.position;
			if (offsetFromBoss.magnitude < noRemainTentacleRadius)
			{
				tentacleList.RemoveAt(i);
				keepPoint = false;
			}
			if (keepPoint && HasGlitchTentacle && ((Vector2)(curGlitchTentacle.transform.position - tentaclePointData.point)).magnitude < 2f)
			{
				tentacleList.RemoveAt(i);
				keepPoint = false;
			}
			if (keepPoint)
			{
				i++;
			}
		}
		// Each picked point is removed, so no point is flagged twice. If fewer candidates survive
		// than remainCount, fewer are flagged.
		for (int j = 0; j < remainCount && tentacleList.Count > 0; j++)
		{
			TentaclePointData pickedPoint = tentacleList.GetRandom();
			pickedPoint.SetRemain();
			tentacleList.Remove(pickedPoint);
		}
	}

	/// <summary>
	/// Warning effect at a tentacle point, sent by Update as each queued point becomes due.
	/// </summary>
	[ClientRpc]
	public void RpcCreateTentacleFx(Vector3 pos)
	{
		SpriteFx.Pool.Spawn(tentacleWarningFxPrefab, pos);
	}

	/// <summary>
	/// Stores the target for arm aiming and runs the point pattern in the pattern slot.
	/// </summary>
	public void StartTentacle_Point(Transform target)
	{
		if (isServer)
		{
			currentTarget = target;
			currentPatternCoroutine = StartCoroutine(TentaclePointCoroutine());
		}
	}

	/// <summary>
	/// Three cycles of: face the target, ready animation, dash to the clamped looking position at
	/// speed 150 with no wind-up (cut off after 1 s), attack animation, then radiating tentacle
	/// arms from the boss. Only the second cycle leaves a persistent tentacle.
	/// </summary>
	public IEnumerator TentaclePointCoroutine()
	{
		CurrentAction = Unit_Askard.EAction.Tentacle_Point;
		// Every phase gives 3, so the cycle count doesn't depend on phase.
		int attackCount = currentPhase switch
		{
			0 => 3, 
			1 => 3, 
			_ => 3, 
		};
		int count = 0;
		while (count < attackCount)
		{
			if (count != 0)
			{
				yield return new WaitForSeconds(tentaclePointMoveDelay);
			}
			// Faces the target by the sign of its x offset each cycle, before the ready animation.
			Vector2 toLookingPosition = (Vector2)base.CurrentLookingPosition - (Vector2)base.transform.position;
			RpcSetDir(Mathf.Sign(toLookingPosition.x));
			RpcSetAnimationTrigger(0);
			bool isReady = false;
			// Waits for AttackReadyEndAnimation. If the animation never reaches that event, this
			// loop keeps yielding.
			onPatternReady = delegate
			{
				isReady = true;
			};
			while (!isReady)
			{
				yield return null;
			}
			RpcSetAnimationTrigger(1);
			if (count == 0)
			{
				selectedAttackFxPrefab = attackPointFxPrefab;
				yield return new WaitForSeconds(0.5f);
			}
			else
			{
				selectedAttackFxPrefab = attackPointCycleFxPrefab;
				yield return new WaitForSeconds(0.25f);
			}
			// The dash target is the looking position clamped to ±11 x and ±5.5 y around
			// centerPoint.
			Vector2 movePoint = base.CurrentLookingPosition;
			movePoint.x = Mathf.Clamp(movePoint.x, centerPoint.x - 11f, centerPoint.x + 11f);
			movePoint.y = Mathf.Clamp(movePoint.y, centerPoint.y - 5.5f, centerPoint.y + 5.5f);
			StartFastMove(movePoint);
			// Must follow StartFastMove, because ChangeFastMoveInfo ignores calls when no move is
			// running.
			ChangeFastMoveInfo(150f, ignoreDelay: true);
			float moveTime = 0f;
			while (IsMoving)
			{
				moveTime += Time.deltaTime;
				if (moveTime > 1f)
				{
					ForceEndFastMove();
					break;
				}
				yield return null;
			}
			// Short pause after arrival, before the attack animation is sent.
			yield return new WaitForSeconds(tentaclePointAttackDelay);
			RpcSetAnimationTrigger(2);
			bool isStartAttack = false;
			onPatternAttack = delegate
			{
				isStartAttack = true;
				if (attackPointDoingFxPrefab != null)
				{
					RpcRemoveAttackFx();
					RpcCreateAttackPointDoingFx();
				}
			};
			while (!isStartAttack)
			{
				yield return null;
			}
			// remainCount is 1 only on the second cycle (count == 1) and 0 otherwise.
			CreateTentacle_Point(count == 1 ? 1 : 0);
			RpcPlayPointSoundEvent();
			count++;
		}
		yield return new WaitForSeconds(1f);
		CurrentAction = Unit_Askard.EAction.None;
		currentPatternCoroutine = null;
	}

	[ClientRpc]
	public void RpcCreateAttackPointDoingFx()
	{
		SpriteFx doingFx = SpriteFx.Pool.Spawn(attackPointDoingFxPrefab, base.transform.position + Vector3.down * 0.0001f);
		doingFx.Direction = base.TopdownRigidbody.Direction;
	}

	[ClientRpc]
	public void RpcPlayPointSoundEvent()
	{
		point_SoundEvent.Play();
	}

	/// <summary>
	/// Grows straight arms of points outward from the boss and queues them with delays that rise
	/// 0.05 s per step, so each arm extends over time. Arms point at the target, or at 0° or 45°
	/// when there is none. A tile hit stops the rest of that arm.
	/// </summary>
	public void CreateTentacle_Point(int remainCount)
	{
		// 0 or 1, giving a fallback base angle of 0° or 45°.
		int startAngleIndex = Random.Range(0, 2);
		int stepCount = currentPhase switch
		{
			0 => 8, 
			1 => 15, 
			_ => 15, 
		};
		List<Vector3> origins = new List<Vector3>();
		List<TentaclePointData> tentaclePoints = new List<TentaclePointData>();
		Dictionary<int, Vector3> armTips = new Dictionary<int, Vector3>();
		Dictionary<int, bool> armBlocked = new Dictionary<int, bool>();
		origins.Add(base.transform.position);
		// Replaced by the direction to currentTarget whenever a target is set.
		float baseAngle = 45 * startAngleIndex;
		if (currentTarget != null)
		{
			baseAngle = BratavexUtility.GetAngle(currentTarget.position - base.transform.position);
		}
		// Four arms 90° apart normally, six arms 60° apart in hard mode.
		int armCount = 4;
		float armAngleStep = 90f;
		if (HardPatternActivated)
		{
			armCount = 6;
			armAngleStep = 60f;
		}
		// origins only holds the boss position here, so this loop runs once.
		foreach (Vector3 origin in origins)
		{
			for (int i = 0; i < armCount; i++)
			{
				if (!armBlocked.ContainsKey(i))
				{
					armBlocked.Add(i, value: false);
				}
				if (!armTips.ContainsKey(i))
				{
					armTips.Add(i, origin);
				}
				float wobbleAngle = 0f;
				float armAngle = (float)i * armAngleStep;
				// Phase 0 uses 8 steps per arm, other phases 15.
				for (int j = 0; j < stepCount; j++)
				{
					if (armBlocked[i])
					{
						break;
					}
					// The first step uses a wobble of 0 because the wobble is only raised after
					// this line.
					Vector3 stepDirection = BratavexUtility.GetVector3FromAngle(baseAngle + armAngle + Random.Range(0f - wobbleAngle, wobbleAngle));
					Vector3 tentaclePos = armTips[i] + stepDirection * tentaclePointDistance;
					// The first point is pulled back half a step. With 1.5 spacing, points sit at
					// 0.75, 2.25, 3.75 and so on from the origin.
					if (j == 0)
					{
						tentaclePos -= stepDirection * (tentaclePointDistance * 0.5f);
					}
					bool isClear = true;
					// A 0.1 radius probe. Any collider that CombatManager counts as a tile blocks
					// this point and every later step of the arm.
					int hitCount = BratavexPhysics2D.OverlapCircle(tentaclePos, 0.1f, hits, CombatManager.TileLayerMask);
					for (int k = 0; k < hitCount; k++)
					{
						if (CombatManager.Instance.IsTile(hits[k].transform.gameObject))
						{
							isClear = false;
							armBlocked[i] = true;
							break;
						}
					}
					// With tentaclePointRandomAngle 5, the wobble grows by 0.5° per step in phase
					// 0 and by 1° in later phases, capped at 5°.
					wobbleAngle += currentPhase switch
					{
						0 => tentaclePointRandomAngle / 10f, 
						1 => tentaclePointRandomAngle / 5f, 
						_ => tentaclePointRandomAngle / 5f, 
					};
					if (wobbleAngle >= tentaclePointRandomAngle)
					{
						wobbleAngle = tentaclePointRandomAngle;
					}
					if (isClear)
					{
						// The delay is j * 0.05, so the 8th point of a phase-0 arm appears 0.35 s
						// after the first.
						TentaclePointData pointData = new TentaclePointData(tentaclePos, (float)j * 0.05f);
						tentaclePoints.Add(pointData);
						armTips[i] = tentaclePos;
					}
				}
			}
		}
		// A copy is passed, so PickRemainTentacle's removals don't drop points from the queue.
		if (remainCount > 0)
		{
			List<TentaclePointData> remainCandidates = new List<TentaclePointData>(tentaclePoints.ToArray());
			PickRemainTentacle(remainCandidates, remainCount);
		}
		tentaclePointDataList.AddRange(tentaclePoints);
	}

	/// <summary>
	/// Stores the target and runs the line pattern in the pattern slot.
	/// </summary>
	public void StartTentacle_Line(Transform target)
	{
		if (isServer)
		{
			currentTarget = target;
			currentPatternCoroutine = StartCoroutine(TentacleLineCoroutine());
		}
	}

	/// <summary>
	/// Three tentacle lanes along a wobbly path toward the looking position. Even counts go through
	/// the ready animation first, and odd counts use the second-attack animation directly without
	/// waiting for ready. Only the second lane leaves one persistent tentacle.
	/// </summary>
	public IEnumerator TentacleLineCoroutine()
	{
		CurrentAction = Unit_Askard.EAction.Tentacle_Line;
		int lineCount = currentPhase switch
		{
			0 => 3, 
			1 => 3, 
			_ => 3, 
		};
		int count = 0;
		while (count < lineCount)
		{
			if (count != 0)
			{
				yield return new WaitForSeconds(tentacleLineDelay);
			}
			Vector2 toLookingPosition = (Vector2)base.CurrentLookingPosition - (Vector2)base.transform.position;
			RpcSetDir(Mathf.Sign(toLookingPosition.x));
			// count 0 and 2 wait for the ready handshake. count 1 skips it.
			if (count % 2 == 0)
			{
				RpcSetAnimationTrigger(0);
				bool isReady = false;
				onPatternReady = delegate
				{
					isReady = true;
				};
				while (!isReady)
				{
					yield return null;
				}
				RpcSetAnimationTrigger(3);
				selectedAttackFxPrefab = attackFxPrefab;
			}
			else
			{
				// The second-attack trigger is sent without a ready step, and only the attack
				// handshake is waited on.
				RpcSetAnimationTrigger(4);
				selectedAttackFxPrefab = secondAttackFxPrefab;
			}
			bool isStartAttack = false;
			onPatternAttack = delegate
			{
				isStartAttack = true;
			};
			while (!isStartAttack)
			{
				yield return null;
			}
			Vector3 position = base.transform.position;
			float pathAngle = BratavexUtility.GetAngleFromVector(((Vector2)base.CurrentLookingPosition - (Vector2)position).normalized);
			List<Vector3> pathPoints = new List<Vector3>();
			float wobbleAngle = 0f;
			// Walks up to 20 steps of tentacleLineMoveLength from the boss. The wobble grows by
			// RandomAngle/15 in phase 0 and /10 otherwise, up to the cap, and the path stops
			// before the first step that lands on a tile.
			for (int i = 0; i < 20; i++)
			{
				bool hitTile = false;
				position += BratavexUtility.GetVector3FromAngle(pathAngle + Random.Range(0f - wobbleAngle, wobbleAngle)) * tentacleLineMoveLength;
				int hitCount = BratavexPhysics2D.OverlapCircle(position, 0.1f, hits, CombatManager.TileLayerMask);
				for (int j = 0; j < hitCount; j++)
				{
					if (CombatManager.Instance.IsTile(hits[j].transform.gameObject))
					{
						hitTile = true;
						break;
					}
				}
				wobbleAngle += currentPhase switch
				{
					0 => tentaclePointRandomAngle / 15f, 
					1 => tentaclePointRandomAngle / 10f, 
					_ => tentaclePointRandomAngle / 10f, 
				};
				if (wobbleAngle >= tentaclePointRandomAngle)
				{
					wobbleAngle = tentaclePointRandomAngle;
				}
				if (hitTile)
				{
					break;
				}
				pathPoints.Add(position);
			}
			List<TentaclePointData> tentaclePoints = new List<TentaclePointData>();
			// 0.75 * 1.35 = 1.0125 units from the path at step 1, plus 0.1 per step, so the lanes
			// widen with distance.
			float sideDistance = tentacleLineDistance;
			sideDistance *= 1.35f;
			Vector3 prevPathPoint = base.transform.position;
			int stepNumber = 0;
			foreach (Vector3 pathPoint in pathPoints)
			{
				stepNumber++;
				// Each point's heading is taken from the previous path point, starting at the
				// boss, so side tentacles follow the path's bends.
				pathAngle = BratavexUtility.GetAngle(pathPoint - prevPathPoint);
				// k = -90 and +90 place tentacles on both sides. k = 0 adds one on the path at
				// half the side distance, but only from phase 1 on.
				for (int k = -90; k <= 90; k += 90)
				{
					if (currentPhase == 0 && k == 0)
					{
						continue;
					}
					// Side points use the widening offset. The center point uses sideDistance *
					// 0.5.
					Vector3 tentaclePos = pathPoint + BratavexUtility.GetVector3FromAngle(pathAngle + (float)k) * ((k != 0) ? (sideDistance + 0.1f * (float)stepNumber) : (sideDistance * 0.5f));
					bool isClear = true;
					int hitCount = BratavexPhysics2D.OverlapCircle(tentaclePos, 0.25f, hits, CombatManager.TileLayerMask);
					for (int l = 0; l < hitCount; l++)
					{
						if (CombatManager.Instance.IsTile(hits[l].transform.gameObject))
						{
							isClear = false;
							break;
						}
					}
					if (isClear)
					{
						// The delay is 0.2 s per path index with the default, so the lane advances
						// about 1.5 / 0.2 = 7.5 units per second.
						TentaclePointData tentaclePointData = new TentaclePointData(tentaclePos, tentacleLineMoveDelay * (float)pathPoints.IndexOf(pathPoint));
						tentaclePoints.Add(tentaclePointData);
					}
				}
				prevPathPoint = pathPoint;
			}
			if (tentaclePoints.Count > 0)
			{
				// Only the second lane (count == 1) picks one remain tentacle, from a copy of its
				// points.
				if (count == 1)
				{
					List<TentaclePointData> remainCandidates = new List<TentaclePointData>(tentaclePoints.ToArray());
					PickRemainTentacle(remainCandidates, 1);
				}
				tentaclePointDataList.AddRange(tentaclePoints);
			}
			RpcPlayLineSoundEventOnPatternChap2();
			count++;
		}
		yield return new WaitForSeconds(0.5f);
		CurrentAction = Unit_Askard.EAction.None;
		currentPatternCoroutine = null;
	}

	[ClientRpc]
	public void RpcPlayLineSoundEventOnPatternChap2()
	{
		Line_SoundEvent.Play();
	}

	/// <summary>
	/// Each call appends one orientation of lines: the first call becomes dir 0, the next dir 1.
	/// Even-index lines go to wave set A and odd-index lines to set B, while fill uses every line.
	/// </summary>
	public void SetTentacleLine(Transform[] lines)
	{
		List<Transform> allLines = new List<Transform>();
		allLines.AddRange(lines);
		List<Transform> linesA = new List<Transform>();
		List<Transform> linesB = new List<Transform>();
		for (int i = 0; i < lines.Length; i++)
		{
			if (i % 2 == 0)
			{
				linesA.Add(lines[i]);
			}
			else
			{
				linesB.Add(lines[i]);
			}
		}
		tentacleWaveLines_A.Add(linesA);
		tentacleWaveLines_B.Add(linesB);
		tentacleFillLines.Add(allLines);
	}

	public void StartTentacle_Fill(Transform target)
	{
		if (isServer)
		{
			currentTarget = target;
			currentPatternCoroutine = StartCoroutine(TentacleFillCoroutine());
		}
	}

	/// <summary>
	/// After the ready and attack handshakes, fires several fills, each covering every other line
	/// of one orientation, spaced by tentacleFillDelay. In phase 0 the orientation stays fixed and
	/// alternate fills cover the other half of the lines. From phase 1, fills alternate orientation
	/// and always include the line nearest the target.
	/// </summary>
	private IEnumerator TentacleFillCoroutine()
	{
		CurrentAction = Unit_Askard.EAction.Tentacle_Fill;
		Vector2 toLookingPosition = (Vector2)base.CurrentLookingPosition - (Vector2)base.transform.position;
		RpcSetDir(Mathf.Sign(toLookingPosition.x));
		RpcSetAnimationTrigger(0);
		bool isReady = false;
		onPatternReady = delegate
		{
			isReady = true;
		};
		while (!isReady)
		{
			yield return new WaitForEndOfFrame();
		}
		yield return new WaitForSeconds(0.5f);
		RpcSetAnimationTrigger(3);
		selectedAttackFxPrefab = attackFxPrefab;
		bool isStartAttack = false;
		onPatternAttack = delegate
		{
			isStartAttack = true;
		};
		while (!isStartAttack)
		{
			yield return new WaitForEndOfFrame();
		}
		// dir picks the line orientation (index into tentacleFillLines), and startLineIndex picks
		// the even or odd half.
		int dir = Random.Range(0, 2);
		int startLineIndex = Random.Range(0, 2);
		// Chooses which fill leaves a persistent tentacle: 0 or 1 in phase 0 (of 3 fills), 0 to 2
		// in phase 1 (of 4), so the last fill in phase 1 never leaves one.
		int remainChance = Random.Range(0, currentPhase + 2);
		int lineCount = currentPhase switch
		{
			0 => 3, 
			1 => 4, 
			_ => 4, 
		};
		for (int count = 0; count < lineCount; count++)
		{
			if (count != 0)
			{
				yield return new WaitForSeconds(tentacleFillDelay);
			}
			// From phase 1, finds the line closest to the looking position along the axis the
			// lines are spaced on (x for dir 0, y for dir 1). Its index parity becomes
			// startLineIndex, so that line is in this fill.
			if (currentPhase >= 1)
			{
				int nearestLineIndex = -1;
				for (int i = 0; i < tentacleFillLines[dir].Count; i++)
				{
					if (nearestLineIndex == -1)
					{
						nearestLineIndex = i;
						continue;
					}
					Vector3 toNearestLine = tentacleFillLines[dir][nearestLineIndex].position - (Vector3)base.CurrentLookingPosition;
					Vector3 toLine = tentacleFillLines[dir][i].position - (Vector3)base.CurrentLookingPosition;
					if (dir == 0)
					{
						if (Mathf.Abs(toNearestLine.x) > Mathf.Abs(toLine.x))
						{
							nearestLineIndex = i;
						}
					}
					else if (Mathf.Abs(toNearestLine.y) > Mathf.Abs(toLine.y))
					{
						nearestLineIndex = i;
					}
				}
				startLineIndex = nearestLineIndex % 2;
			}
			// Stops the fill if the action changed while it was waiting.
			if (CurrentAction != Unit_Askard.EAction.Tentacle_Fill)
			{
				yield break;
			}
			List<TentaclePointData> tentaclePoints = new List<TentaclePointData>();
			// Every second line from startLineIndex, so one fill covers half of the lines.
			for (int j = startLineIndex; j < tentacleFillLines[dir].Count; j += 2)
			{
				Vector3 lineStart = ((dir != 0) ? (tentacleFillLines[dir][j].position + Vector3.right * tentacleAreaRight) : (tentacleFillLines[dir][j].position + Vector3.up * tentacleAreaTop));
				Vector3 lineEnd = ((dir != 0) ? (tentacleFillLines[dir][j].position + Vector3.left * tentacleAreaLeft) : (tentacleFillLines[dir][j].position + Vector3.down * tentacleAreaBottom));
				int tentacleCount = ((dir == 0) ? tentacleCountFillLine : tentacleCountFillLine_H);
				float sliceFraction = 1f / (float)tentacleCount;
				for (int k = 0; k < tentacleCount; k++)
				{
					// Points sit at the centers of equal slices. With 7 tentacles, the fractions
					// are 1/14, 3/14, up to 13/14, so the line ends themselves get no point.
					Vector3 slicePos = Vector3.Lerp(lineStart, lineEnd, sliceFraction * 0.5f + sliceFraction * (float)k);
					Vector3 offsetAxis = ((dir != 0) ? Vector3.up : Vector3.right);
					// A delay of 0 makes these points due at the next server Update check, so the
					// whole fill appears together.
					TentaclePointData pointData = new TentaclePointData(slicePos + offsetAxis * Random.Range(0f - tentacleOffset, tentacleOffset), 0f);
					tentaclePoints.Add(pointData);
				}
			}
			// Only the fill whose index equals remainChance picks one remain point.
			if (count == remainChance)
			{
				List<TentaclePointData> remainCandidates = new List<TentaclePointData>(tentaclePoints.ToArray());
				PickRemainTentacle(remainCandidates, 1);
			}
			tentaclePointDataList.AddRange(tentaclePoints);
			RpcPlayFillSoundEvent();
			// Phase 1+ switches orientation each fill. Phase 0 keeps the orientation and flips to
			// the other half of the lines.
			if (currentPhase >= 1)
			{
				dir++;
				dir %= 2;
			}
			else
			{
				startLineIndex++;
				startLineIndex %= 2;
			}
		}
		yield return new WaitForSeconds(0.5f);
		CurrentAction = Unit_Askard.EAction.None;
		currentPatternCoroutine = null;
	}

	[ClientRpc]
	public void RpcPlayFillSoundEvent()
	{
		fill_SoundEvent.Play();
	}

	public void StartTentacle_Wave(Transform target)
	{
		if (isServer)
		{
			currentTarget = target;
			currentPatternCoroutine = StartCoroutine(CreateTentacleWave());
		}
	}

	/// <summary>
	/// After the ready and attack handshakes, sweeps across one half of one orientation's lines,
	/// one line every tentacleWaveDelay. The next pass uses the other half in the opposite
	/// direction after 0.75 s. The orientation is fixed for the whole pattern.
	/// </summary>
	private IEnumerator CreateTentacleWave()
	{
		CurrentAction = Unit_Askard.EAction.Tentacle_Wave;
		Vector2 toLookingPosition = (Vector2)base.CurrentLookingPosition - (Vector2)base.transform.position;
		RpcSetDir(Mathf.Sign(toLookingPosition.x));
		RpcSetAnimationTrigger(0);
		bool isReady = false;
		onPatternReady = delegate
		{
			isReady = true;
		};
		while (!isReady)
		{
			yield return new WaitForEndOfFrame();
		}
		yield return new WaitForSeconds(0.5f);
		RpcSetAnimationTrigger(3);
		selectedAttackFxPrefab = attackFxPrefab;
		bool isStartAttack = false;
		onPatternAttack = delegate
		{
			isStartAttack = true;
		};
		while (!isStartAttack)
		{
			yield return new WaitForEndOfFrame();
		}
		savedTargetPosition = base.CurrentLookingPosition;
		int dir = Random.Range(0, 2);
		int startLineIndex = Random.Range(0, 2);
		// +1 sweeps lines from first to last, and -1 from last to first. It flips after every
		// pass.
		int startWaveDir = ((Random.Range(0, 2) == 0) ? 1 : (-1));
		// Same remain selection as the fill pattern: a random pass in [0, currentPhase + 1].
		int remainChance = Random.Range(0, currentPhase + 2);
		int lineCount = currentPhase switch
		{
			0 => 3, 
			1 => 4, 
			_ => 4, 
		};
		for (int count = 0; count < lineCount; count++)
		{
			if (count != 0)
			{
				yield return new WaitForSeconds(0.75f);
			}
			if (CurrentAction != Unit_Askard.EAction.Tentacle_Wave)
			{
				yield break;
			}
			// startLineIndex 0 uses the even-index lines (set A) and 1 the odd-index lines (set
			// B).
			List<Transform> pickedLine = ((startLineIndex != 0) ? tentacleWaveLines_B[dir] : tentacleWaveLines_A[dir]);
			// Within the remain pass, only the line at this random index picks the remain
			// tentacle.
			int checkRemainLineIdx = Random.Range(0, pickedLine.Count);
			int k = ((startWaveDir > 0) ? 0 : (pickedLine.Count - 1));
			// k walks forward while startWaveDir is +1 and backward otherwise, ending once it
			// leaves the list's bounds.
			while ((startWaveDir > 0 && k < pickedLine.Count) || (startWaveDir <= 0 && k >= 0))
			{
				Vector3 lineStart = ((dir != 0) ? (pickedLine[k].position + Vector3.right * tentacleAreaRight) : (pickedLine[k].position + Vector3.up * tentacleAreaTop));
				Vector3 lineEnd = ((dir != 0) ? (pickedLine[k].position + Vector3.left * tentacleAreaLeft) : (pickedLine[k].position + Vector3.down * tentacleAreaBottom));
				List<TentaclePointData> tentaclePoints = new List<TentaclePointData>();
				int tentacleCount = ((dir == 0) ? tentacleCountWaveLine : tentacleCountWaveLine_H);
				float sliceFraction = 1f / (float)tentacleCount;
				for (int l = 0; l < tentacleCount; l++)
				{
					Vector3 slicePos = Vector3.Lerp(lineStart, lineEnd, sliceFraction * 0.5f + sliceFraction * (float)l);
					Vector3 offsetAxis = ((dir != 0) ? Vector3.up : Vector3.right);
					TentaclePointData pointData = new TentaclePointData(slicePos + offsetAxis * Random.Range(0f - tentacleOffset, tentacleOffset), 0f);
					tentaclePoints.Add(pointData);
				}
				// At most one line in the whole pattern leaves a persistent tentacle.
				if (count == remainChance && k == checkRemainLineIdx)
				{
					List<TentaclePointData> remainCandidates = new List<TentaclePointData>(tentaclePoints.ToArray());
					PickRemainTentacle(remainCandidates, 1);
				}
				tentaclePointDataList.AddRange(tentaclePoints);
				RpcPlayWaveSoundEvent();
				yield return new WaitForSeconds(tentacleWaveDelay);
				k += startWaveDir;
			}
			// Flips to the other half and reverses the sweep direction for the next pass.
			startLineIndex++;
			startLineIndex %= 2;
			startWaveDir *= -1;
		}
		yield return new WaitForSeconds(1f);
		CurrentAction = Unit_Askard.EAction.None;
		currentPatternCoroutine = null;
	}

	[ClientRpc]
	public void RpcPlayWaveSoundEvent()
	{
		wave_SoundEvent.Play();
	}

	public void StartTentacle_Glitch(Transform target, Vector3 centerPos)
	{
		if (isServer)
		{
			currentTarget = target;
			currentPatternCoroutine = StartCoroutine(TentacleGlitchCoroutine(centerPos));
		}
	}

	/// <summary>
	/// Builds four diagonal arms around centerPos, places a decoy at each arm's tip, dashes the
	/// boss just above the center, then after the ready and attack handshakes queues the arm points
	/// so they close inward. Once they have spawned, it leaves one glitch tentacle at the center.
	/// It reports itself as Tentacle_Point while running.
	/// </summary>
	public IEnumerator TentacleGlitchCoroutine(Vector3 centerPos)
	{
		// Tentacle_Point is shared with the point pattern, so CurrentAction doesn't tell the two
		// apart.
		CurrentAction = Unit_Askard.EAction.Tentacle_Point;
		RpcPlayGlitchEffect(1);
		int stepCount = 15;
		List<TentaclePointData> tentaclePoints = new List<TentaclePointData>();
		Dictionary<int, Vector3> armTips = new Dictionary<int, Vector3>();
		Dictionary<int, bool> armBlocked = new Dictionary<int, bool>();
		Dictionary<int, List<Vector3>> armPoints = new Dictionary<int, List<Vector3>>();
		float baseAngle = 45f;
		int maxArmPointCount = 0;
		// Arms at 45°, 135°, 225° and 315° from centerPos, 15 steps each. The wobble is the same
		// as in CreateTentacle_Point.
		for (int i = 0; i < 4; i++)
		{
			float wobbleAngle = 0f;
			float armAngle = (float)i * 90f;
			if (!armBlocked.ContainsKey(i))
			{
				armBlocked.Add(i, value: false);
			}
			if (!armTips.ContainsKey(i))
			{
				// Arms start 1.5 units out. The first step goes 1.5 further, minus a half step, so
				// the first point is 2.25 from the center.
				armTips.Add(i, centerPos + BratavexUtility.GetVector3FromAngle(baseAngle + armAngle) * 1.5f);
			}
			if (!armPoints.ContainsKey(i))
			{
				armPoints.Add(i, new List<Vector3>());
			}
			for (int j = 0; j < stepCount; j++)
			{
				if (armBlocked[i])
				{
					break;
				}
				Vector3 stepDirection = BratavexUtility.GetVector3FromAngle(baseAngle + armAngle + Random.Range(0f - wobbleAngle, wobbleAngle));
				Vector3 tentaclePos = armTips[i] + stepDirection * tentaclePointDistance;
				if (j == 0)
				{
					tentaclePos -= stepDirection * (tentaclePointDistance * 0.5f);
				}
				bool isClear = true;
				int hitCount = BratavexPhysics2D.OverlapCircle(tentaclePos, 0.1f, hits, CombatManager.TileLayerMask);
				for (int k = 0; k < hitCount; k++)
				{
					if (CombatManager.Instance.IsTile(hits[k].transform.gameObject))
					{
						isClear = false;
						armBlocked[i] = true;
						break;
					}
				}
				wobbleAngle += currentPhase switch
				{
					0 => tentaclePointRandomAngle / 10f, 
					1 => tentaclePointRandomAngle / 5f, 
					_ => tentaclePointRandomAngle / 5f, 
				};
				if (wobbleAngle >= tentaclePointRandomAngle)
				{
					wobbleAngle = tentaclePointRandomAngle;
				}
				if (isClear)
				{
					armPoints[i].Add(tentaclePos);
					armTips[i] = tentaclePos;
				}
			}
			// Longest arm length. It sets the reversed delays and the wait before the glitch
			// tentacle spawns.
			maxArmPointCount = Mathf.Max(maxArmPointCount, armPoints[i].Count);
		}
		// One decoy per arm, at its last clear point (or its start offset if the first step was
		// blocked), facing toward the center.
		foreach (KeyValuePair<int, Vector3> armTip in armTips)
		{
			AskardGlitchObject_Tentacle askardGlitchObject_Tentacle = Object.Instantiate(tentaclePatternGlitchPrefab, armTip.Value, Quaternion.identity);
			NetworkServer.Spawn(askardGlitchObject_Tentacle.gameObject);
			askardGlitchObject_Tentacle.SetDir(Mathf.Sign((centerPos - armTip.Value).x));
			tentacleGlitchs.Add(askardGlitchObject_Tentacle);
		}
		// Dash to 1.5 above the center at speed 150 with no wind-up. This wait has no timeout.
		StartFastMove(centerPos + Vector3.up * 1.5f);
		ChangeFastMoveInfo(150f, ignoreDelay: true);
		while (IsMoving)
		{
			yield return null;
		}
		Vector2 toLookingPosition = (Vector2)base.CurrentLookingPosition - (Vector2)base.transform.position;
		RpcSetDir(Mathf.Sign(toLookingPosition.x));
		RpcSetAnimationTrigger(0);
		foreach (AskardGlitchObject_Tentacle tentacleGlitch in tentacleGlitchs)
		{
			tentacleGlitch.PlayAttackReadyAnimation();
		}
		bool isReady = false;
		onPatternReady = delegate
		{
			isReady = true;
		};
		while (!isReady)
		{
			yield return null;
		}
		RpcSetAnimationTrigger(1);
		selectedAttackFxPrefab = attackPointFxPrefab;
		yield return new WaitForSeconds(0.5f);
		yield return new WaitForSeconds(tentaclePointAttackDelay);
		foreach (AskardGlitchObject_Tentacle tentacleGlitch in tentacleGlitchs)
		{
			tentacleGlitch.PlayAttackAnimation();
		}
		RpcSetAnimationTrigger(2);
		bool isStartAttack = false;
		onPatternAttack = delegate
		{
			isStartAttack = true;
			if (attackPointDoingFxPrefab != null)
			{
				RpcRemoveAttackFx();
				RpcCreateAttackPointDoingFx();
			}
		};
		while (!isStartAttack)
		{
			yield return null;
		}
		for (int m = 0; m < 4; m++)
		{
			for (int n = armPoints[m].Count - 1; n >= 0; n--)
			{
				// The order is reversed: outer points get the shortest delay, so the arms close in
				// toward the center. The innermost point appears maxArmPointCount * 0.05 s after the
				// outermost.
				TentaclePointData pointData = new TentaclePointData(armPoints[m][n], (float)maxArmPointCount * 0.05f - (float)n * 0.05f);
				tentaclePoints.Add(pointData);
			}
		}
		tentaclePointDataList.AddRange(tentaclePoints);
		RpcPlayPointSoundEvent();
		// The largest delay is maxArmPointCount * 0.05. Two more 0.05 steps are added, so with 15
		// points the wait is 0.85 s and every arm point is due first.
		yield return new WaitForSeconds(((float)maxArmPointCount + 2f) * 0.05f);
		// The glitch tentacle is parented like the persistent ones, with double the range damage
		// multiplier.
		AskardTentacle_Glitch glitch = Object.Instantiate(tentacleGlitchPrefab, centerPos, Quaternion.identity, base.transform.parent);
		NetworkServer.Spawn(glitch.gameObject);
		glitch.owner = this;
		glitch.SetDamage(RequestStandardDamage() * tentacleRangeDamage * 2f);
		curGlitchTentacle = glitch;
		// Persistent tentacles within 2 units of the center are broken so they don't overlap the
		// new glitch tentacle.
		foreach (AskardTentacle tentacle in tentacleList)
		{
			if (tentacle != null && (centerPos - tentacle.transform.position).magnitude < 2f)
			{
				tentacle.BreakForce();
			}
		}
		yield return new WaitForSeconds(1f);
		RpcPlayGlitchEffect(2);
		foreach (AskardGlitchObject_Tentacle tentacleGlitch in tentacleGlitchs)
		{
			tentacleGlitch.Destroy();
		}
		tentacleGlitchs.Clear();
		CurrentAction = Unit_Askard.EAction.None;
		currentPatternCoroutine = null;
	}

	/// <summary>
	/// Stores the target and runs the homing pattern. glitch adds a decoy and shifts the bullet
	/// ring beside the boss.
	/// </summary>
	public void StartHomingBullet(Transform target, Vector2 centerPos, bool glitch)
	{
		if (isServer)
		{
			currentTarget = target;
			currentPatternCoroutine = StartCoroutine(HomingBulletCoroutine(centerPos, glitch));
		}
	}

	/// <summary>
	/// Skipped on clients where CombatManager says this unit's warnings shouldn't show. It replaces
	/// any earlier set with five ellipses placed with the same formula the server uses for bullet
	/// spawns, so each warning marks a bullet's start.
	/// </summary>
	[ClientRpc]
	private void RpcCreateHomingAttackWarning(bool glitch, float dir)
	{
		if ((bool)CombatManager.Instance && !CombatManager.Instance.CheckAttackWarningVisible(this))
		{
			return;
		}
		if (homingWarningInstances.Count > 0)
		{
			for (int i = 0; i < homingWarningInstances.Count; i++)
			{
				homingWarningInstances[i].Despawn();
			}
			homingWarningInstances.Clear();
		}
		// Five warnings 72° apart, at radius 3, with y squashed to 75%.
		int warningCount = 5;
		for (int j = 0; j < warningCount; j++)
		{
			Vector3 ringDirection = BratavexUtility.GetVector3FromAngle(360f / warningCount * j);
			ringDirection.y *= 0.75f;
			Vector3 warningPos = base.transform.position + ringDirection * 3f;
			if (glitch)
			{
				warningPos = base.transform.position + Vector3.right * dir * 2.5f + Vector3.down * 0.75f + ringDirection * 3f;
			}
			homingWarningInstances.Add(AOEWarningFactory.CreateAoe_Ellipse(base.transform.position, warningPos + Vector3.down * 0.01f, AOEWarningFactory.HostileWarningColor, 0.5f, homingBulletWarningTime));
		}
	}

	/// <summary>
	/// Optional glitch setup (wait 1 s, face centerPos, place a decoy 5 units on that side facing
	/// back), then 1 s later the range animation and warnings. After the attack event, it fires the
	/// hard-mode inner ring and five staggered homing bullets, waits 2 s and removes decoys.
	/// </summary>
	private IEnumerator HomingBulletCoroutine(Vector2 centerPos, bool glitch)
	{
		CurrentAction = Unit_Askard.EAction.HomingBullet;
		if (!glitch)
		{
			Vector2 toLookingPosition = (Vector2)base.CurrentLookingPosition - (Vector2)base.transform.position;
			RpcSetDir(Mathf.Sign(toLookingPosition.x));
		}
		else
		{
			yield return new WaitForSeconds(1f);
			RpcPlayGlitchEffect(1);
			float facingDir = Mathf.Sign((centerPos - (Vector2)base.transform.position).x);
			RpcSetDir(facingDir);
			AskardGlitchObject_Tentacle askardGlitchObject_Tentacle = Object.Instantiate(tentaclePatternGlitchPrefab, base.transform.position + Vector3.right * facingDir * 5f, Quaternion.identity);
			NetworkServer.Spawn(askardGlitchObject_Tentacle.gameObject);
			askardGlitchObject_Tentacle.SetDir(0f - facingDir);
			tentacleGlitchs.Add(askardGlitchObject_Tentacle);
		}
		yield return new WaitForSeconds(1f);
		foreach (AskardGlitchObject_Tentacle tentacleGlitch in tentacleGlitchs)
		{
			tentacleGlitch.PlayRangeAttackAnimation();
		}
		RpcSetAnimationTrigger(5);
		selectedAttackFxPrefab = attackFxPrefab;
		bool isStartAttack = false;
		onPatternAttack = delegate
		{
			isStartAttack = true;
		};
		RpcCreateHomingAttackWarning(glitch, TopdownRigidbody.Direction);
		while (!isStartAttack)
		{
			yield return new WaitForEndOfFrame();
		}
		savedTargetPosition = base.CurrentLookingPosition;
		// Hard mode adds three bullets 120° apart at radius 1.2, fired together before the main
		// ring.
		if (HardPatternActivated)
		{
			for (int i = 0; i < 3; i++)
			{
				Vector3 ringDirection = BratavexUtility.GetVector3FromAngle(120 * i);
				ringDirection.y *= 0.75f;
				Vector3 spawnPos = base.transform.position + ringDirection * 1.2f;
				RpcOnCreateBulletFx(spawnPos);
				Bullet bullet = Bullet.Pool.Spawn(homingBulletPrefab, spawnPos + Vector3.down * 0.01f, false, EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage() * homingBulletDamage, 25, 5f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack), 0.6f, spawnPos, spawnPos + ringDirection * 3f);
				bullet.TurnOnHoming(true, null, 0.75f);
				createdHomingBulletList.Add(bullet);
			}
		}
		// Five bullets 0.05 s apart, at the same ring positions as the warnings.
		int bulletCount = 5;
		for (int j = 0; j < bulletCount; j++)
		{
			Vector3 ringDirection = BratavexUtility.GetVector3FromAngle(360f / (float)bulletCount * (float)j);
			ringDirection.y *= 0.75f;
			Vector3 spawnPos = base.transform.position + ringDirection * 3f;
			if (glitch)
			{
				spawnPos = base.transform.position + Vector3.right * base.TopdownRigidbody.Direction * 2.5f + Vector3.down * 0.75f + ringDirection * 3f;
			}
			RpcOnCreateBulletFx(spawnPos);
			GameObject prefab = homingBulletPrefab;
			if (glitch)
			{
				prefab = homingBulletGlitchPrefab;
			}
			// Glitch bullets use their own prefab and 1.25x damage.
			Bullet bullet = Bullet.Pool.Spawn(prefab, spawnPos + Vector3.down * 0.01f, false, EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage() * homingBulletDamage * (glitch ? 1.25f : 1f), 25, 5f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack), 0.6f, spawnPos, spawnPos + ringDirection * 3f);
			bullet.TurnOnHoming(true, null, Random.Range(1f, 2f));
			createdHomingBulletList.Add(bullet);
			yield return new WaitForSeconds(0.05f);
		}
		// A 2 s tail before the pattern ends, counted in frame time.
		float waitTimer = 0f;
		while (waitTimer < 2f)
		{
			waitTimer += Time.deltaTime;
			yield return new WaitForEndOfFrame();
		}
		// Decoys exist only in glitch mode, and are removed here with a glitch effect.
		if (glitch)
		{
			RpcPlayGlitchEffect(2);
			foreach (AskardGlitchObject_Tentacle tentacleGlitch in tentacleGlitchs)
			{
				tentacleGlitch.Destroy();
			}
			tentacleGlitchs.Clear();
		}
		CurrentAction = Unit_Askard.EAction.None;
		currentPatternCoroutine = null;
	}

	[ClientRpc]
	public void RpcOnCreateBulletFx(Vector3 createPos)
	{
		SpriteFx bulletCreateFx = SpriteFx.Pool.Spawn(bulletCreateFxPrefab, createPos);
		bulletCreateFx.SetBodyYPos(0.6f);
	}

	public void StartLaser(Transform target, bool glitch)
	{
		if (isServer)
		{
			currentTarget = target;
			currentPatternCoroutine = StartCoroutine(LaserCoroutine(glitch));
		}
	}

	/// <summary>
	/// Server wrapper: tells clients to add a warning for one laser point index.
	/// </summary>
	public void CreateLaserWarning(int idx)
	{
		if (isServer)
		{
			RpcCreateLaserWarning(idx);
		}
	}

	/// <summary>
	/// This int overload is the one CreateLaserWarning calls. Each warning is created at the camera
	/// observer and given its transform, then stored under idx so RpcFireLaserWarning can fire that
	/// index's warnings together.
	/// </summary>
	[ClientRpc]
	public void RpcCreateLaserWarning(int idx)
	{
		AskardLaserWarning askardLaserWarning = Object.Instantiate(laserWarningPrefab, GameCamera.Instance.Observer.transform.position, Quaternion.identity);
		askardLaserWarning.Initialize(GameCamera.Instance.Observer.transform, idx);
		if (laserWarnings.ContainsKey(idx))
		{
			laserWarnings[idx].Add(askardLaserWarning);
		}
		else
		{
			laserWarnings.Add(idx, new List<AskardLaserWarning> { askardLaserWarning });
		}
	}

	/// <summary>
	/// Arc warning at the laser ready point. It is rotated by startAngle, plus 90 when moveDir is
	/// 1, spans 2 * laserStartAngle (60° by default), uses 75% of the sweep acceleration, and turns
	/// clockwise unless moveDir is 1.
	/// </summary>
	[ClientRpc]
	public void RpcCreateLaserAreaWarning(float startAngle, int moveDir)
	{
		UI_AOEWarning_AskardLaser uI_AOEWarning_AskardLaser = UIManager.Pool.Spawn<UI_AOEWarning_AskardLaser>(laserReadyFxPoint.position);
		// The extra 90 applies only when moveDir is 1.
		uI_AOEWarning_AskardLaser.transform.localEulerAngles = new Vector3(0f, 0f, startAngle + ((moveDir == 1) ? 90 : 0));
		uI_AOEWarning_AskardLaser.SetAngle(laserStartAngle * 2f, laserMoveSpeedAngle * 0.75f);
		uI_AOEWarning_AskardLaser.SetColor(AOEWarningFactory.HostileWarningColor);
		uI_AOEWarning_AskardLaser.SetClockwise(moveDir != 1);
	}

	/// <summary>
	/// Server wrapper: fires and clears the client warnings stored for one laser point index.
	/// </summary>
	public void FireLaserWarning(int idx)
	{
		if (isServer)
		{
			RpcFireLaserWarning(idx);
		}
	}

	/// <summary>
	/// Fires every still-existing warning for idx, then empties that index's list so later warnings
	/// start fresh.
	/// </summary>
	[ClientRpc]
	public void RpcFireLaserWarning(int idx)
	{
		if (!laserWarnings.ContainsKey(idx))
		{
			return;
		}
		foreach (AskardLaserWarning warning in laserWarnings[idx])
		{
			if (warning != null)
			{
				warning.Fire();
			}
		}
		laserWarnings[idx].Clear();
	}

	/// <summary>
	/// Flies the boss through tiles to a random perch and becomes invulnerable. In glitch mode it
	/// places two decoy lasers that fire one second apart. It then locks the aim and sweeps one
	/// accelerating beam across the target, returns to defaultPosition, and lands.
	/// </summary>
	private IEnumerator LaserCoroutine(bool glitch)
	{
		laserGlitchs.Clear();
		CurrentAction = Unit_Askard.EAction.LaserBullet;
		// Works on a copy so laserPoints keeps its order, which IndexOf needs to produce indices
		// that match the clients' warning keys.
		List<Transform> copyedList = new List<Transform>(laserPoints);
		ArrayExtensions.Shuffle(copyedList);
		// The chosen point is removed, so the decoy points below are always different from the
		// boss's point.
		Transform laserPoint = copyedList.GetRandom();
		copyedList.Remove(laserPoint);
		int laserPointIndex = laserPoints.IndexOf(laserPoint);
		StartFastMove(laserPoint.position);
		// Flight and tile pass-through let the boss reach perches across walls.
		if (!isFlying)
		{
			TopdownRigidbody.SetFlyState(isFlying: true);
		}
		isFlying = true;
		TopdownRigidbody.canMoveThroughTileLayer = true;
		// Waits out the move wind-up before turning invulnerable.
		yield return new WaitForSeconds(movingDelayTimer.time);
		StartInvulnerable();
		while (IsMoving)
		{
			yield return null;
		}
		// Each decoy gets its own perch and random sweep direction. Its wait is laserFireWaitTime
		// + 0.75 * laserWarningTime + fireOrder, so the two decoys fire one second apart.
		if (glitch)
		{
			RpcPlayGlitchEffect(1);
			// Starting order 0 or 1. It flips for the second decoy, so the two always get 0 and 1.
			int fireOrder = Random.Range(0, 2);
			for (int i = 0; i < 2; i++)
			{
				if (i >= 1)
				{
					fireOrder++;
					fireOrder %= 2;
				}
				laserPoint = copyedList.GetRandom();
				copyedList.Remove(laserPoint);
				Vector3 glitchPosition = laserPoint.position;
				AskardGlitchObject_Laser askardGlitchObject_Laser = Object.Instantiate(laserGlitchPrefab, glitchPosition, Quaternion.identity);
				NetworkServer.Spawn(askardGlitchObject_Laser.gameObject);
				int glitchPointIndex = laserPoints.IndexOf(laserPoint);
				int glitchMoveDir = BratavexUtility.GetRandomSign(0);
				CreateLaserWarning(glitchPointIndex);
				askardGlitchObject_Laser.StartLaser(this, laserStartAngle, laserMoveSpeedAngle, glitchMoveDir, laserFireWaitTime + laserWarningTime * 0.75f + 1f * fireOrder, laserWarningTime, glitchPointIndex, fireOrder);
				laserGlitchs.Add(askardGlitchObject_Laser);
			}
			ArrayExtensions.Shuffle(laserGlitchs);
		}
		// Aim is the looking position clamped to ±7 x and ±4 y around centerPoint.
		laserTargetPoint = base.CurrentLookingPosition;
		laserTargetPoint.x = Mathf.Clamp(laserTargetPoint.x, centerPoint.x - 7f, centerPoint.x + 7f);
		laserTargetPoint.y = Mathf.Clamp(laserTargetPoint.y, centerPoint.y - 4f, centerPoint.y + 4f);
		Vector3 lookDir = laserTargetPoint - base.transform.position;
		// moveDir is ±1 and sets which side the sweep starts on.
		int moveDir = BratavexUtility.GetRandomSign(0);
		laserTargetLocked = true;
		Vector3 delta = laserTargetPoint - laserReadyFxPoint.position;
		// The sweep starts laserStartAngle on the side opposite moveDir. With the target at 90°
		// and moveDir 1, it starts at 60° and ends at 120°.
		float curAngle = BratavexUtility.GetAngle(delta) + laserStartAngle * -moveDir;
		CreateLaserWarning(laserPointIndex);
		RpcSetDir(Mathf.Sign(lookDir.x));
		RpcSetAnimationTrigger(9);
		float timer = 0f;
		while (timer <= laserFireWaitTime)
		{
			timer += Time.deltaTime;
			yield return null;
		}
		RpcCreateLaserAreaWarning(curAngle, moveDir);
		// The two waits add up to laserWarningTime.
		yield return new WaitForSeconds(laserWarningTime - 0.1f);
		yield return new WaitForSeconds(0.1f);
		RpcSetAnimationTrigger(10);
		float turnAngleSpeed = 0f;
		GameObject laserPrefab = (currentPhase == 0) ? laserBulletPrefab : laserBulletPhase2Prefab;
		// Phase 0 uses the phase-1 beam prefab, and later phases the phase-2 prefab.
		Bullet laserBullet = Bullet.Pool.Spawn(laserPrefab, laserReadyFxPoint.position, false, EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage() * laserBulletDamage, 5, 5f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack), 0f, laserReadyFxPoint.position, laserReadyFxPoint.position + BratavexUtility.GetVector3FromAngle(curAngle));
		curLaser = laserBullet.GetComponent<BulletMoveModule_Laser>();
		FireLaserWarning(laserPointIndex);
		// Ends when the beam finishes its sweep or despawns by itself.
		while (curLaser.Bullet.IsSpawned)
		{
			// delta was fixed at aim time, so the sweep's end angle doesn't follow the target.
			float targetAngle = BratavexUtility.GetAngle(delta) + laserStartAngle * moveDir;
			curAngle = Mathf.MoveTowardsAngle(curAngle, targetAngle, turnAngleSpeed * Time.deltaTime);
			curLaser.SetLaserAngle(curAngle, false);
			// The turn speed grows linearly, so the swept angle is about 100 * t² with the 200
			// default. The 60° sweep takes about 0.77 s.
			turnAngleSpeed += laserMoveSpeedAngle * Time.deltaTime;
			// MoveTowardsAngle returns the target exactly once it is within one step, so this
			// equality check does trigger and ends the sweep.
			if (Mathf.Abs(curAngle - targetAngle) <= Mathf.Epsilon)
			{
				curLaser.Bullet.DestroySelf(false);
				RpcDespawnLaserReadyFx();
				break;
			}
			yield return new WaitForEndOfFrame();
		}
		RpcSetAnimationTrigger(11);
		// Glitch mode holds 2 s instead of 1 s, leaving time for the second decoy to fire.
		if (!glitch)
		{
			yield return new WaitForSeconds(1f);
		}
		else
		{
			yield return new WaitForSeconds(2f);
		}
		// Returns to the spawn position. Invulnerability ends after the wind-up, before arrival.
		StartFastMove(defaultPosition);
		yield return new WaitForSeconds(movingDelayTimer.time);
		StopInvulnerable();
		while (IsMoving)
		{
			yield return null;
		}
		if (isFlying)
		{
			TopdownRigidbody.SetFlyState(isFlying: false);
		}
		isFlying = false;
		TopdownRigidbody.canMoveThroughTileLayer = false;
		laserTargetLocked = false;
		CurrentAction = Unit_Askard.EAction.None;
		currentPatternCoroutine = null;
	}

	/// <summary>
	/// Line warning, 2 wide and 10 long, from the laser ready point toward targetPos. It is stored
	/// in laserWarningInstance, so Update keeps rotating it until the aim is locked.
	/// </summary>
	[ClientRpc]
	public void RpcCreateLaserWarning(Vector3 targetPos)
	{
		if ((bool)CombatManager.Instance && !CombatManager.Instance.CheckAttackWarningVisible(this))
		{
			return;
		}
		Vector3 position = laserReadyFxPoint.position;
		Vector3 toTarget = targetPos - position;
		Vector2 lineSize = new Vector2(2f, 10f);
		laserWarningInstance = AOEWarningFactory.CreateAoe_MeleeAttackLine(position, lineSize, BratavexUtility.GetAngleFromVector(toTarget.normalized), laserWarningTime - 0.25f, 1f, AOEWarningFactory.HostileWarningColor);
		laserWarningInstance.TurnOffScale();
	}

	/// <summary>
	/// Server wrapper for the laser charge effect on clients.
	/// </summary>
	public void CreateLaserReadyFx()
	{
		if (isServer)
		{
			RpcCreateLaserFx();
		}
	}

	/// <summary>
	/// Phase 0 uses the first charge effect and later phases the phase-2 one. It faces the boss's
	/// current direction.
	/// </summary>
	[ClientRpc]
	public void RpcCreateLaserFx()
	{
		if (currentPhase == 0)
		{
			laserReadyFx = SpriteFx.Pool.Spawn(laserReadyFxPrefab, laserReadyFxPoint.position);
		}
		else
		{
			laserReadyFx = SpriteFx.Pool.Spawn(laserReadyPhase2FxPrefab, laserReadyFxPoint.position);
		}
		laserReadyFx.Direction = base.TopdownRigidbody.Direction;
	}

	/// <summary>
	/// Removes the charge effect when the sweep finishes.
	/// </summary>
	[ClientRpc]
	public void RpcDespawnLaserReadyFx()
	{
		if (laserReadyFx != null)
		{
			laserReadyFx.Despawn();
			laserReadyFx = null;
		}
	}

	/// <summary>
	/// Landing feedback: a strong radial distortion at the boss and the stomp effect at
	/// stompFxPoint.
	/// </summary>
	[ClientRpc]
	public void RpcCreateStompFx()
	{
		GameCamera.Instance.radialDistortion.Play(base.transform.position, RadialDistortion.Type.Strong);
		SpriteFx.Pool.Spawn(stompFxPrefab, stompFxPoint.position);
	}

	/// <summary>
	/// Stores the target and runs the stomp pattern. centerPos bounds the landing spot.
	/// </summary>
	public void StartStomp(Transform target, Vector3 centerPos, bool glitch)
	{
		if (isServer)
		{
			currentTarget = target;
			currentPatternCoroutine = StartCoroutine(StompCoroutine(centerPos, glitch));
		}
	}

	/// <summary>
	/// Lifts the boss to height stompPosition over the clamped target spot, hangs with zero gravity
	/// while warnings show, then drops with gravity -40 and waits for ground contact. On landing it
	/// spawns the melee hit and a ring of bullets. In glitch mode, two decoys stomp first.
	/// </summary>
	private IEnumerator StompCoroutine(Vector3 centerPos, bool glitch)
	{
		stompGlitchs.Clear();
		CurrentAction = Unit_Askard.EAction.stompAttack;
		stompPhase = 0;
		RpcSetAnimationTrigger(12);
		Vector2 toLookingPosition = (Vector2)base.CurrentLookingPosition - (Vector2)base.transform.position;
		RpcSetDir(Mathf.Sign(toLookingPosition.x));
		// Stage 1 from here on tells CancelCurrentAction to restore gravity if the stomp is
		// interrupted.
		stompPhase = 1;
		RpcOnCreateHoveringFx(base.transform.position, TopdownActor.CenterYPos);
		isHovering = false;
		// Landing spot is the looking position clamped to ±10.5 x and ±5 y around centerPos.
		Vector3 stompPos = base.CurrentLookingPosition;
		stompPos.x = Mathf.Clamp(stompPos.x, centerPos.x - 10.5f, centerPos.x + 10.5f);
		stompPos.y = Mathf.Clamp(stompPos.y, centerPos.y - 5f, centerPos.y + 5f);
		stompPos.z = stompPosition;
		ReqSetPosition(stompPos, true);
		// The two decoys sit 25° to 50° either side (sideSign -1, then +1) of the direction from
		// the target to the arena center, at stompGlitchDistance with y squashed and up to one
		// unit of random jitter, clamped to ±10 x and ±6 y.
		if (glitch)
		{
			RpcPlayGlitchEffect(1);
			Vector3 toCenter = centerPos - (Vector3)base.CurrentLookingPosition;
			int glitchIndex = 0;
			int sideSign = -1;
			while (glitchIndex < 2)
			{
				Vector3 glitchDirection = BratavexUtility.GetVector3FromAngle(BratavexUtility.GetAngleFromVector(toCenter) + Random.Range(25f, 50f) * (float)sideSign);
				glitchDirection.y *= 0.75f;
				Vector3 glitchPos = (Vector3)base.CurrentLookingPosition + glitchDirection * stompGlitchDistance + (Vector3)Random.insideUnitCircle;
				glitchPos.x = Mathf.Clamp(glitchPos.x, centerPos.x - 10f, centerPos.x + 10f);
				glitchPos.y = Mathf.Clamp(glitchPos.y, centerPos.y - 6f, centerPos.y + 6f);
				AskardGlitchObject_Stomp askardGlitchObject_Stomp = Object.Instantiate(stompGlitchPrefab, glitchPos, Quaternion.identity);
				NetworkServer.Spawn(askardGlitchObject_Stomp.gameObject);
				// With defaults, the decoys get wait values of 2 s and 2.75 s, against the boss's
				// 3.5 s before its drop.
				askardGlitchObject_Stomp.StartStomp(this, glitchPos, stompPosition, stompWaitTime + stompGlitchWaitTime * (float)glitchIndex, glitchIndex);
				stompGlitchs.Add(askardGlitchObject_Stomp);
				glitchIndex++;
				sideSign += 2;
			}
		}
		// Zero gravity holds the boss at the lifted height until the drop.
		TopdownRigidbody.SetGravityVelocityAndScale(0f, 0f);
		yield return null;
		// Without decoys, it waits stompWaitTime. With decoys, the boss waits two stagger steps
		// longer and shows its ready effects only in the final second.
		if (!glitch)
		{
			RpcCreateStompReadyFx();
			RpcCreateImpactAttackFx();
			RpcCreateStompAttackWarning(stompPos, stompWaitTime);
			yield return new WaitForSeconds(stompWaitTime);
		}
		else
		{
			// The warning lasts the whole longer glitch hang.
			RpcCreateStompAttackWarning(stompPos, stompWaitTime + stompGlitchWaitTime * 2f);
			yield return new WaitForSeconds(stompWaitTime + stompGlitchWaitTime * 2f - 1f);
			RpcCreateStompReadyFx();
			RpcCreateImpactAttackFx();
			yield return new WaitForSeconds(1f);
		}
		RpcDespawnStompReadyFx();
		// Gravity -40 with scale 1 starts the drop, and the FSM falls until grounded.
		TopdownRigidbody.SetGravityVelocityAndScale(-40f, 1f);
		RpcSetAnimationTrigger(13);
		// This wait has no timeout, so the stomp ends only on ground contact.
		while (!TopdownRigidbody.IsGrounded)
		{
			yield return null;
		}
		RpcCreateStompFx();
		isHovering = true;
		stompPhase = 2;
		// Snaps the height to ground level after landing.
		TopdownRigidbody.YPosition = 0f;
		MeleeCollision.Pool.Spawn(stompCollisionPrefab.gameObject, base.transform.position, false, EDamageFromType.None, null, RequestStandardDamage() * stompDamage, 25, 5f, this, GetHostileFactionLayers(EDamageFromType.None), 0f, base.transform.position, base.transform.position);
		RpcStompShakeCamera();
		// The ring starts half a step off a random angle. With 8 bullets, they sit 45° apart, with
		// y squashed to 75%.
		float ringStartAngle = 360f / (float)stompBulletCount * 0.5f + Random.Range(0f, 360f);
		float angleOffset = 0f;
		while (angleOffset < 360f)
		{
			Vector3 bulletDirection = BratavexUtility.GetVector3FromAngle(ringStartAngle + angleOffset);
			bulletDirection.y *= 0.75f;
			Bullet.Pool.Spawn(stompBulletPrefab, base.transform.position + bulletDirection * 1f, false, EDamageFromType.None, null, RequestStandardDamage() * stompDamage, 25, 5f, this, GetHostileFactionLayers(EDamageFromType.None), 0.3f, base.transform.position, base.transform.position + bulletDirection);
			angleOffset += 360f / (float)stompBulletCount;
		}
		yield return new WaitForSeconds(1f);
		CurrentAction = Unit_Askard.EAction.None;
		currentPatternCoroutine = null;
	}

	/// <summary>
	/// Shows the ellipse only where CombatManager allows this unit's warnings, or when there is no
	/// CombatManager. It lasts 0.5 s less than the hang.
	/// </summary>
	[ClientRpc]
	private void RpcCreateStompAttackWarning(Vector3 pos, float time)
	{
		if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
		{
			AOEWarningFactory.CreateAoe_Ellipse(pos, pos, AOEWarningFactory.HostileWarningColor, 8f, time - 0.5f);
		}
	}

	/// <summary>
	/// Both layers sit at the ready point's x and the boss's y. Their drawn height is the actor
	/// height plus the ready point's local y.
	/// </summary>
	[ClientRpc]
	public void RpcCreateStompReadyFx()
	{
		// The tiny y offset keeps these effects in front of the boss when sorted by y.
		Vector3 position = new Vector3(stompReadyFxPoint.position.x, base.transform.position.y + 0.0001f);
		stompReadyFx = SpriteFx.Pool.Spawn(stompReadyFxPrefab, position);
		stompReadyFx.SetBodyYPos(TopdownActor.YPos + stompReadyFxPoint.localPosition.y);
		stompReadyBackFx = SpriteFx.Pool.Spawn(stompReadyBackFxPrefab, position);
		stompReadyBackFx.SetBodyYPos(TopdownActor.YPos + stompReadyFxPoint.localPosition.y);
	}

	[ClientRpc]
	public void RpcDespawnStompReadyFx()
	{
		if (stompReadyFx != null)
		{
			stompReadyFx.Despawn();
			stompReadyFx = null;
		}
		if (stompReadyBackFx != null)
		{
			stompReadyBackFx.Despawn();
			stompReadyBackFx = null;
		}
	}

	[ClientRpc]
	public void RpcStompShakeCamera()
	{
		GameCamera.Instance.targetTracker.CreateCameraShaking(base.transform.position, EShakeCameraType.Impact, Vector2.up * 0.1875f, 0.2f, 1f);
	}

	/// <summary>
	/// Restarting cancels any pending drop, so at most one bloody rain waits at a time. Unlike the
	/// patterns, it doesn't use CurrentAction.
	/// </summary>
	public void StartBloodyRain(Vector3 pos, float xDir)
	{
		if (bloodyRainCoroutine != null)
		{
			StopCoroutine(bloodyRainCoroutine);
			bloodyRainCoroutine = null;
		}
		bloodyRainCoroutine = StartCoroutine(BloodyRainCoroutine(pos, xDir));
	}

	/// <summary>
	/// Warning first, then after 1 s a rain bullet at pos with 4x standard damage, heading along x
	/// by xDir. The bullet is skipped if Darkness is running by then.
	/// </summary>
	private IEnumerator BloodyRainCoroutine(Vector3 pos, float xDir)
	{
		RpcCreateBloodyRainWarning(pos);
		yield return new WaitForSeconds(1f);
		// isServer is checked here rather than at the start, so the warning RPC is still sent
		// before the check.
		if (isServer && CurrentAction != Unit_Askard.EAction.Darkness)
		{
			Bullet.Pool.Spawn(bloodRainBulletPrefab, pos, false, EDamageFromType.None, null, RequestStandardDamage() * 4f, 25, 5f, this, GetHostileFactionLayers(EDamageFromType.None), 0.3f, pos, pos + new Vector3(xDir, 0f, 0f));
		}
		bloodyRainCoroutine = null;
	}

	[ClientRpc]
	public void RpcCreateBloodyRainWarning(Vector3 pos)
	{
		AOEWarningFactory.CreateAoe_Rectangle(pos, pos, AOEWarningFactory.HostileWarningColor, new Vector2(1f, 13f), 1f);
	}

	/// <summary>
	/// Only starts the animation and marks no action. The bullet comes from
	/// FireSimpleBulletAnimation when the animation event fires.
	/// </summary>
	public void StartSimpleBullet()
	{
		if (isServer)
		{
			RpcSetAnimationTrigger(14);
			CurrentAction = Unit_Askard.EAction.None;
		}
	}

	public void SummonStaff()
	{
		if (isServer)
		{
			RpcSetAnimationTrigger(6);
		}
	}

	/// <summary>
	/// Sends the phase-up trigger and queues the callback for PhaseUpEnd. The FSM only moves to
	/// PHASE_1_PHASEUP from PHASE_1_STAFFIDLE, so SummonStaff has to run first.
	/// </summary>
	public void StartPhaseUp(System.Action action)
	{
		if (!isServer)
		{
			return;
		}
		RpcSetAnimationTrigger(7);
		if (action != null)
		{
			onPhaseUpEnd += action;
		}
	}

	/// <summary>
	/// Runs every callback added by StartPhaseUp once, then clears them.
	/// </summary>
	public void PhaseUpEnd()
	{
		if (isServer)
		{
			onPhaseUpEnd?.Invoke();
			onPhaseUpEnd = null;
		}
	}

	/// <summary>
	/// Raising currentPhase moves the FSM from PHASE_1_IDLE to PHASE_2_IDLE and switches the
	/// pattern parameters.
	/// </summary>
	public void PhaseUp()
	{
		if (isServer)
		{
			currentPhase++;
			RpcSetSpeechBubbleType(ESpeechBubbleType.Askard);
		}
	}

	[ClientRpc]
	public void RpcSetSpeechBubbleType(ESpeechBubbleType type)
	{
		speechBubbleType = type;
	}

	/// <summary>
	/// Server wrapper that moves every client's animator into PHASE_2_IDLE through the ANY
	/// transition.
	/// </summary>
	public void ForceChangePhase2Animation()
	{
		if (isServer)
		{
			RpcForceChangePhase2Animation();
		}
	}

	[ClientRpc]
	public void RpcForceChangePhase2Animation()
	{
		forceChangePhase2AnimationTrigger.SetValue(value: true);
	}

	/// <summary>
	/// Index map shared with the pattern code: 0 ready, 1 doing cycle, 2 cycle end, 3 doing, 4
	/// second attack, 5 range, 6 staff, 7 phase up, 8 battle start, 9 laser begin, 10 laser fire,
	/// 11 laser end, 12 stomp begin, 13 stomp fall, 14 simple bullet. Other values do nothing.
	/// </summary>
	[ClientRpc]
	public void RpcSetAnimationTrigger(int idx)
	{
		switch (idx)
		{
		case 0:
			attackReadyTrigger.SetValue(value: true);
			break;
		case 1:
			attackDoingCycleTrigger.SetValue(value: true);
			break;
		case 2:
			attackDoingCycleEndTrigger.SetValue(value: true);
			break;
		case 3:
			attackDoingTrigger.SetValue(value: true);
			break;
		case 4:
			attackSecondTrigger.SetValue(value: true);
			break;
		case 5:
			rangeAttackTrigger.SetValue(value: true);
			break;
		case 6:
			summonStaffTrigger.SetValue(value: true);
			break;
		case 7:
			phaseUpTrigger.SetValue(value: true);
			break;
		case 8:
			battleStartTrigger.SetValue(value: true);
			break;
		case 9:
			laserAttackTrigger.SetValue(value: true);
			break;
		case 10:
			laserFireTrigger.SetValue(value: true);
			break;
		case 11:
			laserEndTrigger.SetValue(value: true);
			break;
		case 12:
			stompAttackTrigger.SetValue(value: true);
			break;
		case 13:
			stompStartTrigger.SetValue(value: true);
			break;
		case 14:
			simpleBulletAttackTrigger.SetValue(value: true);
			break;
		}
	}

	/// <summary>
	/// Flips the boss by sign: patterns pass Mathf.Sign of an x offset.
	/// </summary>
	[ClientRpc]
	public void RpcSetDir(float dir)
	{
		base.TopdownRigidbody.Direction = dir;
	}

	/// <summary>
	/// Sends an index rather than the prefab, so both sides must use the same table as
	/// RpcOnCreateAttackFx.
	/// </summary>
	public void CreateAttackFx()
	{
		if (isServer)
		{
			RpcOnCreateAttackFx(GetAttackFxIdx(selectedAttackFxPrefab));
		}
	}

	/// <summary>
	/// The first matching field wins. Null or an unknown prefab gives -1, which makes the client
	/// spawn nothing.
	/// </summary>
	public int GetAttackFxIdx(GameObject fxPrefab)
	{
		if (fxPrefab == null)
		{
			return -1;
		}
		if (fxPrefab == attackFxPrefab)
		{
			return 0;
		}
		if (fxPrefab == smallAttackFxPrefab)
		{
			return 1;
		}
		if (fxPrefab == rangeAttackFxPrefab)
		{
			return 2;
		}
		if (fxPrefab == secondAttackFxPrefab)
		{
			return 3;
		}
		if (fxPrefab == attackPointFxPrefab)
		{
			return 4;
		}
		if (fxPrefab == attackPointCycleFxPrefab)
		{
			return 5;
		}
		if (fxPrefab == attackPointDoingFxPrefab)
		{
			return 6;
		}
		return -1;
	}

	/// <summary>
	/// The effect is parented to the boss so it follows moves, nudged just below its position, and
	/// kept in curAttackFx so it can be removed.
	/// </summary>
	[ClientRpc]
	public void RpcOnCreateAttackFx(int idx)
	{
		GameObject gameObject = null;
		switch (idx)
		{
		case 0:
			gameObject = attackFxPrefab;
			break;
		case 1:
			gameObject = smallAttackFxPrefab;
			break;
		case 2:
			gameObject = rangeAttackFxPrefab;
			break;
		case 3:
			gameObject = secondAttackFxPrefab;
			break;
		case 4:
			gameObject = attackPointFxPrefab;
			break;
		case 5:
			gameObject = attackPointCycleFxPrefab;
			break;
		case 6:
			gameObject = attackPointDoingFxPrefab;
			break;
		}
		if (gameObject != null)
		{
			curAttackFx = SpriteFx.Pool.Spawn(gameObject, base.transform.position + Vector3.down * 0.0001f);
			curAttackFx.Direction = base.TopdownRigidbody.Direction;
			curAttackFx.SetParent(base.transform);
		}
	}

	/// <summary>
	/// Removes the last attack effect, if any. Point patterns call it just before spawning their
	/// doing effect.
	/// </summary>
	[ClientRpc]
	public void RpcRemoveAttackFx()
	{
		if ((bool)curAttackFx)
		{
			curAttackFx.Despawn();
			curAttackFx = null;
		}
	}

	/// <summary>
	/// Animation event at the end of the ready pose. Invoking and then clearing means one event
	/// resumes exactly one waiting coroutine.
	/// </summary>
	public void AttackReadyEndAnimation()
	{
		if (isServer)
		{
			onPatternReady?.Invoke();
			onPatternReady = null;
		}
	}

	/// <summary>
	/// Animation event at the hit frame. It releases the attack handshake the same way.
	/// </summary>
	public void AttackAnimation()
	{
		if (isServer)
		{
			onPatternAttack?.Invoke();
			onPatternAttack = null;
		}
	}

	/// <summary>
	/// Animation event that spawns the simple bullet object as a networked instance, if a prefab is
	/// set.
	/// </summary>
	public void FireSimpleBulletAnimation()
	{
		if (isServer && (bool)simpleBulletPrefab)
		{
			GameObject gameObject = Object.Instantiate(simpleBulletPrefab, base.transform.position, Quaternion.identity);
			NetworkServer.Spawn(gameObject);
		}
	}

	/// <summary>
	/// Animation event that marks the simple bullet action as finished.
	/// </summary>
	public void EndSimpleBulletAnimation()
	{
		if (isServer)
		{
			CurrentAction = Unit_Askard.EAction.None;
		}
	}

	/// <summary>
	/// One puff on each side, mirrored by Direction, at the L and R offsets for the given index.
	/// </summary>
	[ClientRpc]
	public void RpcCreateHoveringDust(int index)
	{
		SpriteFx dustFxRight = SpriteFx.Pool.Spawn(hoveringDustFxPrefab, base.transform.position + hoveringDustFxPoints_R[index]);
		dustFxRight.Direction = 1f;
		SpriteFx dustFxLeft = SpriteFx.Pool.Spawn(hoveringDustFxPrefab, base.transform.position + hoveringDustFxPoints_L[index]);
		dustFxLeft.Direction = -1f;
	}

	/// <summary>
	/// Afterimage of the boss's current sprite at its position, spawned during fast moves.
	/// </summary>
	[ClientRpc]
	public void RpcCreateSilFx()
	{
		SilhouetteFx silhouetteFx = SilhouetteFx.Pool.Spawn(base.transform.position + Vector3.up * 0.001f);
		silhouetteFx.SetSprite(TopdownActor.bodyRenderer.sprite, Color.white, base.transform.localScale, 0.4f);
	}

	/// <summary>
	/// Sends the battle start trigger, which the FSM reads only from IDLE to enter PHASE_1_START.
	/// </summary>
	public void BeginBattlePhase()
	{
		if (isServer)
		{
			RpcSetAnimationTrigger(8);
		}
	}

	/// <summary>
	/// Turns on the server's hover dust puffs.
	/// </summary>
	public void StartHovering()
	{
		if (isServer)
		{
			isHovering = true;
		}
	}

	public void CreatePhaseChangeFx()
	{
		if (isServer)
		{
			RpcOnCreatePhaseChangeFx();
		}
	}

	[ClientRpc]
	public void RpcOnCreatePhaseChangeFx()
	{
		SpriteFx phaseChangeFx = SpriteFx.Pool.Spawn(phaseChangeFxPrefab, base.transform.position + Vector3.down * 0.0001f);
		phaseChangeFx.SetBodyYPos(TopdownActor.CenterYPos);
	}

	public void CameraEffect()
	{
		if (isServer)
		{
			RpcOnCameraEffect();
		}
	}

	/// <summary>
	/// The isServer check limits the shake and flash to an instance that is also the server.
	/// </summary>
	[ClientRpc]
	public void RpcOnCameraEffect()
	{
		if (!isServer)
		{
			return;
		}
		GameCamera.Instance.targetTracker.CreateCameraShaking(base.transform.position, EShakeCameraType.Impact, Vector2.one * 0.075f, 0.2f, 1f);
		UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(1f, 1f, 1f, 0.25f), 0.25f, EFlashScreenTImeType.SCALED);
	}

	/// <summary>
	/// Animation event variant that uses the boss's own position and center height.
	/// </summary>
	public void CreateHoveringFxAnimation()
	{
		if (isServer)
		{
			CreateHoveringFx(base.transform.position, TopdownActor.CenterYPos);
		}
	}

	public void CreateHoveringFx(Vector3 pos, float yPos)
	{
		if (isServer)
		{
			RpcOnCreateHoveringFx(pos, yPos);
		}
	}

	[ClientRpc]
	public void RpcOnCreateHoveringFx(Vector3 pos, float yPos)
	{
		SpriteFx hoveringFx = SpriteFx.Pool.Spawn(hoveringFxPrefab, pos);
		hoveringFx.SetBodyYPos(yPos);
	}

	/// <summary>
	/// Fires impactFireData from the boss toward currentTarget, or toward a random point within 5
	/// units when there is no target.
	/// </summary>
	public void CreateImpactAttack()
	{
		if (isServer)
		{
			RpcCreateImpactAttackFx();
			Vector3 position = base.transform.position + (Vector3)Random.insideUnitCircle * 5f;
			if ((bool)currentTarget)
			{
				position = currentTarget.position;
			}
			impactFireData.CreateAttack(EDamageFromType.DirectAttack, 0f, null, false, this, base.transform.position, position);
		}
	}

	[ClientRpc]
	public void RpcCreateImpactAttackFx()
	{
		SpriteFx impactFx = SpriteFx.Pool.Spawn(ImpactFxPrefab, base.transform.position + Vector3.down * 0.0001f);
		impactFx.SetBodyYPos(TopdownActor.CenterYPos);
	}

	/// <summary>
	/// Starts the death sequence: no hover, dying animation on, untargetable, no steering aim, no
	/// movement. DeadLoopEnd then lets the FSM finish.
	/// </summary>
	public void StartDead()
	{
		if (isServer)
		{
			isHovering = false;
			isRuningDyingAnimation = true;
			canBeTarget--;
			useSteeringAim = false;
			CanMove = false;
		}
	}

	/// <summary>
	/// Clearing the flag moves both animators from PHASE_2_DIE_LOOP to PHASE_2_DIE_END.
	/// </summary>
	public void DeadLoopEnd()
	{
		if (isServer)
		{
			isRuningDyingAnimation = false;
		}
	}

	/// <summary>
	/// Plays the camera glitch effect on every client. Patterns pass 1 when a glitch variant starts
	/// and 2 when it ends.
	/// </summary>
	[ClientRpc]
	public void RpcPlayGlitchEffect(int type)
	{
		GameCamera.Instance.glitch.Play(type);
	}

	/// <summary>
	/// Jumps both the main and red animators straight to PHASE_2_DIE_END through their ANY
	/// transitions.
	/// </summary>
	public void SkipDramaticDieAnimation()
	{
		if (isServer)
		{
			RpcSkipDramaticDieAnimation();
		}
	}

	[ClientRpc]
	public void RpcSkipDramaticDieAnimation()
	{
		skipDramaticDieTrigger.SetValue(value: true);
		skipDramaticDie_RedTrigger.SetValue(value: true);
	}
}
