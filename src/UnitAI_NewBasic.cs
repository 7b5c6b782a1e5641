/*
 * Runs a networked NPC on the server. Update stops early unless the server is active, no screen
 * fade is playing and the avatar is alive; otherwise OnAIUpdate picks a target with SearchTarget,
 * reads the faction relation to it, and takes either a peaceful branch (move command, leader
 * following, idle patterns) or a hostile branch that starts battle and paths toward the target
 * through virtual hooks. The targetFound flag makes OnLostTarget run only after a matching
 * OnFoundTarget, and path data moves from CalculatePath to OnPathComplete to MoveNextPathNode.
 * SetSocialID sets identity, role graph and merchant stock; the rest builds shop offers and relays
 * speech bubbles to clients.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using System;
using Febucci.UI;
using System.Linq;
using System.Runtime.InteropServices;
public class UnitAI_NewBasic : NetworkBehaviour, IAvatarStuckModule
{
    /// <summary>
    /// Registry of live instances. Awake adds each instance and OnDestroy removes it. FindByName
    /// searches it in order.
    /// </summary>
    public static List<UnitAI_NewBasic> AllInstances = new List<UnitAI_NewBasic>();

    /// <summary>
    /// Key used by FindByName, by the destiny-quest lookup and by the per-run talk counter. It
    /// stays empty until SetSocialID assigns it.
    /// </summary>
    [SyncVar] [Header("Social Attributes")]  public string socialID = "";
    /// <summary>
    /// Looked up in SocialIDDatabase twice: by SetSocialID for the role coroutines and by Talk for
    /// the conversation graph. An empty value skips the role setup in SetSocialID.
    /// </summary>
    [SyncVar] public string roleName = "";
    [SyncVar] public EPersonality personality = EPersonality.Rational;
    [SyncVar] public EFactionAlignment alignment = EFactionAlignment.Neutral;

    /// <summary>
    /// Synced counters. GetParameter reads a missing key as 0, and AddParameter adds to the stored
    /// value.
    /// </summary>
    [Header("Parameter")]
    public readonly SyncDictionary<string, int> parameters = new SyncDictionary<string, int>();

    /// <summary>
    /// Radius of the circle SearchTarget scans. The check compares squared distances, so no square
    /// root is taken.
    /// </summary>
    [Header("Search")]
    public float sightRadius = 4.5f;
    /// <summary>
    /// A non-hostile player becomes the target only when it is inside the sight circle and also
    /// closer than this. With the defaults, the reach for players is 4 units, not 4.5.
    /// </summary>
    public float friendSightRadius = 4f;
    /// <summary>
    /// When true, OnAIUpdate drops a non-friendly target once differentRoomCounter reaches 7.
    /// </summary>
    public bool ignoreDifferentRoom = true;
    /// <summary>
    /// Fires only while a target is held and the avatar can move. Each time it fires, a new search
    /// runs with changeTargetType.
    /// </summary>
    public Timer changeTargetTimer = new Timer(6f);
    /// <summary>
    /// Length of one idle step. It is re-rolled to a random 0.5–1.2 s each time a step begins.
    /// </summary>
    protected Timer idleMovingTimer = new Timer(0.66f);
    /// <summary>
    /// Pause between idle steps. It is re-rolled to 1.5–3 s after each step ends.
    /// </summary>
    protected Timer idleMoveTimer = new Timer(2.66f);
    /// <summary>
    /// Period between facing flips in LookAround mode. It is re-rolled to 2.2–6 s at each flip.
    /// </summary>
    protected Timer lookAroundTimer = new Timer(2f);
    public EPeacefulAITYpe peacefulAIType;
    /// <summary>
    /// Anchor for StayPosition mode. OnStartServer sets it to the spawn position, and
    /// SetFirstStayPosition can replace it.
    /// </summary>
    private Vector3 firstStayPosition;
    private SpriteFx detectFx;
    /// <summary>
    /// Sets how the periodic re-search chooses among hostiles. Nearest keeps the closest one;
    /// RandomHostileTarget picks any hostile in sight. Start switches miniboss and boss avatars to
    /// the random mode.
    /// </summary>
    public enum EChangeTargetType
    {
        Nearest,
        RandomHostileTarget
    }
    [Header("타겟 재검색")] public EChangeTargetType changeTargetType = EChangeTargetType.Nearest;

    /// <summary>
    /// True during an idle step. It switches the IdleMove branch between waiting on idleMoveTimer
    /// and running idleMovingTimer.
    /// </summary>
    [Header("Idle Move")] bool isIdleMoving = false;
     /// <summary>
     /// Set only when OnAIUpdate itself called StartBattle. StopBattle is then called only for
     /// battles this flag recorded; battles started in OnFoundTarget are tracked by foundHostile
     /// instead.
     /// </summary>
     bool isInBattleActiveByAI = false;

    /// <summary>
    /// Awake turns this off when no PathSeeker is present. While it is false, CalculatePath returns
    /// at once.
    /// </summary>
    public bool CanUsePathfindingFeature { get; set; } = true;
    /// <summary>
    /// Limits how often paths are requested. OnAIUpdate advances it once per tick, and
    /// CalculatePath only checks it with a zero step, so calling CalculatePath twice in one tick
    /// cannot advance it twice.
    /// </summary>
    [Header("Pathfinding")] private Timer repathTimer = new Timer(1.25f);
    /// <summary>
    /// OnPathComplete sets this only when the path ends close to pathDestination. It is cleared on
    /// each new request and when MoveNextPathNode steps past the last node.
    /// </summary>
    private bool isPathfindingCalculated;
    /// <summary>
    /// Index into calculatedPath.vectorPath. OnPathComplete sets it to 1 for paths with two or more
    /// nodes (skipping node 0) and to 0 otherwise.
    /// </summary>
    private int currentPathNodeIdx;
    private Vector3 pathDestination;
    /// <summary>
    /// OnPathComplete claims each new result after releasing the previous one, so this component
    /// holds one result at a time.
    /// </summary>
    private PathResult calculatedPath;
    /// <summary>
    /// Counts the time a Closer approach has gone without a usable path. When it fires, the unit is
    /// placed next to its goal.
    /// </summary>
    private Timer teleportToLeaderTimerViaPathfinding = new Timer(2f);
    /// <summary>
    /// OnSide follows the leader's position. Front and Rear move the goal forward or back by the
    /// leader's input times its move speed.
    /// </summary>
    [Header("Leader")] public EFollowAIType followAIType = EFollowAIType.OnSide;
    /// <summary>
    /// Approach state shared by leader following and the move command. None stands still, Closer
    /// approaches and Farther backs off. Thresholds differ for entering and leaving a state, which
    /// stops the unit from flickering between states at one distance.
    /// </summary>
    EApproachMovementType followApproachType = EApproachMovementType.None;
    /// <summary>
    /// Unit currently tracked. The relation to it decides whether a tick runs the peaceful or the
    /// hostile branch.
    /// </summary>
    public UnitAvatar CurrentTarget { get; private set; }
    /// <summary>
    /// Talk sets it and StopTalk clears it. While it is set, Talk refuses a second conversation and
    /// a running move command pauses.
    /// </summary>
    public UnitAvatar CurrentTalkingAvatar { get; private set; }
     /// <summary>
     /// Stays false until the first SearchTarget call. Until then, OnAIUpdate skips starting and
     /// stopping roles.
     /// </summary>
     bool targetSearched = false;

    [Header("Talk & Role")] public float talkCameraZoom = 4f;
    /// <summary>
    /// Relation seen on the last tick that had searched. Roles start or stop only when the relation
    /// differs from this value. OnDisable resets it to None.
    /// </summary>
    ERelationBehaviour behaviourInPrevFrame = ERelationBehaviour.None;
    /// <summary>
    /// The graph is taken from the database, copied with Copy() and bound to this unit in
    /// SetSocialID.
    /// </summary>
    RoleGraph assignedRoleGraph = null;
    /// <summary>
    /// Start nodes of the bound graph. While this is null, StartAssignedRoles and StopAssignedRoles
    /// do nothing.
    /// </summary>
    List<StartRoleNode> assignedRoles = null;
    /// <summary>
    /// Running DoRole coroutines keyed by role ID. Entries are removed only by StopAssignedRoles,
    /// and any entry blocks StartAssignedRoles.
    /// </summary>
    Dictionary<string, Coroutine> assignedRoleCoroutines = new Dictionary<string, Coroutine>();
    /// <summary>
    /// Completed passes per role ID. It is kept across stop and start cycles, so a runOnce role
    /// that finished once is not started again.
    /// </summary>
    Dictionary<string, int> roleDoneCount = new Dictionary<string, int>();
    /// <summary>
    /// Spoken once, as a speech bubble, on the first hostile tick while aggressiveGreetingSaid is
    /// false.
    /// </summary>
    private LocalizedString aggressiveGreetings;
    private bool aggressiveGreetingSaid = false;

    /// <summary>
    /// Counter behind CanTalk. Talking is allowed while it is zero or above, so each CanTalk =
    /// false needs a matching CanTalk = true before talking is allowed again.
    /// </summary>
    [SyncVar]
    public sbyte canTalkCount = 0;

    /// <summary>
    /// Writes through this property go through Mirror's generated sync var setter, so clients
    /// receive the new value.
    /// </summary>
    public sbyte NetworkcanTalkCount
    {
        get => canTalkCount;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref canTalkCount, 16uL, null);
    }

    /// <summary>
    /// Sets the pace of FindDestinyQuest calls while the unit idles or faces a target.
    /// </summary>
    private Timer destinyQuestCheckTimer = new Timer(3f);
    /// <summary>
    /// Recorded at the end of SetSocialID.
    /// </summary>
    EProceduralMerchantType merchantType;

    [Header("Destiny Quest Marker")]
    private DestinyQuestEntity bindedDestinyQuest = null;
    /// <summary>
    /// Marker instantiated when FindDestinyQuest binds an acceptable quest that is not a starting
    /// quest.
    /// </summary>
    private GameObject destinyQuestMarker = null;

    /// <summary>
    /// State for CustomCommand_MoveToPosition. In OnAIUpdate the flag outranks leader following,
    /// and the arrival callback runs once and is then cleared.
    /// </summary>
    [Header("Custom command : move to position")]
    private bool customCommand_MoveToPosition;
    private bool customCommand_MoveToPosition_usePathfinding;
    private Vector3 customCommand_MoveToPositionTargetPosition = Vector3.zero;
    private Action customCommand_MoveToPositionOnArrived;

    /// <summary>
    /// The distance to a non-friendly target is sampled each time this fires, instead of every
    /// tick.
    /// </summary>
    Timer checkRoomIntervalTimer = new Timer(0.25f);

    /// <summary>
    /// Container that SetSocialID finds or spawns for merchants. CurrentSelling uses its inventory
    /// before the avatar's own.
    /// </summary>
    [SyncVar]
    public Safe MySafe = null;
    /// <summary>
    /// Counts samples in which a non-friendly target was more than 12 units away. A closer sample
    /// does not lower it; only OnFoundTarget and OnLostTarget reset it. For example, seven far
    /// samples 0.25 s apart, about 1.75 s in total, drop the target.
    /// </summary>
    private int differentRoomCounter;

    /// <summary>
    /// Base value 1. Subclasses may override it.
    /// </summary>
    public virtual int ThreatLevel => 1;
    public void SetFirstStayPosition(Vector3 position)
    {
        firstStayPosition = position;
    }

    /// <summary>
    /// A missing key reads as 0, so callers cannot tell an absent key from a stored zero.
    /// </summary>
    public int GetParameter(string key)
    {
        if (parameters.TryGetValue(key, out var value))
        {
            return value;
        }
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// Adds value to the stored entry, or creates the entry with value when the key is absent. For
    /// example, adding 3 and then -1 to a new key leaves 2. Writing to the SyncDictionary sends the
    /// change to clients.
    /// </summary>
    public void AddParameter(string key, int value)
    {
        if (parameters.TryGetValue(key, out var prevValue))
        {
            parameters[key] = prevValue + value;
        }
        else
        {
            parameters[key] = value;
        }
    }

    /// <summary>
    /// Set in Awake. When it is null, pathfinding is turned off.
    /// </summary>
    private PathSeeker seeker;
    /// <summary>
    /// While above zero, OnAIUpdate returns at once and does nothing more.
    /// </summary>
    public int externalCommandReceived = 0;
    /// <summary>
    /// Added into the replenishment seed and raised by one on each call. Repeated rolls therefore
    /// differ, yet the same avatar, player and count give the same roll.
    /// </summary>
    public int replenishmentTryCount = 0;

    /// <summary>
    /// One slot of the replenishment offer. A purchased slot keeps its entity ID when the offer is
    /// rolled again.
    /// </summary>
    [Serializable]
    public class ReplenishmentItem
    {
        public bool purchased;
        public int entityID = -1;

        public ReplenishmentItem(int entityID)
        {
            this.entityID = entityID;
            this.purchased = false;
        }

        public ReplenishmentItem(int entityID, bool purchased)
        {
            this.entityID = entityID;
            this.purchased = purchased;
        }
    }

    /// <summary>
    /// Slots filled in order by AddReplenishmentItemsClientside. The list only grows; later calls
    /// overwrite unpurchased slots by index.
    /// </summary>
    public List<ReplenishmentItem> replenishments = new List<ReplenishmentItem>();
    /// <summary>
    /// The last ten offered item IDs. An ID in this queue is left out of later rolls, which limits
    /// repeats between rolls.
    /// </summary>
    private Queue<int> replenishmentOverlaps = new Queue<int>();
    /// <summary>
    /// A path counts as usable only if OnPathComplete accepted it and it has nodes.
    /// </summary>
    public bool IsPathAvailable => isPathfindingCalculated && calculatedPath != null && calculatedPath.vectorPath.Count > 0;
    /// <summary>
    /// Reads the node at currentPathNodeIdx. Check IsPathAvailable first.
    /// </summary>
    public Vector3 CurrentPathNode => calculatedPath.vectorPath[currentPathNodeIdx];

    /// <summary>
    /// True while the counter is zero or more. Setting true raises the counter and setting false
    /// lowers it. For example, 0 → false → -1 (cannot talk) → true → 0 (can talk).
    /// </summary>
    public bool CanTalk
    {
        get => canTalkCount >= 0;
        set
        {
            if (value)
            {
                canTalkCount = (sbyte)(canTalkCount + 1);
            }
            else
            {
                canTalkCount = (sbyte)(canTalkCount - 1);
            }
        }
    }

    /// <summary>
    /// Returns the safe's inventory first, then the avatar's inventory, and null if neither exists.
    /// </summary>
    public GridInventory CurrentSelling
    {
        get
        {
            if (MySafe)
            {
                return MySafe.Inventory;
            }

            if (Avatar.Inventory)
            {
                return Avatar.Inventory;
            }

            return null;
        }
    }

    public UnitAvatar Avatar { get; private set; }
    public TopdownActorRenderingMetadata TopdownActor { get; private set; }

    /// <summary>
    /// Checks instances in list order, skipping destroyed ones, and returns the first whose
    /// socialID matches. Returns null when none matches.
    /// </summary>
    public static UnitAI_NewBasic FindByName(string name)
    {
        foreach (var instance in AllInstances) 
        {
            if (instance && instance.socialID == name)
            {
                return instance;
            }
        }

        return null;
    }
    /// <summary>
    /// Caches components and subscribes to the avatar's damage and death events; OnDestroy
    /// unsubscribes them. Avatar is used by nearly every method from here on.
    /// </summary>
    protected virtual void Awake()
    {
        destinyQuestCheckTimer.SetTimer(2.85f);

        // Without a PathSeeker, CalculatePath is disabled through CanUsePathfindingFeature.
        seeker = GetComponent<PathSeeker>();
        if (!seeker)
        {
            CanUsePathfindingFeature = false;
        }
        TopdownActor = GetComponent<TopdownActorRenderingMetadata>();
        
        Avatar = GetComponent<UnitAvatar>();
        // The server-side damage callback lets an attack pull this unit into battle through
        // OnDamaged.
        Avatar.OnDamagedServerside += OnDamaged;
        Avatar.OnDie += OnDie;
        AllInstances.Add(this);
    }

    /// <summary>
    /// On exit, closes any open target and stops role coroutines.
    /// </summary>
    void OnApplicationQuit()
    {
        if (targetFound)
        {
            OnLostTarget();

            CurrentTarget = null;
            targetFound = false;
        }

        StopAssignedRoles();
    }

    /// <summary>
    /// Performs the same release as OnApplicationQuit. It also clears the relation history and any
    /// pending arrival callback.
    /// </summary>
    void OnDisable()
    {
        if (targetFound)
        {
            OnLostTarget();

            CurrentTarget = null;
            targetFound = false;
        }

        StopAssignedRoles();

        // With the history at None, the first relation read after the unit is enabled again counts
        // as a change, so roles start or stop again.
        behaviourInPrevFrame = ERelationBehaviour.None;
        customCommand_MoveToPositionOnArrived = null;
    }
    protected virtual void OnDestroy()
    {
        Avatar.OnDamagedServerside -= OnDamaged;
        Avatar.OnDie -= OnDie;

        assignedRoles = null;
        AllInstances.Remove(this);
        customCommand_MoveToPositionOnArrived = null;
    }

    /// <summary>
    /// Bosses and minibosses re-target at random among hostiles instead of keeping the nearest.
    /// </summary>
    protected virtual void Start()
    {
        if (Avatar.monsterType == EMonsterType.Miniboss || Avatar.monsterType == EMonsterType.Boss)
        {
            changeTargetType = EChangeTargetType.RandomHostileTarget;
        }
    }

    /// <summary>
    /// Runs on every peer, not only the server. It keeps the effect on the unit after movement and
    /// drops the reference once the effect is no longer spawned.
    /// </summary>
    void LateUpdate()
    {
        if (detectFx)
        {
            if (!detectFx.IsSpawned)
            {
                detectFx = null;
            }
            else
            {
                detectFx.transform.position = transform.position;
            }
        }
    }

    /// <summary>
    /// The attribute and the NetworkServer.active check keep this AI on the server. The AI pauses
    /// while a screen fade is in progress, and a dead avatar releases its target and skips the rest
    /// of the tick.
    /// </summary>
    [ServerCallback]
    protected virtual void Update()
    {
        if (!NetworkServer.active) return;

        if (ScreenFader.Instance && ScreenFader.Instance.FadingState != ScreenFader.EFadingState.Idle && ScreenFader.Instance.FadingState != ScreenFader.EFadingState.FadeEnd)
        {
            return;
        }

        if (Avatar.IsDead)
        {
            if (targetFound)
            {
                OnLostTarget();

                CurrentTarget = null;
                targetFound = false;
            }

            return;
        }

        OnAIUpdate();
    }

    /// <summary>
    /// The spawn position becomes the StayPosition anchor until SetFirstStayPosition replaces it.
    /// </summary>
    public override void OnStartServer()
    {
        base.OnStartServer();

        firstStayPosition = transform.position;
    }

    /// <summary>
    /// One server tick. The lost-target check runs before the relation is read, so a target that
    /// vanished gives the default Friendly relation, and role start or stop uses that value. The
    /// peaceful branch ends with a Nearest search on every tick; the hostile branch searches only
    /// when changeTargetTimer fires.
    /// </summary>
    protected virtual void OnAIUpdate()
    {
        if (externalCommandReceived > 0) return;

        // In peace mode the unit stands still, and no targeting or roles run.
        if (CombatManager.Instance && CombatManager.Instance.PeaceMode) 
        {
            Avatar.Stop();
            return; 
        }

        // The only place repathTimer advances; CalculatePath checks it without adding time.
        repathTimer.AddTimer(Time.deltaTime);

        // Drops a target that is gone, dead or untargetable. Because targetFound guards the call,
        // OnLostTarget runs once per lost target.
        if ((!CurrentTarget || CurrentTarget.IsDead || CurrentTarget.canBeTarget.IsFalse()) && targetFound)
        {
            OnLostTarget();

            CurrentTarget = null;
            targetFound = false;
        }

        // Periodic re-search runs only while the avatar can move. SearchTarget keeps the current
        // target when it finds nothing new.
        if (CurrentTarget && Avatar.CanMove)
        {
            if (changeTargetTimer.Update(Time.deltaTime))
            {
                SearchTarget(changeTargetType);
            }
        }

        // Friendly is the default when there is no living target, which sends the tick down the
        // peaceful branch.
        ERelationBehaviour relation = ERelationBehaviour.Friendly;
        if (CurrentTarget && !CurrentTarget.IsDead)
        {
            relation = GetRelation(CurrentTarget);
        }

        if (targetSearched)
        {
            // 타겟의 성격을 파악해서 적대적 행동의 시작, 종료
            if (relation != behaviourInPrevFrame)
            {
                // Any non-friendly relation, neutral or hostile, starts the roles; going back to
                // Friendly stops them.
                if (relation != ERelationBehaviour.Friendly)
                {
                    StartAssignedRoles();
                }
                else
                {
                    StopAssignedRoles();
                }
            }
            behaviourInPrevFrame = relation;
        }

        // For example, a hostile 13 units away adds one per sample. On the seventh, with
        // ignoreDifferentRoom set, the target is cleared and the tick ends. targetFound stays
        // true, so on the next tick the lost-target check calls OnLostTarget.
        if (CurrentTarget && checkRoomIntervalTimer.Update(Time.deltaTime))
        {
            var delta = CurrentTarget.transform.position - transform.position;
            if (relation != ERelationBehaviour.Friendly && delta.magnitude > 12f)
            {
                differentRoomCounter++;
            }

            if (ignoreDifferentRoom && differentRoomCounter >= 7)
            {
                Debug.Log($"{Avatar.name}(는)은 멀어진 {CurrentTarget}에게 관심이 없어졌다.", this);
                CurrentTarget = null;

                return;
            }
        }

        // Non-hostile branch. Order of precedence: move command, then leader following, then
        // facing a target, then idling.
        if (relation != ERelationBehaviour.Hostile)
        {
            // Ends only a battle this AI started itself.
            if (isInBattleActiveByAI)
            {
                isInBattleActiveByAI = false;
                Avatar.StopBattle();
            }

            bool isBehaviourActive = false;
    
            if (customCommand_MoveToPosition)
            {
                // A conversation pauses the command without cancelling it.
                if (!CurrentTalkingAvatar)
                {
                    OnAIUpdate_CustomCommand_MoveToPosition(customCommand_MoveToPositionTargetPosition);
                }
                else
                {
                    Avatar.Stop();
                }
            }
            else if (Avatar.NetworkLeader)
            {
                OnAIUpdate_FollowLeader(Avatar.NetworkLeader);
            }
            else if (CurrentTarget)
            {
                // Neutral targets are aimed at directly.
                if (relation == ERelationBehaviour.Neutral)
                {
                    Avatar.Aim(CurrentTarget.transform.position);
                }
                else
                {
                    // Friendly targets only turn the unit left or right. For example, a target at
                    // x=3 seen from x=5 gives sign(-2) = -1, so the aim point is x=4 at the unit's
                    // own height.
                    var movDir = new Vector3(Mathf.Sign(CurrentTarget.transform.position.x - transform.position.x), 0f);
                    Avatar.Aim(transform.position + movDir);
                }

                isBehaviourActive = true;
                OnAIUpdate_PeacefulState();
            }
            else
            {
                // With no target, the unit aims one unit along its current facing, so its look
                // direction stays as it is.
                var dir = Avatar.CurrentLookingDirX;
                Avatar.Aim(transform.position + new Vector3(dir, 0f));

                isBehaviourActive = true;
                OnAIUpdate_PeacefulState();
            }

            // Quest checks run only while the unit idles or faces a target, not while it follows a
            // leader or runs a command.
            if (isBehaviourActive && destinyQuestCheckTimer.Update(Time.deltaTime))
            {
                FindDestinyQuest();
            }

            // Searching every peaceful tick is how a hostile coming into sight switches the next
            // tick to the hostile branch.
            SearchTarget(EChangeTargetType.Nearest);
        }
        else
        {
            // Battle starts once per hostile stretch; the flag lets the peaceful branch or OnDie
            // end it later.
            if (!isInBattleActiveByAI)
            {
                isInBattleActiveByAI = true;
                Avatar.StartBattle();
            }

            if (aggressiveGreetings != null && !aggressiveGreetingSaid)
            {
                aggressiveGreetingSaid = true;
                Avatar.CreateSpeechBubble(aggressiveGreetings.ToString(), "", false, 3.5f, true);
            }

            // The aim is applied even when the avatar cannot move. The path request and subclass
            // behaviour run only when it can.
            var aimPosition = GetAimPositionOnFoundEnemy();
            Avatar.Aim(aimPosition);

            if (Avatar.CanMove)
            {
                CalculatePath(GetPathDestinationOnFoundEnemy());
                Avatar.Aim(aimPosition);
                OnAIUpdate_FoundEnemy();
            }
        }
    }

    /// <summary>
    /// Same approach state machine as OnAIUpdate_FollowLeader, aimed at a fixed point. With radius
    /// 0.5, the unit starts approaching beyond 2.5 units, stops approaching within 1.5, backs off
    /// inside 0.75 and stops backing off at 2. Separately, the command completes once within 1.75.
    /// </summary>
    protected virtual void OnAIUpdate_CustomCommand_MoveToPosition(Vector3 targetPosition)
    {
        CalculatePath(targetPosition);

        // Radius is 0.5 when there is no rendering metadata; otherwise it is that component's
        // size.x.
        var avatarRadius = 0.5f;
        if (TopdownActor)
        {
            avatarRadius = TopdownActor.size.x;
        }

        // The Vector2 conversion drops z, so distances are measured in the plane.
        Vector2 path = targetPosition - transform.position;
        float distance = path.magnitude;

        if (followApproachType == EApproachMovementType.None)
        {
            if (distance < avatarRadius + 0.25f)
            {
                // < --->    (@ is avatar, > is leader)
                followApproachType = EApproachMovementType.Farther;
            }
            else if (distance > avatarRadius + 2f)
            {
                // @ --->    (@ is avatar, > is leader)
                followApproachType = EApproachMovementType.Closer;
            }
        }
        else
        {
            if (followApproachType == EApproachMovementType.Closer)
            {
                if (distance <= 1.5f)
                {
                    followApproachType = EApproachMovementType.None;
                }
            }
            else if (followApproachType == EApproachMovementType.Farther)
            {
                if (distance >= 2f)
                {
                    followApproachType = EApproachMovementType.None;
                }
            }
        }

        switch (followApproachType)
        {
            case EApproachMovementType.None:
                {
                    Avatar.Stop();
                }
                break;

            case EApproachMovementType.Farther:
                {
                    Avatar.Move(-path);
                }
                break;

            case EApproachMovementType.Closer:
                {
                    if (customCommand_MoveToPosition_usePathfinding)
                    {
                        // 리더까지의 경로가 있으면 그쪽으로 이동
                        if (IsPathAvailable)
                        {
                            // Steps to the next node once within 0.5 units, otherwise moves toward
                            // it. On a tick that steps, the unit does not move.
                            Vector2 dirToNextNode = CurrentPathNode - transform.position;
                            if (dirToNextNode.magnitude < 0.5f)
                            {
                                MoveNextPathNode();
                            }
                            else
                            {
                                Avatar.Move(dirToNextNode);
                            }
                        }
                        else
                        {
                            // Without a usable path, the unit stands still. The teleport timer
                            // advances at half the frame time, so it fills more slowly here than
                            // in leader following.
                            Avatar.Stop();

                            // 리더 근처로 위치 이동
                            if (teleportToLeaderTimerViaPathfinding.Update(Time.deltaTime * 0.5f))
                            {
                                Vector3 spawnPos;
                                // Tries up to 100 random spots on a ring just outside the radius.
                                // A spot is accepted only if the ray from the target point,
                                // lengthened by 0.75 × radius, hits no blocker and a circle of
                                // 0.75 × radius at the spot overlaps none. For example, radius 0.5
                                // gives a ring of 0.75–1.0 and a test circle of 0.375.
                                var limit = 100;
                                do
                                {
                                    // Normalizing a point taken inside the unit circle gives a
                                    // random direction.
                                    Vector3 rand = UnityEngine.Random.insideUnitCircle;
                                    spawnPos = (targetPosition + rand.normalized * (avatarRadius + UnityEngine.Random.Range(0.25f, 0.5f)));

                                    var blockThePass = Physics2D.Raycast(targetPosition, (spawnPos - targetPosition).normalized, ((Vector2)(spawnPos - targetPosition)).magnitude + avatarRadius * 0.75f, CombatManager.BlockCharacterLayerMask);
                                    if (!blockThePass)
                                    {
                                        var blockTheDest = Physics2D.OverlapCircle(spawnPos, avatarRadius * 0.75f, CombatManager.BlockCharacterLayerMask);
                                        if (!blockTheDest)
                                        {
                                            break;
                                        }
                                    }
                                    
                                    limit--;
                                } while (limit > 0);

                                // A break leaves limit above zero. Only when all tries are used up
                                // does the unit fall back to the target point itself.
                                if (limit <= 0)
                                {
                                    spawnPos = targetPosition;
                                }

                                Avatar.ReqSetPosition(spawnPos, true);
                            }
                        }
                    }
                    else
                    {
                        // Without pathfinding, the unit walks straight toward the point.
                        Avatar.Move(path);
                    }
                }
                break;

            default:
                break;
        }

        // The arrival check ignores the approach state. The callback is cleared after it runs, so
        // it fires once.
        if (((Vector2)(targetPosition - transform.position)).magnitude < 1.75f)
        {
            Avatar.Stop();
            customCommand_MoveToPosition = false;
            customCommand_MoveToPositionOnArrived?.Invoke();
            customCommand_MoveToPositionOnArrived = null;
        }

        // Runs every tick of the command, so the unit keeps facing the point even while backing
        // off.
        Avatar.Aim(targetPosition);
    }

    /// <summary>
    /// Stands at the leader's position, or, when the leader moves by input, ahead of it (Front) or
    /// behind it (Rear) by input × moveSpeed. For example, input (1,0) with speed 3 puts a Front
    /// follower's goal 3 units ahead. The approach logic matches the move command, except that
    /// teleporting uses the leader's live position, waits until the leader is grounded, and its
    /// timer runs at full rate.
    /// </summary>
    protected virtual void OnAIUpdate_FollowLeader(UnitAvatar leader)
    {
        var position = leader.transform.position;
        if (leader.IsAvailableMoveByInput)
        {
            if (followAIType == EFollowAIType.Front)
            {
                position += (Vector3)(leader.Input * leader.moveSpeed);
            }
            else if (followAIType == EFollowAIType.Rear)
            {
                position -= (Vector3)(leader.Input * leader.moveSpeed);
            }
        }

        CalculatePath(position);

        // This radius comes from this unit's own TopdownActor, not from the leader's.
        var leaderRadius = 0.5f;
        if (TopdownActor)
        {
            leaderRadius = TopdownActor.size.x;
        }

        Vector2 path = position - transform.position;
        float distance = path.magnitude;

        if (followApproachType == EApproachMovementType.None)
        {
            if (distance < leaderRadius + 0.25f)
            {
                // < --->    (@ is avatar, > is leader)
                followApproachType = EApproachMovementType.Farther;
            }
            else if (distance > leaderRadius + 2f)
            {
                // @ --->    (@ is avatar, > is leader)
                followApproachType = EApproachMovementType.Closer;
            }
        }
        else
        {
            if (followApproachType == EApproachMovementType.Closer)
            {
                if (distance <= 1.5f)
                {
                    followApproachType = EApproachMovementType.None;
                }
            }
            else if (followApproachType == EApproachMovementType.Farther)
            {
                if (distance >= 2f)
                {
                    followApproachType = EApproachMovementType.None;
                }
            }
        }

        switch (followApproachType)
        {
            case EApproachMovementType.None:
                {
                    Avatar.Stop();
                }
                break;

            case EApproachMovementType.Farther:
                {
                    Avatar.Move(-path);
                }
                break;

            case EApproachMovementType.Closer:  
                {
                    // 리더까지의 경로가 있으면 그쪽으로 이동
                    if (IsPathAvailable)
                    {
                        Vector2 dirToNextNode = CurrentPathNode - transform.position;
                        if (dirToNextNode.magnitude < 0.5f)
                        {
                            MoveNextPathNode();
                        }
                        else
                        {
                            Avatar.Move(dirToNextNode);
                        }
                    }
                    else
                    {
                        Avatar.Stop();
                        
                        // Teleporting waits while the leader has a rigidbody that is not grounded.
                        if (!leader.TopdownRigidbody || leader.TopdownRigidbody.IsGrounded)
                        {
                            // 리더 근처로 위치 이동
                            if (teleportToLeaderTimerViaPathfinding.Update(Time.deltaTime))
                            {
                                Vector3 spawnPos;
                                var limit = 100;
                                do
                                {
                                    Vector3 rand = UnityEngine.Random.insideUnitCircle;
                                    spawnPos = (leader.transform.position + rand.normalized * (leaderRadius + UnityEngine.Random.Range(0.25f, 0.5f)));

                                    // Same spot search as in the move command, centred on the
                                    // leader: a clear ray out to the spot, then a clear circle at
                                    // the spot, with up to 100 tries.
                                    var blockThePass = Physics2D.Raycast(leader.transform.position, (spawnPos - leader.transform.position).normalized, ((Vector2)(spawnPos - leader.transform.position)).magnitude + leaderRadius * 0.75f, CombatManager.BlockCharacterLayerMask);
                                    if (!blockThePass)
                                    {
                                        var blockTheDest = Physics2D.OverlapCircle(spawnPos, leaderRadius * 0.75f, CombatManager.BlockCharacterLayerMask);
                                        if (!blockTheDest)
                                        {
                                            break;
                                        }
                                    }

                                    limit--;
                                } while (limit > 0);

                                if (limit <= 0)
                                {
                                    spawnPos = leader.transform.position;
                                }

                                Avatar.ReqSetPosition(spawnPos, true);
                            }
                        }
                    }
                }
                break;

            default:
                break;
        }

        // Faces where the leader is looking, not toward the leader itself.
        Avatar.Aim((Vector2)leader.CurrentLookingPosition);
    }

    /// <summary>
    /// Behaviour chosen by peacefulAIType. Any value without a branch just stops the unit.
    /// </summary>
    protected virtual void OnAIUpdate_PeacefulState()
    {
        if (peacefulAIType == EPeacefulAITYpe.IdleMove)
        {
            if (!isIdleMoving)
            {
                // An idle step moves in a random direction whose length is at most 1, for a random
                // duration.
                if (idleMoveTimer.Update(Time.deltaTime))
                {
                    // idle motion 시작
                    isIdleMoving = true;
                    Avatar.Move(UnityEngine.Random.insideUnitCircle);
                    idleMovingTimer.time = UnityEngine.Random.Range(0.5f, 1.2f);
                }
            }
            else
            {
                if (idleMovingTimer.Update(Time.deltaTime))
                {
                    // idle motion 종료
                    isIdleMoving = false;
                    idleMoveTimer.time = UnityEngine.Random.Range(1.5f, 3f);
                    Avatar.Stop();
                }
            }
        }
        else if (peacefulAIType == EPeacefulAITYpe.StayPosition)
        {
            // Walks back to the anchor and stops within 0.5 units of it.
            Vector2 path = firstStayPosition - transform.position;
            if (path.magnitude < 0.5f)
            {
                Avatar.Stop();
            }
            else
            {
                Avatar.Move(path);
            }
        }
        else if (peacefulAIType == EPeacefulAITYpe.LookAround)
        {
            // Each flip reads the sign of the transform's x scale: a positive scale aims left, a
            // negative one aims right, and zero changes nothing.
            Avatar.Stop();

            if (lookAroundTimer.Update(Time.deltaTime))
            {
                lookAroundTimer.time = UnityEngine.Random.Range(2.2f, 6f);

                var dir = Mathf.Sign(Avatar.transform.localScale.x);
                if (dir > 0f)
                {
                    Avatar.Aim(transform.position + Vector3.left);
                }
                else if (dir < 0f)
                {
                    Avatar.Aim(transform.position + Vector3.right);
                }
            }
        }
        else
        {
            Avatar.Stop();
        }
    }

    /// <summary>
    /// Subclass hook run on each hostile tick after the path request and aim. Empty here.
    /// </summary>
    protected virtual void OnAIUpdate_FoundEnemy()
    {
    }

    /// <summary>
    /// Defaults to the target's position. It is called only in the hostile branch, where
    /// CurrentTarget exists.
    /// </summary>
    protected virtual Vector3 GetPathDestinationOnFoundEnemy()
    {
        return CurrentTarget.transform.position;
    }

    /// <summary>
    /// Defaults to the path destination, so overriding only GetPathDestinationOnFoundEnemy also
    /// moves the aim.
    /// </summary>
    protected virtual Vector3 GetAimPositionOnFoundEnemy()
    {
        return GetPathDestinationOnFoundEnemy();
    }

    /// <summary>
    /// Stored greeting is spoken once, on the first hostile tick.
    /// </summary>
    public void SetAggressiveGreeting(LocalizedString aggressiveGreetings)
    {
        this.aggressiveGreetings = aggressiveGreetings;
    }

    /// <summary>
    /// Sets up identity, role graph, merchant safe and stock. A System.Random seeded with
    /// Avatar.RandomID makes item choices repeat for a given avatar, except the PotionVendor
    /// special roll. Charm counts rise by one for each connection from the second to the fourth.
    /// For example, three connections with a base of 1 give charmCount 3 and extraCharmCount 2.
    /// </summary>
    public void SetSocialID(string socialID, string nameSource, EPersonality personality, EFactionAlignment alignment, string roleName = "", EProceduralMerchantType merchant = EProceduralMerchantType.None, int startingMoney = 0, ItemMetadata[] startingItems = null)
    {
        this.socialID = socialID;
        this.personality = personality;
        this.alignment = alignment;
        this.roleName = roleName;

        Avatar.defaultNameKey = nameSource;

        // The attackable-target selector follows personality and is later used by GetRelation.
        Avatar.ChangeAttackableTargetSelector(personality);

        // When the role name is empty or not found, assignedRoles stays null, so role coroutines
        // never start.
        if (!string.IsNullOrEmpty(roleName))
        {
            var roleTree = SocialIDDatabase.FindRoleByName(roleName);
            if (roleTree)
            {
                assignedRoleGraph = roleTree.Copy() as RoleGraph;
                assignedRoleGraph.Bind(this);
                assignedRoles = assignedRoleGraph.GetRoles();
            }
        }

        var itemSeed = new System.Random(Avatar.RandomID);
        var baseCharmCount = itemSeed.Next(0, 2);
        var charmCount = baseCharmCount;
        var extraCharmCount = 0;

        // The count of server connections is what scales charm counts and food stacks.
        var numOfPlayers = NetworkServer.connections.Count;
        if (numOfPlayers >= 2)
        {
            charmCount++;
            extraCharmCount++;
        }

        if (numOfPlayers >= 3)
        {
            charmCount++;
            extraCharmCount++;
        }

        if (numOfPlayers >= 4)
        {
            charmCount++;
            extraCharmCount++;
        }

        // Merchants add the HARDMERCHANT hard-mode value to Negotiation when that entry exists.
        // They are then tied to a safe: the one Safe.Find returns for this position, or a newly
        // spawned prop when none is found.
        if (merchant != EProceduralMerchantType.None)
        {
            if (DungeonManager.Instance && DungeonManager.Instance.hardModeEnvironment.TryGetValue("HARDMERCHANT", out var negotiationBonus))
            {
                Avatar.AddCustomStat(ECustomStat.Negotiation, negotiationBonus);
            }

            UIMinimapElementImageDatabase.FindByName("Shop");
            Debug.Log($"금고 검색");
            // Both the find and spawn paths end with connectedMerchant pointing back at this unit,
            // when a safe exists.
            MySafe = Safe.Find(transform.position);
            if (!MySafe)
            {
                Debug.Log($"금고 못찾음");
                
                var safeObj = GameObject.Instantiate(
                    PropDatabase.FindPropById("Mat_TravelerMerchant").propPrefab,
                    transform.position, 
                    Quaternion.identity);
                NetworkServer.Spawn(safeObj);
                // The spawned safe goes with the floor the merchant stands on.
                foreach (var floor in FloorGenerator.FloorGenerators)
                    if (floor && Mathf.Abs(floor.transform.position.x - transform.position.x) <= 250f && Mathf.Abs(floor.transform.position.y - transform.position.y) <= 250f)
                        floor.floorRelatedNetworkObjects.Add(safeObj);

                MySafe = safeObj.GetComponent<Safe>();
            }

            Debug.Log($"금고 지정 완료 : {MySafe}");

            if (MySafe)
            {
                MySafe.connectedMerchant = this;
            }
        }

        // When the dungeon environment holds RedMerchant above zero, an avatar of faction Merchant
        // gets no starting money and no generated stock. Its safe instead receives a single fixed
        // entry.
        var addItems = true;
        if (DungeonManager.Instance && DungeonManager.Instance.dungeonEnvironment.TryGetValue("RedMerchant", out var number))
        {
            if (number > 0 && Avatar.faction == "Merchant")
            {
                startingMoney = 0;
                addItems = false;
            }
        }

        // Stock recipes differ by merchant type. The MerchantUnionVendor branch adds one food
        // item, 2 + charmCount charm slots and 1 + extraCharmCount tablet slots, with an
        // extra-damage charm on about half of its rolls (ratio 0.5).
        if (addItems)
        {
            List<ItemMetadata> items = new List<ItemMetadata>();

            // Vendor adds a food stack, a roll between 0 and 3 (1 adds two of item 1, 2 adds one,
            // 0 and 3 add none), then 4 + charmCount charm slots and 2 + extraCharmCount tablet
            // slots. It always gets an extra-damage charm when any candidate exists, because the
            // ratio is 1.
            if (merchant == EProceduralMerchantType.Vendor)
            {
                // Food, bomb, and random
                var foodCount = (sbyte)Mathf.Max(1, numOfPlayers);
                // The food stack has one item per connection and at least one. For example, three
                // connections give a stack of 3.
                items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(0), foodCount));

                var randomItemIdx = itemSeed.Next(0, 4);
                switch (randomItemIdx)
                {
                    case 1:
                        items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(1), 2));
                        break;

                    case 2:
                        items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(1), 1));
                        break;
                }

                // Charm Items and Extra Damage Content
                AddTradingItemsToList(itemSeed, items, 4 + charmCount, 2 + extraCharmCount, 1d);
            }
            else if (merchant == EProceduralMerchantType.MerchantUnionVendor)
            {
                // Food
                items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(0), 1));

                // Charm Items
                AddTradingItemsToList(itemSeed, items, 2 + charmCount, 1 + extraCharmCount, 0.5f);
            }
            else if (merchant == EProceduralMerchantType.SmallVendor)
            {
                // Food, bomb, and random
                var foodCount = (sbyte)Mathf.Max(1, numOfPlayers);
                // SmallVendor's food stack follows the same per-connection rule as Vendor.
                items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(0), foodCount));

                // The result is nonzero two times in three, which adds one of item 1.
                var randomItemShouldBeExisted = itemSeed.Next(0, 3);
                if (randomItemShouldBeExisted != 0)
                {
                    items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(1), (sbyte)1));
                }

                items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(26), (sbyte)1));

                // Charm slots use baseCharmCount only, so player count does not raise them. It
                // requests no tablets.
                AddTradingItemsToList(itemSeed, items, 1 + baseCharmCount, 0, 0.1f);
            }
            else if (merchant == EProceduralMerchantType.PotionVendor)
            {
                // Food, bomb, and random
                var foodCount = (sbyte)Mathf.Max(1, numOfPlayers);
                // More than two connections raise the item 37 stack from 3 to 5.
                if (foodCount > 2)
                {
                    items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(37), (sbyte)5));
                }
                else
                {
                    items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(37), (sbyte)3));
                }

                items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(0), foodCount));
                items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(26), (sbyte)1));

                // This roll uses UnityEngine.Random, not itemSeed, so it can differ between runs
                // for the same avatar. A roll of 0 goes to the default case.
                var specialItemIdx = UnityEngine.Random.Range(0, 8);
                switch (specialItemIdx)
                {
                    case 1:
                        items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(36), (sbyte)1));
                        break;

                    case 2:
                        items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(30), (sbyte)1));
                        items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(31), (sbyte)1));
                        break;

                    case 3:
                        items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(33), (sbyte)1));
                        break;
                    
                    case 4:
                        items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(28), (sbyte)1));
                        items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(29), (sbyte)1));
                        break;

                    case 5:
                        items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(28), (sbyte)1));
                        items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(30), (sbyte)1));
                        break;

                    case 6:
                        items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(34), (sbyte)1));
                        items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(27), (sbyte)1));
                        break;

                    case 7:
                        items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(34), (sbyte)1));
                        items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(38), (sbyte)1));
                        break;
                    
                    default:
                        items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(35), (sbyte)1));
                        break;
                }
            }
            else if (merchant == EProceduralMerchantType.VendorButNoItem)
            {
                // A single item 1 is this type's whole generated stock.
                items.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), ItemDatabase.FindItemById(1), (sbyte)1));
            }

            // Generated stock goes to the safe when one exists, otherwise to the avatar's
            // inventory.
            if (MySafe)
            {
                MySafe.GenerateItemInInventory(items.ToArray());
            }
            else if (Avatar.Inventory)
            {
                Avatar.Inventory.AddItems(items.ToArray());
            }
        }
        else
        {
            // This entry is only placed in a safe. Without one, the unit gets no stock from this
            // branch.
            List<ItemMetadata> items = new List<ItemMetadata>() { new(ItemDatabase.GenerateInstanceID(itemSeed), 5000, (sbyte)1) };
            if (MySafe)
            {
                MySafe.GenerateItemInInventory(items.ToArray());
            }
        }

        merchantType = merchant;
        // startingMoney was zeroed earlier for the RedMerchant case.
        Avatar.AddMoney(startingMoney);
        if (Avatar.Inventory && startingItems != null)
        {
            var itemList = new List<ItemMetadata>();
            foreach (var item in startingItems)
            {
                itemList.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(itemSeed), item.entityID, item.quantity));
            }

            // itemList, built with fresh instance ids, is added in place of the startingItems
            // array.
            Avatar.Inventory.AddItems(itemList.ToArray());
        }

        // Called last, after role, stock and money are all set.
        OnSetSocialID();
    }

    /// <summary>
    /// Subclass hook; empty here.
    /// </summary>
    protected virtual void OnSetSocialID()
    {
    }

    /// <summary>
    /// Only records the command. OnAIUpdate runs it while the relation is not hostile, and leader
    /// following is skipped until the unit arrives.
    /// </summary>
    public void CustomCommand_MoveToPosition(Vector3 targetPosition, bool usePathfinding = true, Action onArrived = null)
    {
        Debug.Log($"CustomCommand_MoveToPosition : {targetPosition}");
        customCommand_MoveToPosition = true;
        customCommand_MoveToPosition_usePathfinding = usePathfinding;
        customCommand_MoveToPositionTargetPosition = targetPosition;
        customCommand_MoveToPositionOnArrived = onArrived;
    }

    /// <summary>
    /// Builds an offer on the client for the observed player. The seed adds both RandomIDs to the
    /// try count; for example, IDs 10 and 20 at try 2 give seed 32. Returns the incremented try
    /// count.
    /// </summary>
    public int AddReplenishmentItemsClientside(int charms, int stoneTablets)
    {
        var player = GameCamera.Instance.Observer;
        var playerSpawner = player.spawner;
        var playerWeaponController = player.GetComponent<WeaponControllerSimple>();

        var itemSeed = new System.Random(Avatar.RandomID + player.RandomID + replenishmentTryCount);

        int addItemCount = 0;
        if (charms > 0)
        {
            // Candidates are grouped by rarity, so a rarity is rolled first and an item is then
            // picked by weight inside that group.
            var weightedItemSelectorsByRarity = new Dictionary<EItemRarity, WeightedItemSelector>();

            // Extra damage contents must be multiplied 1 way probability multiply
            var onlyOneExtraCharmList = new List<int>();
            // Excludes recent offers, non-reward items, dual charms whose categories lack an
            // active combo, unique charms that clash with owned items, weapon charms for another
            // weapon, and items already sold here or already owned.
            foreach (var charmItemId in playerSpawner.unlockedCharms)
            {
                if (replenishmentOverlaps.Contains(charmItemId)) continue;
                
                var charmItemEntity = ItemDatabase.FindItemById(charmItemId);
                if (!charmItemEntity || charmItemEntity.cannotBeReward) continue;

                if (charmItemEntity.isDual)
                {
                    bool isCategoryMatches = true;
                    foreach (var category in charmItemEntity.categories)
                    {
                        var comboEffect = player.Inventory.FindComboEffect(category);
                        if (!comboEffect || !comboEffect.isEnabled || comboEffect.lastAppliedComboEffectCount <= 0)
                        {
                            isCategoryMatches = false;
                            break;
                        }
                    }

                    if (!isCategoryMatches)
                    {
                        Debug.Log($"{charmItemEntity} 거름 : 연결된 카테고리 조건을 충족하지 못함");
                        continue;
                    }
                }

                var dropWeight = player.Inventory.GetItemDropWeight(charmItemEntity);
                var charmTarget = charmItemEntity.resourcePrefab ? charmItemEntity.resourcePrefab.GetComponent<Charm_Basic>() : null;
                if (charmTarget)
                {
                    if (charmTarget.isUniqueEffect && charmTarget.connectedUniqueItems.Count > 0)
                    {
                        // connectedUniqueItems 리스트에 있는 아이템을 가지고 있는지 찾음
                        var isIncompatible = false;
                        foreach (var connectedUniqueItem in charmTarget.connectedUniqueItems)
                        {
                            if (player.Inventory.HasItem(connectedUniqueItem, out _, out _, out _))
                            {
                                // 가지고 있으면 compatible 하지 않음.
                                isIncompatible = true;
                                break;
                            }
                        }

                        if (isIncompatible)
                        {
                            continue;
                        }
                    }

                    // 해당 장비에 대한 무기를 착용하지 않은 상태라면 찾지 않음.
                    if (!charmTarget.isWeaponRelatedCharm || (playerWeaponController.currentWeapon && charmTarget.relatedWeapon == playerWeaponController.currentWeapon.weaponType))
                    {
                        // 개인 상점에 이미 있으면 거름.
                        if (!CurrentSelling || !CurrentSelling.HasItem(charmItemEntity, out _, out _, out _))
                        {
                            // 인벤토리에 이미 있으면 거름.
                            if (!player.Inventory.HasItem(charmItemEntity, out _, out _, out _))
                            {
                                if (!weightedItemSelectorsByRarity.ContainsKey(charmItemEntity.rarity)) weightedItemSelectorsByRarity.Add(charmItemEntity.rarity, new WeightedItemSelector());
                                weightedItemSelectorsByRarity[charmItemEntity.rarity].AddItem(new WeightedItem(charmItemEntity, dropWeight));

                                if (charmItemEntity.isExtraDamage)
                                {
                                    onlyOneExtraCharmList.Add(charmItemId);
                                }
                            }
                        }
                    }
                }
            }

            // 데미지 추가 콘텐츠 중 한 부적만 선택해서 가짐.
            if (onlyOneExtraCharmList.Count > 0)
            {
                // All extra-damage candidates except one randomly kept charm are removed from
                // their rarity groups, so at most one can be offered.
                var randomlySelectedExtra = onlyOneExtraCharmList.GetRandom(itemSeed);
                foreach (var removeTarget in onlyOneExtraCharmList)
                {
                    if (randomlySelectedExtra != removeTarget)
                    {
                        var removeTargetItemEntity = ItemDatabase.FindItemById(removeTarget);
                        if (removeTargetItemEntity && weightedItemSelectorsByRarity.ContainsKey(removeTargetItemEntity.rarity))
                        {
                            weightedItemSelectorsByRarity[removeTargetItemEntity.rarity].RemoveItem(removeTarget);
                        }
                    }
                }
            }

            // Shared retry budget. An empty group for the rolled rarity re-rolls the same slot
            // (i-- then continue). After 10000 empty rolls across all slots, the loop stops with
            // fewer charms.
            var repeat = 10000;
            for (int i = 0; i < charms; i++)
            {
                var randomRarity = ItemDatabase.GetRandomRarity(itemSeed, 0.4f, 0.2f, 0.03f);
                ItemEntity randomizedItemEntity = null;

                if (!weightedItemSelectorsByRarity.TryGetValue(randomRarity, out var selector) || selector.Count == 0)
                {
                    Debug.LogError($"weightedItemSelectorsByRarity[{randomRarity}] 풀에 아이템이 없습니다.");
                    repeat--;
                    if (repeat <= 0)
                    {
                        Debug.LogError($"10000번 시도, 조건에 맞는 부적을 찾을 수 없음");
                        break;
                    }

                    i--;
                    continue;
                }

                // 가중치에 따라 선택
                var weightedItem = selector.GetRandom(itemSeed);
                // The chosen charm is removed from its group, so one call never offers the same
                // charm twice.
                selector.RemoveItem(weightedItem.item.id);
                randomizedItemEntity = weightedItem.item;

                if (randomizedItemEntity != null)
                {
                    // The slot at addItemCount is appended if it is new, or overwritten only if
                    // unpurchased. A purchased slot keeps its item but still uses up the index.
                    if (addItemCount >= replenishments.Count)
                    {
                        replenishments.Add(new ReplenishmentItem(randomizedItemEntity.id));
                    }
                    else if (!replenishments[addItemCount].purchased)
                    {
                        replenishments[addItemCount].entityID = randomizedItemEntity.id;
                    }
                    addItemCount++;

                    // Remembers the pick so the next rolls skip it. Only the newest ten are kept.
                    replenishmentOverlaps.Enqueue(randomizedItemEntity.id);
                    if (replenishmentOverlaps.Count > 10)
                    {
                        replenishmentOverlaps.Dequeue();
                    }
                }
            }
        }

        if (stoneTablets > 0)
        {
            // Tablets are offered only when this player's TABLET stat is positive. Each slot draws
            // up to 10000 times for a tablet of the rolled rarity and stays unfilled if none
            // matches.
            var tabletCandidates = new OptimizedRandomAccessSet<int>();

            // Only when any player has stone tablet ability
            if (player.GetCustomStat(ECustomStat.TABLET) > 0)
            {
                foreach (var stoneTabletItemId in playerSpawner.unlockedStoneTablets)
                {
                    if (replenishmentOverlaps.Contains(stoneTabletItemId)) continue;

                    var itemEntity = ItemDatabase.FindItemById(stoneTabletItemId);
                    if (itemEntity)
                    {
                        tabletCandidates.Add(stoneTabletItemId);
                    }
                }

                for (int i = 0; i < stoneTablets; i++)
                {
                    var randomRarity = ItemDatabase.GetRandomRarity(itemSeed, 0.4f, 0.2f, 0.03f);
                    ItemEntity randomizedItemEntity = null;

                    var search = 10000;
                    while (search > 0 && tabletCandidates.Count > 0)
                    {
                        // An empty candidate set ends the search and leaves this slot empty.
                        var itemId = tabletCandidates.GetElementAt(itemSeed.Next(0, tabletCandidates.Count));
                        var itemEntity = ItemDatabase.FindItemById(itemId);
                        if (itemEntity.rarity == randomRarity)
                        {
                            randomizedItemEntity = itemEntity;
                            tabletCandidates.Remove(itemId);
                            break;
                        }
                        search--;
                    }

                    if (randomizedItemEntity != null)
                    {
                        if (addItemCount >= replenishments.Count)
                        {
                            replenishments.Add(new ReplenishmentItem(randomizedItemEntity.id));
                        }
                        else if (!replenishments[addItemCount].purchased)
                        {
                            replenishments[addItemCount].entityID = randomizedItemEntity.id;
                        }
                        addItemCount++;

                        replenishmentOverlaps.Enqueue(randomizedItemEntity.id);
                        if (replenishmentOverlaps.Count > 10)
                        {
                            replenishmentOverlaps.Dequeue();
                        }
                    }
                }
            }
        }

        // Raising the count changes the seed of the next call, even when nothing was added.
        replenishmentTryCount++;
        return replenishmentTryCount;
    }

    /// <summary>
    /// Wrapper with extra-damage ratio 1, so an extra-damage charm is added whenever any candidate
    /// exists.
    /// </summary>
    public static void AddTradingItems(System.Random itemSeed, List<ItemMetadata> list, int charms, int stoneTablets)
    {
        AddTradingItemsToList(itemSeed, list, charms, stoneTablets, 1d);
    }

    /// <summary>
    /// Rolls shop stock for all players together. Candidates come from every spawner: extra-damage
    /// charms go into their own set, and other charms (not dual, not weapon-related, usable as
    /// rewards, with a Charm_Basic prefab) are kept only if that player lacks them. Each slot rolls
    /// a rarity and draws at random until one matches, up to 10000 draws, and unmatched slots are
    /// skipped. Instance IDs come from itemSeed.Next().
    /// </summary>
    public static void AddTradingItemsToList(System.Random itemSeed, List<ItemMetadata> targetList, int charms, int stoneTablets, double extraDamageCharmRatio)
    {
        if (charms > 0)
        {
            var extra_listOnlyOneOfThem = new OptimizedRandomAccessSet<int>();
            var randomCandidates = new OptimizedRandomAccessSet<int>();

            // Extra damage contents must be multiplied 1 way probability multiply
            foreach (var playerSpawner in PlayerSpawner.MultiplayerList)
            {
                if (playerSpawner)
                {
                    var player = playerSpawner.PlayerAvatar;
                    var playerWeaponController = playerSpawner.GetComponent<WeaponControllerSimple>();

                    foreach (var charmItemId in playerSpawner.unlockedCharms)
                    {
                        var charmItemEntity = ItemDatabase.FindItemById(charmItemId);
                        if (charmItemEntity)
                        {
                            if (charmItemEntity.isExtraDamage)
                            {
                                extra_listOnlyOneOfThem.Add(charmItemId);
                            }
                            else if (!charmItemEntity.isDual)
                            {
                                var charmTarget = charmItemEntity.resourcePrefab ? charmItemEntity.resourcePrefab.GetComponent<Charm_Basic>() : null;

                                // 해당 장비에 대한 무기를 착용하지 않은 상태라면 찾지 않음.
                                if (charmTarget && !charmTarget.isWeaponRelatedCharm && !charmItemEntity.cannotBeReward)
                                {
                                    // 인벤토리에 이미 있으면 거름.
                                    if (!player.Inventory.HasItem(charmItemEntity, out _, out _, out _))
                                    {
                                        randomCandidates.Add(charmItemId);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Each picked item is removed from the candidates, so one call lists it at most once.
            for (int i = 0; i < charms; i++)
            {
                var randomRarity = ItemDatabase.GetRandomRarity(itemSeed, 0.4f, 0.2f, 0.03f);
                ItemEntity randomizedItemEntity = null;

                var search = 10000;
                while (search > 0 && randomCandidates.Count > 0)
                {
                    var itemId = randomCandidates.GetElementAt(itemSeed.Next(0, randomCandidates.Count));
                    var itemEntity = ItemDatabase.FindItemById(itemId);
                    if (itemEntity.rarity == randomRarity)
                    {
                        randomizedItemEntity = itemEntity;
                        randomCandidates.Remove(itemId);
                        break;
                    }
                    search--;
                }

                if (randomizedItemEntity != null)
                {
                    targetList.Add(new ItemMetadata(itemSeed.Next(), randomizedItemEntity, (sbyte)1));
                }
            }

            // For example, ratio 0.5 with NextDouble 0.3 adds one extra-damage charm. A ratio of 0
            // skips the check without drawing a number, which shifts every later draw from
            // itemSeed.
            if (extraDamageCharmRatio > 0 && extraDamageCharmRatio >= itemSeed.NextDouble() && extra_listOnlyOneOfThem.Count > 0)
            {
                var extraItemEntity = ItemDatabase.FindItemById(extra_listOnlyOneOfThem.GetRandom(itemSeed));
                if (extraItemEntity)
                {
                    targetList.Add(new ItemMetadata(itemSeed.Next(), extraItemEntity, (sbyte)1));
                }
            }
        }

        if (stoneTablets > 0)
        {
            var tabletCandidates = new OptimizedRandomAccessSet<int>();

            var obtainAbility = false;
            // Any player with a positive TABLET stat turns on tablets for the whole pool.
            foreach (var playerSpawner in PlayerSpawner.MultiplayerList)
            {
                obtainAbility = obtainAbility || playerSpawner.PlayerAvatar.GetCustomStat(ECustomStat.TABLET) > 0;
            }

            // Only when any player has stone tablet ability
            if (obtainAbility)
            {
                foreach (var playerSpawner in PlayerSpawner.MultiplayerList)
                {
                    foreach (var stoneTabletItemId in playerSpawner.unlockedStoneTablets)
                    {
                        var itemEntity = ItemDatabase.FindItemById(stoneTabletItemId);
                        if (itemEntity)
                        {
                            tabletCandidates.Add(stoneTabletItemId);
                        }
                    }
                }

                for (int i = 0; i < stoneTablets; i++)
                {
                    var randomRarity = ItemDatabase.GetRandomRarity(itemSeed, 0.4f, 0.2f, 0.03f);
                    ItemEntity randomizedItemEntity = null;

                    var search = 10000;
                    while (search > 0 && tabletCandidates.Count > 0)
                    {
                        var itemId = tabletCandidates.GetElementAt(itemSeed.Next(0, tabletCandidates.Count));
                        var itemEntity = ItemDatabase.FindItemById(itemId);
                        if (itemEntity.rarity == randomRarity)
                        {
                            randomizedItemEntity = itemEntity;
                            tabletCandidates.Remove(itemId);
                            break;
                        }
                        search--;
                    }

                    if (randomizedItemEntity != null)
                    {
                        targetList.Add(new ItemMetadata(itemSeed.Next(), randomizedItemEntity, (sbyte)1));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Starts one DoRole coroutine per start node, skipping runOnce roles that finished at least
    /// once. It refuses while any coroutine is tracked, so StopAssignedRoles must clear the map
    /// before roles can start again.
    /// </summary>
    private void StartAssignedRoles()
    {
        if (assignedRoles == null) return;

        if (assignedRoleCoroutines.Count > 0)
        {
            Debug.LogWarning("StartAssignedRoles Failed : 이미 행동 수행중이므로 불가능");
            return;
        }

        foreach (var roleNode in assignedRoles)
        {
            if (roleNode.runOnce == false || !roleDoneCount.TryGetValue(roleNode.roleID, out var count) || count <= 0)
            {
                assignedRoleCoroutines.Add(roleNode.roleID, StartCoroutine(DoRole(roleNode)));
            }
        }
    }

    /// <summary>
    /// Stops every tracked role coroutine and empties the map, so StartAssignedRoles can run again.
    /// </summary>
    private void StopAssignedRoles()
    {
        if (assignedRoles == null) return;

        if (assignedRoleCoroutines.Count == 0)
        {
            return;
        }

        foreach (var coroutine in assignedRoleCoroutines)
        {
            StopCoroutine(coroutine.Value);
        }

        assignedRoleCoroutines.Clear();
    }

    /// <summary>
    /// Checks the node's criteria input every 0.2 s. It then walks the conversation chain from the
    /// start node, yielding each node's DoSomething until MoveNext returns none. Each finished pass
    /// adds one to roleDoneCount, and roles that are not runOnce repeat after 0.4 s.
    /// </summary>
    private IEnumerator DoRole(StartRoleNode roleNode)
    {
        Debug.Log($"지정된 역할 수행 : {name},{roleNode.roleID}");

        while (roleNode.GetInputValue("criteria", false) == false)
        {
            yield return new WaitForSeconds(0.2f);
        }

        Debug.Log($"지정된 역할 수행 조건 충족 : {name},{roleNode.roleID}");
        var node = (ConversationNode)roleNode;
        do
        {
            // Each pass restarts from the start node.
            node = (ConversationNode)roleNode;
            while (node)
            {
                yield return node.DoSomething();
                node = node.MoveNext();
            }

            if (roleDoneCount.ContainsKey(roleNode.roleID))
            {
                roleDoneCount[roleNode.roleID]++;
            }
            else
            {
                roleDoneCount[roleNode.roleID] = 1;
            }

            yield return new WaitForSeconds(0.4f);
        } while (!roleNode.runOnce);
    }

     /// <summary>
     /// True from OnFoundTarget until OnLostTarget. Every path that clears a target checks it, so
     /// OnLostTarget runs once per target.
     /// </summary>
     bool targetFound = false;
     /// <summary>
     /// Faction of the hostile whose discovery started battle in OnFoundTarget. While it is
     /// non-null, OnLostTarget stops that battle.
     /// </summary>
     string foundHostile = null;
    /// <summary>
    /// Closes any open target, then opens the new one with exMark false. A null target leaves the
    /// unit with no target and no found state.
    /// </summary>
    public void SetTarget(UnitAvatar target)
    {
        if (targetFound)
        {
            OnLostTarget();
            targetFound = false;
        }

        CurrentTarget = target;
        if (CurrentTarget)
        {
            OnFoundTarget(false);
            targetFound = true;
        }
    }

    /// <summary>
    /// Runs a destiny-quest check first, so a quest bound just now takes over this conversation.
    /// Each conversation adds one to TalkCount_ plus socialID in the current run's save before the
    /// panel opens.
    /// </summary>
    public void Talk(UnitAvatar unit)
    {
        if (CurrentTalkingAvatar)
        {
            Debug.LogWarning($"이미 대화중인 NPC입니다.");
            return;
        }

        FindDestinyQuest();

        if (!bindedDestinyQuest)
        {
            var roleTree = SocialIDDatabase.FindRoleByName(roleName);
            if (roleTree)
            {
                var myRoleRoutine = roleTree.Copy() as RoleGraph;
                myRoleRoutine.Bind(this);

                if (myRoleRoutine)
                {
                    // The talk counter is raised only when a conversation actually opens.
                    int talkCount = SaveManager.CurrentRun.GetInt("TalkCount_" + socialID, 0);
                    SaveManager.CurrentRun.SetInt("TalkCount_" + socialID, talkCount + 1);

                    UIManager.Instance.GetElement<UI_ConversationPanel>().SetTalkingBehaviours(myRoleRoutine, this,
                        unit, talkCameraZoom);
                    UIManager.Instance.GetElement<UI_ConversationPanel>().Open();
                    CurrentTalkingAvatar = unit;
                }
            }
        }
        else
        {
            Debug.Log("운명 퀘스트 대화 띄움");

            bindedDestinyQuest.npcRoleForQuest.Bind(this);
            int talkCount = SaveManager.CurrentRun.GetInt("TalkCount_" + socialID, 0);
            SaveManager.CurrentRun.SetInt("TalkCount_" + socialID, talkCount + 1);

            UIManager.Instance.GetElement<UI_ConversationPanel>().SetTalkingBehaviours(bindedDestinyQuest.npcRoleForQuest, this,
                unit, talkCameraZoom);
            UIManager.Instance.GetElement<UI_ConversationPanel>().Open();
            CurrentTalkingAvatar = unit;
        }
    }

    /// <summary>
    /// Clears the conversation partner, which lets Talk start a new conversation and a paused move
    /// command continue.
    /// </summary>
    public void StopTalk()
    {
        CurrentTalkingAvatar = null;
    }

    /// <summary>
    /// Scans every live, targetable creature within sightRadius. Hostiles outrank a non-hostile
    /// player chosen earlier. Among hostiles, Nearest keeps the closest and RandomHostileTarget
    /// collects them all and picks one. Non-hostile players count only within friendSightRadius,
    /// and only the first one found is kept. Finding nothing leaves CurrentTarget unchanged.
    /// </summary>
    protected void SearchTarget(EChangeTargetType searchType)
    {
        targetSearched = true;
        List<UnitAvatar> allowedTargets = null;
        if (searchType == EChangeTargetType.RandomHostileTarget)
        {
            allowedTargets = new List<UnitAvatar>();
        }

        ERelationBehaviour relationToPlayersHighPriority = ERelationBehaviour.Friendly;
        UnitAvatar highPriority = null;
        var allCreatures = CombatManager.Instance.AllCreatures;
        foreach (var creature in allCreatures)
        {
            if (creature && creature != Avatar && !creature.IsDead && !creature.canBeTarget.IsFalse())
            {
                var radiusSquared = sightRadius * sightRadius;
                if (((Vector2)creature.transform.position - (Vector2)transform.position).sqrMagnitude <= radiusSquared)
                {
                    // 관계성 파악
                    var rel = GetRelation(creature);
                    if (rel != ERelationBehaviour.Hostile)
                    {
                        // Player case
                        var foundPlayer = creature.GetComponent<PlayerAvatar>();
                        if (foundPlayer &&
                            Vector3.Distance(creature.transform.position, transform.position) <
                            friendSightRadius)
                        {
                            if (!highPriority)
                            {
                                relationToPlayersHighPriority = rel;
                                highPriority = creature;
                            }
                        }
                    }
                    else
                    {
                        // Invulnerable hostiles are never chosen.
                        if (creature.IsInvulnerable)
                            continue;

                        if (searchType == EChangeTargetType.RandomHostileTarget)
                        {
                            allowedTargets.Add(creature);
                        }
                        else
                        {
                            if (highPriority == null)
                            {
                                // Co set first available target with high priority
                                relationToPlayersHighPriority = rel;
                                highPriority = creature;
                            }
                            else
                            {
                                if (relationToPlayersHighPriority != ERelationBehaviour.Hostile)
                                {
                                    // overlap! high prior become hostile
                                    relationToPlayersHighPriority = rel;
                                    highPriority = creature;
                                }
                                else
                                {
                                    // 가장 가까운 타겟으로 설정함.
                                    var distNowTarget = Vector2.Distance(highPriority.transform.position,
                                        transform.position);
                                    var distNewTarget = Vector2.Distance(creature.transform.position, transform.position);
                                    if (distNewTarget < distNowTarget)
                                    {
                                        relationToPlayersHighPriority = rel;
                                        highPriority = creature;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        // In random mode only hostiles are collected. A non-hostile player chosen during the scan
        // therefore stays the pick when no hostile is in sight.
        if (searchType == EChangeTargetType.RandomHostileTarget && allowedTargets != null && allowedTargets.Count > 0)
        {
            highPriority = allowedTargets.GetRandom();
        }

        // Switching from one target to another does not call OnFoundTarget again; it runs only
        // when no target was open.
        if (highPriority)
        {
            CurrentTarget = highPriority;
            if (!targetFound)
            {
                OnFoundTarget(true);
                targetFound = true;
            }
        }
    }

    /// <summary>
    /// Requests at most one path per repathTimer period; the result arrives later through
    /// OnPathComplete. Until then isPathfindingCalculated is false, so a Closer approach stands
    /// still and counts toward teleporting.
    /// </summary>
    protected void CalculatePath(Vector3 destination)
    {
        if (!CanUsePathfindingFeature) return;

        if (repathTimer.Update(0))
        {
            isPathfindingCalculated = false;
            pathDestination = destination;
            seeker.StartPath(transform.position, destination, OnPathComplete);
        }
    }

    /// <summary>
    /// Steps to the next node and returns true once past the last one, which also marks the path as
    /// used up. For example, on a three-node path, index 2 steps to 3, which is past 2, so it
    /// returns true.
    /// </summary>
    public bool MoveNextPathNode()
    {
        if (isPathfindingCalculated)
        {
            currentPathNodeIdx++;
        }

        if (currentPathNodeIdx > (calculatedPath.vectorPath.Count - 1))
        {
            isPathfindingCalculated = false;
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Releases the previous result before claiming the new one, so only one result is held at a
    /// time.
    /// </summary>
    void OnPathComplete(PathResult result)
    {
        if (calculatedPath != null)
        {
            calculatedPath.Release(this);
        }
        calculatedPath = result;
        calculatedPath.Claim(this);

        // A result counts as usable only with at least two nodes and a last node within about
        // 0.816 units of the requested destination (squared distance below 0.6666). Shorter or
        // off-target results stay unusable.
        if (calculatedPath.vectorPath.Count > 1)
        {
            currentPathNodeIdx = 1;
            var lastPathNode = calculatedPath.vectorPath[calculatedPath.vectorPath.Count - 1];
            if ((lastPathNode - pathDestination).sqrMagnitude < 0.6666f)
            {
                isPathfindingCalculated = true;
            }
        }
        else
        {
            currentPathNodeIdx = 0;
        }
    }

    /// <summary>
    /// Stops the avatar. A friendly player is faced; a hostile starts battle and its faction is
    /// recorded for OnLostTarget. The far-distance counter starts again from zero.
    /// </summary>
    protected virtual void OnFoundTarget(bool exMark)
    {
        Avatar.Stop();

        var relation = GetRelation(CurrentTarget);
        var targetPlayer = CurrentTarget.GetComponent<PlayerAvatar>();

        if (relation == ERelationBehaviour.Friendly && targetPlayer)
        {
            Avatar.Aim(CurrentTarget.transform.position);
        }
        else if (relation == ERelationBehaviour.Hostile)
        {
            Avatar.StartBattle();
            foundHostile = CurrentTarget.faction;
        }

        differentRoomCounter = 0;
    }

    /// <summary>
    /// Ends only a battle that OnFoundTarget started, then resets the far-distance counter.
    /// </summary>
    protected virtual void OnLostTarget()
    {
        if (foundHostile != null)
        {
            foundHostile = null;
            Avatar.StopBattle();
        }

        differentRoomCounter = 0;
    }

    /// <summary>
    /// Ends an idle step and calls SetTimer(0) on both idle timers.
    /// </summary>
    public virtual void CancelAction()
    {
        if (isIdleMoving)
        {
            isIdleMoving = false;
            idleMoveTimer.SetTimer(0f);
            idleMovingTimer.SetTimer(0f);
        }
    }

    /// <summary>
    /// Localizes the key, fills in keywords when given, and runs keyword conversion before showing
    /// the bubble at position. Bubbles that show the name are also written to the game log.
    /// </summary>
    [Client]
    public UI_SpeechBubble CreateSpeechBubbleOnClientCustomPosition(Vector3 position, string key, bool showName, float time, bool despawnGuide, Loc.KeywordValue[] keywords)
    {
        var name = showName ? Avatar.Name.ToString() : "";
        var convertedMessage = keywords == null ? Loc._(key) : Loc.Convert(Loc._(key), keywords);
        convertedMessage = KeywordDatabase.Convert(convertedMessage, false, false, true);

        var speechBubble = Avatar.CreateSpeechBubbleCustomPosition(position, convertedMessage, name, showName, time, true);
        if (despawnGuide)
        {
            speechBubble.EnableDespawnGuideOnEOS();
        }

        if (showName)
        {
            GameLogWriter.Instance.WriteLog($"{name} : \"{convertedMessage}\"", Color.white);
        }

        return speechBubble;
    }

    /// <summary>
    /// Server entry point that sends the positioned bubble to every client.
    /// </summary>
    [Server]
    public void BroadcastSpeechBubbleCustomPosition(Vector3 position, string key, bool showName = true, float time = 2.5f, bool despawnGuide = false, Loc.KeywordValue[] keywords = null)
    {
        RpcCreateSpeechBubbleCustomPosition(position, key, showName, time, despawnGuide, keywords);
    }

    [ClientRpc]
    void RpcCreateSpeechBubbleCustomPosition(Vector3 position, string key, bool showName, float time, bool despawnGuide, Loc.KeywordValue[] keywords)
    {
        CreateSpeechBubbleOnClientCustomPosition(position, key, showName, time, despawnGuide, keywords);
    }

    /// <summary>
    /// Same steps as the positioned version, with the bubble placed at the avatar.
    /// </summary>
    [Client]
    public UI_SpeechBubble CreateSpeechBubbleOnClient(string key, bool showName, float time, bool despawnGuide, Loc.KeywordValue[] keywords)
    {
        var name = showName ? Avatar.Name.ToString() : "";
        var convertedMessage = keywords == null ? Loc._(key) : Loc.Convert(Loc._(key), keywords);
        convertedMessage = KeywordDatabase.Convert(convertedMessage, false, false, true);

        var speechBubble = Avatar.CreateSpeechBubble(convertedMessage, name, showName, time, true);
        if (despawnGuide)
        {
            speechBubble.EnableDespawnGuideOnEOS();
        }

        if (showName)
        {
            GameLogWriter.Instance.WriteLog($"{name} : \"{convertedMessage}\"", Color.white);
        }

        return speechBubble;
    }

    [Client]
    public bool IsSpeaking()
    {
        return Avatar.IsSpeechBubbleSpawned();
    }

    /// <summary>
    /// Server entry point that sends the bubble to every client by key; each client localizes it.
    /// </summary>
    [Server]
    public void CreateSpeechBubble(string key, bool showName = true, float time = 2.5f, bool despawnGuide = false, Loc.KeywordValue[] keywords = null)
    {
        RpcCreateSpeechBubble(key, showName, time, despawnGuide, keywords);
    }

    [Client]
    public void SkipCurrentBubbleOnClient()
    {
        Avatar.SkipCurrentSpeechBubble();
    }

    [Server]
    public void DestroyCurrentSpeechBubble()
    {
        RpcDestroyCurrentSpeechBubble();
    }
    
    [ClientRpc]
    void RpcCreateSpeechBubble(string key, bool showName, float time, bool despawnGuide, Loc.KeywordValue[] keywords)
    {
        CreateSpeechBubbleOnClient(key, showName, time, despawnGuide, keywords);
    }

    [ClientRpc]
    public void RpcDestroyCurrentSpeechBubble()
    {
        Avatar.DestroyCurrentSpeechBubble();
    }

    /// <summary>
    /// A null target counts as Neutral. With a leader, the relation is computed with the target's
    /// faction first and the leader's faction second, using the target's selector. Otherwise it
    /// uses this unit's faction toward the target's, with this unit's own selector.
    /// </summary>
    public ERelationBehaviour GetRelation(UnitAvatar target)
    {
        if (!target) return ERelationBehaviour.Neutral;

        if (Avatar.NetworkLeader)
        {
            return RuntimeFactionManager.Instance.GetRelationBehaviour(target.faction, Avatar.NetworkLeader.faction, target.attackableTargetSelector);
        }
        else
        {
            return RuntimeFactionManager.Instance.GetRelationBehaviour(Avatar.faction, target.faction, Avatar.attackableTargetSelector);
        }
    }

    /// <summary>
    /// Hits from the same faction are ignored. An attacker whose faction is not already hostile
    /// becomes a temporary enemy, and a Player hitting a Wanderer also notifies the dungeon. The
    /// attacker becomes the target only while the avatar is not already in battle.
    /// </summary>
    void OnDamaged(DamageInstance damage)
    {
        if (damage != null && damage.origin)
        {
            if (damage.origin is UnitAvatar attacker)
            {
                if (attacker.faction == Avatar.faction)
                {
                    return;
                }

                var factionFlag = RuntimeFactionManager.Instance.FindFactionLayer(attacker.faction);
                var hostileFactions = Avatar.GetHostileFactionLayers(EDamageFromType.None);
                // The faction layers are bit flags. A zero result from the AND means the
                // attacker's flag is not among the hostile ones.
                if ((hostileFactions & factionFlag) == 0)
                {
                    // 이번 방에서 Aggressive 처럼 행동하도록 함. 휘발성 적대 관계를 형성함.
                    Debug.Log($"이번 장소에서 일시적 적대 상태가 됨 : {Avatar.faction}, {attacker.faction}");
                    RuntimeFactionManager.Instance.SetTempEnemyRelation(Avatar.faction, attacker.faction);

                    if (Avatar.faction == "Wanderer" && attacker.faction == "Player" && DungeonManager.Instance)
                    {
                        DungeonManager.Instance.NotifyWanderersHostile();
                    }
                }

                if (!Avatar.IsInBattle)
                {
                    SetTarget(attacker);
                }
            }
        }
    }

    /// <summary>
    /// Releases the target, reports the death to the dungeon, and ends any battle this AI started.
    /// </summary>
    void OnDie(DamageInstance damage)
    {
        if (targetFound)
        {
            OnLostTarget();

            CurrentTarget = null;
            targetFound = false;
        }

        if (DungeonManager.Instance)
        {
            DungeonManager.Instance.NPCDeadCheckServerside(this, damage);
        }

        if (isInBattleActiveByAI)
        {
            isInBattleActiveByAI = false;
            Avatar.StopBattle();
        }
    }

    /// <summary>
    /// With a quest already bound, it only checks whether the last quest in that chain is cleared
    /// and unbinds it if so. Otherwise it binds the first acceptable quest for this socialID whose
    /// chain end is not cleared, spawning an accept marker unless that quest is a starting quest.
    /// </summary>
    void FindDestinyQuest()
    {
        if (DungeonManager.Instance && DungeonManager.Instance.Race.blockDestinyQuest) return;

        if (bindedDestinyQuest)
        {
            // what if you have to go another NPC for quest, and comes back to this NPC again
            var lastQuest = bindedDestinyQuest;
            // Clearing is judged on the last quest of the chain, so a partly finished chain stays
            // bound.
            while (lastQuest.nextQuest)
            {
                lastQuest = lastQuest.nextQuest;
            }
            if (SaveManager.Current.GetBool($"DestinyQuest_{lastQuest.id}_Cleared",false))
            {
                Debug.Log($"퀘스트 클리어 확인. 퀘스트바인딩 제거");
                bindedDestinyQuest = null;
            }
            return;
        }

        var possibleQuests = QuestDatabase.FindDestinyQuestByNPC(socialID);
        if (possibleQuests != null)
        {
            foreach (var quest in possibleQuests)
            {
                if (quest.IsAcceptable)
                {
                    var lastQuest = quest;
                    while (lastQuest.nextQuest)
                    {
                        lastQuest = lastQuest.nextQuest;
                    }

                    if (!SaveManager.Current.GetBool($"DestinyQuest_{lastQuest.id}_Cleared", false))
                    {
                        if (!QuestDatabase.ContainsStartingDestinyQuest(quest))
                        {
                            // The marker spawns at the observer's position when there is one,
                            // otherwise at the unit. Initialize receives a height of size.y + 0.5.
                            var questMarkerSpawnPosition = GameCamera.Instance && GameCamera.Instance.Observer ?
                                GameCamera.Instance.Observer.transform.position :
                                transform.position;

                            destinyQuestMarker = Instantiate(CombatManager.Instance.destinyQuestAcceptMarkerPrefab, 
                                questMarkerSpawnPosition, Quaternion.identity);

                            destinyQuestMarker.GetComponent<DestinyQuestMarker>()
                                .Initialize(this, TopdownActor.size.y + 0.5f, quest);
                        }
                        bindedDestinyQuest = quest;
                        return;
                    }
                }
            }
        }
    }
}
