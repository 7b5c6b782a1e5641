/*
 * Runs a networked boss encounter: on the server it spawns and scales the boss, detects when
 * players enter the arena, drives the intro, skip votes, death and phase-change cutscenes, and
 * hands out rewards when the boss's dramatic death ends; on clients it shows the cutscene UI, the
 * HP bar and a position clamp. The server path is OnStartServer (boss spawned invulnerable with
 * its AI disabled), then Update calling StartBattle, then EnterEventCoroutineServerside enabling
 * the AI, then the AI's death callbacks ServerBeginBossDramaticDie and ServerEndBossDramaticDie,
 * ending in ClearBoss. Server state reaches clients through SyncVars (boss object, AI, clear
 * switch, playerPrevent) and ClientRpcs. Clear progression is applied locally on each client,
 * deduplicated by RandomID, and can be replayed to a single connection through the static registry
 * of active spawners.
 */
using FMODUnity;
using Mirror;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using UnityEngine;
using System.Runtime.InteropServices;

/// <summary>
/// The only writes to battlePhase are BeginBattle in StartBattle and EndBattle on a wipe, at the
/// end of the dramatic death or on a skippable spawn; none returns it to None, and a battle can
/// only start from None, so each spawner runs at most one battle.
/// </summary>
public class BossSpawner : NetworkAreaProp, IXml, IRandomID
{
	/// <summary>
	/// Server-side registry of running spawners, filled in OnStartServer and emptied in
	/// OnStopServer; ApplyPendingClearsForConnection walks it to resend clears to one connection.
	/// </summary>
	private static readonly List<BossSpawner> serverActiveSpawners = new List<BossSpawner>();
	/// <summary>
	/// RandomIDs whose clear progression this process has already applied;
	/// ApplyClearProgressionLocal adds to it and returns early on a repeat, so the broadcast
	/// RpcClearAchievement and a later TargetApplyClear for the same boss count the clear only
	/// once.
	/// </summary>
	private static readonly HashSet<int> clientAppliedClearRandomIDs = new HashSet<int>();

	public enum EBattlePhase
	{
		None,
		BeginBattle,
		EndBattle
	}

	/// <summary>
	/// Chooses how Update starts the battle: Collide checks player positions against the detect
	/// area, Switch waits for detectSwitchName to turn on, and None starts nothing from Update,
	/// leaving StartBattleExternal as the way in.
	/// </summary>
	public enum EBossBattleStartDetectType
	{
		None,
		Collide,
		Switch
	}
	/// <summary>
	/// Resource names are loaded under the Sephirite folder in ServerEndBossDramaticDie; a name
	/// that fails to load drops that reward and its layout slot.
	/// </summary>
	public string sephiritePrefabResource = "Sephirite_Huge";
	public string tabletSephiritePrefabResource = "Sephirite_Tablet";
	public string hpRestorePropID = "HPDispenser";
	/// <summary>
	/// Each point is probed with a radius-1 circle cast; hits carrying a GoatGate are closed at
	/// battle start and opened at the end, and other hits have all their IPower components switched
	/// off and back on.
	/// </summary>
	[Header("Door Power Points")]
	public Transform[] doorPowerPoints = new Transform[0];
	public Vector2 bossHelloCameraOffset = Vector2.up * 1f;
	[Header("Boss Battle Start Detect Type")]
	public EBossBattleStartDetectType bossBattleStartDetectType = EBossBattleStartDetectType.Collide;
	/// <summary>
	/// Only read when bossBattleStartDetectType is Switch; an empty or whitespace name disables
	/// switch detection.
	/// </summary>
	public string detectSwitchName = "";
	[Header("HPRestore Prop")]
	public bool spawnHPRestoreProp = false;
	GameObject spawnedHpRestoreProp = null;
	/// <summary>
	/// When true, each client teleports its observed avatar to the position passed to StartBattle
	/// as the intro begins.
	/// </summary>
	public bool forceMovePosition = true;

	[Header("ACHIEVEMENT")]
	public string achievementID = "DEFEAT_BOSS_MOLE";
	/// <summary>
	/// Only the sign is used: the new boss aims one unit right for positive values and left for
	/// negative ones; Mathf.Sign(0) is 1, so zero aims right.
	/// </summary>
	public int defaultDirection = 1;

	/// <summary>
	/// Taken from this GameObject in Awake and handed to the AI for its dramatic death.
	/// </summary>
	public BossEnvironment BossEnvironment { get; private set; }
	/// <summary>
	/// Stays -1 until SetRandomID or the fallback in OnStartServer sets it; it seeds reward IDs and
	/// keys the client-side dedupe of clear progression.
	/// </summary>
	public int RandomID { get; private set; } = -1;
	/// <summary>
	/// Set only by ClearBoss on the server; ApplyPendingClearsForConnection replays clears for
	/// spawners where it is true.
	/// </summary>
	public bool IsCleared { get; private set; }
	public bool IsBossBattleInProgress => battlePhase == EBattlePhase.BeginBattle;

	/// <summary>
	/// When the list is not empty, StartBattle counts the players holding any listed item and
	/// passes that count, capped at 2, to the intro as the boss type.
	/// </summary>
	[Header("Skip")]
	public List<int> checkPlayerItemId = new List<int>();
	/// <summary>
	/// Detect and prevent corners are offsets from this transform; a point counts as inside when it
	/// lies within both bounds, edges included.
	/// </summary>
	[Header("Detect Area")]
	public Vector2 detectArea_lb = new Vector2(-10f, -10f);
	public Vector2 detectArea_rt = new Vector2(10f, 10f);
	/// <summary>
	/// When enabled, the boss is clamped to the player prevent area with its corners shifted by
	/// these two offsets.
	/// </summary>
	[Header("Prevent Area")]
	public bool bossPreventAreaEnabled = true;
	public Vector2 bossPreventArea_lb_Offset = new Vector2(0f, 0f);
	public Vector2 bossPreventArea_rt_Offset = new Vector2(0f, 0f);
	/// <summary>
	/// spawnOffset places the boss and bossRewardPosition is the centre of the reward layout; both
	/// round-trip through Import and Export.
	/// </summary>
	public Vector2 spawnOffset = new Vector2(0f, 0f);
	public Vector2 bossRewardPosition = new Vector2(0f, 0f);
	public FMODUnity.EventReference bossBgmEvent;
	public SocialIDEntity bossSocialID;

	/// <summary>
	/// Gates the HP prop, Sephirite, tablet and dice rewards; sapphires depend only on
	/// sapphireRewardAmount, and rewardPrefabs are instantiated either way.
	/// </summary>
	[Header("Reward")]
	public bool enableReward = true;
	public int sapphireRewardAmount = 1;
	public int tabletSephiriteRewardCount = 2;
	public GameObject[] rewardPrefabs = new GameObject[0];

	/// <summary>
	/// Overwritten from the stage in OnStartServer when one is found, then scaled there by player
	/// count and hard-mode keys before being applied to the boss.
	/// </summary>
	[Header("능력치 추가")]
	public float hpBonusPercent;
	public float damageBonusPercent;
	public int additionalDefense;

	/// <summary>
	/// Spawned boss avatar, synced so client RPCs can point the camera at it.
	/// </summary>
	[Header("아바타")]
	[SyncVar]
	public UnitAvatar bossObject;

