/*
 * Runs a networked treasure chest whose loot is generated once, on the server, from the chest's
 * RandomID and the opener's unlocked charms and stone tablets. An interaction raised by the
 * Interactable goes to OpenChest. A server or host generates the loot and opens the inventory UI
 * itself. A client sends a command, and the server generates the loot and sends a targeted RPC
 * back so only the opener's client shows the UI. Once the server sees the generated inventory
 * emptied, it sets the synced isOpened flag, which stops further interaction and drives the
 * animator, and it plays the lid effects on every client. Only lockedKeyID is saved and restored
 * through Export/Import.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Mirror;
using UnityEngine;

public class ItemChest : NetworkAreaProp, IRandomID, IXml
{
    [Header("Item")]
    public bool containsCharm = true;

    /// <summary>
    /// Each flag gates one random pick in LocalCreateItem, so clearing both leaves the chest empty.
    /// </summary>
    public bool containsStoneTablet = true;

    public GridInventory inventory;

    public Interactable interactable;

    public Animator2D_Basic animator;

    public GameObject itemIcon;

    [Header("Locked Key")]
    public string lockedKeyID = "";

    public LocalizedString lockedText = new LocalizedString("SystemMessage_Locked");

    /// <summary>
    /// Server-side only and not synced. It keeps loot from being generated twice, and it keeps
    /// Update from treating the still-empty inventory as looted before generation.
    /// </summary>
    private bool isItemGenerated;
    public int RandomID { get; private set; }

    /// <summary>
    /// Synced to clients, so CanInteract and the animator's IDLE-to-OPENED transition agree on
    /// every peer.
    /// </summary>
    [SyncVar]
    public bool isOpened;

    [Header("Fx")]
    public Transform fxPosition;
    public GameObject treasureBoxOpenFxPrefab;

    private void Awake()
    {
        // Unsubscribed in OnDestroy, so a destroyed chest leaves no handlers on the Interactable.
        interactable.OnInteraction += OpenChest;
        interactable.CheckInteractable += CanInteract;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        interactable.OnInteraction -= OpenChest;
        interactable.CheckInteractable -= CanInteract;
    }

    protected override void Start()
    {
        base.Start();

        // The criteria lambda reads isOpened each time it is checked, so the chest switches to
        // OPENED as soon as the synced value arrives.
        animator.SetTransition(new System.Collections.Generic.List<FSMTransitionMetadata>
        {
            new FSMTransitionMetadata("IDLE", "OPENED", new FSMTransitionCriteria(() => isOpened), false)
        });
    }

    [ServerCallback]
    private void Update()
    {
        // Example: both items are taken, so IsEmpty holds, and the chest opens once. If neither
        // unlock list yields a candidate, nothing is added and the chest opens on the first Update
        // after generation.
        if (isItemGenerated is false || isOpened || (inventory == false))
        {
            return;
        }

        // 아이템을 모두 꺼낸 상태라면 상자를 연다.
        if (inventory.IsEmpty())
        {
            isOpened = true;
            RpcHideLid();
        }
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
    }

    public void SetRandomID(int id)
    {
        this.RandomID = id;
    }

    [ClientRpc]
    private void RpcHideLid()
    {
        // Runs on every client, so every player sees the shake, the hidden icon and the optional
        // effect.
        GameCamera.Instance.targetTracker.CreateCameraShaking(this.transform.position, EShakeCameraType.Impact, Vector2.right * 0.125f, 0.15f, 1f);
        itemIcon.SetActive(false);

        if (treasureBoxOpenFxPrefab != null)
        {
            SpriteFx.Pool.Spawn(treasureBoxOpenFxPrefab, fxPosition.position, null);
        }
    }

    private bool CanInteract()
    {
        return isOpened is false;
    }

    private void OpenChest(GameObject actor)
    {
        var avatar = actor.GetComponent<UnitAvatar>();

        // Actors without a UnitAvatar are ignored, and no loot is generated for them.
        if (avatar == false)
        {
            return;
        }

        CreateItemAndOpen(avatar);
    }

    private void CreateItemAndOpen(UnitAvatar avatar)
    {
        // A server or host generates and opens locally. A client cannot touch the server-side
        // inventory, so it asks through CmdCreateItem.
        if (isServer)
        {
            if (isItemGenerated is false)
            {
                LocalCreateItem(avatar);
            }

            LocalOpenChest(avatar);
        }
        else
        {
            CmdCreateItem(avatar);
        }
    }

    /// <summary>
    /// Any client may call this, but the reply goes only to the connection that owns the passed
    /// avatar.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdCreateItem(UnitAvatar avatar)
    {
        if (isItemGenerated is false)
        {
            LocalCreateItem(avatar);
        }

        TargetOpenChest(avatar.connectionToClient, avatar);
    }

    /// <summary>
    /// The seed makes the loot repeat for the same RandomID. The charm pick consumes the generator
    /// first, then the tablet pick, then rand.Next() seeds the instance IDs, so reordering these
    /// steps changes every result. An opener without a PlayerSpawner gets an empty chest.
    /// </summary>
    [Server]
    private void LocalCreateItem(UnitAvatar avatar)
    {
        // A charm and a stone tablet that the opener has unlocked, picked by the chest's random id.
        isItemGenerated = true;
        var rand = new System.Random(RandomID);
        var spawner = avatar.GetComponent<PlayerSpawner>();
        var items = new List<ItemMetadata>();

        if (spawner && containsCharm)
        {
            AddRandomItem(items, spawner.unlockedCharms, rand);
        }

        if (spawner && containsStoneTablet)
        {
            AddRandomItem(items, spawner.unlockedStoneTablets, rand);
        }

        inventory.AddItemsWithGenerateInstanceID(rand.Next(), items.ToArray(), false);
    }

    private static void AddRandomItem(List<ItemMetadata> items, IList<int> unlocked, System.Random rand)
    {
        // Ids missing from the database fail the pattern match and are dropped. Example: unlocked
        // [3, 7, 9] with item 7 flagged cannotBeReward gives candidates [3, 9], and rand.Next(2)
        // picks the index.
        var candidates = unlocked.Where(id => ItemDatabase.FindItemById(id) is ItemEntity entity && !entity.cannotBeReward).ToList();

        // If no candidate is left, nothing is added and the generator is not advanced, which
        // shifts the later draws.
        if (candidates.Count > 0)
        {
            items.Add(new ItemMetadata(-1, candidates[rand.Next(candidates.Count)], 1));
        }
    }

    [TargetRpc]
    private void TargetOpenChest(NetworkConnectionToClient conn, UnitAvatar actor)
    {
        LocalOpenChest(actor);
    }

    private void LocalOpenChest(UnitAvatar actor)
    {
        UIManager.Instance.GetElement<UI_InventoryViewer>().Open(this, actor);
    }

    public void RequestDecreaseItem(sbyte x, sbyte y, sbyte q)
    {
        // The server path passes coordinates and quantity straight through. The command path below
        // drops negative coordinates and non-positive quantities.
        if (isServer)
        {
            inventory.DecreaseItemQuantity(x, y, q);
        }
        else
        {
            CmdRequestDecreaseItem(x, y, q);
        }
    }

    [Command(requiresAuthority = false)]
    private void CmdRequestDecreaseItem(sbyte x, sbyte y, sbyte q)
    {
        if (x < 0 || y < 0 || q <= 0)
        {
            return;
        }

        inventory.DecreaseItemQuantity(x, y, q);
    }

    public XElement Export()
    {
        // Produces <itemChest><lockedKeyID>…</lockedKeyID></itemChest>.
        var element = new XElement("itemChest");
        var keyIDElement = new XElement("lockedKeyID");
        keyIDElement.Add(lockedKeyID);
        element.Add(keyIDElement);
        return element;
    }

    public void Import(XElement element)
    {
        if (element == null)
        {
            return;
        }

        // Import looks for an itemChest child of the given element, so it must be handed the
        // container holding Export's output rather than that output itself.
        var exportedElement = element.Element("itemChest");

        if (exportedElement == null)
        {
            return;
        }

        var keyIDElement = exportedElement.Element("lockedKeyID");

        // A missing lockedKeyID resets the key to empty, while a missing itemChest element leaves
        // the current key unchanged.
        if (keyIDElement == null)
        {
            lockedKeyID = "";
        }
        else
        {
            lockedKeyID = keyIDElement.Value;
        }
    }
}
