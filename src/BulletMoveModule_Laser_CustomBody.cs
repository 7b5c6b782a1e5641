/*
 * Sizes a laser bullet's body sprite, box collider and optional "End" child to the distance from
 * its origin to the first tile hit along its angle, kept between minLaserDistance and
 * maxLaserDistance. Initialize must run first, because it caches the collider and the End
 * transform that the rest of the code uses. The server sends the body angle and then a length
 * refresh to clients. The length pass raycasts along bodyAngle, so the angle has to be set before
 * the length. With isDelayActivate, SetMotionData rearms delayActivateTimer and OnMove turns
 * collision on once that timer elapses.
 */
using UnityEngine;
using Mirror;
using System.Runtime.InteropServices;

public class BulletMoveModule_Laser_CustomBody : BulletMoveModule {
	[Header("Laser")]
	[SyncVar]
	public float maxLaserDistance = 99.0f;

	/// <summary>
	/// Setting through this property uses Mirror's setter with dirty bit 2, so the value is synced
	/// to clients; assigning maxLaserDistance directly does not mark it dirty.
	/// </summary>
	public float NetworkmaxLaserDistance
	{
		get => maxLaserDistance;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref maxLaserDistance, 2uL, null);
	}

	/// <summary>
	/// Floor for the computed length, so a wall right at the muzzle still leaves at least this much
	/// laser.
	/// </summary>
	public float minLaserDistance;

	[Tooltip("총구(Head) 구간 길이. Body는 head-local 이 길이에서 시작하고 그만큼 짧게 그려진다. Initialize에서 Body 시작 위치를 이 값으로 강제한다.")]
	public float headLength = 1.0f;

	/// <summary>
	/// Tip length held back for the End piece: it is subtracted from the body sprite, and End is
	/// placed this far back from the laser's far end.
	/// </summary>
	public float endPartSize;
	public bool ignoreRayCast;

	[Header("Delay Activate")]
	public bool isDelayActivate;

	public Timer delayActivateTimer = new Timer(1.0f);
	protected bool delayActivateChecker;
	/// <summary>
	/// Captured in Initialize so that SetMotionData can undo a per-shot SetDelayActiveTime override
	/// on the next launch.
	/// </summary>
	float defaultDelayActivateTime = 0.0f;

	float bodyAngle;

	/// <summary>
	/// Acts only on the server, which sets its own timer and pushes the same duration to clients; a
	/// call on a client does nothing.
	/// </summary>
	public void SetDelayActiveTime(float time) {
		if(isServer) {
			delayActivateTimer.time = time;
			RpcSetDelayActivateTimer(time);
		}
	} 

	[ClientRpc] public void RpcSetDelayActivateTimer(float time) {
		delayActivateTimer.time = time;
	}

	BoxCollider2D boxCollider2D;
	Transform endPart;

	public override void Initialize(Bullet bullet) {
		base.Initialize(bullet);
		boxCollider2D = bullet.attackingCollider as BoxCollider2D;
		if(!boxCollider2D)
			Debug.LogError("레이저는 무조건 박스 컬라이더 2D를 사용해야만 합니다.");
		// May be null when the body has no child named End; SetLaserLength checks for this before
		// placing it.
		endPart = bullet.TopdownActor.body.Find("End");

		// Body sprite를 Head 끝 위치로 강제 시작
		bullet.TopdownActor.bodyRenderer.transform.localPosition = new Vector3(0.0f, headLength, 0.0f);
		// Snapshot taken after the inspector value is loaded and before any SetDelayActiveTime
		// call changes it.
		defaultDelayActivateTime = delayActivateTimer.time;
	}

	public override int OnMove(RaycastHit2D[] hits) {
		// The laser never travels, so OnMove only handles delayed collision activation and always
		// reports zero hits.
		if(delayActivateChecker && delayActivateTimer.Update(Time.deltaTime)) {
			delayActivateChecker = false;
			Bullet.ActivateCollision();
		}
		return 0;
	}

	public override void ClientMove() {
		base.ClientMove();
		SetLaserLength();
	}

	public override void SetMotionData(Vector3 begin, Vector3 end) {
		base.SetMotionData(begin, end);
		delayActivateTimer.time = defaultDelayActivateTime;
		// The duration is restored before the timer restarts from zero, so each shot waits the
		// default time again.
		delayActivateTimer.SetTimer(0.0f);
		if(isDelayActivate)
			delayActivateChecker = true;
		transform.position = begin;
	}

	public override void OnSpawnFinalized() {
		// The angle RPC is sent before the length RPC because SetLaserLength casts along
		// bodyAngle.
		RpcSetBodyAngle(BratavexUtility.GetAngle((Vector2)EndPosition, (Vector2)BeginPosition));
		RpcSetLaserLength();
	}

	/// <summary>
	/// With reliable false, the length refresh uses Mirror's unreliable channel; if that message is
	/// dropped, clients keep the previous length until the next refresh.
	/// </summary>
	public void SetLaserAngle(float angle, bool reliable) {
		RpcSetBodyAngle(angle);

		if(reliable)
			RpcSetLaserLength();
		else
			RpcSetLaserLengthUnreliable();
	}

	[ClientRpc] void RpcSetLaserLength() {
		SetLaserLength();
	}

	[ClientRpc(channel = Channels.Unreliable)]
	void RpcSetLaserLengthUnreliable() {
		SetLaserLength();
	}

	void SetLaserLength() {
		float calcedHeight;
		if(!ignoreRayCast) {
			// The position is added and then subtracted, so only the direction of bodyAngle times
			// maxLaserDistance matters here.
			Vector3 velocity = transform.position + BratavexUtility.GetVector3FromAngle(bodyAngle)*maxLaserDistance - transform.position;
			var leftHit = Physics2D.Raycast(transform.position, velocity.normalized, maxLaserDistance, CombatManager.TileLayerMask);
			// Example: a tile hit 6 units out gives calcedHeight 6. With headLength 1 and
			// endPartSize 0.5, the body is 4.5 long, the collider is 6 long, and End sits at 5.5.
			// With no hit the length is 99.
			if(leftHit)
				calcedHeight = ((Vector3)leftHit.point - transform.position).magnitude;
			else
				calcedHeight = maxLaserDistance;
		}
		else
			calcedHeight = maxLaserDistance;

		if(calcedHeight < minLaserDistance)
			calcedHeight = minLaserDistance;

		var bodyRender = Bullet.TopdownActor.bodyRenderer;
		Vector2 bodySize = bodyRender.size;
		// Clamped at zero for very short lasers, so the sprite size never goes negative.
		bodySize.y = Mathf.Max(0.0f, calcedHeight - headLength - endPartSize);
		bodyRender.size = bodySize;
		
		var colliderSize = boxCollider2D.size;
		colliderSize.y = calcedHeight;
		boxCollider2D.size = colliderSize;
		var colliderOffset = boxCollider2D.offset;
		// The offset is half the length, so the box runs from the laser origin forward instead of
		// being centred on it.
		colliderOffset.y = calcedHeight*0.5f; // 빔 인게임 위치
		boxCollider2D.offset = colliderOffset;

		if(endPart != null)
			endPart.localPosition = new Vector3(0, calcedHeight-endPartSize, 0);
	}

	[ClientRpc] void RpcSetBodyAngle(float angle) {
		bodyAngle = angle;
		var localTransform = Bullet.TopdownActor.body;
		// The body is raised by the bullet's height before it is rotated.
		localTransform.localPosition = Vector3.up*Bullet.height;
		localTransform.eulerAngles = new Vector3(0.0f, 0.0f, angle);
		boxCollider2D.transform.eulerAngles = new Vector3(0.0f, 0.0f, angle);
		// Keeps the module's movement direction in line with the drawn beam.
		CurMovingDirection = BratavexUtility.GetVector3FromAngle(angle);
	}

	public float GetBodyAngle() {
		return bodyAngle;
	}
}
