/*
 * Restores a percentage of an avatar's health once per player. An Interactable interaction calls
 * HandleInteractive, which blocks reuse on this client at once and sends the heal to ServerHeal,
 * either directly on the host or through CmdHeal. The server records each player's GUID in
 * usedGuids, sends effects to every client and marks the minimap icon used only for the healed
 * client. On client start, CmdQueryUsed asks the server whether this player already used the
 * dispenser, so a rejoining client sees it as spent. The interaction text shows the heal
 * percentage after the observer's healing penalties.
 */
using Mirror;
using UnityEngine;
using FMODUnity;
using System.Collections.Generic;

public class HPDispenser : NetworkBehaviour
{
    public GameObject healFxPrefab;
    public Animator2D_Basic hpDispenserGem;
    public Interactable interactable;

    public StudioEventEmitter healSound;

    [Header("Minimap Element")]
    public string minimapElementName = "";

    [Header("Heal")]
    public int healPercent = 60;

    // Track used dispensers per player GUID
    private readonly HashSet<string> usedGuids = new HashSet<string>();

    /// <summary>
    /// Per-client flag; once set, the interactable reports itself unavailable and HandleInteractive
    /// ignores further attempts.
    /// </summary>
    private bool locallyUsed = false;

    private void Awake()
    {
        interactable.OnInteraction += HandleInteractive;
        interactable.InteractionString += GetInteractionString;
        interactable.CheckInteractable += () => { return !locallyUsed; };
    }

    private void Start()
    {
        if (UIManager.Instance && !string.IsNullOrEmpty(minimapElementName))
            UIManager.Instance.GetElement<UI_MapPanel>().AddIcon(transform, minimapElementName);
    }

    public override void OnStartClient()
    {
        base.OnStartClient();

        // Ask server if this user already consumed it
        var guid = BratavexNetworkAuthenticator.GetMyPlayerGuid();
        // Sent from every client that starts this object; the server replies only when the GUID is
        // already recorded.
        CmdQueryUsed(guid);
    }

    private void OnDestroy()
    {
        interactable.OnInteraction -= HandleInteractive;
        interactable.InteractionString -= GetInteractionString;

        if (UIManager.Instance)
            UIManager.Instance.GetElement<UI_MapPanel>().RemoveIcon(transform);
    }
    // ---------------- Interaction (No SyncVar) ----------------

    private void HandleInteractive(GameObject actor)
    {
        if (locallyUsed)
            return;

        var avatar = actor.GetComponent<UnitAvatar>();
        // An avatar already at full health leaves the dispenser unused, so it can still be taken
        // later.
        if (Mathf.Abs(avatar.hp - avatar.MaxHp) <= float.Epsilon)
            return;

        // Block further tries locally right away
        locallyUsed = true;
        hpDispenserGem.gameObject.SetActive(false);

        if (isServer)
            ServerHeal(avatar);
        else
            CmdHeal(avatar);
    }

    [Command(requiresAuthority = false)]
    private void CmdHeal(UnitAvatar avatar, NetworkConnectionToClient sender = null)
    {
        // A client may only heal the avatar bound to its own connection
        if (!avatar || sender == null || avatar.connectionToClient != sender)
            return;

        ServerHeal(avatar);
    }

    [Server]
    private void ServerHeal(UnitAvatar avatar)
    {
        if (!avatar) return;

        // Identify player by GUID
        string guid = "";
        // Avatars without a PlayerSpawner, such as bots, keep an empty GUID and skip the
        // once-per-player check entirely.
        if (avatar.TryGetComponent<PlayerSpawner>(out var spawner))
            guid = spawner.playerGuid;

        // Check if already used by this player
        if (!string.IsNullOrEmpty(guid) && !usedGuids.Add(guid))
        {
            // Already used -> do nothing
            return;
        }

        // Heal whoever used it, player or bot
        avatar.HealPercent(healPercent);

        // Broadcast visuals/sound to all clients
        RpcHeal(avatar);

        // Mark as used on the specific client (target rpc)

        if (avatar.connectionToClient != null)
            TargetHealFx(avatar.connectionToClient);
        else
        {
            // No client connection (bot): mark the icon as used here
            if (UIManager.Instance)
                UIManager.Instance.GetElement<UI_MapPanel>().UseIcon(transform);
        }
    }

    // ----------- Query (reconnect awareness) -----------

    [Command(requiresAuthority = false)]
    private void CmdQueryUsed(string guid, NetworkConnectionToClient sender = null)
    {
        if (!string.IsNullOrEmpty(guid) && sender != null)
        {
            // Nothing is sent back for an unknown GUID, so the client keeps its default unused
            // state.
            if (usedGuids.Contains(guid))
                TargetMarkUsed(sender);
        }
    }

    [TargetRpc]
    private void TargetMarkUsed(NetworkConnectionToClient target)
    {
        // Restores on a rejoined client the same spent state that HandleInteractive sets after a
        // local use.
        locallyUsed = true;
        if (hpDispenserGem)
            hpDispenserGem.gameObject.SetActive(false);

        if (UIManager.Instance && !string.IsNullOrEmpty(minimapElementName))
            UIManager.Instance.GetElement<UI_MapPanel>().UseIcon(transform);
    }

    // -------- Visuals --------

    [ClientRpc]
    private void RpcHeal(UnitAvatar avatar)
    {
        // Runs on every client and spawns the effect at the healed avatar's position.
        if (healFxPrefab)
            SpriteFx.Pool.Spawn(healFxPrefab, avatar.transform.position, null);

        if (healSound)
            healSound.Play();
    }

    [TargetRpc]
    private void TargetHealFx(NetworkConnectionToClient conn)
    {
        if (UIManager.Instance)
            UIManager.Instance.GetElement<UI_MapPanel>().UseIcon(transform);
    }

    private string GetInteractionString()
    {
        float healedAmount = healPercent;

        // Without a camera observer, the unreduced heal percentage is shown.
        if (!GameCamera.Instance || !GameCamera.Instance.Observer)
            return Loc.Convert(interactable.interactionDescription.ToString(), "HEAL_PERCENT", healedAmount.ToString("0.#"));
   
        // Each penalty stat is a percentage clamped at zero and applied to the already reduced
        // value, so the two compound: with healPercent 60, a HEALINGPENALTY of 50 gives 30, then a
        // HARDMODEHEALINGPENALTY of 20 gives 24, shown as "24".
        var healingPenalStat = GameCamera.Instance.Observer.GetCustomStatUnsafe("HEALINGPENALTY");
        if (healingPenalStat < 0) 
            healingPenalStat = 0;
        healedAmount -= healedAmount * (healingPenalStat  / 100f);
   
        var hardModeHealingPenalStat = GameCamera.Instance.Observer.GetCustomStatUnsafe("HARDMODEHEALINGPENALTY");
        if (hardModeHealingPenalStat < 0) 
            hardModeHealingPenalStat = 0;
        healedAmount -= healedAmount * (hardModeHealingPenalStat / 100f);
   
        return Loc.Convert(interactable.interactionDescription.ToString(), "HEAL_PERCENT", healedAmount.ToString("0.#"));
    }
}
