/*
 * Runs a networked, one-time cutscene in which an armadillo looks around, walks away and
 * disappears when a player steps into a trigger band near phase1YLine. The server alone advances
 * checkPhase through timers and sets the synced letterboxOpen, trackTempTarget and playerMoveBlock
 * flags. Clients react to the synced phase by flipping, moving, hiding and decorating the
 * armadillo, and to the flags through hooks that drive the letterbox, the camera and local input.
 * OnStartServer reads run and save data to decide whether the scene plays from phase 0 or skips
 * straight to phase 4, where it ends and increments Library_FirstEventIdx.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class Library_FirstEvent : NetworkBehaviour
{
	/// <summary>
	/// Chooses which band is tested: Y is a horizontal strip 2 units tall, X a vertical strip 2
	/// units wide, XY accepts either.
	/// </summary>
	public enum EAxis
	{
		X,
		Y,
		XY,
	}
	
	/// <summary>
	/// Written only by the server; clients read the synced value. The flow is 0 (wait for player),
	/// 1, 2, then either 3 or the 10 and 11 detour back to 3, then 4 and finally 5, which nothing
	/// handles.
	/// </summary>
	[SyncVar]
	public int checkPhase = 0;

	[Header("Phase 1 : Camera")]
	public EAxis axis = EAxis.Y;
	public Transform phase1YLine;
	public Transform cameraTarget;
	/// <summary>
	/// Shared by phase 1, where it runs five times faster, and phase 4.
	/// </summary>
	public Timer playerWaitTimer = new Timer(1.2f);
	public Timer armadilloLookAroundTimerOnClient = new Timer(1.2f);
	
	
	[Header("Phase 2 : Arma Look Around")]
	public Animator2D_Basic armadillo;
	/// <summary>
	/// Base period captured in Start, so the random jitter added after each flip starts from the
	/// original value instead of building up.
	/// </summary>
	private float armadilloLookAroundTimerOnClientTime;
	/// <summary>
	/// Shared by phases 2, 10 and 11, at speeds of x1, x8 and x3.
	/// </summary>
	public Timer armadilloWaitTimer = new Timer(4f);
	
	
	[Header("Phase 3 : Arma Move")]
	public EAxis armadilloMoveAxis = EAxis.Y;
	public Timer armadilloMoveTimer = new Timer(3f);
	/// <summary>
	/// Negative by default, so a Y move goes down and an X move goes left with the sprite scale x
	/// set to -1.
	/// </summary>
	public float moveVelocity = -4f;
	
	
	[Header("Phase 10 : See Player")]
	public bool seePlayer = false;
	public GameObject surpriseFxPrefab;
	
	
	[Header("Player Emoji")]
	private Timer playerEmojiTimer = new Timer(0.6f);
	/// <summary>
	/// One-shot flags per client, so the surprise effect and the question emojis are created once.
	/// </summary>
	private bool armadilloEmojiOnClient = false;
	private bool playerEmojiOnClient = false;
	
	
	[Header("Letterbox")]
	[SyncVar(hook = nameof(HookLetterboxOpenValue))] public bool letterboxOpen = false;
	[SyncVar(hook = nameof(HookTrackTempTargetValue))] public bool trackTempTarget = false;
	[SyncVar(hook = nameof(HookPlayerMoveBlockValue))] public bool playerMoveBlock = false;
	
	
	[Header("ArmadilloNPC")]
	public Transform armadilloNPCSpawnPoint;
	public SocialIDEntity armadilloNPC;
	[SyncVar]
	public UnitAI_NewBasic spawnedNPC;
	private bool talkToPlayerClientside = false;


	private void OnDrawGizmos()
	{
		if (axis == EAxis.Y)
		{
			Gizmos.DrawLine(phase1YLine.position + new Vector3(-20f, 0), phase1YLine.position + new Vector3(20f, 0));
			Gizmos.DrawLine(phase1YLine.position + new Vector3(-20f, -2), phase1YLine.position + new Vector3(20f, -2));
		}
		else if (axis == EAxis.X)
		{
			Gizmos.DrawLine(phase1YLine.position + new Vector3(0, -20), phase1YLine.position + new Vector3(0, 20));
			Gizmos.DrawLine(phase1YLine.position + new Vector3(-2, -20), phase1YLine.position + new Vector3(-2, 20));
		}
		else if (axis == EAxis.XY)
		{
			Gizmos.DrawLine(phase1YLine.position + new Vector3(-20f, 0), phase1YLine.position + new Vector3(20f, 0));
			Gizmos.DrawLine(phase1YLine.position + new Vector3(-20f, -2), phase1YLine.position + new Vector3(20f, -2));
			
			Gizmos.DrawLine(phase1YLine.position + new Vector3(0, -20), phase1YLine.position + new Vector3(0, 20));
			Gizmos.DrawLine(phase1YLine.position + new Vector3(-2, -20), phase1YLine.position + new Vector3(-2, 20));
		}
	}


	private void Start()
	{
		var TransitionList = new List<FSMTransitionMetadata>();
		
		// Ties the armadillo animation to the synced phase: MOVE plays only while checkPhase is 3,
		// on every peer.
		TransitionList.Add(new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() => checkPhase == 3), false));
		TransitionList.Add(new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() => checkPhase != 3), false));
		
		armadillo.SetTransition(TransitionList);
		
		armadilloLookAroundTimerOnClientTime = armadilloLookAroundTimerOnClient.time;
	}


	private void Update()
	{
		// The phase machine runs only on the server and pauses while the host is traveling.
		if (isServer && DungeonManager.Instance && !DungeonManager.Instance.IsHostTraveling)
		{
			if (checkPhase == 0)
			{
				bool playerIn = false;
				
				foreach (var player in PlayerSpawner.MultiplayerList)
				{
					if (player)
					{
						// Example: line at (10, 5) with axis Y; a player at (15, 4) is inside the
						// band, while one at (15, 5.5) or (31, 4) is not.
						if (axis == EAxis.Y)
						{
							if (player.transform.position.y <= phase1YLine.position.y && player.transform.position.y >= phase1YLine.position.y - 2f &&
							    player.transform.position.x <= phase1YLine.position.x + 20f && player.transform.position.x >= phase1YLine.position.x - 20f)
							{
								playerIn = true;
								break;
							}
						}
						else if (axis == EAxis.X)
						{
							if (player.transform.position.x <= phase1YLine.position.x && player.transform.position.x >= phase1YLine.position.x - 2f &&
							    player.transform.position.y <= phase1YLine.position.y + 20f && player.transform.position.y >= phase1YLine.position.y - 20f)
							{
								playerIn = true;
								break;
							}
						}
						else if (axis == EAxis.XY)
						{
							// XY combines the two bands: a player inside either one triggers.
							if (player.transform.position.y <= phase1YLine.position.y && player.transform.position.y >= phase1YLine.position.y - 2f &&
							    player.transform.position.x <= phase1YLine.position.x + 20f && player.transform.position.x >= phase1YLine.position.x - 20f)
							{
								playerIn = true;
								break;
							}
							
							if (player.transform.position.x <= phase1YLine.position.x && player.transform.position.x >= phase1YLine.position.x - 2f &&
							    player.transform.position.y <= phase1YLine.position.y + 20f && player.transform.position.y >= phase1YLine.position.y - 20f)
							{
								playerIn = true;
								break;
							}
						}
					}
				}
				
				// Any single player inside the band starts the event; the hook then blocks input
				// on each client.
				if (playerIn)
				{
					Debug.Log("Block Player");
					
					playerMoveBlock = true;
					checkPhase = 1;
				}
			}
			else if (checkPhase == 1)
			{
				// The delta is multiplied by 5, so this wait runs five times faster than the same
				// timer in phase 4.
				if (playerWaitTimer.Update(Time.deltaTime * 5f))
				{
					letterboxOpen = true;
					trackTempTarget = true;
					
					checkPhase = 2;
				}
			}
			else if (checkPhase == 2)
			{
				if (armadilloWaitTimer.Update(Time.deltaTime))
				{
					// seePlayer picks the path: straight to the move in phase 3, or through phases
					// 10 and 11 first.
					if (!seePlayer)
						checkPhase = 3;
					else
						checkPhase = 10;
				}
			}
			// Move Start
			else if (checkPhase == 3)
			{
				if (armadilloMoveTimer.Update(Time.deltaTime))
				{
					checkPhase = 4;
							
					// Releasing the camera target here returns the view to the player while the
					// armadillo is hidden in phase 4.
					trackTempTarget = false;
				}
			}
			else if (checkPhase == 4)
			{
				if (playerWaitTimer.Update(Time.deltaTime))
				{
					checkPhase = 5;
					
					playerMoveBlock = false;
					letterboxOpen = false;
					
					Debug.Log("Library Event End. AddIdx");
					// Every pass through phase 4 counts, including the skipped starts from
					// OnStartServer: an index of 3 spawns the NPC and still becomes 4.
					int libraryFirstEventIdx = SaveManager.CurrentRun.GetInt("Library_FirstEventIdx", 0);
					SaveManager.CurrentRun.SetInt("Library_FirstEventIdx", libraryFirstEventIdx + 1);
				}
			}
			// See Player
			else if (checkPhase == 10)
			{
				// Phases 10 and 11 reuse armadilloWaitTimer at speeds of x8 and x3, then rejoin
				// the move in phase 3.
				if (armadilloWaitTimer.Update(Time.deltaTime * 8))
				{
					checkPhase = 11;
				}
			}
			else if (checkPhase == 11)
			{
				if (armadilloWaitTimer.Update(Time.deltaTime * 3f))
				{
					checkPhase = 3;
				}
			}
		}

		// Client visuals follow only the synced checkPhase, so each client animates the armadillo
		// on its own, without syncing its transform.
		if (isClient)
		{
			// Phase 1 하고 2 동안 두리번 거리기.
			if (checkPhase == 0 || checkPhase == 1)
			{
				if (armadilloLookAroundTimerOnClient.Update(Time.deltaTime))
				{
					// Jitters the next period; with a base of 1.2 the next flip comes after 1.05
					// to 1.35.
					armadilloLookAroundTimerOnClient.time = armadilloLookAroundTimerOnClientTime + Random.Range(-0.15f, 0.15f);
					
					Vector3 localScale = armadillo.transform.localScale;
					// Flips the facing and normalizes the scale: a scale x of 2 becomes -1, and -1
					// becomes 1.
					localScale.x = Mathf.Sign(localScale.x) * -1;
					armadillo.transform.localScale = localScale;
				}
			}
			else if (checkPhase == 2)
			{
				if (armadilloLookAroundTimerOnClient.Update(Time.deltaTime))
				{
					armadilloLookAroundTimerOnClient.time = armadilloLookAroundTimerOnClientTime + Random.Range(-0.15f, 0.15f);
					
					Vector3 localScale = armadillo.transform.localScale;
					localScale.x = Mathf.Sign(localScale.x) * -1;
					armadillo.transform.localScale = localScale;
				}
			}
			// Phase 3
			else if (checkPhase == 3)
			{
				Vector3 pos = armadillo.transform.position;
				
				if (armadilloMoveAxis == EAxis.Y)
				{
					// Moved locally by each client: at -4 per second the armadillo goes about 12
					// units down over the server's 3-second move timer, although timing may differ
					// per client.
					pos.y += moveVelocity * Time.deltaTime;
				}
				else if (armadilloMoveAxis == EAxis.X)
				{
					pos.x += moveVelocity * Time.deltaTime;

					Vector3 localScale = armadillo.transform.localScale;
					localScale.x = Mathf.Sign(moveVelocity);
					armadillo.transform.localScale = localScale;
				}
				
				armadillo.transform.position = pos;
			}
			// 플레이어의 Emoji.
			else if (checkPhase == 4)
			{
				// The flag is checked first, so the timer stops advancing once the emoji fires;
				// with seePlayer true the timer runs but no emoji is made.
				if (!playerEmojiOnClient &&
				    playerEmojiTimer.Update(Time.deltaTime) &&
				    !seePlayer)
				{
					playerEmojiOnClient = true;
					
					foreach (var player in PlayerSpawner.MultiplayerList)
					{
						if (player)
						{
							player.PlayerAvatar.CreateEmoji(UnitAvatar.EEmoji.Question, false);
						}
					}
				}
			}
			else if (checkPhase == 10)
			{
				Vector3 localScale = armadillo.transform.localScale;
				// Forces the armadillo to face left (scale x of -1) while it notices the player.
				localScale.x = -1f;
				armadillo.transform.localScale = localScale;
			}
			else if (checkPhase == 11)
			{
				if (!armadilloEmojiOnClient)
				{
					armadilloEmojiOnClient = true;
					
					Vector3 pos = armadillo.transform.position + new Vector3(-0.3f, 0.1f);
					
					// The effect is taken from the SpriteFx pool, slightly left of and above the
					// armadillo, and played three times faster.
					var particle = SpriteFx.Pool.Spawn(surpriseFxPrefab, pos, null);
					particle.animationSpeed = 3f;
				}
			}
			
			// Runs on each client against its own camera observer; the talk starts once, when that
			// avatar comes within 4 units.
			if (spawnedNPC && !talkToPlayerClientside)
			{
				PlayerAvatar observer = GameCamera.Instance.Observer;
							
				if (observer)
				{
					if ((spawnedNPC.transform.position - observer.transform.position).magnitude <= 4f)
					{
						spawnedNPC.Talk(observer);
						talkToPlayerClientside = true;
					}
				}
			}
			
			// Hides the armadillo on each client when the scene ends, and at once when
			// OnStartServer skips to phase 4.
			if (checkPhase == 4 || checkPhase == 5)
			{
				if (armadillo && armadillo.gameObject && armadillo.gameObject.activeSelf)
				{
					armadillo.gameObject.SetActive(false);
				}
			}
		}
	}
	

	public override void OnStartServer()
	{
		base.OnStartServer();
		
		bool bossMeet = SaveManager.Current.GetBool("BossMet_Boss_MadArmadillo", false);
		
		if (!bossMeet)
		{
			// Indexes 0 to 2 replay the scene; 3 spawns the NPC and skips the scene; higher values
			// or a met boss skip it as well.
			int libraryFirstEventIdx = SaveManager.CurrentRun.GetInt("Library_FirstEventIdx", 0);
			
			// 이 줄까진 원래 있었음. 밑에 NPC 스폰만 추가됨.
			if (libraryFirstEventIdx == 0 || libraryFirstEventIdx == 1 || libraryFirstEventIdx == 2)
			{
				checkPhase = 0;
			}
			else if (libraryFirstEventIdx == 3)
			{
				if (armadilloNPC)
				{
					Vector3 position = armadilloNPCSpawnPoint.position;
					position.z = 0;
						
					// Spawned at the spawn point flattened to z 0, then given a random ID, a
					// faction and social data copied from armadilloNPC.
					GameObject go = Instantiate(armadilloNPC.avatarPrefab, position, Quaternion.identity);
					NetworkServer.Spawn(go);
					
					UnitAvatar newUnitAvatar = go.GetComponent<UnitAvatar>();
					newUnitAvatar.SetRandomID(Random.Range(int.MinValue, int.MaxValue));
					newUnitAvatar.ChangeFaction(armadilloNPC.startingFaction.name);
						
					UnitAI_NewBasic newSpawnerMonster = go.GetComponent<UnitAI_NewBasic>();
					
					newSpawnerMonster.SetSocialID(
						armadilloNPC.name, armadilloNPC.aName.key, armadilloNPC.personality,
						armadilloNPC.alignment, armadilloNPC.npcRole.name, armadilloNPC.proceduralMerchantType,
						armadilloNPC.startingMoney, armadilloNPC.startingItems);
					
					// Overrides the peaceful AI type only when armadilloNPC asks for it.
					if (armadilloNPC.overridePeacrfulAIType)
					{
						newSpawnerMonster.peacefulAIType = armadilloNPC.peacefulAIType;
					}
					
					spawnedNPC = newSpawnerMonster;
				}
				
				checkPhase = 4;
			}
			else
			{
				checkPhase = 4;
			}
		}
		else
		{
			checkPhase = 4;
		}
	}

	/// <summary>
	/// Undoes every local effect on disconnect, since the hooks that would clear them won't run
	/// anymore.
	/// </summary>
	public override void OnStopClient()
	{
		base.OnStopClient();

		BlockPlayerMove(false);
		GameCamera.Instance.targetTracker.ResetTempTarget();
		UIManager.Instance.GetElement<UI_EventLetterBox>().Close();
		UIManager.Instance.SetAllowPausePanelOpening(true);
	}

	/// <summary>
	/// Hooks run on clients when the synced value changes; the letterbox also disables the pause
	/// panel while it is shown.
	/// </summary>
	private void HookLetterboxOpenValue(bool oldValue, bool newValue)
	{
		if (newValue)
		{
			UIManager.Instance.GetElement<UI_EventLetterBox>().Open();
			UIManager.Instance.SetAllowPausePanelOpening(false);
		}
		else
		{
			UIManager.Instance.GetElement<UI_EventLetterBox>().Close();
			UIManager.Instance.SetAllowPausePanelOpening(true);
		}
	}

	private void HookPlayerMoveBlockValue(bool oldValue, bool newValue)
	{
		if (newValue)
		{
			BlockPlayerMove(true);
		}
		else
		{
			BlockPlayerMove(false);
		}
	}

	private void HookTrackTempTargetValue(bool oldValue, bool newValue)
	{
		if (newValue)
		{
			// Locks the camera on cameraTarget until phase 3 ends and trackTempTarget is cleared.
			GameCamera.Instance.targetTracker.SetTempTarget(cameraTarget, Vector3.zero, 9999f);
		}
		else
		{
			GameCamera.Instance.targetTracker.ResetTempTarget();
		}
	}
	
	private bool playerMoveBlocked = false;
	/// <summary>
	/// The playerMoveBlocked flag makes repeated calls harmless and means unblocking clears
	/// BlockAvatarInput only if this component set it.
	/// </summary>
	private void BlockPlayerMove(bool block)
	{
		if (block)
		{
			if (!playerMoveBlocked)
			{
				PlayerInputController.Instance.BlockAvatarInput = true;
			
				playerMoveBlocked = true;
			}	
		}
		else
		{
			if (playerMoveBlocked)
			{
				PlayerInputController.Instance.BlockAvatarInput = false;
				
				playerMoveBlocked = false;
			}
		}
	}
}
