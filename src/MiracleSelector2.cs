/*
 * Lets each player acquire one miracle, once, from a weighted random set of choices offered at
 * this networked object. On a host an interaction opens the panel directly; on a client it sends a
 * command, and the server generates the choices and sends them back by targeted RPC. Acquisitions
 * are stored in the synced acquiredHashes list as Base64 SHA-256 hashes of player GUIDs, and each
 * client compares its own hash to hide the fruit, disable interaction and mark the minimap icon.
 * Each player's choice set is cached until a reroll clears it, and the seed makes the same request
 * reproduce the same set.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public partial class MiracleSelector2 : NetworkBehaviour, IRandomID {
    [Header("Interactable")]
    public FMODUnity.StudioEventEmitter acquireSoundEvent;
    public Interactable interactable;
    [Header("Fruit")]
    public GameObject fruitObj;
    [Header("Minimap Element")]
    public string minimapElementName = "";

    /// <summary>
    /// Synced from server to clients and -1 until assigned; it is part of the seed in
    /// GenerateMiracles.
    /// </summary>
    [SyncVar]
    public int randomID = -1;

    /// <summary>
    /// This setter goes through Mirror's sync var setter with dirty bit 1, so values set here are
    /// sent to clients; SetRandomID writes the field directly and does not use it.
    /// </summary>
    public int NetworkrandomID
    {
        get => randomID;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref randomID, 1uL, null);
    }

    /// <summary>
    /// Holds one entry per player that has acquired here; LocalHandleMiracle's Contains check keeps
    /// out duplicates, and empty hashes are never added.
    /// </summary>
    public readonly SyncList<string> acquiredHashes = new SyncList<string>();

    /// <summary>
    /// The choice set currently offered to each player. It is kept across repeated interactions so
    /// reopening shows the same choices, and it is removed only by a reroll.
    /// </summary>
    private Dictionary<NetworkIdentity, List<Miracle>> currentMiracles   = new Dictionary<NetworkIdentity, List<Miracle>>();
    /// <summary>
    /// Every miracle already offered to a player across rerolls. These are excluded from new sets
    /// until the pool runs dry, and then the history is cleared.
    /// </summary>
    private Dictionary<NetworkIdentity, List<Miracle>> requestedMiracles = new Dictionary<NetworkIdentity, List<Miracle>>();
    /// <summary>
    /// The number of rerolls per player, added into the seed so each reroll gives a different but
    /// reproducible draw.
    /// </summary>
    private Dictionary<NetworkIdentity, int>           rerolledCount     = new Dictionary<NetworkIdentity, int>();

    private Dictionary<Miracle, ItemMetadata[]> currentItems = new Dictionary<Miracle, ItemMetadata[]>();

    /// <summary>
    /// Reassigned on every GenerateMiracles call, so it holds no state between calls.
    /// </summary>
    System.Random rand;

    public int RandomID {
        get { return randomID; }
    }

    /// <summary>
    /// Lazily cached. If the local GUID is empty the hash stays empty and is recomputed on each
    /// access.
    /// </summary>
    private string myHashCache;
    private string MyHash {
        get {
            if (string.IsNullOrEmpty(myHashCache))
                myHashCache = HashGuid(BratavexNetworkAuthenticator.GetMyPlayerGuid());
            return myHashCache;
        }
    }

    /// <summary>
    /// An empty local hash always yields false, so a client without a GUID never counts as having
    /// acquired.
    /// </summary>
    private bool LocalAcquired {
        get { return !string.IsNullOrEmpty(MyHash) && acquiredHashes.Contains(MyHash); }
    }

    /// <summary>
    /// SHA-256 over the UTF-8 bytes, Base64-encoded. Empty input returns empty, which callers treat
    /// as "no player".
    /// </summary>
    private static string HashGuid(string guid) {
        if (string.IsNullOrEmpty(guid)) return "";
        using (SHA256 sha = SHA256.Create())
            return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(guid)));
    }

    /// <summary>
    /// Reads playerGuid from a PlayerSpawner on the controller's object; a null controller or a
    /// missing component gives an empty hash.
    /// </summary>
    [Server]
    private static string GuidHashFor(MiracleController mc) {
        if (mc == null) return "";
        PlayerSpawner ps;
        return HashGuid(mc.TryGetComponent(out ps) ? ps.playerGuid : "");
    }


    /// <summary>
    /// Subscribes before Start runs; interactable must be assigned in the inspector.
    /// </summary>
    private void Awake() {
        interactable.OnInteraction += HandleInteraction;
        acquiredHashes.Callback += acquired_Callback;
    }

    private void Start() {
        if (UIManager.Instance && !string.IsNullOrEmpty(minimapElementName))
            UIManager.Instance.GetElement<UI_MapPanel>().AddIcon(transform, minimapElementName);

        // Shows the taken state at spawn when the list already holds this client's hash, rather
        // than only on a later list change.
        if (LocalAcquired) ApplyAcquiredVisualLocal();
    }

    /// <summary>
    /// Mirrors Awake and Start: both handlers are unsubscribed and the minimap icon is removed.
    /// </summary>
    private void OnDestroy() {
        interactable.OnInteraction -= HandleInteraction;
        acquiredHashes.Callback -= acquired_Callback;
        if (UIManager.Instance)
            UIManager.Instance.GetElement<UI_MapPanel>().RemoveIcon(transform);
    }


    public void SetRandomID(int id) {
        randomID = id;
    }

    /// <summary>
    /// When this client's own hash is added, the miracle is shown as taken here too.
    /// </summary>
    private void acquired_Callback(SyncList<string>.Operation op, int index, string oldItem, string newItem) {
        // Only additions count. Removing or replacing an entry never restores the fruit or the
        // interaction.
        if ((op == SyncList<string>.Operation.OP_ADD || op == SyncList<string>.Operation.OP_INSERT)
            && !string.IsNullOrEmpty(newItem) && newItem == MyHash) {
            ApplyAcquiredVisualLocal();
        }
    }

    private void ApplyAcquiredVisualLocal() {
        if (interactable) interactable.enabled = false;
        if (fruitObj) fruitObj.SetActive(false);
        if (UIManager.Instance && !string.IsNullOrEmpty(minimapElementName))
            UIManager.Instance.GetElement<UI_MapPanel>().UseIcon(transform, true);
    }

    /// <summary>
    /// The host plays feedback and records the hash itself. A client sends a command, and the
    /// server records the hash and answers with a targeted RPC that plays the same feedback on that
    /// client only.
    /// </summary>
    public void HandleMiracleAcquired(MiracleController miracleController) {
        if (isServer) {
            if (acquireSoundEvent) acquireSoundEvent.Play();
            if (UIManager.Instance)
                UIManager.Instance.GetElement<UI_MapPanel>().UseIcon(transform, true);
            fruitObj.SetActive(false);
            LocalHandleMiracle(miracleController);
        } else {
            CmdHandleMiracleAcquired(miracleController);
        }
    }

    /// <summary>
    /// requiresAuthority is false because the player does not own this object, so any client can
    /// call it.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdHandleMiracleAcquired(MiracleController miracleController) {
        LocalHandleMiracle(miracleController);
        TargetHandleMiracleAcquired(miracleController.connectionToClient);
    }

    [Server]
    private void LocalHandleMiracle(MiracleController miracleController) {
        string hash = GuidHashFor(miracleController);
        if (!string.IsNullOrEmpty(hash) && !acquiredHashes.Contains(hash))
            acquiredHashes.Add(hash);
    }

    /// <summary>
    /// Only the acquiring client hides the fruit. Other players keep seeing it, because each player
    /// acquires separately.
    /// </summary>
    [TargetRpc]
    private void TargetHandleMiracleAcquired(NetworkConnectionToClient conn) {
        if (acquireSoundEvent) acquireSoundEvent.Play();
        if (UIManager.Instance)
            UIManager.Instance.GetElement<UI_MapPanel>().UseIcon(transform, true);
        fruitObj.SetActive(false);
    }

    private void HandleInteraction(GameObject actor) {
        Debug.Log("HandleInteraction");
        MiracleController miracleController = actor.GetComponent<MiracleController>();
        // 防止本地玩家點擊按鈕時送出重複請求
        if (LocalAcquired) return;

        if (isServer) {
            LocalRequestMiracle(miracleController);
        } else {
            Debug.Log("CmdRequestMiracle");
            CmdRequestMiracle(miracleController);
        }
    }

    /// <summary>
    /// A reroll costs one die and does nothing when rerollDice is zero or less. It increments the
    /// count and drops the cached set, so GenerateMiracles builds a new one under a new seed before
    /// reopening the panel.
    /// </summary>
    public void RequestReroll(MiracleController miracleController) {
        if (isServer) {
            PlayerAvatar avatar = miracleController.GetComponent<PlayerAvatar>();
            if (avatar.rerollDice <= 0) return;
            avatar.AddDice(-1);

            // The first reroll stores 1; later ones increment.
            if (!rerolledCount.ContainsKey(miracleController.netIdentity))
                rerolledCount[miracleController.netIdentity] = 1;
            else
                rerolledCount[miracleController.netIdentity]++;

            Debug.Log("Reroll Success");
            currentMiracles.Remove(miracleController.netIdentity);
            LocalRequestMiracle(miracleController);
        } else {
            CmdRequestReroll(miracleController);
        }
    }

    [Command(requiresAuthority = false)]
    private void CmdRequestReroll(MiracleController miracleController, NetworkConnectionToClient sender = null) {
        // Rejects calls whose sending connection does not own the controller, and players who have
        // already acquired.
        if (miracleController.connectionToClient != sender) return;
        if (acquiredHashes.Contains(GuidHashFor(miracleController))) return;
        Debug.Log("Reroll");
        PlayerAvatar avatar = miracleController.GetComponent<PlayerAvatar>();
        if (avatar.rerollDice <= 0) return;
        avatar.AddDice(-1);

        if (!rerolledCount.ContainsKey(miracleController.netIdentity))
            rerolledCount[miracleController.netIdentity] = 1;
        else
            rerolledCount[miracleController.netIdentity]++;

        Debug.Log("Reroll Success");
        currentMiracles.Remove(miracleController.netIdentity);
        // Choices are generated on the server, and only the resulting metadata reaches the client.
        TargetHandleMiracleRequest(miracleController.connectionToClient, miracleController,
            GenerateMiracles(miracleController.netIdentity, miracleController.UnitAvatar.RandomID,
                             miracleController.UnitAvatar));
    }

    [Command(requiresAuthority = false)]
    private void CmdRequestMiracle(MiracleController miracleController) {
        Debug.Log("CmdRequestMiracle");
        // A player who has already acquired gets no reply, so no panel opens.
        if (acquiredHashes.Contains(GuidHashFor(miracleController))) return;
        Debug.Log("TargetHandleMiracleRequest");
        TargetHandleMiracleRequest(miracleController.connectionToClient, miracleController,
            GenerateMiracles(miracleController.netIdentity, miracleController.UnitAvatar.RandomID,
                             miracleController.UnitAvatar));
    }

    [Server]
    private void LocalRequestMiracle(MiracleController miracleController) {
        if (acquiredHashes.Contains(GuidHashFor(miracleController))) return;
        miracleController.OpenMiraclePanel(
            GenerateMiracles(miracleController.netIdentity, miracleController.UnitAvatar.RandomID,
                             miracleController.UnitAvatar),
            this);
    }

    /// <summary>
    /// The controller may be gone by the time the RPC arrives, hence the null check.
    /// </summary>
    [TargetRpc]
    private void TargetHandleMiracleRequest(NetworkConnectionToClient conn, MiracleController miracleController,
                                            MiracleMetadata[] miracleID) {
        Debug.Log("TargetHandleMiracleRequest");
        if (!miracleController) return;
        miracleController.OpenMiraclePanel(miracleID, this);
    }

    [Server]
    private MiracleMetadata[] GenerateMiracles(NetworkIdentity identity, int controllerOwnerInstanceID,
                                               UnitAvatar avatar) {
        // A null identity yields an empty array and touches no caches.
        if (!identity) return new MiracleMetadata[0];
        int rerollCount = rerolledCount.ContainsKey(identity) ? rerolledCount[identity] : 0;
        // For example, randomID 100, RandomID 7 and 2 rerolls give seed 109.
        rand = new System.Random(randomID + controllerOwnerInstanceID + rerollCount);

        // A new set is drawn only when none is cached; otherwise the method goes straight to
        // building metadata for the cached set.
        if (!currentMiracles.ContainsKey(identity)) {
            currentMiracles[identity] = new List<Miracle>();
            if (!requestedMiracles.ContainsKey(identity))
                requestedMiracles[identity] = new List<Miracle>();

            List<Miracle> candidates = new List<Miracle>(MiracleDatabase.FindMireclesByTier(Miracle.ETier.Tier1));
            WeightedEntitySelector<Miracle> wes = new WeightedEntitySelector<Miracle>();
            foreach (Miracle miracle in candidates) {
                if (!requestedMiracles[identity].Contains(miracle)) {
                    // A miracle's weight is the highest current drop weight among its categories,
                    // or the default constant when it has none. Weight 0, which includes having no
                    // avatar or inventory, excludes it from the pool.
                    int maxWeight = 0;
                    if (avatar && avatar.Inventory) {
                        if (miracle.categories.Length == 0) {
                            maxWeight = KeywordDatabase.GetConstValue("defaultItemDropWeight", true);
                        } else {
                            foreach (string category in miracle.categories) {
                                int weight = avatar.Inventory.GetCurrentCategoryItemDropWeight(category, 0);
                                maxWeight = Mathf.Max(maxWeight, weight);
                            }
                        }
                    }
                    if (maxWeight > 0) {
                        Debug.Log("MiracleSelector2: AddItem " + miracle.id + " weight:" + maxWeight);
                        wes.AddItem(new WeightedEntitySelector<Miracle>.WeightedObject(miracle, maxWeight));
                    }
                }
            }

            int count = 3;
            // The base of 3 choices is raised by the avatar's EXTRAMIRACLECHOICES stat.
            if (avatar) count += avatar.GetCustomStatUnsafe("EXTRAMIRACLECHOICES");

            for (int i = 0; i < count; i++) {
                // When the pool runs dry, the history is cleared and the pool is refilled from the
                // Tier1 candidates not already in this set, each with a weight of at least 2.
                if (wes.Count == 0) {
                    Debug.Log("MiracleSelector2: No candidates (netId:" + identity.netId + ")");
                    requestedMiracles[identity].Clear();
                    foreach (Miracle miracle in candidates) {
                        if (!currentMiracles[identity].Contains(miracle)) {
                            int maxWeight = 2;
                            if (avatar && avatar.Inventory)
                                foreach (string category in miracle.categories)
                                    maxWeight = Mathf.Max(maxWeight,
                                        avatar.Inventory.GetCurrentCategoryItemDropWeight(category, 0));
                            wes.AddItem(new WeightedEntitySelector<Miracle>.WeightedObject(miracle, maxWeight));
                        }
                    }
                }
                WeightedEntitySelector<Miracle>.WeightedObject random = wes.GetRandom(rand);
                currentMiracles[identity].Add(random.item);
                requestedMiracles[identity].Add(random.item);
                // The pick is removed by id so one set never contains the same miracle twice.
                wes.RemoveItem(item => item.id == random.item.id);
            }
        }

        // Reseeding makes instanceIDs identical whenever the same cached set is returned, however
        // many draws the selection itself used.
        rand = new System.Random(randomID + controllerOwnerInstanceID + rerollCount);
        List<MiracleMetadata> metaData = new List<MiracleMetadata>();
        foreach (Miracle miracle in currentMiracles[identity])
            metaData.Add(new MiracleMetadata { instanceID = rand.Next(), id = miracle.id });
        return metaData.ToArray();
    }
}
