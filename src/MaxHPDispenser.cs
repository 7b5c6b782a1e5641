/*
 * Gives each player a one-time permanent max HP increase plus a matching heal when they interact
 * with the dispenser. The client marks itself used at once and asks the server to heal. The server
 * keeps the record of who has used the dispenser, keyed by player guid or by network id when there
 * is no guid, and rejects repeats. On joining, each client asks the server whether its guid is
 * already recorded, so a returning player sees the dispenser as spent. Effects play locally for an
 * avatar with no client connection, and otherwise through a targeted RPC to the owning client.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;

public class MaxHPDispenser : NetworkBehaviour {
	public GameObject healFxPrefab;

	public Animator2D_Basic hpDispenserGem;

	[Header("Minimap Element")]
	public string minimapElementName = "";

	public Interactable interactable;

	[Header("Hp")]
	public int increaseHp = 20;

	public StudioEventEmitter healSound;

	/// <summary>
	/// Per-client flag that gates the interaction prompt; whether a heal actually happens is
	/// decided by the server's sets.
	/// </summary>
	private bool locallyUsed;

	/// <summary>
	/// Server-side record, filled in ServerHeal and read by CmdQueryUsed.
	/// </summary>
	private readonly HashSet<string> usedGuids = new HashSet<string>();

	private readonly HashSet<uint> usedNetIds = new HashSet<uint>();

	private void Awake() {
		this.interactable.OnInteraction += this.HandleInteractive;
		this.interactable.InteractionString += this.GetInteractionString;
		this.interactable.CheckInteractable += () => !this.locallyUsed;
	}

	private void Start() {
		if (UIManager.Instance && !string.IsNullOrEmpty(this.minimapElementName)) {
			UIManager.Instance.GetElement<UI_MapPanel>().AddIcon(base.transform, this.minimapElementName);
		}
	}

	public override void OnStartClient() {
		base.OnStartClient();
		// Mirror fills in the sender connection, so the server answers only this client.
		CmdQueryUsed(BratavexNetworkAuthenticator.GetMyPlayerGuid());
	}

	private void OnDestroy() {
		this.interactable.OnInteraction -= this.HandleInteractive;
		this.interactable.InteractionString -= this.GetInteractionString;
		if (UIManager.Instance) {
			UIManager.Instance.GetElement<UI_MapPanel>().RemoveIcon(base.transform);
		}
	}

	private void HandleInteractive(GameObject actor) {
		if (this.locallyUsed) {
			return;
		}
		UnitAvatar component = actor.GetComponent<UnitAvatar>();
		if (component.IsDead) {
			return;
		}
		// Marked before the server answers, so repeated presses send no more commands, and the gem
		// hides immediately.
		this.locallyUsed = true;
		this.hpDispenserGem.gameObject.SetActive(false);
		if (base.isServer) {
			ServerHeal(component);
			return;
		}
		CmdHeal(component);
	}

	[Command(requiresAuthority = false)]
	private void CmdHeal(UnitAvatar avatar) {
		ServerHeal(avatar);
	}

	[Server]
	private void ServerHeal(UnitAvatar avatar) {
		if (avatar == null) {
			return;
		}
		string text;
		PlayerSpawner playerSpawner;
		// Guid keys still match after a reconnect; an avatar with no PlayerSpawner or no guid
		// falls back to its netId. HashSet.Add returns false for a duplicate, which ends the call
		// without healing.
		text = (avatar.TryGetComponent<PlayerSpawner>(out playerSpawner) ? playerSpawner.playerGuid : "");
		if (!string.IsNullOrEmpty(text)) {
			if (!this.usedGuids.Add(text)) {
				return;
			}
		}
		else if (!this.usedNetIds.Add(avatar.netId)) {
			return;
		}
		// Max HP rises by increaseHp and the same amount is healed, so with 20 both max and
		// current HP go up by 20.
		StatusInstance instance = StatusDatabase.CreateStatusEntity("MAX_HP_NORATIO", this.increaseHp);
		avatar.AddOrphanedStatusInstance(instance);
		avatar.Heal(this.increaseHp, false, true);
		// No client connection means the avatar is run by the host or server itself, so the
		// effects play in this process.
		if (avatar.connectionToClient == null) {
			if (UIManager.Instance) {
				UIManager.Instance.GetElement<UI_MapPanel>().UseIcon(base.transform, true);
			}
			if (this.healFxPrefab) {
				SpriteFx.Pool.Spawn(this.healFxPrefab, avatar.transform.position, null);
			}
			if (this.healSound) {
				this.healSound.Play();
				return;
			}
		}
		else {
			TargetHealFx(avatar.connectionToClient, avatar.transform.position);
		}
	}

	[Command(requiresAuthority = false)]
	private void CmdQueryUsed(string guid, NetworkConnectionToClient sender = null) {
		if (!string.IsNullOrEmpty(guid) && sender != null && this.usedGuids.Contains(guid)) {
			TargetMarkUsed(sender);
		}
	}

	[TargetRpc]
	private void TargetMarkUsed(NetworkConnectionToClient target) {
		this.locallyUsed = true;
		if (this.hpDispenserGem) {
			this.hpDispenserGem.gameObject.SetActive(false);
		}
		if (UIManager.Instance && !string.IsNullOrEmpty(this.minimapElementName)) {
			UIManager.Instance.GetElement<UI_MapPanel>().UseIcon(base.transform, true);
		}
	}

	[TargetRpc]
	private void TargetHealFx(NetworkConnectionToClient conn, Vector3 position) {
		if (UIManager.Instance) {
			UIManager.Instance.GetElement<UI_MapPanel>().UseIcon(base.transform, true);
		}
		if (this.healFxPrefab) {
			SpriteFx.Pool.Spawn(this.healFxPrefab, position, null);
		}
		if (this.healSound) {
			this.healSound.Play();
		}
	}

	private string GetInteractionString() {
		// Replaces the HP token in the description with increaseHp, for example 20.
		return Loc.Convert(this.interactable.interactionDescription.ToString(), "HP", this.increaseHp.ToString(), true);
	}
}
