/*
 * Drives a scripted core encounter. Every 0.25 s the server checks scenario switches, each handled
 * once. The battle switch enables the zone's spawner and creates a ring of rotating lasers on
 * clients through an RPC. Clearing the zone ends the lasers. The gate switches power the gates and
 * toggle door lights. The motion switch starts a curve-driven lift of the body. The server
 * integrates the ring's rotation and packs it into a ushort SyncVar that clients unpack. Every
 * instance spaces its lasers around that angle and destroys them once the first one reports it can
 * be deleted. Gate light sprites fade toward isLightOn.
 */
using System.Collections.Generic;
using UnityEngine;
using Mirror;

public class LibraryChapter4Dorm_Core : NetworkBehaviour
{
	public Timer ckeckTimer = new Timer(0.25f);

	public BattleZone battleZone;

	[Header("Battle")]
	public string battleStartSwitchKey = "Scenario_Chapter4_Lion_BattleStart";
	bool isBattleStarted;
	bool battleStartSwitchDone;

	[Header("Gate")]
	public string openGateSwitchKey = "Scenario_Chapter4_Lion_OpenGate";
	public string closeGateSwitchKey = "Scenario_Chapter4_Lion_CloseGate";
	/// <summary>
	/// Each entry is searched for an IPower and a LibraryFloorPassageDoor. Either may be absent.
	/// </summary>
	public Transform[] gatePositions = new Transform[0];
	[SyncVar]
	public bool isLightOn;
	bool gateCloseSwitchDone;
	bool gateOpenSwitchDone;

	/// <summary>
	/// Update reads element 0 without checking, so at least one renderer is required.
	/// </summary>
	public SpriteRenderer[] brokenGateLightSpriteRenderers = new SpriteRenderer[0];

	[Header("Body Motion")]
	public Transform body;
	public string bodyMotionSwitchKey = "Scenario_Chapter4_Lion_MotionStart";
	bool bodyMotionSwitchDone;
	[SyncVar]
	public bool motionStart;
	public Timer bodyMotionTimer = new Timer(1);
	public AnimationCurve bodyMotionCurve = AnimationCurve.Linear(0, 0, 1, 1);

	[Header("Laser")]
	public Vector2 laserBoxBottomLeft = new Vector2(-1.5f, -1.5f);
	public Vector2 laserBoxTopRight = new Vector2(1.5f, 1.5f);
	/// <summary>
	/// World-space copies of the box, fixed in Start. Moving the object afterwards does not move
	/// the box the lasers clip against, although the gizmo follows the object.
	/// </summary>
	Vector2 laserBoxBottomLeftPoint = Vector2.zero;
	Vector2 laserBoxTopRightPoint = Vector2.zero;
	public float laserAngleSpeed = 360;
	public int laserCount = 4;
	public Vector2 laserCreateOffset = new Vector2(0f, 0.5f);
	public float laserCenterRadius = 1.25f;
	public Timer laserActiveTimer = new Timer(1);
	public float laserGroupAngle;
	List<LibraryChapter4Dorm_CoreLaser> laserList = new List<LibraryChapter4Dorm_CoreLaser>();
	float curLaserSpeed;
	[SyncVar]
	public ushort laserGroupAngleForClient;
	public GameObject laserOrigin;
	public FMODUnity.StudioEventEmitter laserSound;

	private void OnDrawGizmos()
	{
		Gizmos.color = Color.magenta;

		Vector3 bottomLeft = transform.position + (Vector3)laserBoxBottomLeft;
		Vector3 topRight = transform.position + (Vector3)laserBoxTopRight;

		Vector3 center = (bottomLeft + topRight) / 2;
		Vector3 boxSize = topRight - bottomLeft;

		Gizmos.DrawWireCube(center, boxSize);
	}

	// Start is called before the first frame update
	void Start()
	{
		laserBoxBottomLeftPoint = transform.position + (Vector3)laserBoxBottomLeft;
		laserBoxTopRightPoint = transform.position + (Vector3)laserBoxTopRight;
	}

	private void OnDestroy()
	{
		foreach (var laser in laserList)
		{
			Destroy(laser.gameObject);
		}
		laserList.Clear();

		if(laserSound)
		{
			laserSound.Stop();
		}
	}

