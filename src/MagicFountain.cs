/*
 * Runs a networked fountain that a player drinks from once to give a random reward to the whole
 * session, or breaks for a drop. An interaction goes from client to server through CmdInteract,
 * which moves rewardWaitPhase from 0 to 1. The server's Update then waits out rewardWaitTimer,
 * rolls rewardType, applies the reward to every player and announces it to all clients through
 * RpcReward. The two synced fields drive both the animator transitions built in Start and the
 * interactable check, so clients follow the server's state without extra messages. Breaking the
 * prop forces phase 3, which ends all further interaction.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;

public class MagicFountain : NetworkBehaviour {
	public StudioEventEmitter fountainSound;

	public LocalizedString playerInteractText = new LocalizedString("MagicFountain_Interact");

	[Header("Reward")]
	public StudioEventEmitter drinkSound;

	public int goldAmount = 100;

	public LocalizedString playerRewardGoldText = new LocalizedString("MagicFountain_Reward_Gold");

	public EventReference goldSound;

	public int expAmount = 200;

	public LocalizedString playerRewardExpText = new LocalizedString("MagicFountain_Reward_Exp");

	public EventReference expSound;

	public int diceAmount = 2;

	public LocalizedString playerRewardDiceText = new LocalizedString("MagicFountain_Reward_Dice");

	public EventReference diceSound;

	public LocalizedString playerRewardDemonText = new LocalizedString("MagicFountain_Reward_Demon");

	public EventReference demonSound;

	public LocalizedString playerRewardNothingText = new LocalizedString("MagicFountain_Reward_Nothing");

	public Timer rewardWaitTimer = new Timer(1f);

	public CommonEnemySpawner enemySpawner;

	/// <summary>
	/// Phase values as used here: 0 ready, 1 drink accepted and waiting on the timer, 2 reward
	/// given, 3 broken. Only 0 lets the fountain be interacted with.
	/// </summary>
	[SyncVar(hook = nameof(OnRewardWaitPhaseChanged))]
	public int rewardWaitPhase;

	/// <summary>
	/// 0 means nothing, 1 gold, 2 experience, 3 dice, 4 demon; the same numbers select the animator
	/// states and the RpcReward branches.
	/// </summary>
	[SyncVar(hook = nameof(OnRewardTypeChanged))]
	public int rewardType;

	[Header("Components")]
	public Interactable interactable;

	public Animator2D_Basic animatorGroundWater;

	public Animator2D_Basic animatorWater;

	public BreakableProp breakableProp;

	/// <summary>
	/// These subscriptions are removed in OnDestroy; removing them with new delegate objects works
	/// because delegates for the same instance method compare equal.
	/// </summary>
	private void Awake() {
		interactable.CheckInteractable += new Func<bool>(Check);
		breakableProp.OnBreak += new Action<BreakableProp>(OnBreak);
	}

	private void Start() {
		List<FSMTransitionMetadata> groundWaterTransitions = new List<FSMTransitionMetadata>();
		// Each criterion is polled against the synced fields, so each client's animator switches
		// once the new rewardType value arrives, with no RPC needed.
		groundWaterTransitions.Add(new FSMTransitionMetadata("IDLE", "GOLD", new FSMTransitionCriteria(() => this.rewardType == 1), false));
		groundWaterTransitions.Add(new FSMTransitionMetadata("IDLE", "EXP", new FSMTransitionCriteria(() => this.rewardType == 2), false));
		groundWaterTransitions.Add(new FSMTransitionMetadata("IDLE", "DICE", new FSMTransitionCriteria(() => this.rewardType == 3), false));
		groundWaterTransitions.Add(new FSMTransitionMetadata("IDLE", "DEMON", new FSMTransitionCriteria(() => this.rewardType == 4), false));
		this.animatorGroundWater.SetTransition(groundWaterTransitions);

		List<FSMTransitionMetadata> waterTransitions = new List<FSMTransitionMetadata>();
		waterTransitions.Add(new FSMTransitionMetadata("IDLE", "GOLD", new FSMTransitionCriteria(() => this.rewardType == 1), false));
		waterTransitions.Add(new FSMTransitionMetadata("IDLE", "EXP", new FSMTransitionCriteria(() => this.rewardType == 2), false));
		waterTransitions.Add(new FSMTransitionMetadata("IDLE", "DICE", new FSMTransitionCriteria(() => this.rewardType == 3), false));
		waterTransitions.Add(new FSMTransitionMetadata("IDLE", "DEMON", new FSMTransitionCriteria(() => this.rewardType == 4), false));
		// Only the water animator has a BROKEN state, and it can reach it from idle and from every
		// reward state once the phase becomes 3.
		waterTransitions.Add(new FSMTransitionMetadata("IDLE", "BROKEN", new FSMTransitionCriteria(() => this.rewardWaitPhase == 3), false));
		waterTransitions.Add(new FSMTransitionMetadata("GOLD", "BROKEN", new FSMTransitionCriteria(() => this.rewardWaitPhase == 3), false));
		waterTransitions.Add(new FSMTransitionMetadata("EXP", "BROKEN", new FSMTransitionCriteria(() => this.rewardWaitPhase == 3), false));
		waterTransitions.Add(new FSMTransitionMetadata("DICE", "BROKEN", new FSMTransitionCriteria(() => this.rewardWaitPhase == 3), false));
		waterTransitions.Add(new FSMTransitionMetadata("DEMON", "BROKEN", new FSMTransitionCriteria(() => this.rewardWaitPhase == 3), false));
		this.animatorWater.SetTransition(waterTransitions);
	}

	private void OnDestroy() {
		this.interactable.CheckInteractable -= new Func<bool>(this.Check);
		this.breakableProp.OnBreak -= new Action<BreakableProp>(this.OnBreak);
	}

	/// <summary>
	/// Keeps the prompt available only before anyone has drunk and before the prop has broken.
	/// </summary>
	private bool Check() {
		return this.rewardWaitPhase == 0;
	}

	private void Update() {
		// Only the server rolls and applies rewards, and only once, because setting the phase to 2
		// stops this branch from running again. The timer is fed scaled frame time, so a 1 second
		// timer finishes about one second after the accepted interaction.
		if (base.isServer && this.rewardWaitPhase == 1 && this.rewardWaitTimer.Update(Time.deltaTime)) {
			this.rewardWaitPhase = 2;
			// The integer overload of Range excludes the upper bound, so values 0 to 4 are equally
			// likely. A roll of 0 matches no case and gives nothing, a 1 in 5 chance.
			this.rewardType = UnityEngine.Random.Range(0, 5);
			switch (this.rewardType) {
				case 1:
					// The reward goes to every player in the session, not only the one who drank.
					foreach (PlayerSpawner playerSpawner in PlayerSpawner.MultiplayerList) {
						playerSpawner.PlayerAvatar.AddMoney(this.goldAmount);
					}
					break;
				case 2:
					foreach (PlayerSpawner playerSpawner2 in PlayerSpawner.MultiplayerList) {
						playerSpawner2.GetComponent<LevelController>().AddExp(this.expAmount);
					}
					break;
				case 3:
					foreach (PlayerSpawner playerSpawner3 in PlayerSpawner.MultiplayerList) {
						playerSpawner3.PlayerAvatar.AddDice(this.diceAmount);
					}
					break;
				case 4:
					// A demon roll starts a battle through the linked spawner on the server;
					// clients only get the message and the camera shake.
					this.enemySpawner.ServerBattleBegin();
					break;
			}
			// Sent after the reward is applied so every client, the host included, shows the same
			// result.
			this.RpcReward(this.rewardType);
		}
	}

	public void DoInteract(GameObject actor) {
		PlayerAvatar avatar;
		if (actor.TryGetComponent<PlayerAvatar>(out avatar)) {
			CmdInteract(avatar);
		}
	}

	/// <summary>
	/// Any client may call this. The phase check makes only the first accepted request count, so
	/// two players interacting at once still produce one reward.
	/// </summary>
	[Command(requiresAuthority = false)]
	private void CmdInteract(PlayerAvatar avatar) {
		if (this.rewardWaitPhase != 0) {
			return;
		}
		this.rewardWaitPhase = 1;
		RpcInteract(avatar);
	}

	[ClientRpc]
	private void RpcInteract(PlayerAvatar avatar) {
		// The Unity null check skips the log line when the avatar was destroyed before the RPC
		// arrived; the drink sound still plays.
		if (avatar) {
			GameLogWriter.Instance.WriteLog(Loc.Convert(playerInteractText.ToString(), "PLAYER", avatar.Name, true), Color.yellow);
		}
		if (drinkSound != null) {
			drinkSound.Play();
		}
	}

	[ClientRpc]
	private void RpcReward(int reward) {
		// Runs on every client with the server's roll, but the amounts shown come from this
		// client's own goldAmount, expAmount and diceAmount values.
		switch (reward) {
			case 1:
				UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(0.992f, 0.843f, 0.176f, 0.083f), 1f, EFlashScreenTImeType.SCALED);
				string messageGold = Loc.Convert(playerRewardGoldText.ToString(), "GOLD", goldAmount.ToString(), true);
				GameLogWriter.Instance.WriteLog(messageGold, Color.green);
				UIManager.Instance.GetElement<UI_SystemMessage>().Open(messageGold, 3f, false);
				if (!goldSound.IsNull) {
					RuntimeManager.PlayOneShot(goldSound, transform.position);
				}
				break;
			case 2:
				UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(0f, 1f, 0f, 0.083f), 1f, EFlashScreenTImeType.SCALED);
				string messageExp = Loc.Convert(playerRewardExpText.ToString(), "EXP", expAmount.ToString(), true);
				GameLogWriter.Instance.WriteLog(messageExp, Color.green);
				UIManager.Instance.GetElement<UI_SystemMessage>().Open(messageExp, 3f, false);
				if (!expSound.IsNull) {
					RuntimeManager.PlayOneShot(expSound, transform.position);
				}
				break;
			case 3:
				UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(0.424f, 0.859f, 0.898f, 0.083f), 1f, EFlashScreenTImeType.SCALED);
				string messageDice = Loc.Convert(playerRewardDiceText.ToString(), "DICE", diceAmount.ToString(), true);
				GameLogWriter.Instance.WriteLog(messageDice, Color.green);
				UIManager.Instance.GetElement<UI_SystemMessage>().Open(messageDice, 3f, false);
				if (!diceSound.IsNull) {
					RuntimeManager.PlayOneShot(diceSound, transform.position);
				}
				break;
			case 4:
				GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, new Vector2(0.2f, 0f), 0.2f, 1f);
				string messageDemon = playerRewardDemonText.ToString();
				GameLogWriter.Instance.WriteLog(messageDemon, Color.red);
				UIManager.Instance.GetElement<UI_SystemMessage>().Open(messageDemon, 3f, false);
				if (!demonSound.IsNull) {
					RuntimeManager.PlayOneShot(demonSound, transform.position);
				}
				break;
			default:
				GameLogWriter.Instance.WriteLog(playerRewardNothingText.ToString(), Color.yellow);
				break;
		}
	}

	/// <summary>
	/// A break while the fountain is still unused produces a drop; a break after a drink only
	/// changes the phase.
	/// </summary>
	private void OnBreak(BreakableProp prop) {
		if (this.rewardWaitPhase == 0) {
			int dropRoll = 1;
			Debug.Log("OnBreak: " + dropRoll.ToString());
			if (dropRoll >= 1 && dropRoll <= 3) {
				foreach (PlayerSpawner playerSpawner in PlayerSpawner.MultiplayerList) {
					// One orb per player, each aimed at that player's avatar, with the player's
					// spawner object passed to Spawn as its owner.
					GameObject orbObject = UnityEngine.Object.Instantiate<GameObject>(Resources.Load<GameObject>("HPOrb"), base.transform.position + new Vector3(0f, -1f) + (Vector3)UnityEngine.Random.insideUnitCircle, Quaternion.identity);
					HPOrb hpOrb = orbObject.GetComponent<HPOrb>();
					hpOrb.target = playerSpawner.PlayerAvatar;
					hpOrb.amount = 15;
					hpOrb.AddPhysicalForce(UnityEngine.Random.insideUnitCircle * 5.4f, UnityEngine.Random.Range(6f, 11f));
					NetworkServer.Spawn(orbObject, playerSpawner.gameObject);
				}
			}
			else {
				for (int i = 0; i < 5; i++) {
					GameObject moneyObject = UnityEngine.Object.Instantiate<GameObject>(Resources.Load<GameObject>("Money"), base.transform.position + new Vector3(0f, -1f) + (Vector3)UnityEngine.Random.insideUnitCircle, Quaternion.identity);
					moneyObject.GetComponent<Money>().AddPhysicalForce(UnityEngine.Random.insideUnitCircle * 7f, UnityEngine.Random.Range(6f, 10f));
					NetworkServer.Spawn(moneyObject, (NetworkConnectionToClient)null);
				}
			}
		}
		// Set on every break, so interaction closes, the water animator goes to BROKEN and the
		// fountain sound stops.
		this.rewardWaitPhase = 3;
	}

	/// <summary>
	/// Runs on clients when the synced phase changes; reaching phase 3 stops the looping fountain
	/// sound.
	/// </summary>
	private void OnRewardWaitPhaseChanged(int oldValue, int newValue) {
		if (newValue == 3 && fountainSound != null) {
			fountainSound.Stop();
		}
	}

	private void OnRewardTypeChanged(int oldValue, int newValue) {
		if (newValue == 3 && fountainSound != null) {
			fountainSound.Stop();
		}
	}
}
