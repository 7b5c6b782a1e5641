/*
 * Portal that opens once a unit avatar comes within radius, if its target switch is empty or on.
 * Opening plays BEGIN then CYCLE on both animators. Interaction is allowed only after Activate,
 * which also turns on the lights and the collider. Entering is host-only and either moves everyone
 * into the race's first stage or shows blocking quest messages.
 */
using Mirror;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class TreePortal : MonoBehaviour
{
    public float radius = 2;
    public Animator2D_Basic portalAnimator;
    public Animator2D_Basic unlitAnimator;
    public Interactable interactable;

    public bool isOpened;
    bool isActivate;

    /// <summary>
    /// Circle-cast results. Entries past the returned count are not read.
    /// </summary>
    private TopdownRigidbody[] hits = new TopdownRigidbody[5];
    public Timer targetSwitchCheckTimer = new Timer(0.25f);
    /// <summary>
    /// Switch name to wait for. An empty or whitespace name means no switch is required.
    /// </summary>
    public string targetSwitch = "";

    public GameObject[] lightObjs;
    public GameObject colliderObject;

    public LocalizedString onlyCanUseHost = new LocalizedString("SystemMessage_OnlyCanUseHost");

    private void OnDrawGizmos()
    {
        Gizmos.DrawWireSphere(transform.position, radius);
    }

    void Start()
    {
        List<FSMTransitionMetadata> transitions = new()
        {
            new FSMTransitionMetadata("IDLE", "BEGIN", new FSMTransitionCriteria(() =>
            {
                return isOpened == true;
            })),
            new FSMTransitionMetadata("BEGIN", "CYCLE", new FSMTransitionCriteria(() =>
            {
                return true;
            }), true),
        };

        portalAnimator.SetTransition(transitions);
        unlitAnimator.SetTransition(transitions);

        // The interaction stays blocked until Activate has run, regardless of isOpened.
        interactable.CheckInteractable += new(() =>
        {
            return isActivate == true ? true : false;
        });
    }

    void Update()
    {
        if(isOpened == false)
        {
            // Checks run every 0.25 s and stop once the portal has opened, since this code never
            // sets isOpened back to false.
            if(targetSwitchCheckTimer.Update(Time.deltaTime))
            {
                if(string.IsNullOrWhiteSpace(targetSwitch) == true || SwitchManager.GetSwitch(targetSwitch))
                {
                    int count = TopdownSpatialHash.CircleCastNonAlloc(transform.position, radius, hits);
                    for (int i = 0; i < count; ++i)
                    {
                        if (hits[i].TryGetComponent<UnitAvatar>(out var value))
                        {
                            // Any unit avatar in range opens the portal.
                            isOpened = true;
                        }
                    }
                }
            }

        }
    }

    /// <summary>
    /// Enables interaction plus each light object and the collider object. A null collider object
    /// is skipped.
    /// </summary>
    public void Activate()
    {
        isActivate = true;

        foreach(var light in lightObjs)
        {
            light.SetActive(true);
        }

        if (colliderObject)
        {
            colliderObject.SetActive(true);
        }
    }

    /// <summary>
    /// The Interactable's call: the host asks every player whether a main quest keeps them in town;
    /// when none does, everyone moves into the race's first stage, else each such quest's message shows.
    /// </summary>
    public void Enter(GameObject actor)
    {
        // On a client without a running server, only the host-only message shows.
        if (NetworkServer.active == false)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(onlyCanUseHost.ToString());
            return;
        }

        DungeonManager dungeon = DungeonManager.Instance;
        // The callback's dictionary values hold quest node IDs. A main quest node whose ID appears
        // there and that must be completed in town has its message shown.
        dungeon.CanEnterDungeon((canEnter, questNodes) =>
        {
            if (canEnter)
            {
                dungeon.LoadStageAndMove(dungeon.Race.stages[0].name);
                return;
            }

            foreach (MainQuestNodeEntity node in QuestDatabase.GetAllMainQuestNodes())
            {
                if (node.mustBeCompletedInTown && questNodes.Values.Any(ids => ids.Contains(node.nodeID)))
                {
                    UIManager.Instance.GetElement<UI_SystemMessage>().Open(node.incompleteMessageInTown.ToString());
                }
            }
        });
    }
}
