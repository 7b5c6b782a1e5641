/*
 * Acts as an area spawn point at a stair and, through the required Interactable, sends a player to
 * the world map when touched. Awake hooks MoveTo and IsInteractable onto the Interactable, and
 * OnDestroy unhooks them. Start builds lock-driven animation transitions for the main and extra
 * animators, and an upward stair also calls MapElementUse(true). Export and Import round-trip the
 * spawn offset, target id, lock state and unlock key through a stair XML element.
 */
using Mirror;
using System.Collections.Generic;
using System.Xml.Linq;
using UnityEngine;

[RequireComponent(typeof(Interactable))]
public class DungeonStair : AreaSpawnPointProp, IXml
{
    [Header("이동 시 사운드")]
    public int moveSoundIdx ;
    [Header("계단이 향하는 곳")]
    public EStairDir stairDir;
    public FMODUnity.StudioEventEmitter moveSoundEvent;

    [Header("Spawn Point")]
    public Vector3 spawnPointOffset = Vector3.down;
    /// <summary>
    /// The spawn point is the stair's world position plus spawnPointOffset; with the default offset
    /// of one unit down, a stair at (3, 5, 0) spawns at (3, 4, 0).
    /// </summary>
    public override Vector3 SpawnPoint => this.transform.position + spawnPointOffset;

    public string spawnPointId = "STAIR_DOWN";
    public override string SpawnPointId => spawnPointId;

    [Header("이전 층으로")]
    public LocalizedString cannotGoBackString = new LocalizedString("Think_CannotGoBack");

    [Header("잠김")]
    public bool isLocked = false;
    public string unlockKey = "";
    public LocalizedString unlockKeyName = new LocalizedString("Key_XXXX");
    public GameObject unlockFxPrefab;
    public LocalizedString lockedMessage = new LocalizedString("SystemMessage_Locked");
    public LocalizedString unlockMessage = new LocalizedString("SystemMessage_Unlock");

    public Animator2D_SpriteRenderer animator;
    public List<Animator2D_Basic> otherAnimators = new List<Animator2D_Basic>();

    Interactable interactable;
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(SpawnPoint, 0.2f);
    }
    private void Awake()
    {
        interactable = GetComponent<Interactable>();
        interactable.OnInteraction += MoveTo;
        interactable.CheckInteractable += IsInteractable;
    }

    protected override void Start()
    {
        base.Start();
        if (stairDir == EStairDir.Up) MapElementUse(true);
        // Each animator gets its own freshly built transition list.
        if (animator) animator.SetTransition(GetTransitions());
        foreach (Animator2D_Basic otherAnimator in otherAnimators)
        {
            otherAnimator.SetTransition(GetTransitions());
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        interactable.OnInteraction -= MoveTo;
        interactable.CheckInteractable -= IsInteractable;
    }

    /// <summary>
    /// The criteria lambdas read isLocked each time they run, so a later lock change drives the
    /// animation: locked moves IDLE to CLOSE, unlocked moves CLOSE to OPEN, and OPEN always returns
    /// to IDLE.
    /// </summary>
    List<FSMTransitionMetadata> GetTransitions()
    {
        return new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE","CLOSE",new FSMTransitionCriteria(() => { return isLocked; }), false),
            new FSMTransitionMetadata("CLOSE","OPEN",new FSMTransitionCriteria(() => { return !isLocked; }), false),
            new FSMTransitionMetadata("OPEN","IDLE", new FSMTransitionCriteria(() => { return true; }), true),
        };
    }

    /// <summary>
    /// An unlocked stair sends the player to the world map at this stair's position; a locked one
    /// shows its locked message. Non-player actors are ignored.
    /// </summary>
    public void MoveTo(GameObject actor)
    {
        PlayerAvatar avatar = actor.GetComponent<PlayerAvatar>();

        if (!avatar)
        {
            return;
        }

        if (isLocked)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(lockedMessage.ToString());
            return;
        }

        // Where this floor ends its stage, the race's next stage is made first (a client asks for it
        // by command), so that the world map offers its first floor.
        if (DungeonManager.Instance.generatedFloors.TryGetValue(avatar.currentFloorGuid, out FloorData floor) &&
            DungeonManager.Instance.FindNextStage(floor) is StageEntity nextStage)
        {
            DungeonManager.Instance.LoadStage(nextStage.name);
        }

        avatar.RequestWorldMap(this.transform.position, moveSoundIdx, false);
    }
    
    public XElement Export()
    {
        XElement xml = new XElement("stair");
        xml.Add(new XElement("spawnPointOffset", BratavexUtility.Vector3ToString(spawnPointOffset) ?? ""));
        xml.Add(new XElement("target", this.spawnPointId.Trim() ?? ""));
        // The lock is written as 1 or 0; on import only the text 1 counts as locked, and text that
        // is not an integer makes int.Parse throw.
        xml.Add(new XElement("isLocked", string.Format("{0}", isLocked ? 1 : 0)));
        xml.Add(new XElement("unlockKey", unlockKey));
        xml.Add(new XElement("unlockKeyName", unlockKeyName.key));

        return xml;
    }

    public void Import(XElement element)
    {
        // Import looks for a stair child of the element it is given, so the caller passes the
        // container around what Export returned.
        XElement xml = element.Element("stair");

        if (xml != null)
        {
            // The target element must be present; each later element is optional and leaves its
            // field unchanged when absent.
            this.spawnPointId = xml.Element("target").Value.Trim();

            XElement spawnPointOffsetXml = xml.Element("spawnPointOffset");
            if (spawnPointOffsetXml != null)
            {
                this.spawnPointOffset = BratavexUtility.ParseToVector3(spawnPointOffsetXml.Value);
            }

            XElement isLockedXml = xml.Element("isLocked");
            if (isLockedXml != null)
                this.isLocked = (int.Parse(isLockedXml.Value) == 1);

            XElement unlockKeyXml = xml.Element("unlockKey");
            if (unlockKeyXml != null)
                this.unlockKey = unlockKeyXml.Value;

            XElement unlockKeyNameXml = xml.Element("unlockKeyName");
            if (unlockKeyNameXml != null)
                this.unlockKeyName.key = unlockKeyNameXml.Value;
        }
    }

    /// <summary>
    /// Only stairs whose direction is Down report themselves interactable.
    /// </summary>
    bool IsInteractable() => stairDir == EStairDir.Down;
}
