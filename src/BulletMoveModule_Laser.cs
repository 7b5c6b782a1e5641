/*
 * Drives a stationary laser whose body sprite and box collider stretch from the bullet's position
 * along an angle, up to the first tile hit or to a maximum length. The server sends angle and
 * length updates to clients through ClientRpc calls, always the angle before the length, so the
 * length is measured along the new direction. Clients also re-measure on every ClientMove. OnMove
 * never moves the bullet; it only counts down an optional delay before enabling collision.
 */
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

/// <summary>
/// 일정 시간동안 길이가 늘어나는 레이저형 투사체
/// </summary>
public class BulletMoveModule_Laser : BulletMoveModule
{
	[Header("Laser"), SyncVar]
	public float maxLaserDistance = 99.0f;

	public float NetworkmaxLaserDistance
	{
		get => maxLaserDistance;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref maxLaserDistance, 2uL, null);
	}

	public float minLaserDistance;
	public float headPartSize;
	public float endPartSize;
	public bool ignoreRayCast;

	[Header("Delay Activate")]
	public bool isDelayActivate;
	public Timer delayActivateTimer = new Timer(1.0f);
	protected bool delayActivateChecker;
	/// <summary>
	/// Inspector delay, restored in each SetMotionData, which overrides any time set through
	/// SetDelayActiveTime.
	/// </summary>
	private float defaultDelayActivateTime;

	private float bodyAngle;
	private BoxCollider2D boxCollider2D;
	private Transform headPart;
	private Transform endPart;

	/// <summary>
	/// The body's local height, re-read in SetMotionData and added back when RpcSetBodyAngle
	/// repositions the body.
	/// </summary>
	private float height;

	public void SetDelayActiveTime(float time)
	{
		if (isServer)
		{
			// Only the server applies the change, and clients receive it through the RPC.
			delayActivateTimer.time = time;
			RpcSetDelayActivateTimer(time);
		}
	}

	[ClientRpc]
	public void RpcSetDelayActivateTimer(float time)
	{
		delayActivateTimer.time = time;
	}

	void Awake()
	{
		height = Bullet.TopdownActor.body.localPosition.y;
	}

	public override void Initialize(Bullet bullet)
	{
		base.Initialize(bullet);
		// SetLaserLength and RpcSetBodyAngle resize and rotate this collider, so it must be a
		// BoxCollider2D.
		boxCollider2D = bullet.attackingCollider as BoxCollider2D;
		if (!boxCollider2D)
		{
			Debug.LogError("레이저는 무조건 박스 컬라이더 2D를 사용해야만 합니다.");
		}

		headPart = bullet.TopdownActor.body.Find("Head");
		endPart = bullet.TopdownActor.body.Find("End");

		defaultDelayActivateTime = delayActivateTimer.time;
	}

	public override int OnMove(RaycastHit2D[] hits)
	{
		if (delayActivateChecker)
		{
			if (delayActivateTimer.Update(Time.deltaTime))
			{
				delayActivateChecker = false;
				Bullet.ActivateCollision();
			}
		}

		// Always zero, because no cast is made.
		return 0;
	}

	public override void ClientMove()
	{
		base.ClientMove();
		SetLaserLength();
	}

	public override void SetMotionData(Vector3 begin, Vector3 end)
	{
		base.SetMotionData(begin, end);

		delayActivateTimer.time = defaultDelayActivateTime;
		delayActivateTimer.SetTimer();

		if (isDelayActivate)
		{
			delayActivateChecker = true;
		}

		transform.position = begin;
		height = Bullet.TopdownActor.body.localPosition.y;
	}

	public override void OnSpawnFinalized()
	{
		RpcSetBodyAngle(BratavexUtility.GetAngle((Vector2)EndPosition, (Vector2)BeginPosition));
		RpcSetLaserLength();
	}

	public void SetLaserAngle(float angle, bool reliable = false)
	{
		RpcSetBodyAngle(angle);
		if (reliable)
		{
			RpcSetLaserLength();
		}
		else
		{
			RpcSetLaserLengthUnreliable();
		}
	}

	[ClientRpc]
	void RpcSetLaserLength()
	{
		SetLaserLength();
	}

	[ClientRpc(channel = Channels.Unreliable)]
	void RpcSetLaserLengthUnreliable()
	{
		SetLaserLength();
	}

	private void SetLaserLength()
	{
		float lineLength;
		if (!ignoreRayCast)
		{
			Vector3 targetPoint = transform.position + BratavexUtility.GetVector3FromAngle(bodyAngle) * maxLaserDistance;
			Vector3 direction = targetPoint - transform.position;
			// Example: maxLaserDistance 99, a tile hit 10 units away, headPartSize and endPartSize
			// 0.5: the sprite gets height 9, the collider height 10 with offset 5 so it starts at
			// the origin, and the end part sits at 9.
			RaycastHit2D hit2D = Physics2D.Raycast(transform.position, direction.normalized, maxLaserDistance, CombatManager.TileLayerMask);
			if (hit2D)
			{
				lineLength = ((Vector3)hit2D.point - transform.position).magnitude;
			}
			else
			{
				lineLength = maxLaserDistance;
			}
		}
		else
		{
			lineLength = maxLaserDistance;
		}

		// The minimum applies even when a tile is closer, so the laser can reach past a wall.
		if (lineLength < minLaserDistance)
		{
			lineLength = minLaserDistance;
		}

		Vector2 size = Bullet.TopdownActor.bodyRenderer.size;
		size.y = lineLength - headPartSize - endPartSize;
		Bullet.TopdownActor.bodyRenderer.size = size;

		Vector2 ColSize = boxCollider2D.size;
		ColSize.y = lineLength;
		boxCollider2D.size = ColSize;       //충돌체

		Vector2 ColOffset = boxCollider2D.offset;
		ColOffset.y = lineLength * 0.5f;
		boxCollider2D.offset = ColOffset;   //충돌체 위치

		if (endPart != null)
		{
			endPart.localPosition = new Vector3(0, lineLength - headPartSize - endPartSize, 0);
		}
	}

	[ClientRpc]
	void RpcSetBodyAngle(float angle)
	{
		bodyAngle = angle;
		Vector3 headPartLocation = BratavexUtility.GetVector3FromAngle(angle);
		// The body moves headPartSize along the beam and keeps its stored height, while the head
		// part moves back by the same amount in local space.
		Bullet.TopdownActor.body.localPosition = headPartLocation * headPartSize + Vector3.up * height;
		Bullet.TopdownActor.body.eulerAngles = new Vector3(0.0f, 0.0f, angle);

		if (headPart)
		{
			headPart.localPosition = Vector3.down * headPartSize;
		}

		boxCollider2D.transform.eulerAngles = new Vector3(0.0f, 0.0f, angle);
		CurMovingDirection = BratavexUtility.GetVector3FromAngle(angle);
	}

	public float GetBodyAngle()
	{
		return bodyAngle;
	}

	public override bool Weaved() { return true; }
}