	/// <summary>
	/// Assign through this property on the server so Mirror marks the SyncVar dirty (mask 2) and
	/// sends the change to clients.
	/// </summary>
	public UnitAvatar NetworkbossObject
	{
		get => bossObject;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref bossObject, 2uL, null);
	}

	/// <summary>
	/// The boss's AI; clients bind the HP bar to it, and the server drives the intro, skips and
	/// battle start through it.
	/// </summary>
	[SyncVar]
	public UnitAI_BossBasic bossAI;

	public UnitAI_BossBasic NetworkbossAI
	{
		get => bossAI;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref bossAI, 4uL, null);
	}

	/// <summary>
	/// Set by SetRandomID; if it is still false when the server starts, OnStartServer rolls a
	/// random ID instead.
	/// </summary>
	bool isRandomIDInitialized;

	private EBattlePhase battlePhase;
	/// <summary>
	/// Players currently locked into the arena by Update; server-only, and emptied when they die or
	/// when the battle is no longer running.
	/// </summary>
	[Header("Server Challengers")]
	private List<PlayerAvatar> challengers = new List<PlayerAvatar>();
	/// <summary>
	/// Status instances from the hard-mode entity, collected in OnStartServer as each one is
	/// applied to the boss.
	/// </summary>
	private List<StatusInstance> parentBossHardStatusInstances = new List<StatusInstance>();

	/// <summary>
	/// Switch turned on by ApplyClearProgressionLocal on each client when the boss is cleared;
	/// synced to clients and saved through Import and Export.
	/// </summary>
	[Header("Clear Switch")]
	[SyncVar]
	public string clearSwitchName = "";

	public string NetworkclearSwitchName
	{
		get => clearSwitchName;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref clearSwitchName, 8uL, null);
	}

	/// <summary>
	/// Server-only; lets other code move a spawner to area-based start detection, which Update
	/// checks while the phase is None.
	/// </summary>
	public void ChangeBossStartBattleDetectTypeToCollider()
	{
		if (isServer)
		{
			bossBattleStartDetectType = EBossBattleStartDetectType.Collide;
		}
	}

	/// <summary>
	/// The running intro coroutine; it is non-null from StartBattle until the coroutine ends or a
	/// skip stops it, and a skip requires it to be set.
	/// </summary>
	Coroutine currentEnterCoroutine = null;
	/// <summary>
	/// Boss type received in RpcHelloBegin, kept on the client so RpcHelloEnd can save the matching
	/// type-specific met flag.
	/// </summary>
	int currentBossTypeClientside = 0;
	/// <summary>
	/// skippable is true only while the AI's EnterAction runs; skipped records that the vote path
	/// already finished the intro, so the coroutine does not finish it a second time.
	/// </summary>
	bool skippable = false;
	bool skipped = false;

	/// <summary>
	/// Player clamp area as offsets from this transform; it is used for the server's challenger
	/// check, the follower and client clamps, and as the base of the boss clamp.
	/// </summary>
	public Vector2 playerPreventArea_lb;
	public Vector2 playerPreventArea_rt;
	/// <summary>
	/// Synced flag raised at battle start and lowered when the dramatic death ends; clients clamp
	/// their observed avatar while it is true.
	/// </summary>
	[SyncVar]
	public bool playerPrevent;

	public bool NetworkplayerPrevent
	{
		get => playerPrevent;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref playerPrevent, 16uL, null);
	}

	/// <summary>
	/// Client-only: whether this spawner has clamped the observed avatar, so the clamp is applied
	/// once and released once.
	/// </summary>
	bool hasPlayerPrevented;

	/// <summary>
	/// Instantiated under the HUD on each client when the battle starts; bossHPBar holds the live
	/// instance until it is hidden.
	/// </summary>
	[Header("Hp Bar")]
	public UI_BossHPBar bossHpBarPrefab;
	UI_BossHPBar bossHPBar;
	ContactFilter2D filter;

	/// <summary>
	/// Values above 0 mark a final clear and unlock costume and hard-mode progression; -1 is
	/// replaced by the result of setGameClearTypeMiniscript in UpdateGameClearType.
	/// </summary>
	[Header("Costume Clear Reward Type (최종보스에서만 설정)")]
	[Message("None:0, Desert:1~2, DeepCave:3, QTemple:4, QTempleHard:5\nMiniscript:-1")]
	public int gameClearType = 0;

	/// <summary>
	/// At clear, each client buys it when its TreeShopItemStorage reports it can be bought, then
	/// shows the purchase panel.
	/// </summary>
	[Header("TreeShop Reward")]
	public TreeShopItemEntity treeShopReward;

	[Header("Lore")]
	[Message("입장시 로어")]
	public LoreEntity entranceLore;
	[Message("클리어시 로어")]
	public LoreEntity lore;

	/// <summary>
	/// Applied to every connected player when the AI reports the boss's final death.
	/// </summary>
	[Header("Invulnerable Buff Prefab")]
	public CharacterBuff buffPrefab;

	/// <summary>
	/// OnStartServer reads parent's DataOnServer to find the stage bonuses and the hard-mode
	/// entity, which then replaces parentBossHard.
	/// </summary>
	[Header("Parent")]
	public FloorGenerator parent;
	public BossHardEntity parentBossHard;

	/// <summary>
	/// Run when gameClearType is -1; its global gameClearType becomes the clear type.
	/// </summary>
	[MiniscriptString]
	[Message("set 'gameClearType'")]
	public string setGameClearTypeMiniscript = "";

	/// <summary>
	/// Unlocked together with lore, and only when lore is set.
	/// </summary>
	public List<LoreEntity> clearLoresList = new List<LoreEntity>();

	/// <summary>
	/// When set, lore unlocks only if the script's global loreUnlock is greater than 0; when empty,
	/// lore unlocks unconditionally.
	/// </summary>
	[MiniscriptString]
	[Message("clear lore Criteria Miniscript (return 'loreUnlock' int)")]
	public string clearLoreMiniscript = "";

	[Header("Clear Miniscript")]
	[TextArea]
	public string clearMiniscript = "";

	/// <summary>
	/// Server flags raised by the death and phase-change cutscene callbacks; while one is set,
	/// Update ends that cutscene early once skip votes reach the player count.
	/// </summary>
	bool isCheckingSkipOnBossDie;
	bool isCheckingSkipOnBossPhaseChange;

	/// <summary>
	/// Editor markers for the reward point, the spawn point (red) and the detect and prevent boxes
	/// (yellow). Each box is centred at the midpoint of its corners, so lb (-10,-10) and rt (10,10)
	/// draw a 20 by 20 box centred on the spawner.
	/// </summary>
	private void OnDrawGizmos()
	{
		Gizmos.DrawWireSphere(transform.position + (Vector3)bossRewardPosition, 0.15f);

		Gizmos.color = Color.red;
		Gizmos.DrawWireSphere(transform.position + (Vector3)spawnOffset, 0.15f);

		Gizmos.color = Color.yellow;
		Gizmos.DrawWireCube((Vector2)transform.position + (this.detectArea_lb + this.detectArea_rt) / 2f, this.detectArea_rt - this.detectArea_lb);

		Gizmos.color = Color.yellow;
		Gizmos.DrawWireCube((Vector2)transform.position + (this.playerPreventArea_lb + this.playerPreventArea_rt) / 2f, this.playerPreventArea_rt - this.playerPreventArea_lb);
	}

	private void Awake()
	{
		this.BossEnvironment = GetComponent<BossEnvironment>();
		filter.useLayerMask = true;
		filter.layerMask = CombatManager.Topdown1FLayerMask;
		filter.useTriggers = true;
	}

	/// <summary>
	/// If this client clamped its observed avatar, clamp slot 1 is released so the player is not
	/// left confined after the spawner is gone.
	/// </summary>
	protected override void OnDestroy()
	{
		base.OnDestroy();

		if (hasPlayerPrevented && GameCamera.Instance)
		{
			PlayerAvatar clientPlayer = GameCamera.Instance.Observer;
			if (clientPlayer)
			{
				clientPlayer.TopdownRigidbody.ResetPreventPosition(1);
			}
		}
	}

	/// <summary>
	/// Runs the server arena logic and the client clamp each frame; on a host both halves run in
	/// the same call.
	/// </summary>
	private void Update()
	{
		if (isServer)
		{
			if (this.battlePhase == EBattlePhase.BeginBattle)
			{
				// While the loading screen is visible the whole Update returns, so challenger
				// tracking, the skip and wipe checks and the client clamp all wait for the fade.
				if (ScreenFader.Instance && ScreenFader.Instance.loadingScreenImage.alpha > 0.01f)
				{
					return;
				}

				// 섬멸
				foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
				{
					// Each connected player is handled once per frame: challengers who died are
					// released, and living non-challengers standing in the prevent area are
					// enlisted.
					if (connection.identity)
					{
						PlayerAvatar player = connection.identity.GetComponent<PlayerAvatar>();
						if (this.challengers.Contains(player))
						{
							// A dead challenger leaves the battle and its followers lose their
							// clamp, so a revived player rejoins through the area check below.
							if (player.IsDead)
							{
								Debug.Log(string.Format("{0} 전투 에어리어에 정착 해제", player));
								player.StopBattle();
								foreach (var respawn_follower in player.followers)
								{
									if (respawn_follower)
									{
										respawn_follower.TopdownRigidbody.ResetPreventPosition(1);
									}
								}
								this.challengers.Remove(player);
							}
						}
						else if (player && !player.IsDead)
						{
							// Inclusive box test against the prevent area; for example, a spawner
							// at (5,0) with lb (-8,-6) and rt (8,6) accepts x from -3 to 13 and y
							// from -6 to 6.
							Vector2 preventLb = (Vector2)transform.position + playerPreventArea_lb;
							Vector2 preventRt = (Vector2)transform.position + playerPreventArea_rt;

							Vector3 playerPosition = player.transform.position;
							if (playerPosition.x >= preventLb.x && playerPosition.y >= preventLb.y && playerPosition.x <= preventRt.x && playerPosition.y <= preventRt.y)
							{
								Debug.Log(string.Format("{0} 전투 에어리어에 정착", player));
								player.StartBattle();
								foreach (var respawn_follower in player.followers)
								{
									if (respawn_follower)
									{
										// Followers are teleported next to the player: plusRadius
										// is the follower's width, and each try picks a random
										// direction at a distance of plusRadius plus 0.25 to 0.5
										// units.
										float plusRadius = 0f;
										if (respawn_follower.TopdownActor)
										{
											plusRadius = respawn_follower.TopdownActor.size.x;
										}
										Vector3 toPosition;
										// Up to 100 tries; a spot is rejected when the ray from
										// the player toward it is blocked or when a circle of 0.75
										// times plusRadius at the spot overlaps a blocking
										// collider.
										int escapeFailSafe = 100;
										do
										{
											Vector3 temp = (Vector3)UnityEngine.Random.insideUnitCircle;
											toPosition = player.transform.position + temp.normalized * (plusRadius + UnityEngine.Random.Range(0.25f, 0.5f));

											Vector2 dir = (toPosition - player.transform.position);
											bool findEmptySpot = true;

											RaycastHit2D ray = Physics2D.Raycast(player.transform.position, dir.normalized, dir.magnitude + (plusRadius * 0.75f), CombatManager.BlockCharacterLayerMask);
											if (ray == true)
											{
												findEmptySpot = false;
											}

											Collider2D col = Physics2D.OverlapCircle(toPosition, (plusRadius * 0.75f), CombatManager.BlockCharacterLayerMask);
											if (col != null)
											{
												findEmptySpot = false;
											}

											if (findEmptySpot)
											{
												break;
											}

											escapeFailSafe--;
										} while (escapeFailSafe > 0);

										// After 100 rejected tries the follower is placed on the
										// player itself.
										if (escapeFailSafe <= 0)
										{
											toPosition = player.transform.position;
										}

										respawn_follower.ReqSetPosition(toPosition);
										// Followers get clamp slot 1 with the box inset by 1.125
										// on each side, so lb (-8,-6) and rt (8,6) around the
										// origin become (-6.875,-4.875) to (6.875,4.875).
										respawn_follower.TopdownRigidbody.PreventPosition(1, (preventLb + new Vector2(1.125f, 1.125f)), (preventRt - new Vector2(1.125f, 1.125f)));
									}
								}
								this.challengers.Add(player);
							}
						}
					}
				}
				// 클리어 단축
				if (this.skippable && DungeonManager.Instance.bossSkipVoteList.Count >= PlayerSpawner.MultiplayerList.Count && !this.skipped && this.currentEnterCoroutine != null)
				{
					// Runs when every player has voted, the intro is inside its skippable window
					// and its coroutine is still running. It stops the coroutine and does the same
					// finish the coroutine would, telling RpcHelloEnd the intro was skipped; the
					// first challenger, if any, goes to SkipEnterAction.
					StopCoroutine(this.currentEnterCoroutine);
					this.currentEnterCoroutine = null;
					this.skipped = true;

					UnitAvatar challenger = null;
					if (this.challengers.Count > 0)
					{
						challenger = this.challengers[0];
					}
					NetworkbossAI.DestroyCurrentSpeechBubble();
					NetworkbossAI.SkipEnterAction(challenger);
					// Undoes the decrement made at spawn, so the boss can be targeted again.
					this.NetworkbossObject.NetworkcanBeTarget = (sbyte)(this.NetworkbossObject.canBeTarget + 1);
					RpcHelloEnd(true, bossSocialID.name);
					this.NetworkbossAI.enabled = true;
					this.NetworkbossObject.StopInvulnerable();
					this.NetworkbossAI.OnBattleStartServer();
					RpcStartBattle();
					Debug.Log("보스 연출 스킵");
				}
			}
			else
			{
				// 섬멸 에어리어를 벗어나면 초기화
				for (int i = challengers.Count - 1; i >= 0; i--)
				{
					// Once the phase has left BeginBattle, every challenger is released; the
					// reverse loop keeps RemoveAt's indices valid, and OnEndSpawnerBattle is
					// raised for each challenger.
					Debug.Log(string.Format("{0} 전투 에어리어에 정착 해제", challengers[i]));
					challengers[i].StopBattle();
					challengers[i].OnEndSpawnerBattle?.Invoke();
					foreach (var respawn_follower in challengers[i].followers)
					{
						if (respawn_follower)
						{
							respawn_follower.TopdownRigidbody.ResetPreventPosition(1);
						}
					}
					challengers.RemoveAt(i);
				}
			}

			// Wipe check: a connection counts as dead only if it has a dead PlayerAvatar, so the
			// battle ends only when every connection does. With 3 connections and 2 dead players
			// it goes on; the third death sets EndBattle and closes the HP bars.
			if (battlePhase == EBattlePhase.BeginBattle)
			{
				// 전부 죽었는지 체크
				int deadCount = 0;
				foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
				{
					if (connection.identity && connection.identity.TryGetComponent<PlayerAvatar>(out PlayerAvatar player) && player.IsDead)
					{
						deadCount++;
					}
				}
				if (NetworkServer.connections.Count == deadCount)
				{
					Debug.Log("GameOver");
					this.battlePhase = EBattlePhase.EndBattle;
					RpcStopBattle();
				}
			}
			else
			{
				if (this.battlePhase == EBattlePhase.None)
				{
					if (this.bossBattleStartDetectType == EBossBattleStartDetectType.Collide)
					{
						// 전투 시작 체크
						foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
						{
							if (connection.identity && connection.identity.TryGetComponent<PlayerAvatar>(out PlayerAvatar player))
							{
								// The first connection in enumeration order whose player is inside
								// the detect area starts the battle at that player's position.
								Vector2 detectLb = (Vector2)transform.position + detectArea_lb;
								Vector2 detectRt = (Vector2)transform.position + detectArea_rt;

								Vector3 playerPosition = connection.identity.transform.position;
								if (playerPosition.x >= detectLb.x && playerPosition.y >= detectLb.y && playerPosition.x <= detectRt.x && playerPosition.y <= detectRt.y)
								{
									StartBattle((PlayerAvatar)player, player.transform.position, this.bossSocialID.name);
									break;
								}
							}
						}
					}
					else if (this.bossBattleStartDetectType == EBossBattleStartDetectType.Switch && !string.IsNullOrWhiteSpace(this.detectSwitchName))
					{
						// Polled every frame while the phase is None; StartBattle moves the phase
						// on, so the switch starts the battle once, with a random player from
						// MultiplayerList as the trigger.
						if (SwitchManager.GetSwitch(this.detectSwitchName))
						{
							PlayerAvatar player = PlayerSpawner.MultiplayerList.GetRandom().PlayerAvatar;
							StartBattle((PlayerAvatar)player, player.transform.position, this.bossSocialID.name);
						}
					}
				}
			}





			// Votes are compared against MultiplayerList's count; reaching it skips the death
			// cutscene once and ends it on clients.
			if (isCheckingSkipOnBossDie)
			{
				if (DungeonManager.Instance.bossSkipVoteList.Count >= PlayerSpawner.MultiplayerList.Count)
				{
					isCheckingSkipOnBossDie = false;
					Debug.Log("보스 죽음 연출 스킵");
					NetworkbossAI.SkipDramaticDie();
					RpcByeEnd();
				}
			}

			if (isCheckingSkipOnBossPhaseChange)
			{
				if (DungeonManager.Instance.bossSkipVoteList.Count >= PlayerSpawner.MultiplayerList.Count)
				{
					isCheckingSkipOnBossPhaseChange = false;
					Debug.Log("보스 페이즈 변경 연출 스킵");
					NetworkbossAI.SkipPhaseChange();
					RpcPhaseChangeEnd();
				}
			}
		}

		// Client clamp of the locally observed avatar, driven by the synced playerPrevent.
		if (isClient)
		{
			if (GameCamera.Instance)
			{
				PlayerAvatar av = GameCamera.Instance.Observer;
				if (av)
				{
					if (playerPrevent && !av.IsDead)
					{
						Vector2 preventLb = (Vector2)transform.position + playerPreventArea_lb;
						Vector2 preventRt = (Vector2)transform.position + playerPreventArea_rt;

						Vector3 playerPosition = av.transform.position;
						// The clamp is applied only once the avatar is seen inside the area; an
						// avatar outside the area is not pulled in.
						if (playerPosition.x >= preventLb.x && playerPosition.y >= preventLb.y && playerPosition.x <= preventRt.x && playerPosition.y <= preventRt.y && !hasPlayerPrevented)
						{
							av.TopdownRigidbody.PreventPosition(1, (preventLb + new Vector2(1.125f, 1.125f)), (preventRt - new Vector2(1.125f, 1.125f)));
							hasPlayerPrevented = true;
						}
					}
					else
					{
						// Released when playerPrevent goes false or when the observed avatar dies.
						if (hasPlayerPrevented)
						{
							av.TopdownRigidbody.ResetPreventPosition(1);
							hasPlayerPrevented = false;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Server spawn path: register, pull stage and hard-mode data, spawn the boss untargetable,
	/// scale its stats, fill its HP, clamp it, set up its AI, and leave it invulnerable with the AI
	/// disabled until the intro finishes.
	/// </summary>
	public override void OnStartServer()
	{
		base.OnStartServer();

		serverActiveSpawners.Add(this);

		Debug.Log("Boss Spawner StartServer");

		// Exceptions from the stage lookup are logged, and spawning goes on with the serialized
		// bonuses.
		if (parent)
		{
			try
			{
				Debug.Log("Try to Sync Boss Spawner's stats");
				Debug.Log(parent);
				if (parent.DataOnServer != null)
				{
					Debug.Log(parent.DataOnServer);

					StageEntity sentence = DungeonManager.Instance.FindStage(parent.DataOnServer.stageName);
					if (sentence)
					{
						Debug.Log($"<color=green>Stage Found. Sync Boss Spawner's statswith {sentence.name}, (HPAdd:{sentence.additionalHP}%, ATKAdd:{sentence.additionalATK}%, DEFAdd:{sentence.additionalDEF})</color>");
						this.hpBonusPercent = sentence.additionalHP;
						this.damageBonusPercent = sentence.additionalATK;
						// Stage defense plus the dungeon's hard-mode defense for this stage
						// becomes the boss's DamageReduction bonus.
						this.additionalDefense = sentence.additionalDEF + DungeonManager.Instance.GetHardModeDefense(sentence.name);
					}

					BossHardEntity hardmode = UnitDatabase.GetBossHardEntityByKey(parent.DataOnServer.bossHard);
					if (hardmode)
					{
						Debug.Log($"<color=green>Boss Hard Found. Sync Boss Spawner's statswith {hardmode.name}</color>");
						this.parentBossHard = hardmode;
					}
				}
			}
			catch (System.Exception e)
			{
				Debug.LogError($"Error Sync Boss Spawner's stats: {e}");
			}
		}
		else
		{
			Debug.LogError("<color=red>Stage could not be found.</color>");
		}

		// Without SetRandomID, an ID in [int.MinValue, int.MaxValue) is rolled, so reward and
		// clear IDs change from run to run.
		if (!isRandomIDInitialized)
		{
			Debug.LogWarning("Boss Random ID doesn't initialized");

			RandomID = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
		}

		// A subclass can skip the boss entirely: the phase goes straight to EndBattle, no boss is
		// spawned and Update never starts a battle.
		if (IsSkippableBossSpawn())
		{
			this.battlePhase = EBattlePhase.EndBattle;
			return;
		}

		Vector3 spawnOffsetVector3 = transform.position + (Vector3)this.spawnOffset;
		var monsterInstance = GameObject.Instantiate(this.bossSocialID.avatarPrefab, spawnOffsetVector3, Quaternion.identity);
		NetworkServer.Spawn(monsterInstance, (NetworkConnectionToClient)null);

		UnitAvatar unitAvatar = monsterInstance.GetComponent<UnitAvatar>();
		unitAvatar.showHPBarWhenDamaged = false;
		// Lowers the synced canBeTarget counter by one while the boss waits; the intro finish or
		// the skip adds it back.
		unitAvatar.NetworkcanBeTarget = (sbyte)(unitAvatar.canBeTarget - 1);
		unitAvatar.Aim((Vector2)(spawnOffsetVector3 + Vector3.right * Mathf.Sign(this.defaultDirection)));
		unitAvatar.SetRandomID(RandomID);
		// Boss HP가 보너스를 받을 경우 플레이어 수만큼 보너스 추가
		this.hpBonusPercent += 100;
		// The HP percent starts at 100 plus the stage bonus, grows by a constant per extra
		// connection, then by the TENACIOUSBODY percent, each step multiplicative. For example,
		// stage 20, 3 connections and a constant of 50 give playerNumber 2 and adder 100, so 120
		// becomes 240; TENACIOUSBODY 10 makes it 264, and maxHp is multiplied by 2.64.
		int playerNumber = NetworkServer.connections.Count - 1;
		int adder = playerNumber * KeywordDatabase.GetConstValue("bossBonusHpByPlayerNumber");
		this.hpBonusPercent += this.hpBonusPercent * (adder / 100f);
		if (DungeonManager.Instance && DungeonManager.Instance.hardModeEnvironment.TryGetValue("TENACIOUSBODY", out int tenaciousBodyPercent))
		{
			this.hpBonusPercent += this.hpBonusPercent * (tenaciousBodyPercent / 100f);
		}
		// 보스의 공격이 보너스를 받는 경우 보스의 능력치 상승
		this.damageBonusPercent += playerNumber * KeywordDatabase.GetConstValue("bossBonusDamageByPlayerNumber");
		// The damage bonus is additive: the per-extra-player constant plus FEROCIOUSCLAWS,
		// truncated to int when it is applied.
		if (DungeonManager.Instance && DungeonManager.Instance.hardModeEnvironment.TryGetValue("FEROCIOUSCLAWS", out int ferociousClawsBonus))
		{
			this.damageBonusPercent += ferociousClawsBonus;
		}
		unitAvatar.NetworkmaxHp = unitAvatar.maxHp * (this.hpBonusPercent / 100f);
		// HP is zeroed and then refilled by HealPercent below, using GetStartingBossHPPercent,
		// which subclasses can lower.
		unitAvatar.Networkhp = 0;
		unitAvatar.AddCustomStat(ECustomStat.DamageReduction, additionalDefense);
		unitAvatar.AddCustomStat(ECustomStat.AllDamageBonus, (int)this.damageBonusPercent);

		// Each hard-mode effect is applied on its own; a failing effect is logged and skipped
		// without stopping the rest.
		if (parentBossHard)
		{
			foreach (var eff in parentBossHard.effects)
			{
				try
				{
					StatusInstance statusInstance = StatusDatabase.CreateStatusEntity(eff);
					statusInstance.SetTarget(unitAvatar);
					statusInstance.ApplyStatus();
					parentBossHardStatusInstances.Add(statusInstance);
					Debug.Log($"Applied Boss's Hard Mode stats: {eff}");
				}
				catch (System.Exception e)
				{
					Debug.LogError($"Error Apply Boss's Hard Mode stats: {e.Message}");
				}
			}
		}

		// 처음에 체력이 차 있는채로 시작
		unitAvatar.HealPercent(GetStartingBossHPPercent());

		// 보스가 전투 지역을 벗어나지 못하도록 좌표를 제한
		Vector2 preventLB = (Vector2)transform.position + this.playerPreventArea_lb;
		Vector2 preventRT = (Vector2)transform.position + this.playerPreventArea_rt;
		// Boss clamp: the player prevent area with its corners shifted by the two boss offsets, on
		// the boss's clamp slot 1.
		if (this.bossPreventAreaEnabled)
		{
			unitAvatar.TopdownRigidbody.PreventPosition(1, preventLB + this.bossPreventArea_lb_Offset, preventRT + this.bossPreventArea_rt_Offset);
		}

		UnitAI_BossBasic nbossAI = unitAvatar.GetComponent<UnitAI_BossBasic>();
		// The hard pattern is on only when BOSSPATTERN is present and positive; the flag is set on
		// the AI's synced field and on any IHardPatternUnit on the same object.
		if (DungeonManager.Instance && DungeonManager.Instance.hardModeEnvironment.TryGetValue("BOSSPATTERN", out int patternIncreasement))
		{
			nbossAI.NetworkhardPatternActivated = patternIncreasement > 0;
			if (nbossAI.TryGetComponent<IHardPatternUnit>(out IHardPatternUnit hardPatternUnit))
			{
				hardPatternUnit.HardPatternActivated = patternIncreasement > 0;
			}
		}
		else
		{
			nbossAI.NetworkhardPatternActivated = false;
		}

		// The role name is passed only when the social ID has an npcRole; otherwise an empty
		// string is passed.
		if (bossSocialID.npcRole)
		{
			nbossAI.SetSocialID(bossSocialID.name, this.bossSocialID.aName.key, this.bossSocialID.personality, this.bossSocialID.alignment, this.bossSocialID.npcRole.name,
				this.bossSocialID.proceduralMerchantType, this.bossSocialID.startingMoney, this.bossSocialID.startingItems);
		}
		else
		{
			nbossAI.SetSocialID(bossSocialID.name, this.bossSocialID.aName.key, this.bossSocialID.personality, this.bossSocialID.alignment, "",
				this.bossSocialID.proceduralMerchantType, this.bossSocialID.startingMoney, this.bossSocialID.startingItems);
		}

		// Registers the server callbacks that the AI invokes at the start and end of its death and
		// phase-change cutscenes.
		nbossAI.ActivateDramaticDie(BossEnvironment, ServerBeginBossDramaticDie, ServerEndBossDramaticDie);
		nbossAI.ActivatePhaseChange(ServerBeginPhaseChange, ServerEndPhaseChange);

		// Keeps the boss idle and invulnerable until the intro ends; the AI is re-enabled by the
		// coroutine or by the skip path.
		nbossAI.enabled = false;
		nbossAI.ignoreDifferentRoom = false;
		nbossAI.onFinalDeath += OnFinalDeath;
		unitAvatar.StartInvulnerable();
		// Assigned last, through the sync properties, so clients receive the fully set-up boss.
		NetworkbossObject = unitAvatar;
		NetworkbossAI = nbossAI;
	}

	/// <summary>
	/// Unregisters the spawner and destroys the network objects it keeps references to: the boss
	/// and the HP restore prop.
	/// </summary>
	public override void OnStopServer()
	{
		base.OnStopServer();

		serverActiveSpawners.Remove(this);

		if (NetworkbossObject != null)
		{
			NetworkServer.Destroy(NetworkbossObject.gameObject);
			NetworkbossObject = null;
		}

		if (spawnedHpRestoreProp != null)
		{
			NetworkServer.Destroy(spawnedHpRestoreProp);
			spawnedHpRestoreProp = null;
		}
	}

	/// <summary>
	/// Hides any HP bar this client opened.
	/// </summary>
	public override void OnStopClient()
	{
		base.OnStopClient();
		if (bossHPBar != null)
		{
			bossHPBar.Hide();
			bossHPBar = null;
		}
	}

	/// <summary>
	/// Starts the battle from outside Update, with the player's own position as the intro teleport
	/// target and the configured boss name.
	/// </summary>
	public void StartBattleExternal(PlayerAvatar player)
	{
		StartBattle(player, player.transform.position, bossSocialID.name);
	}

	/// <summary>
	/// Does nothing unless the phase is None, so repeated triggers are ignored. It resets skip
	/// votes, raises playerPrevent, seals the doors, works out the item-based boss type, starts the
	/// server intro and tells clients to begin theirs.
	/// </summary>
	public void StartBattle(PlayerAvatar player, Vector3 position, string name)
	{
		if (this.battlePhase == EBattlePhase.None)
		{
			DungeonManager.Instance.ClearBossSkipVote();

			this.battlePhase = EBattlePhase.BeginBattle;
			NetworkplayerPrevent = true;
			foreach (Transform powerPoint in doorPowerPoints)
			{
				// A circle cast with a zero direction returns the colliders overlapping the
				// radius-1 circle at the point.
				RaycastHit2D[] r = Physics2D.CircleCastAll(powerPoint.transform.position, 1, Vector2.zero);
				foreach (RaycastHit2D h in r)
				{
					GoatGate goatGate = h.transform.GetComponent<GoatGate>();

					if (goatGate)
					{
						goatGate.Close();
					}
					else
					{
						foreach (IPower power in h.transform.GetComponents<IPower>())
						{
							power.SetPowerByLever(false);
						}
					}
				}
			}

			int ck = 0;

			// ck becomes the number of players holding at least one listed item, capped at 2; the
			// inner break counts each player once. For example, 3 players with two of them holding
			// an item give 2. An exception leaves ck at 0.
			if (checkPlayerItemId.Count > 0)
			{
				try
				{
					int hasItemCount = 0;
					foreach (var playerSpawner in PlayerSpawner.MultiplayerList)
					{
						if (playerSpawner && playerSpawner.PlayerAvatar.Inventory)
						{
							foreach (var id in checkPlayerItemId)
							{
								ItemEntity findItem = ItemDatabase.FindItemById(id);
								if (findItem && playerSpawner.PlayerAvatar.Inventory.HasItem(findItem, out sbyte itemX, out sbyte itemY, out sbyte quantity))
								{
									hasItemCount++;
									break;
								}
							}
						}
					}

					if (hasItemCount > 1)
					{
						ck = 2;
					}
					else if (hasItemCount == 1)
					{
						ck = 1;
					}
					else
					{
						ck = 0;
					}
				}
				catch (System.Exception e)
				{
					Debug.LogError("BossSpawner: CheckPlayerItemId: " + e.Message);
				}
			}
			// The intro is always started as skippable, and ck is passed to it as the boss type.
			this.currentEnterCoroutine = StartCoroutine(EnterEventCoroutineServerside(player, true, ck));
			RpcHelloBegin(position, ck, name);
			
			if (this.entranceLore)
			{
				RpcEntranceLoreUnlock();
			}
		}
	}

	protected virtual bool IsSkippableBossSpawn()
	{
		return false;
	}

	/// <summary>
	/// Each client unlocks the entrance lore on its own current player, if that player has a
	/// LoreController.
	/// </summary>
	[ClientRpc]
	void RpcEntranceLoreUnlock()
	{
		if (this.entranceLore)
		{
			LoreController loreController;
			if (CombatManager.Instance.CurrentPlayer.TryGetComponent<LoreController>(out loreController))
			{
				loreController.ActivateLore(entranceLore);
			}
		}
	}

	/// <summary>
	/// Percent of max HP the boss starts with; 100 by default.
	/// </summary>
	protected virtual float GetStartingBossHPPercent()
	{
		return 100;
	}

	private void OnFinalDeath()
	{
		if (this.buffPrefab != null)
		{
			foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
			{
				PlayerAvatar player;
				if (connection.identity && connection.identity.TryGetComponent<PlayerAvatar>(out player))
				{
					player.ApplyBuff<CharacterBuff>(this.buffPrefab, 1f);
				}
			}
		}
	}

	/// <summary>
	/// Expects the element that contains a bossSpawner child, that is, the parent of what Export
	/// returns; missing children leave the current values in place.
	/// </summary>
	public virtual void Import(XElement element)
	{
		if (element == null)
		{
			return;
		}

		XElement bossSpawnerElement = element.Element("bossSpawner");
		if (bossSpawnerElement == null)
		{
			return;
		}

		XElement spawnOffsetElement = bossSpawnerElement.Element("spawnOffset");
		if (spawnOffsetElement != null)
		{
			this.spawnOffset = BratavexUtility.ParseToVector2(spawnOffsetElement.Value);
		}

		XElement bossRewardPositionElement = bossSpawnerElement.Element("rewardPosition");
		if (bossRewardPositionElement != null)
		{
			this.bossRewardPosition = BratavexUtility.ParseToVector2(bossRewardPositionElement.Value);
		}

		XElement clearSwitchNameElement = bossSpawnerElement.Element("clearSwitchName");
		if (clearSwitchNameElement != null)
		{
			// Set through the property so the switch name syncs to clients.
			this.NetworkclearSwitchName = clearSwitchNameElement.Value;
		}
	}

	/// <summary>
	/// Writes the same three children that Import reads; Vector2 values go through
	/// BratavexUtility's string format.
	/// </summary>
	public virtual XElement Export()
	{
		XElement bossSpawnerElement = new XElement("bossSpawner");

		XElement spawnOffsetElement = new XElement("spawnOffset");
		spawnOffsetElement.Value = BratavexUtility.Vector2ToString(this.spawnOffset);
		bossSpawnerElement.Add(spawnOffsetElement);

		XElement bossRewardPositionElement = new XElement("rewardPosition");
		bossRewardPositionElement.Value = BratavexUtility.Vector2ToString(this.bossRewardPosition);
		bossSpawnerElement.Add(bossRewardPositionElement);

		XElement clearSwitchNameElement = new XElement("clearSwitchName");
		clearSwitchNameElement.Value = this.clearSwitchName;
		bossSpawnerElement.Add(clearSwitchNameElement);

		return bossSpawnerElement;
	}

	/// <summary>
	/// Called before the server starts, so OnStartServer keeps this ID instead of rolling one.
	/// </summary>
	public void SetRandomID(int id)
	{
		isRandomIDInitialized = true;
		RandomID = id;
	}

	/// <summary>
	/// Server intro: after 0.5 s the skip window opens for the length of the AI's EnterAction, then
	/// closes. 0.15 s later, unless a skip already did it, the boss becomes targetable, clients end
	/// the intro, and the AI and the HP bars start.
	/// </summary>
	private IEnumerator EnterEventCoroutineServerside(UnitAvatar challenger, bool isSkippable, int bossType)
	{
		yield return new WaitForSeconds(0.5f);

		if (isSkippable)
		{
			this.skippable = true;
		}
		this.skipped = false;
		yield return NetworkbossAI.EnterAction(challenger, bossType);

		this.skippable = false;
		yield return new WaitForSeconds(0.15f);

		if (!this.skipped)
		{
			// 부하 소환까지 끝남. 진짜 화려하게 등장하기 시작함

			this.NetworkbossObject.NetworkcanBeTarget = (sbyte)(this.NetworkbossObject.canBeTarget + 1);
			RpcHelloEnd(false, bossSocialID.name);
			this.NetworkbossAI.enabled = true;
			this.NetworkbossObject.StopInvulnerable();
			this.NetworkbossAI.OnBattleStartServer();
			RpcStartBattle();
		}
		currentEnterCoroutine = null;
	}

	[ClientRpc]
	void RpcStartBattle()
	{
		ClientOpenBossHPBar();
	}

	[ClientRpc]
	void RpcStopBattle()
	{
		ClientCloseBossHPBar();
	}

	/// <summary>
	/// The first-clear flag comes from the server's save: clients show the death cutscene as a
	/// first when this boss's clear count there is 0 or less.
	/// </summary>
	[Server]
	void ServerBeginBossDramaticDie()
	{
		DungeonManager.Instance.ClearBossSkipVote();
		//첫클리어인지 체크

		int clearedCount = SaveManager.Current.GetInt("BossCleared_" + this.bossSocialID.name, 0);

		isCheckingSkipOnBossDie = true;
		RpcByeBegin((clearedCount <= 0));
	}

	/// <summary>
	/// Ends the battle, lifts the client clamp, places rewards, opens the doors, revives dead
	/// players in multiplayer, closes the cutscene and marks the boss cleared.
	/// </summary>
	[Server]
	void ServerEndBossDramaticDie()
	{
		this.battlePhase = EBattlePhase.EndBattle;
		NetworkplayerPrevent = false;

		GameObject sephiritePrefab = Resources.Load<GameObject>("Sephirite/" + sephiritePrefabResource);
		GameObject tabletSephiritePrefab = Resources.Load<GameObject>("Sephirite/" + tabletSephiritePrefabResource);

		GameObject dicePrefab = Resources.Load<GameObject>("Dice");
		GameObject gemPrefab = Resources.Load<GameObject>("Sapphire");

		// Dice-aligned slots are shared by every reward, and offsetCount reserves slots ahead of
		// rewardPrefabs. With the HP prop, a loaded Sephirite, two tablets and one reward prefab,
		// offsetCount is 4 out of 5 slots: HP prop 0, Sephirite 1, tablets 2 and 3, prefab 4.
		int offsetCount = 0;
		int diceOffset = 0;
		int jeweldOffset = 0;
		int hpRestoreOffset = 0;

		//hp restore prop
		if (spawnHPRestoreProp)
		{
			offsetCount++;
			diceOffset++;
			jeweldOffset++;
		}

		if (sephiritePrefab != null)
		{
			offsetCount++;
			jeweldOffset++;
		}
		if (tabletSephiritePrefab != null)
		{
			offsetCount += tabletSephiriteRewardCount;
		}
		if (enableReward)
		{
			if (spawnHPRestoreProp)
			{
				PropEntity prop = PropDatabase.FindPropById(hpRestorePropID);
				if (prop && prop.propPrefab && prop.propPrefab.TryGetComponent<NetworkIdentity>(out _))
				{
					GameObject go = Instantiate(prop.propPrefab, this.transform.position + (Vector3)this.bossRewardPosition + (Vector3)BratavexUtility.GetDiceAlignedPoint(this.rewardPrefabs.Length + offsetCount, hpRestoreOffset) * 2.5f, Quaternion.identity);
					NetworkServer.Spawn(go);
					spawnedHpRestoreProp = go;
				}
			}

			// For each connection, one Sephirite and, for players with a positive TABLET stat, the
			// tablets are spawned with that connection as owner, at the same slots for every
			// player.
			foreach (var connectionEntry in NetworkServer.connections)
			{
				GameObject owner = null;

				if (connectionEntry.Value != null && connectionEntry.Value.identity != null)
				{
					owner = connectionEntry.Value.identity.gameObject;
				}

				int randomIDOffset = 0;
				PlayerAvatar av = null;
				if (owner)
				{
					av = owner.GetComponent<PlayerAvatar>();
					// Reward IDs are the boss RandomID plus the player's RandomID, with tablets
					// also adding their index; a connection without an identity uses an offset of
					// 0.
					randomIDOffset = av.RandomID;
				}

				if (sephiritePrefab != null)
				{
					GameObject go = Instantiate(sephiritePrefab, this.transform.position + (Vector3)this.bossRewardPosition + (Vector3)BratavexUtility.GetDiceAlignedPoint(this.rewardPrefabs.Length + offsetCount, diceOffset) * 2.5f, Quaternion.identity);
					go.GetComponent<Sephirite>().Initialize(RandomID + randomIDOffset);
					NetworkServer.Spawn(go, owner);
				}

				if (tabletSephiritePrefab != null)
				{
					if (av && av.GetCustomStat(ECustomStat.TABLET) > 0)
					{
						for (int i = 0; i < tabletSephiriteRewardCount; i++)
						{
							GameObject go = Instantiate(tabletSephiritePrefab, this.transform.position + (Vector3)this.bossRewardPosition + (Vector3)BratavexUtility.GetDiceAlignedPoint(this.rewardPrefabs.Length + offsetCount, jeweldOffset + i) * 2.5f, Quaternion.identity);
							go.GetComponent<Sephirite>().Initialize(RandomID + i + randomIDOffset);
							NetworkServer.Spawn(go, owner);
						}
					}
				}

				// The number of dice comes from the player's BOSSREWARDDICE stat; each die starts
				// at a random point within 2 units of the reward centre and targets that player.
				int dropDice = av ? av.GetCustomStatUnsafe("BOSSREWARDDICE") : 0;
				for (int i = 0; i < dropDice; i++)
				{
					GameObject go = Instantiate(dicePrefab, this.transform.position + (Vector3)this.bossRewardPosition + (Vector3)UnityEngine.Random.insideUnitCircle * 2f + new Vector3(0, 0.125f), Quaternion.identity);
					Dice d = go.GetComponent<Dice>();
					d.target = av;
					d.amount = 1;

					d.AddPhysicalForce(UnityEngine.Random.insideUnitCircle * 5.4F, UnityEngine.Random.Range(6f, 11f));

					NetworkServer.Spawn(go, owner);
				}
			}
		}

		// Sapphires do not depend on enableReward and go only to connections whose identity object
		// also has a PlayerSpawner, which is credited the full amount in sapphireInRun.
		if (sapphireRewardAmount > 0)
		{
			foreach (var connectionEntry in NetworkServer.connections)
			{
				GameObject owner = null;

				if (connectionEntry.Value != null && connectionEntry.Value.identity != null)
				{
					owner = connectionEntry.Value.identity.gameObject;
				}

				PlayerAvatar av = null;
				if (owner)
				{
					av = owner.GetComponent<PlayerAvatar>();
				}

				if (gemPrefab != null && sapphireRewardAmount > 0)
				{
					if (av && owner.TryGetComponent<PlayerSpawner>(out PlayerSpawner spawner))
					{
						for (int i = 0; i < sapphireRewardAmount; i++)
						{
							GameObject go = Instantiate(gemPrefab, this.transform.position + (Vector3)this.bossRewardPosition + (Vector3)UnityEngine.Random.insideUnitCircle * 2f + new Vector3(0, 0.125f), Quaternion.identity);
							Dice d = go.GetComponent<Dice>();
							d.target = av;

							d.AddPhysicalForce(UnityEngine.Random.insideUnitCircle * 5.4F, UnityEngine.Random.Range(6f, 11f));

							NetworkServer.Spawn(go, owner);
						}
						spawner.NetworksapphireInRun += sapphireRewardAmount;
					}
				}
			}
		}

		// Reward prefabs are plain instantiations under this spawner's parent, placed after the
		// reserved slots, and are not network-spawned here.
		for (int i = 0; i < this.rewardPrefabs.Length; i++)
		{
			Vector3 rewardPosition = this.transform.position + (Vector3)this.bossRewardPosition + (Vector3)BratavexUtility.GetDiceAlignedPoint(this.rewardPrefabs.Length + offsetCount, i + offsetCount) * 2.5f;
			Instantiate(this.rewardPrefabs[i], rewardPosition, Quaternion.identity, this.transform.parent);
		}

		foreach (Transform powerPoint in this.doorPowerPoints)
		{
			RaycastHit2D[] r = Physics2D.CircleCastAll(powerPoint.transform.position, 1, Vector2.zero);
			foreach (RaycastHit2D h in r)
			{
				GoatGate goatGate = h.transform.GetComponent<GoatGate>();

				if (goatGate)
				{
					goatGate.Open();
				}
				else
				{
					foreach (IPower power in h.transform.GetComponents<IPower>())
					{
						power.SetPowerByLever(true);
					}
				}
			}
		}

		// In multiplayer, dead players are revived only when at least one player is alive.
		if (PlayerSpawner.MultiplayerList.Count > 1)
		{
			List<PlayerAvatar> deadPlayers = new List<PlayerAvatar>();
			bool isAllDeath = true;
			foreach (KeyValuePair<int, NetworkConnectionToClient> connectionEntry in NetworkServer.connections)
			{
				GameObject owner = null;

				if (connectionEntry.Value != null && connectionEntry.Value.identity != null)
				{
					owner = connectionEntry.Value.identity.gameObject;
				}

				if (owner)
				{
					PlayerAvatar player = owner.GetComponent<PlayerAvatar>();
					if (player)
					{
						if (!player.IsDead)
						{
							isAllDeath = false;
						}
						else
						{
							deadPlayers.Add(player);
						}
					}
				}
			}

			if (!isAllDeath)
			{
				if (deadPlayers.Count > 0)
				{
					foreach (PlayerAvatar deadPlayer in deadPlayers)
					{
						deadPlayer.Revive();
					}
				}
			}
		}

		// Closes the cutscene before ClearBoss, whose RPC runs the clear progression on every
		// client.
		RpcByeEnd();
		ClearBoss();
		if (!string.IsNullOrEmpty(clearMiniscript))
		{
			StartCoroutine(MiniscriptUtility.RunScriptCoroutine(clearMiniscript));
		}
	}

	/// <summary>
	/// Requires bossSocialID; it marks the spawner cleared for later replays and broadcasts the
	/// clear.
	/// </summary>
	[Server]
	public void ClearBoss()
	{
		if (bossSocialID)
		{
			IsCleared = true;
			RpcClearAchievement(RandomID, bossSocialID.name, achievementID);
		}
	}

	/// <summary>
	/// Resolves -1 by running setGameClearTypeMiniscript; once the script returns a value the field
	/// keeps it, so later calls reuse it.
	/// </summary>
	void UpdateGameClearType()
	{
		if (gameClearType == -1)
		{
			Miniscript.Value gcType = MiniscriptUtility.RunScript(setGameClearTypeMiniscript).GetGlobalValue("gameClearType");
			if (gcType != null)
			{
				gameClearType = gcType.IntValue();
			}
		}
		if (gameClearType == -1)
		{
			Debug.LogError("'gameClearType' is -1. This is not allowed.");
		}
	}

	/// <summary>
	/// Client clear handler: tree-shop reward, clear lore, saved progression deduplicated by
	/// randomID, final-clear achievements when gameClearType is above 0, and then the costume
	/// panel.
	/// </summary>
	[ClientRpc]
	void RpcClearAchievement(int randomID, string bossName, string achievementID)
	{
		if (treeShopReward)
		{
			TreeShopItemStorage tsis = CombatManager.Instance.CurrentPlayer.GetComponent<TreeShopItemStorage>();
			if (tsis)
			{
				if (tsis.CanBuyItem(treeShopReward))
				{
					tsis.BuyItem(treeShopReward.id);
					UIManager.Instance.GetElement<UI_TreeShopPurchasePanel>().Open(treeShopReward);
				}
			}
		}
		if (lore)
		{
			if (!string.IsNullOrEmpty(clearLoreMiniscript))
			{
				Miniscript.Value loreUnlock = MiniscriptUtility.RunScript(clearLoreMiniscript).GetGlobalValue("loreUnlock");
				if (loreUnlock != null)
				{
					if (loreUnlock.IntValue() > 0)
					{
						LoreController loreController;
						if (CombatManager.Instance.CurrentPlayer.TryGetComponent<LoreController>(out loreController))
						{
							loreController.ActivateLore(lore);

							foreach (var l in clearLoresList)
							{
								loreController.ActivateLore(l);
							}
						}
					}
				}
			}
			else
			{
				LoreController loreController;
				if (CombatManager.Instance.CurrentPlayer.TryGetComponent<LoreController>(out loreController))
				{
					loreController.ActivateLore(lore);

					foreach (var l in clearLoresList)
					{
						loreController.ActivateLore(l);
					}
				}
			}
		}
		UpdateGameClearType();
		ApplyClearProgressionLocal(bossName, achievementID, clearSwitchName, gameClearType, randomID);
		if (this.gameClearType > 0)
		{
			try
			{
				if (GameCamera.Instance && GameCamera.Instance.Observer)
				{
					// The no-skewer switch needs no consumed fruit skewer bonus and a zero
					// adaptive drop bonus; the no-pocket switch needs an empty dimension pocket
					// and at least one purchase of that tree-shop item.
					if (GameCamera.Instance.Observer.spawner.consumeFruitSkewerBonus.Count == 0 && GameCamera.Instance.Observer.localDataStorage.adaptiveItemDropBonus == 0)
					{
						Debug.Log("Achievement Cleared: No Fruit Skewer");
						SwitchManager.SetDestinySwitch("AchievementCleared_NoFruitSkewer", true);
					}

					if (GameCamera.Instance.Observer.localDataStorage.dimensionPocketItem.Count == 0 && SaveManager.Current.GetInt("TreeShopItem_14_PurchasedCount", 0) > 0)
					{
						Debug.Log("Achievement Cleared: No Dimension Pocket");
						SwitchManager.SetDestinySwitch("AchievementCleared_NoDimensionPocket", true);
					}
				}
				if (CombatManager.Instance)
				{
					CombatManager.Instance.RefreshAllUnlockables();
				}
			}
			catch (System.Exception e)
			{
				Debug.LogError(e);
			}
		}
		// Started even when gameClearType is 0; in that case the coroutine only waits.
		StartCoroutine(ShowCostumeUnlockPanel(gameClearType));
	}

	/// <summary>
	/// Replays a clear to one connection, running only the saved-progression part, without lore,
	/// tree-shop or costume UI.
	/// </summary>
	[TargetRpc]
	private void TargetApplyClear(NetworkConnectionToClient conn, int randomID, string bossName, string achievementID, string clearSwitchName, int gameClearType)
	{
		ApplyClearProgressionLocal(bossName, achievementID, clearSwitchName, gameClearType, randomID);
	}

	/// <summary>
	/// Static and keyed by randomID, so a clear that arrives both by broadcast and by targeted
	/// replay counts once per process.
	/// </summary>
	private static void ApplyClearProgressionLocal(string bossName, string achievementID, string clearSwitchName, int gameClearType, int randomID)
	{
		if (!clientAppliedClearRandomIDs.Add(randomID))
		{
			return;
		}

		// Increments this boss's clear count in the local save and unlocks the boss achievement.
		int clearedCount = SaveManager.Current.GetInt("BossCleared_" + bossName, 0);
		clearedCount++;
		SaveManager.Current.SetInt("BossCleared_" + bossName, clearedCount);
		AchievementManager.UnlockAchievement(achievementID);

		int hardModeClearedP = DungeonManager.Instance.CalculateCurrentHardModePoints();
		// Hard-mode tiers: 20 points unlock HARD_MODE_1 and HARD_MODE_15 but not HARD_MODE_30, and
		// the highest point total is kept.
		if (gameClearType > 0 && hardModeClearedP > 0)
		{
			if (hardModeClearedP >= 1)
			{
				AchievementManager.UnlockAchievement("HARD_MODE_1");
			}

			if (hardModeClearedP >= 15)
			{
				AchievementManager.UnlockAchievement("HARD_MODE_15");
			}

			if (hardModeClearedP >= 30)
			{
				AchievementManager.UnlockAchievement("HARD_MODE_30");
			}

			Debug.Log($"Hard Mode Cleared. (point {hardModeClearedP}), (clearType {gameClearType})");
			int highestP = SaveManager.Current.GetInt("HardModeClearedHighestPoint", 0);
			if (hardModeClearedP > highestP)
			{
				SaveManager.Current.SetInt("HardModeClearedHighestPoint", hardModeClearedP);
			}

			// Rewards already received are saved as a comma-separated list of guids.
			string rewardReceivedString = SaveManager.Current.GetString("HardModeReceivedReward", "");
			List<string> rewardReceived;
			if (string.IsNullOrEmpty(rewardReceivedString))
			{
				rewardReceived = new List<string>();
			}
			else
			{
				rewardReceived = rewardReceivedString.Split(',').ToList();
			}

			PlayerAvatar observer = CombatManager.Instance ? CombatManager.Instance.CurrentPlayer : null;
			if (observer)
			{
				// At most one reward is claimed per clear: the first in list order whose
				// clearTargetType is at or below gameClearType and whose guid is not yet recorded.
				// Its guid is recorded locally and the server is asked to grant it.
				List<HardModeRewardEntity> hardModeRewardByClearedStage = HardModeDatebase.FindRewardUntilStage(hardModeClearedP);
				if (hardModeRewardByClearedStage.Count > 0)
				{
					foreach (HardModeRewardEntity hardModeReward in hardModeRewardByClearedStage)
					{
						if (hardModeReward.clearTargetType <= gameClearType)
						{
							if (!rewardReceived.Contains(hardModeReward.guid))
							{
								rewardReceived.Add(hardModeReward.guid);
								observer.CmdReceiveHardModeReward(hardModeReward.guid);
								Debug.Log("Reward Received. (reward " + hardModeReward.guid + ")");
								break;
							}
						}
					}
				}
			}

			// Writes the list back joined by commas, including any new guid.
			StringBuilder sb = new StringBuilder();
			bool isFirst = true;
			foreach (string reward in rewardReceived)
			{
				if (!isFirst)
				{
					sb.Append(",");
				}
				sb.Append(reward);

				isFirst = false;
			}
			SaveManager.Current.SetString("HardModeReceivedReward", sb.ToString());

			// 캐릭터별 Hard Mode Cleared를 따로 기록
			if (observer)
			{
				// The highest point total is also stored per costume, keyed by the observer's
				// current costume.
				int hardModeClearedForCostume = SaveManager.Current.GetInt("HardModeClearedHighestPoint_Costume_" + observer.currentCostume, 0);

				if (hardModeClearedP > hardModeClearedForCostume)
				{
					SaveManager.Current.SetInt("HardModeClearedHighestPoint_Costume_" + observer.currentCostume, hardModeClearedP);
				}
			}
		}

		if (!string.IsNullOrEmpty(clearSwitchName))
		{
			SwitchManager.SetSwitch(clearSwitchName, true);
		}
	}

	/// <summary>
	/// Replays every cleared spawner's progression to one connection, and the client's randomID set
	/// drops any clear it already applied. The clear type is resolved first so that a script-set
	/// type is sent.
	/// </summary>
	[Server]
	public static void ApplyPendingClearsForConnection(NetworkConnectionToClient conn)
	{
		if (conn == null)
		{
			return;
		}

		// 역순 순회로 destroy/unregister되는 스포너를 건너뛴다.
		for (int i = serverActiveSpawners.Count - 1; i >= 0; i--)
		{
			BossSpawner spawner = serverActiveSpawners[i];
			if (spawner != null && spawner.IsCleared && spawner.bossSocialID)
			{
				spawner.UpdateGameClearType();
				spawner.TargetApplyClear(conn,
					spawner.RandomID,
					spawner.bossSocialID.name,
					spawner.achievementID,
					spawner.clearSwitchName,
					spawner.gameClearType);
			}
		}
	}

	/// <summary>
	/// After 1.4 s, for a final clear, shows the observer costume's clear unlocks, raises the saved
	/// best clear type for that costume if the new one is higher, and asks the server to unlock
	/// those item ids.
	/// </summary>
	System.Collections.IEnumerator ShowCostumeUnlockPanel(int gameClearType)
	{
		yield return new WaitForSeconds(1.4f);

		if (gameClearType > 0)
		{
			PlayerAvatar observer = GameCamera.Instance.Observer;
			if (observer)
			{
				CostumeEntity costume = CostumeDatabase.FindCostumeByID(observer.currentCostume);
				if (costume)
				{
					UIManager.Instance.GetElement<UI_UnlockItemPanel>().Open(costume.clearUnlocks);

					int value = SaveManager.Current.GetInt("CostumeCleared_" + observer.currentCostume, 0);
					if (gameClearType > value)
					{
						SaveManager.Current.SetInt("CostumeCleared_" + observer.currentCostume, gameClearType);
					}

					List<int> unlockIds = new List<int>();
					foreach (var i in costume.clearUnlocks)
					{
						unlockIds.Add(i.id);
					}
					observer.spawner.CmdUnlockNewItems(unlockIds.ToArray());
				}
			}
		}
	}

	/// <summary>
	/// Resets skip votes and opens the vote window that Update checks.
	/// </summary>
	[Server]
	void ServerBeginPhaseChange()
	{
		DungeonManager.Instance.ClearBossSkipVote();
		isCheckingSkipOnBossPhaseChange = true;
		RpcPhaseChangeBegin();
	}

	/// <summary>
	/// Normal end of the phase-change cutscene; closes the vote window.
	/// </summary>
	[Server]
	void ServerEndPhaseChange()
	{
		isCheckingSkipOnBossPhaseChange = false;
		RpcPhaseChangeEnd();
	}

	/// <summary>
	/// Client intro start: decides whether the cutscene counts as a first, stops the BGM, enters
	/// peace mode, may teleport the observer, points the camera at the boss and opens the boss
	/// panel and letterbox.
	/// </summary>
	[ClientRpc]
	private void RpcHelloBegin(Vector3 position, int bossType, string bossName)
	{
		// 보스 조우에서 연출이 나오는지 체크
		currentBossTypeClientside = bossType;
		bool isFirstSpawn = !SaveManager.Current.GetBool("BossMet_" + bossName, false);
		int clearedCount = SaveManager.Current.GetInt("BossCleared_" + bossName, 0);

		// A first when the boss was never met and never cleared; for a nonzero boss type also when
		// that type's flag is unset. For example, a boss met before whose type 2 was never seen
		// gives true.
		bool isFirstCutScene = isFirstSpawn && clearedCount <= 0;

		if (currentBossTypeClientside != 0)
		{
			bool typeCutSceneDone = SaveManager.Current.GetBool($"BossMet_{bossName}_T{currentBossTypeClientside}", false);
			
			isFirstCutScene = isFirstCutScene || !typeCutSceneDone;
		}

		Debug.Log($"isFirstCutScene: {isFirstCutScene}");

		SoundManager.Instance.StopBGM();

		CombatManager.Instance.PeaceMode = true;

		if (this.forceMovePosition)
		{
			GameCamera.Instance.Observer.GetComponent<UnitAvatar>().ReqSetPosition(position);
		}
		if (NetworkbossObject)
		{
			// The camera stays on the boss until RpcHelloEnd resets the temporary target.
			GameCamera.Instance.targetTracker.SetTempTarget(this.NetworkbossObject.transform, this.bossHelloCameraOffset, 9999f, false);
		}
		UIManager.Instance.GetElement<UI_BossPanel>().Open(true, isFirstCutScene);
		ClientOpenLetterbox();
	}

	/// <summary>
	/// Reverses RpcHelloBegin, starts the boss BGM and saves the met flags that RpcHelloBegin reads
	/// next time.
	/// </summary>
	[ClientRpc]
	private void RpcHelloEnd(bool skipped, string bossName)
	{
		CombatManager.Instance.PeaceMode = false;
		GameCamera.Instance.targetTracker.ResetTempTarget();
		UIManager.Instance.GetElement<UI_BossPanel>().Close();
		ClientCloseLetterBox();

		SoundManager.Instance.PlayBGM(this.bossBgmEvent);

		SaveManager.Current.SetBool("BossMet_" + bossName, true);
		if (currentBossTypeClientside != 0)
		{
			SaveManager.Current.SetBool($"BossMet_{bossName}_T{currentBossTypeClientside}", true);
		}
	}

	/// <summary>
	/// Death cutscene start: frees the camera bounds, targets the boss, closes the pause panel if
	/// it is open, and shows the boss panel flagged for a first clear.
	/// </summary>
	[ClientRpc]
	private void RpcByeBegin(bool isFirstSkip)
	{
		Debug.Log("보스 사망 연출 시작");

		GameCamera.Instance.targetTracker.ResetBoundaryRestriction(3);
		GameCamera.Instance.targetTracker.SetTempTarget(NetworkbossObject.transform, Vector2.up * 1f, 999f, false);
		if (UIManager.Instance.GetElement<UI_PausePanel>().IsOpened)
		{
			UIManager.Instance.GetElement<UI_PausePanel>().Close();
		}
		UIManager.Instance.GetElement<UI_BossPanel>().Open(true, isFirstSkip);
		ClientOpenLetterbox();
	}

	/// <summary>
	/// Ends the death cutscene on either path and also closes the HP bar.
	/// </summary>
	[ClientRpc]
	private void RpcByeEnd()
	{
		Debug.Log("보스 사망 연출 종료");

		GameCamera.Instance.targetTracker.ResetTempTarget();
		UIManager.Instance.GetElement<UI_BossPanel>().Close();
		ClientCloseLetterBox();
		ClientCloseBossHPBar();
	}

	/// <summary>
	/// The phase cutscene blocks avatar input until RpcPhaseChangeEnd.
	/// </summary>
	[ClientRpc]
	private void RpcPhaseChangeBegin()
	{
		Debug.Log("보스 페이즈 연출 시작");

		GameCamera.Instance.targetTracker.ResetBoundaryRestriction(3);
		GameCamera.Instance.targetTracker.SetTempTarget(NetworkbossObject.transform, Vector2.up * 1f, 999f, false);
		UIManager.Instance.GetElement<UI_BossPanel>().Open();
		ClientOpenLetterbox();
		PlayerInputController.Instance.BlockAvatarInput = true;
	}

	[ClientRpc]
	private void RpcPhaseChangeEnd()
	{
		Debug.Log("보스 페이즈 연출 종료");

		GameCamera.Instance.targetTracker.ResetTempTarget();
		UIManager.Instance.GetElement<UI_BossPanel>().Close();
		ClientCloseLetterBox();
		PlayerInputController.Instance.BlockAvatarInput = false;
	}

	/// <summary>
	/// Builds the HUD bar, places it first among the HUD's children so later siblings draw over it,
	/// and links it both ways with the boss AI.
	/// </summary>
	[Client]
	protected virtual void ClientOpenBossHPBar()
	{
		if (bossHpBarPrefab)
		{
			bossHPBar = Instantiate(bossHpBarPrefab, UIManager.Instance.GetRootFromType(EUIObjectPoolingParent.HUD).transform);
			if (bossHPBar != null)
			{
				bossHPBar.transform.SetSiblingIndex(0);
				bossHPBar.SetBossAI(NetworkbossAI);
				bossHPBar.Open();
				NetworkbossAI.SetHpBar(bossHPBar);
			}
		}
	}

	[Client]
	protected virtual void ClientCloseBossHPBar()
	{
		if (bossHPBar != null)
		{
			bossHPBar.Hide();
			bossHPBar = null;
		}
	}

	/// <summary>
	/// Opening the letterbox disables the pause panel and ClientCloseLetterBox re-enables it, so
	/// each open needs a matching close.
	/// </summary>
	[Client]
	void ClientOpenLetterbox()
	{
		UIManager.Instance.GetElement<UI_EventLetterBox>().Open();
		UIManager.Instance.SetAllowPausePanelOpening(false);
	}

	[Client]
	void ClientCloseLetterBox()
	{
		UIManager.Instance.GetElement<UI_EventLetterBox>().Close();
		UIManager.Instance.SetAllowPausePanelOpening(true);
	}
}
