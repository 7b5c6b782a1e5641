/*
 * A networked quest board that the player gathers once to advance the floor's gather objective. An
 * interaction on any client sends a command to the server. The server checks the board and the
 * floor generator, reports progress and sets isGathered. That synced flag then drives the visuals
 * on every peer through its change hook: sprite swaps, hidden props, a sound, the interactable and
 * the guide.
 */
using UnityEngine;
using System;
using Mirror;
using WaitUntil = UnityEngine.WaitUntil;
using Color = UnityEngine.Color;
using UnityEngine.Tilemaps;
using UnityEngine.Events;
using UnityEngine.Rendering.Universal;
using FMODUnity;
using FMOD.Studio;
using Task = System.Threading.Tasks.Task;
using Debug = UnityEngine.Debug;
using UnityStatus = UnityEngine.Networking.UnityWebRequest.Result;
using TextMeshProUGUI = TMPro.TextMeshProUGUI;
using Random = UnityEngine.Random;

public class QuestBoardProp_GatherResources : NetworkBehaviour, IFloorProp
{
    public Interactable interactable;
    public GameObject guideObject;
    
    [SyncVar]
    public FloorGenerator floorGenerator;

    [Serializable]
    public class SpriteState
    {
        public SpriteRenderer spriteRenderer;
        public Sprite normalSprite;
        public Sprite gatheredSprite;
    }

    [SerializeField] private SpriteState[] spriteStates = new SpriteState[0];
    [SerializeField] private GameObject[] props = new GameObject[0];

    /// <summary>
    /// Changes reach clients through OnIsGatheredChanged, which is the only place the sound, the
    /// interactable and the guide are updated.
    /// </summary>
    [SyncVar(hook = nameof(OnIsGatheredChanged))]
    public bool isGathered = false;

    [SerializeField] private FMODUnity.StudioEventEmitter soundEventEmitter;

    public void SetFloorGeneratorServer(FloorGenerator floorGenerator)
    {
        this.floorGenerator = floorGenerator;
    }

    private void OnIsGatheredChanged(bool oldValue, bool newValue)
    {
        UpdateSprites(newValue);

        if (newValue && soundEventEmitter != null)
        {
            soundEventEmitter.Play();
        }

        // A gathered board stops being interactable, and its guide is hidden.
        if (interactable) interactable.enabled = !newValue;
        if (guideObject) guideObject.SetActive(!newValue);
    }

    private void UpdateSprites(bool gathered)
    {
        foreach (var state in spriteStates)
        {
            if (state.spriteRenderer != null)
            {
                state.spriteRenderer.sprite = gathered ? state.gatheredSprite : state.normalSprite;
            }
        }

        foreach (var prop in props)
        {
            if (prop) prop.SetActive(!gathered);
        }
    }

    private void Start()
    {
        // Applies the current flag at startup so the sprites and props match it even when no
        // change hook has run.
        UpdateSprites(isGathered);
    }
    public void DoInteraction(GameObject actor)
    {
        CmdDoInteraction();
    }

    /// <summary>
    /// requiresAuthority is false so any client can gather the board, not only the object's owner.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdDoInteraction()
    {
        // Repeated or simultaneous interactions are ignored once the board is gathered, so
        // progress is counted once.
        if (isGathered) return;

        // Without a floor generator, nothing is counted and the board stays ungathered and
        // interactable.
        if (floorGenerator)
        {
            floorGenerator.AddQuestObjectiveProgress_GatherQuestProp();
            isGathered = true;
        }
    }
}
