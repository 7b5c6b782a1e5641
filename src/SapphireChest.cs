/*
 * Runs a networked chest that opens once and then gives a fixed sapphire amount to every connected
 * player. An interaction on the server opens it directly, and on a client it is forwarded by a
 * command. The server sets the synced isOpened flag, which also drives the animator's IDLE to
 * OPENED transition. It then sends each player a targeted floating-amount and log message and
 * tells all clients to play the opening effects.
 */
using Febucci.UI;
using Mirror;
using System.Collections.Generic;
using UnityEngine;

public class SapphireChest : NetworkAreaProp
{
    public Interactable interactable;
    public Animator2D_Basic animator;
    public GameObject      sapphireIcon;

    [Header("Fx")]
    public Transform  fxPosition;
    public GameObject boxOpenFxPrefab;

    public   int  defaultSapphire = 1;
    /// <summary>
    /// Written only on the server and synced to clients; it blocks repeat openings and feeds the
    /// animator transition.
    /// </summary>
    [SyncVar] public bool isOpened;

    [Header("Log")]
    public LocalizedString acquireSapphireString           = new("");
    public LocalizedString acquireSapphireFromPlayerString = new("");

    

    /// <summary>
    /// Subscribed here and removed in OnDestroy so a destroyed chest no longer receives interaction
    /// events.
    /// </summary>
    private void Awake()
    { interactable.OnInteraction += OpenChestByInteraction; }

    protected override void Start()
    {
        base.Start();

        List<FSMTransitionMetadata> transitionMeta = new()
        { new FSMTransitionMetadata("IDLE", "OPENED", new FSMTransitionCriteria( () => isOpened), false ) };   
        animator.SetTransition(transitionMeta);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        interactable.OnInteraction -= OpenChestByInteraction;
    }

    private void OpenChestByInteraction(GameObject actor)
    {
        // Client-side early exit only; the server checks again because a client may act before the
        // synced flag arrives.
        if (isOpened)
            return;

        UnitAvatar unitAvatar = actor.GetComponent<UnitAvatar>();

        if (unitAvatar == null)
            return;

        if (isServer)
            LocalCreateSapphire(unitAvatar);
        else
            CmdCreateSapphire(unitAvatar);
    }

    /// <summary>
    /// With requiresAuthority false, any client can send this command, not just the owner.
    /// </summary>
    [Command(requiresAuthority = false)]
    void CmdCreateSapphire(UnitAvatar unitAvatar)
    {
        LocalCreateSapphire(unitAvatar);
    }



    [Server]
    void LocalCreateSapphire(UnitAvatar unitAvatar)
    {
        // The first request to reach the server opens the chest; later duplicate commands stop
        // here.
        if (isOpened)
            return;

        isOpened = true;

        // The opener's name is sent to every client so each can tell whether it opened the chest
        // itself.
        string openerName = unitAvatar.GetComponent<PlayerAvatar>().Name;

        foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
        {
            if (connection.identity)
            {
                PlayerSpawner playerSpawner = connection.identity.GetComponent<PlayerSpawner>();

                if (playerSpawner)
                {
                    // Every connected player with a PlayerSpawner gets the amount, not only the
                    // opener; with defaultSapphire 1 and three players, each gains 1.
                    playerSpawner.sapphireInRun = playerSpawner.sapphireInRun + defaultSapphire;

                    TargetShowSapphireMessage(connection, playerSpawner.PlayerAvatar, defaultSapphire, openerName);
                }
            }
        }
        RpcCreateSapphireFx();

        isMapElementUsed = true;
    }

    [ClientRpc]
    void RpcCreateSapphireFx()
    {
        interactable.enabled = false; 
        sapphireIcon.SetActive(false);

        SpriteFx.Pool.Spawn(boxOpenFxPrefab, fxPosition.position, null);
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, Vector2.right * 0.125f, 0.15f, 1.0f);
    }


    [TargetRpc]
    void TargetShowSapphireMessage(NetworkConnectionToClient conn, PlayerAvatar player, int amount, string openerName)
    { 
        // Two separate random samples give the x and y offsets, and y is raised by 1 so the text
        // lands roughly above the player.
        Vector3 landingPosition = player.transform.position + new Vector3(Random.insideUnitCircle.x, Random.insideUnitCircle.y + 1.0f, 0);
        var text = UIManager.Pool.Spawn<UI_DamageParticle>(landingPosition);
        text.SetDamage(string.Format("<sprite=\"Keyword\" name=Sapphire> +{0}", amount), Color.white);

        // Names are compared as strings: the opener gets the AMOUNT-only message, and others get
        // one that names the opener.
        if (player.Name == openerName)
        {
            Loc.KeywordValue[] keywordValuePair = new Loc.KeywordValue[]
            {
                new Loc.KeywordValue("AMOUNT", amount.ToString()),
            };
            GameLogWriter.Instance.WriteLog(Loc.Convert(acquireSapphireString.ToString(), keywordValuePair), Color.cyan);
        }
        else
        {
            Loc.KeywordValue[] keywordValuePair = new Loc.KeywordValue[]
           {
                new Loc.KeywordValue("PLAYER", openerName),
                new Loc.KeywordValue("AMOUNT", amount.ToString())
            };
            GameLogWriter.Instance.WriteLog(Loc.Convert(acquireSapphireFromPlayerString.ToString(), keywordValuePair), Color.cyan);
        }
    }
}
