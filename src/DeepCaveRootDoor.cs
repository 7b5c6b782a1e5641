/*
 * Runs a networked door that sends players to targetStageName. If any listed player is beyond
 * moveTogetherDistance when someone interacts, only that player is moved; otherwise the synced
 * isStartMoving flag is raised. The flag drives the IDLE to OPEN animation on every peer, whose
 * animator events play the flashes, shakes and sounds. On the server, Update then waits out
 * delayMoveTimer, moves the avatars found on connections, and later clears the flag through
 * retryTimer.
 */
using Febucci.UI;
using FMODUnity;
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Runtime.InteropServices;

public class DeepCaveRootDoor : NetworkBehaviour
{
    [Header("Move")]
    public string targetStageName = "DeepCave_Dark";
    public Timer delayMoveTimer = new Timer(4f, false, false);
    public Timer retryTimer = new Timer(1f);
    public float moveTogetherDistance = 10.0f;
    /// <summary>
    /// Set when the retry timer clears the flag, so the next start runs the delay timer again even
    /// though its Check already reports done.
    /// </summary>
    bool retry = false;

    public LocalizedString interactionText_DoorOpened = new LocalizedString("Interaction_Enter");

    [SyncVar] public bool isStartMoving;

    /// <summary>
    /// Setting through this property marks sync bit 1 so Mirror sends the value to clients;
    /// assigning the field directly changes only the local copy.
    /// </summary>
    public bool NetworkisStartMoving
    {
        get => isStartMoving;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isStartMoving, 1uL, null);
    }

    #region Animation
    [Header("Animation")]
    public Animator2D_Basic rootDoorAnimator;
    public StudioEventEmitter sealDispelSoundEvent;
    public StudioEventEmitter rootTransformSoundEvent;
    public StudioEventEmitter rootDestroySoundEvent;
    public StudioEventEmitter doorBeginOpenSoundEvent;
    public StudioEventEmitter doorEndOpenSoundEvent;
    #endregion

    [Header("Interactable")]
    public Interactable interactable;

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, moveTogetherDistance);
    }

    private void Awake()
    {
        // Subscribed here and removed in OnDestroy, so interactable must be assigned before the
        // object wakes.
        interactable.OnInteraction += HandleInteraction;
        interactable.CheckInteractable += CheckInteractable;
    }
    private void Start()
    {
        // The criterion is a lambda, so each peer opens the door as soon as the synced flag turns
        // true there.
        List<FSMTransitionMetadata> metadatas = new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "OPEN", new FSMTransitionCriteria(() => isStartMoving), false),
        };
        rootDoorAnimator.SetTransition(metadatas);
    }

    private void OnDestroy()
    {
        interactable.OnInteraction -= HandleInteraction;
        interactable.CheckInteractable -= CheckInteractable;
    }
    bool CheckInteractable()
    {
        // Interaction is offered only until a group start begins, and again after the retry step
        // clears the flag.
        return isStartMoving == false;
    }
    private void Update()
    {
        if (isServer && isStartMoving)
        {
            // The delay timer advances while Check is false or a retry is pending; once it has
            // completed, retryTimer runs instead.
            if(!delayMoveTimer.Check() || retry)
            {
                if (delayMoveTimer.Update(Time.deltaTime))
                {
                    retry = false;

                    // Only connections with a spawned identity and an avatar whose isOwned is true
                    // on the server are asked to move.
                    foreach (var connection in NetworkServer.connections)
                    {
                        if (connection.Value.identity)
                        {
                            PlayerAvatar ava = connection.Value.identity.GetComponent<PlayerAvatar>();

                            if (ava && ava.isOwned)
                            {
                                ava.RequestMoveStage(targetStageName);
                            }
                        }
                    }
                }
            }
            else if(retryTimer.Update(Time.deltaTime))
            {
                // Clearing the flag re-enables interaction; retry makes the next start count the
                // delay again.
                NetworkisStartMoving = false;
                retry = true;
            }
        }
    }

    void HandleInteraction(GameObject actor)
    {
        if (isStartMoving)
            return;

        PlayerAvatar p;
        if (actor.TryGetComponent(out p))
        {
            // Counts avatars within moveTogetherDistance, the actor included; with three spawners
            // listed and two nearby, 2 < 3 sends only the actor on.
            int totalClosePlayer = 0;
            // 檢查周圍玩家數量是否太少
            // MultiplayerList holds every player's spawner, on the server and on a client alike.
            foreach (var spawner in PlayerSpawner.MultiplayerList)
            {
                // Null spawners or avatars are not counted but still add to MultiplayerList.Count,
                // so they force the single-player path.
                if (spawner)
                {
                    PlayerAvatar ava = spawner.PlayerAvatar;

                    if (ava)
                    {
                        if ((transform.position - ava.transform.position).magnitude <= moveTogetherDistance)
                        {
                            totalClosePlayer++;
                        }
                    }
                }
            }

            // 如果週遭玩家小於總玩家數則直接各自開啟
            if(totalClosePlayer < PlayerSpawner.MultiplayerList.Count)
            {
                p.RequestMoveStage(targetStageName);
            }
            else
            {
                // The host writes the SyncVar directly; a client has to ask the server through the
                // command.
                if (isServer)
                {
                    NetworkisStartMoving = true;
                }
                else
                {
                    CmdStartMoving();
                }
            }

        }
    }

    [Command]
    void CmdStartMoving()
    {
        NetworkisStartMoving = true;
    }

    [AnimatorEvent]
    public void DispelSeal()
    {
        UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(1, 1, 1, 0.2f), 0.2f);
        if (sealDispelSoundEvent) sealDispelSoundEvent.Play();
    }

    [AnimatorEvent]
    public void TransformToStoneRoot()
    {
        if (rootTransformSoundEvent) rootTransformSoundEvent.Play();
    }

    [AnimatorEvent]
    public void DestroyRoot()
    {
        UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(1, 1, 1, 0.5f), 0.5f);
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, Vector2.up * 3, 0.5f, 1f);
        if (rootDestroySoundEvent) rootDestroySoundEvent.Play();
    }

    [AnimatorEvent]
    public void BeginOpenDoor()
    {
        // Swaps the prompt to the entering text once the opening animation reaches this point.
        interactable.interactionDescription = interactionText_DoorOpened;
        if(doorBeginOpenSoundEvent) doorBeginOpenSoundEvent.Play();
    }

    [AnimatorEvent]
    public void EndOpenDoor()
    {
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, Vector2.right * 0.8f, 1f);
        if (doorEndOpenSoundEvent) doorEndOpenSoundEvent.Play();
    }
}