	// Update is called once per frame
	void Update()
	{
		if(isLightOn)
		{
			// The first renderer's alpha is the shared source. All renderers get the same colour,
			// moving at up to 10 alpha per second, so a full fade takes 0.1 s.
			Color targetColor = brokenGateLightSpriteRenderers[0].color;
			targetColor.a = Mathf.MoveTowards(targetColor.a, 1f, Time.deltaTime * 10f);

			foreach (var lightRenderer in brokenGateLightSpriteRenderers)
			{
				lightRenderer.color = targetColor;
			}
		}
		else
		{
			Color targetColor = brokenGateLightSpriteRenderers[0].color;
			targetColor.a = Mathf.MoveTowards(targetColor.a, 0.0f, Time.deltaTime * 10f);

			foreach (var lightRenderer in brokenGateLightSpriteRenderers)
			{
				lightRenderer.color = targetColor;
			}
		}

		if(isServer && laserList.Count > 0)
		{
			if(isBattleStarted)
			{
				if(laserList[0].IsActive())
				{
					// The speed ramps only after the first laser becomes active. It gains 30% of
					// laserAngleSpeed per second, so at 360 it reaches full speed after about 3.3
					// s.
					curLaserSpeed += laserAngleSpeed * 0.3f * Time.deltaTime;

					if(curLaserSpeed > laserAngleSpeed)
					{
						curLaserSpeed = laserAngleSpeed;
					}
				}
			}
			else
			{
				// After the battle, the speed falls at laserAngleSpeed per second: from 360 to 0
				// in 1 s.
				curLaserSpeed = Mathf.MoveTowards(curLaserSpeed, 0f, laserAngleSpeed * Time.deltaTime);
			}

			laserGroupAngle += curLaserSpeed * Time.deltaTime;

			if(laserGroupAngle > 360f)
            {
				laserGroupAngle -= 360f;
            }

			laserGroupAngleForClient = (ushort)((laserGroupAngle / 360f) * ushort.MaxValue);
		}

		if(laserList.Count > 0)
        {
			// The host uses its float angle directly. Clients convert the synced ushort back to
			// degrees.
			float laserAngleCalc = isServer ? laserGroupAngle : ((float)laserGroupAngleForClient / ushort.MaxValue) * 360f;
			for (int i = 0; i < laserList.Count; ++i )
            {
				// The lasers are spaced evenly using laserCount. With 4 lasers and a group angle
				// of 10, they sit at 10, 100, 190 and 280.
				laserList[i].laserAngle = laserAngleCalc + i * 360f / laserCount;
            }

			// The first laser's phase stands for the whole group.
			if(laserList[0].IsDeletable())
            {
				for(int i = 0; i < laserList.Count; ++i)
                {
					Destroy(laserList[i].body.gameObject);
                }
				laserList.Clear();
            }
		}


		if (isServer && ckeckTimer.Update(Time.deltaTime))
		{
			// Each Done flag makes its switch act at most once, so the onClear handler is attached
			// only once.
			if (!battleStartSwitchDone && SwitchManager.GetSwitch(battleStartSwitchKey))
			{
				battleStartSwitchDone = true;

				isBattleStarted = true;

				battleZone.spawner.enableSpawn = true;

				battleZone.onClear += () =>
				{
					isBattleStarted = false;
					RpcEndLaser();
				};

				// ClientRpc runs on each client. Inside it, isServer is true only on a host, which
				// is where damage checks get enabled.
				RpcCreateLaser();
			}

			if (!gateOpenSwitchDone && SwitchManager.GetSwitch(openGateSwitchKey))
			{
				gateOpenSwitchDone = true;

				foreach (var gate in gatePositions)
				{
					var power = gate.GetComponent<IPower>();
					if (power != null)
					{
						power.SetPowerByLever(true);
 
					}

					LibraryFloorPassageDoor libraryFloorPassageDoor = gate.GetComponent<LibraryFloorPassageDoor>();
					if (libraryFloorPassageDoor != null)
					{
						libraryFloorPassageDoor.LightOff();
					}
				}

				isLightOn = false;
			}

			if (!gateCloseSwitchDone)
			{
                if (SwitchManager.GetSwitch(closeGateSwitchKey))
                {
					gateCloseSwitchDone = true;

					foreach (var gate in gatePositions)
					{
						var power = gate.GetComponent<IPower>();
						if (power != null)
						{
							power.SetPowerByLever(false);

						}

						LibraryFloorPassageDoor libraryFloorPassageDoor = gate.GetComponent<LibraryFloorPassageDoor>();
						if (libraryFloorPassageDoor != null)
						{
							libraryFloorPassageDoor.LightOn();
						}
					}
				}

				isLightOn = true;

			}

			if (!bodyMotionSwitchDone && !string.IsNullOrEmpty(bodyMotionSwitchKey) && SwitchManager.GetSwitch(bodyMotionSwitchKey))
			{
				bodyMotionSwitchDone = true;
				motionStart = true;
			}
		}

		// The curve is sampled at the timer's ratio, and the result becomes the body's local y
		// outright, not an offset.
		if (body != null && motionStart && bodyMotionCurve != null && bodyMotionCurve.length > 0)
		{
			bodyMotionTimer.Update(Time.deltaTime);

			float yPos = bodyMotionCurve.Evaluate(bodyMotionTimer.Ratio);

			Vector3 position = body.localPosition;
			position.y = yPos;

			body.localPosition = position;
		}
	}


	[ClientRpc]
	public void RpcCreateLaser()
	{
		if(laserSound)
        {
			laserSound.Play();
        }

		// Lasers start on a circle of laserCenterRadius around this point, at angles
		// i*360/laserCount.
		var laserSpawnPos = transform.position + (Vector3)laserCreateOffset;

		for (int i = 0; i < laserCount; ++i)
		{
			GameObject go = GameObject.Instantiate(laserOrigin, laserSpawnPos + BratavexUtility.GetVector3FromAngle(i * 360f / laserCount) * laserCenterRadius, Quaternion.identity);
			go.SetActive(true);
			LibraryChapter4Dorm_CoreLaser clLaser = go.GetComponent<LibraryChapter4Dorm_CoreLaser>();
			clLaser.SetLaserCenter(laserSpawnPos, laserCenterRadius);
			clLaser.SetLaserbBox(laserBoxBottomLeftPoint, laserBoxTopRightPoint);
			clLaser.laserAngle = i * 360f / laserCount;

			// Only the instance on the server side deals damage. Other clients' lasers are visual
			// only.
			if(isServer)
				clLaser.TurnOnDamageCheck();

			laserList.Add(clLaser);
		}
	}

	[ClientRpc]
	public void RpcEndLaser()
	{
		// This moves every laser into its fading phase. Update removes them once the first one
		// reaches phase 3.
		for (int i = 0; i < laserList.Count; ++i)
		{
			laserList[i].EndLaser();
		}

		if (laserSound)
		{
			laserSound.Stop();
		}
	}
}
