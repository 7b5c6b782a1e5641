/*
 * Networked station that offers the local player a seeded set of enhancement choices for the
 * equipped weapon and records, per player, that the enhancement was taken. On interaction it
 * builds localWeaponList once, using a System.Random seeded from the anvil's randomID, the
 * player's RandomID and a reroll offset, then opens the enhancement panel with itself; Reroll
 * rebuilds the list with a new offset. EnhanceClient marks the anvil used locally and asks the
 * server to add a SHA-256 hash of the sender's GUID to a synced list. That list and the optimistic
 * flag decide interactability and the minimap icon state.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;
using Mirror;
using System.Security.Cryptography;
using System.Text;

public class Anvil :
    NetworkBehaviour,
    IRandomID,
    IAnvilSound
{
    [Header("Minimap Element")]
    public string minimapElementName = "";

    private Interactable interactable;

    /// <summary>
    /// Written only on the server by CmdMarkEnhanced, which adds a hash only if it is absent, so
    /// entries are unique; Mirror syncs the list to clients.
    /// </summary>
    [NonSerialized] public readonly SyncList<string> enhancedGuidHashes = new();

    public int enhanceSlotCount = 3;       // 한 anvil에서 제시할 강화(무기) 개수
    /// <summary>
    /// Filled on the first interaction and replaced only by Reroll, so reopening the panel shows
    /// the same choices.
    /// </summary>
    public List<EnhancementMetadata> localWeaponList = new();         // 현재 라운드에서 만들어진 목록(리롤 시 교체됨)
    /// <summary>
    /// Kept across calls to GetRandomEnhancement: each pick removes its entry, so picks within one
    /// fill do not repeat until the pool empties and refills.
    /// </summary>
    public List<EnhancementMetadata> candidates = new();        // 셔플 후보

    public LocalizedString cannotOpenInBattleState = new LocalizedString("");
    public FMODUnity.StudioEventEmitter enhanceSoundEvent;

    private string myHashCache;
    private bool localWeaponListInitialized = false;
    /// <summary>
    /// Set by EnhanceClient before the server confirms, so the anvil reads as used at once.
    /// </summary>
    private bool optimisticEnhanced = false;
    /// <summary>
    /// Each Reroll adds 10000, e.g. randomID 5 and player RandomID 7 give seed 12 first and 10012
    /// after one reroll.
    /// </summary>
    public int localRerollSeedOffset = 0;

    /// <summary>
    /// Cached only once non-empty; while the GUID is empty, every access hashes again and yields
    /// "".
    /// </summary>
    private string MyHash
    {
        get
        {
            if (string.IsNullOrEmpty(myHashCache))
                myHashCache = HashGuid(BratavexNetworkAuthenticator.GetMyPlayerGuid());
            return myHashCache;
        }
    }

    private bool LocalEnhanced => optimisticEnhanced || (!string.IsNullOrEmpty(MyHash) && enhancedGuidHashes.Contains(MyHash));

    public int RandomID => randomID;

    /// <summary>
    /// Returns "" for a null or empty GUID, otherwise Base64 of the SHA-256 of its UTF-8 bytes;
    /// server and client use this same function, so their hashes compare equal.
    /// </summary>
    static string HashGuid(string guid)
    {
        if (string.IsNullOrEmpty(guid))
            return "";

        using var sha = SHA256.Create();
        byte[] bytes = Encoding.UTF8.GetBytes(guid);
        return Convert.ToBase64String(sha.ComputeHash(bytes));
    }

    void Awake()
    {
        interactable = GetComponent<Interactable>();
        interactable.CheckInteractable += Ckeck;
        interactable.OnInteraction += HandleInteraction;
        // Lets the icon switch to used when the server's confirmation of this player's hash
        // arrives.
        enhancedGuidHashes.Callback += OnEnhancedListChanged;
    }

    private void Start()
    {
        if (UIManager.Instance && !string.IsNullOrEmpty(minimapElementName))
        {
            UIManager.Instance.GetElement<UI_MapPanel>().AddIcon(transform, minimapElementName);
            // Covers a list that already held the local hash before this object started.
            if (LocalEnhanced)
                UIManager.Instance.GetElement<UI_MapPanel>().UseIcon(transform,true);
        }
    }

    void OnEnhancedListChanged(
    SyncList<string>.Operation op,
    int index,
    string oldItem,
    string newItem)
    {
        // Runs on every list change but only ever sets the icon to used, never back.
        if (LocalEnhanced && UIManager.Instance && !string.IsNullOrEmpty(minimapElementName))
        {
            UIManager.Instance.GetElement<UI_MapPanel>().UseIcon(transform, true);
        }
    }

    /// <summary>
    /// Interaction check: blocks use once the local player has enhanced here.
    /// </summary>
    private bool Ckeck()
    {
        return !LocalEnhanced;
    }

    private void OnDestroy()
    {
        interactable.CheckInteractable -= Ckeck;
        interactable.OnInteraction -= HandleInteraction;
        enhancedGuidHashes.Callback -= OnEnhancedListChanged;
        if (UIManager.Instance)
            UIManager.Instance.GetElement<UI_MapPanel>().RemoveIcon(transform);
    }

    /// <summary>
    /// Picks one uniformly random entry from the candidate pool and removes it, refilling and
    /// reshuffling the pool from this weapon's enhancements only when it is empty.
    /// </summary>
    EnhancementMetadata GetRandomEnhancement(System.Random random, WeaponEntity weapon, System.Collections.Generic.IEnumerable<WeaponEntity> alreadyList)
    {
        // Entries that do not belong to this weapon are dropped first; the pool is only refilled
        // when it is empty, and the exclusion list only applies on that refill.
        List<EnhancementMetadata> list = WeaponDatabase.GetWeaponEnhancements(weapon.id);
        // A null enhancement list removes every candidate.
        candidates.RemoveAll(c => list == null || !list.Contains(c));
        if (candidates.Count == 0)
        {
            if (list != null)
            {
                foreach (var roll in list)
                {
                    if (roll == null)
                        continue;

                    // Prevent duplicate selection.
                    if (alreadyList != null && alreadyList.Contains(roll.enhanced))
                        continue;

                    candidates.Add(roll);
                }
                // Shuffling with the same seeded random keeps the whole sequence reproducible from
                // the seed.
                candidates.Shuffle(random);
            }
        }

        // With 4 candidates, Next(0, 4) returns 0 to 3.
        int pick = random.Next(0, candidates.Count);
        var result = candidates[pick];
        candidates.RemoveAt(pick);
        return result;
    }

    void HandleInteraction(GameObject actor)
    {
        if (LocalEnhanced)
        {
            return;
        }

        if (!actor.TryGetComponent<PlayerAvatar>(out var player))
            return;

        if(player.IsInBattle)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(cannotOpenInBattleState.ToString(), 3.0f, false);
            return;
        }

        var weaponController = player.GetComponent<WeaponControllerSimple>();
        if (weaponController == null)
            return;

        var equippedWeaponInstance = weaponController.currentWeapon;
        if (equippedWeaponInstance == null)
            return;

        WeaponEntity weapon = WeaponDatabase.FindWeaponById(equippedWeaponInstance.entityId);
        if (weapon == null)
            return;

        // Runs once per anvil instance; later interactions reuse the list until Reroll.
        if(!localWeaponListInitialized)
        {
            localWeaponListInitialized = true;

            int seed = randomID + player.RandomID + localRerollSeedOffset;
            Debug.Log("Initialize local weapon list seed: " + seed);
            var random = new System.Random(seed);

            int slots = enhanceSlotCount;
            if (player)
            {
                // The custom stat adds choices, e.g. 3 base plus 1 gives 4 slots.
                slots += player.GetCustomStatUnsafe("EXTRAWEAPONCHOICES");
            }

            var weaponRolls = WeaponDatabase.GetWeaponEnhancements(weapon.id);
            if (weaponRolls != null)
            {
                // Capped by available rolls: 4 slots with 2 rolls give 2 picks.
                int local_count = Mathf.Min(slots, weaponRolls.Count);
                for (int i = 0; i < local_count; ++i)
                {
                    // No exclusion list here, so only removal from the pool prevents repeats.
                    var rand = this.GetRandomEnhancement(random, weapon, null);
                    localWeaponList.Add(rand);
                }
            }
        }

        UIManager.Instance.GetElement<UI_WeaponEnhancementPanel>().Open(this, this);
    }

    public void EnhanceClient()
    {
        // Optimistically mark the minimap icon as used.
        optimisticEnhanced = true;
        if (UIManager.Instance)
        {
            UIManager.Instance.GetElement<UI_MapPanel>().UseIcon(transform, true);
        }

        // The server derives the player from the sending connection, not from client data.
        CmdMarkEnhanced();
    }

    /// <summary>
    /// requiresAuthority is false so any client may call it; the sender's PlayerSpawner GUID
    /// identifies who enhanced.
    /// </summary>
    [Command(requiresAuthority = false)]
    void CmdMarkEnhanced(NetworkConnectionToClient sender = null)
    {
        string guid = "";

        if (sender != null &&
            sender.identity != null &&
            sender.identity.TryGetComponent<PlayerSpawner>(out var pc))
        {
            guid = pc.playerGuid;
        }

        string hash = HashGuid(guid);

        // A sender without identity or PlayerSpawner yields an empty hash and records nothing.
        if (string.IsNullOrEmpty(hash))
            return;

        if (!enhancedGuidHashes.Contains(hash))
            enhancedGuidHashes.Add(hash);
    }

    public void PlayEnhanceSound()
    {
        if(UIManager.Instance)
        {
            var flash = UIManager.Instance.GetElement<UI_FlashScreen>();
            // White flash at 10% alpha for 0.2 seconds on scaled time.
            flash.Flash(new Color(1, 1, 1, 0.1f), 0.2f, EFlashScreenTImeType.SCALED);
        }
        if (enhanceSoundEvent)
        {
            enhanceSoundEvent.Play();
        }
    }

    /// <summary>
    /// Default 0 until SetRandomID; the seed reads it at first interaction and on every reroll.
    /// </summary>
    int randomID;
    public void SetRandomID(int id)
    {
        randomID = id;
    }

    [Client]
    public void Reroll(PlayerAvatar player)
    {
        if (!player)
            return;

        var weaponController = player.GetComponent<WeaponControllerSimple>();
        if (weaponController == null)
            return;

        var equippedWeaponInstance = weaponController.currentWeapon;
        if (equippedWeaponInstance == null)
            return;

        WeaponEntity weapon = WeaponDatabase.FindWeaponById(equippedWeaponInstance.entityId);
        if (weapon == null)
            return;

        // Moves to a new seed so the reroll differs from the previous list.
        localRerollSeedOffset += 10000;
        int seed = randomID + player.RandomID + localRerollSeedOffset;
        Debug.Log("Reroll local weapon list seed: " + seed);
        var random = new System.Random(seed);

        // candidates is not cleared, so entries left from the previous fill can still be picked
        // before the pool refills.
        localWeaponList.Clear();
        int slots = enhanceSlotCount;
        if (player)
        {
            slots += player.GetCustomStatUnsafe("EXTRAWEAPONCHOICES");
        }

        var weaponRolls = WeaponDatabase.GetWeaponEnhancements(weapon.id);
        if (weaponRolls != null)
        {
            int local_count = Mathf.Min(slots, weaponRolls.Count);
            for (int i = 0; i < local_count; ++i)
            {
                // Excludes enhanced weapons already chosen in this reroll, but only takes effect
                // when the pool refills.
                WeaponEntity[] currentWeapons = this.localWeaponList.Select(e => e.enhanced).ToArray();
                var rand = this.GetRandomEnhancement(random, weapon, currentWeapons);
                localWeaponList.Add(rand);
            }
        }

        if (UIManager.Instance) UIManager.Instance.GetElement<UI_WeaponEnhancementPanel>().UpdateList();
    }
}
