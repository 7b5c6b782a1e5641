/*
 * Pickup that grants a player extra inventory storage once per player. The client handles the
 * pickup in AddInventoryStorage, granting the slot and playing effects locally. CmdMarkAcquired
 * has the server record a SHA-256 hash of the sender's player GUID in the synced acquiredHashes
 * list. Each client compares its own hashed GUID against that list to show the orb as spent,
 * including right after spawning.
 */
using UnityEngine;
using FMODUnity;
using Mirror;
using System.Security.Cryptography;
using System.Text;

public partial class InventoryOrb : NetworkAreaProp
{
    public short storage = 1;
    public GameObject orbImage;
    public GameObject acquireFxPrefab;
	private Interactable interactable;
	public StudioEventEmitter acquireSound;
	public LocalizedString acquireText = new LocalizedString("InventoryOrb_Acquire");

	public readonly SyncList<string> acquiredHashes = new SyncList<string>();


	private string myHashCache;
	/// <summary>
	/// Cached on the first non-empty result; an empty GUID gives an empty hash, which is never
	/// cached and makes LocalAcquired false.
	/// </summary>
	private string MyHash => string.IsNullOrEmpty(myHashCache)
		? (myHashCache = HashGuid(BratavexNetworkAuthenticator.GetMyPlayerGuid()))
		: myHashCache;

	private bool LocalAcquired => !string.IsNullOrEmpty(MyHash) && acquiredHashes.Contains(MyHash);

	private static string HashGuid(string guid)
	{
		if (string.IsNullOrEmpty(guid)) return "";
		using var sha = SHA256.Create();
		var bytes = Encoding.UTF8.GetBytes(guid);
		// Base64 of the 32-byte digest, so each entry is a 44-character string.
		return System.Convert.ToBase64String(sha.ComputeHash(bytes));
	}

	private void Awake()
	{
		interactable = GetComponent<Interactable>();
		// react to changes of the acquired list
		acquiredHashes.Callback += OnAcquiredChanged;
	}
	
	public override void OnStartClient()
	{
		base.OnStartClient();
		
		// Shows the orb as spent for a player whose hash was already in the synced list when this
		// client spawned it.
		if (LocalAcquired)
			ApplyAcquiredVisualLocal();
	}
	
	protected override void OnDestroy()
	{
		acquiredHashes.Callback -= OnAcquiredChanged;
		base.OnDestroy();
	}

	// --- no SyncVar for visuals; we update locally ---
	private void ApplyAcquiredVisualLocal()
	{
		if (interactable) interactable.enabled = false;
		if (orbImage) orbImage.SetActive(false);

		MapElementUse(true); // local only
	}

	public void AddInventoryStorage(GameObject actor)
	{
		// Stops this client from granting the slot twice once its hash is in the synced list.
		if (LocalAcquired) return;

		if (actor.TryGetComponent(out PlayerAvatar playerAvatar))
		{
			// Grant the inventory slot
			playerAvatar.CmdAddOrphanedStatusInstance("INVENTORY_SLOT/" + storage);
			// Tell server: "I acquired this orb"
			CmdMarkAcquired();

			// Local FX/UI only
			playerAvatar.ShowDamageParticle(transform.position,
				$"<sprite=\"Keyword\" name=Inventory> +{storage}");

			ApplyAcquiredVisualLocal();

			SpriteFx.Pool.Spawn(acquireFxPrefab, transform.position, null)
				.SetBodyYPos(orbImage.transform.localPosition.y);

			UIManager.Instance.GetElement<UI_FlashScreen>()
				.Flash(new Color(1, 1, 1, 0.12f), 0.5f, EFlashScreenTImeType.SCALED);

			playerAvatar.WriteLog(Loc.Convert(acquireText.ToString(), "STORAGE", storage.ToString()), Color.white);

			if (acquireSound) acquireSound.Play();
		}
	}

	// CmdNoAuthority: caller doesn't need to own this object
	[Command(requiresAuthority = false)]
	private void CmdMarkAcquired(NetworkConnectionToClient sender = null)
	{
		// get the sender's GUID from its identity
		string guid = null;
		// The GUID comes from the sender's own player identity, not from a parameter, so a client
		// can only mark itself.
		if (sender != null && sender.identity != null &&
		    sender.identity.TryGetComponent(out PlayerSpawner spawner))
		{
			guid = spawner.playerGuid;
		}

		var hash = HashGuid(guid);
		// A missing GUID adds nothing, and duplicates are ignored, so each player appears at most
		// once.
		if (!string.IsNullOrEmpty(hash) && !acquiredHashes.Contains(hash))
			acquiredHashes.Add(hash);
	}
}
