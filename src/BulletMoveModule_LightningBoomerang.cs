/*
 * Runs a boomerang bullet through a phase machine in OnMove. It slows along its launch angle,
 * optionally steering toward a homing target, then waits on stopTimer, then speeds back toward
 * returnTarget or its launch point, and finally invokes OnReturn and destroys itself. Each frame,
 * while CanMove is true, the frame's displacement is circle-cast against tile layers into the
 * caller's hits buffer and then applied to the position; the hit count is returned. ClientMove
 * drops tail effects, cycling through tailFxPrefabs. SetMotionData resets the phase, timer and
 * speed for each launch.
 */
using System;
using UnityEngine;

public class BulletMoveModule_LightningBoomerang : BulletMoveModule {
	[Header("Speed")]
	public float startSpeed = 15.0f;
	public float returnSpeed = 15.0f;
	float moveAngle;
	float currentSpeed = 15.0f;
	public float acceleration = 5.0f;
	Vector3 moveVelocity;
	int movePhase; // 0이면 감속, 1이면 멈춤, 2이면 프로그램 타겟으로 가속, 3이면 close 진행

	[Header("Stop")]
	public bool useStopTime = true;
	public Timer stopTimer = new Timer(2.0f);	

	[Header("Homing")]
	public float homingAngleSpeed = 400.0f;

	[Header("Rotate Body")]
	public bool lookAtDirection;
	[Header("Return Target")]
	public Transform returnTarget;
	/// <summary>
	/// Cleared in OnDestroy so the subscribers are no longer referenced by this component.
	/// </summary>
	public Action<Bullet> OnReturn;
	[Header("Tail Fx")]
	public GameObject[] tailFxPrefabs = new GameObject[0];
	public Timer tailFxTimer = new Timer(0.1f);
	public float tailFxErrorRadius;
	int currentTailFxIdx;

	void OnDestroy() {
		OnReturn = null;
	}

	public override int OnMove(RaycastHit2D[] hits) {
		int count = 0;
		// While CanMove is false nothing moves and zero hits are returned.
		if(CanMove) {
			if(movePhase == 0) {
				// 메인 부메랑 감속
				currentSpeed = Mathf.MoveTowards(currentSpeed, 0.0f, acceleration*Time.deltaTime);

				if(Bullet.isHomingTargetEnabled && Bullet.homingPower > 0.0f) {
					float targetAngle = BratavexUtility.GetAngleFromVector(Bullet.HomingTargetPos-transform.position);
					// The turn rate scales with homingPower: at 400 degrees per second and power
					// 0.5, the angle turns at most 200 degrees per second.
					moveAngle = Mathf.MoveTowardsAngle(moveAngle, targetAngle, homingAngleSpeed*Bullet.homingPower*Time.deltaTime);	
					CurMovingDirection = moveVelocity.normalized;
					if(lookAtDirection)
						Bullet.TopdownActor.body.eulerAngles = new Vector3(0.0f, 0.0f, moveAngle);				
				}

				moveVelocity = BratavexUtility.GetVector3FromAngle(moveAngle) * currentSpeed;
				
				// MoveTowards lands exactly on zero, so the phase changes once the bullet has
				// stopped; for example, startSpeed 15 with acceleration 5 stops after 3 seconds.
				if(currentSpeed <= float.Epsilon)
					movePhase = 1;
			}
			else if(movePhase == 1) {
				// 메인 부메랑 일정 시간 대기
				bool isEndStop = false;
				if(useStopTime) {
					if(stopTimer.Update(Time.deltaTime))
						isEndStop = true;
				}
				else {
					isEndStop = true;
				}

				if(isEndStop) {
					movePhase = 2;

					// A returnTarget takes priority over the launch point. The angle is fixed once
					// here, and phase 2 does not re-aim.
					if(returnTarget) {
						Vector3 dir2 = returnTarget.transform.position-transform.position;
						
						// 프로그램 타겟을 향해 이동
						moveAngle = BratavexUtility.GetAngleFromVector(dir2);
					}
					else {
						Vector3 dir2 = BeginPosition-transform.position;
						
						// 플레이어 있는곳으로 이동
						moveAngle = BratavexUtility.GetAngleFromVector(dir2);	
					}

					CurMovingDirection = moveVelocity.normalized;
					if(lookAtDirection)
						Bullet.TopdownActor.body.eulerAngles = new Vector3(0.0f, 0.0f, moveAngle);						
				}
			}
			else if(movePhase == 2) {
				// 프로그램 타겟을 향해 이동
				currentSpeed = Mathf.MoveTowards(currentSpeed, returnSpeed, acceleration*Time.deltaTime);
				
				if(returnTarget) {
					Vector3 dir3 = returnTarget.transform.position-transform.position;

					// A squared distance of 1.5 means within about 1.22 units. Phase 3 is reached
					// only when returnTarget is set.
					if(dir3.sqrMagnitude <= 1.5f)
						movePhase = 3;
				}

				moveVelocity = BratavexUtility.GetVector3FromAngle(moveAngle) * currentSpeed;			
			}
			else if(movePhase == 3 ) {
				// 파괴
				OnReturn?.Invoke(Bullet);
				Bullet.Destroy();
			}

			// 레이캐스트
			Vector3 velDir = Bullet.speedScale * Time.deltaTime * moveVelocity;
			Vector2 dir = velDir.normalized;
			float dist = velDir.magnitude;
			ContactFilter2D contactFilter = new ContactFilter2D() {
				useLayerMask = true,
				layerMask = CombatManager.TileLayerMask,
				useTriggers = true
			};
			count = Physics2D.CircleCast(Bullet.transform.position, 0.33f, dir, contactFilter, hits, dist);
			transform.position += velDir;
			
		}
		return count;
	}

	public override void ClientMove() {
		base.ClientMove();
		if(tailFxPrefabs.Length>0) {
			if(tailFxTimer.Update(Time.deltaTime)) {
				GameObject prefab = tailFxPrefabs.SafeRandomAccess(currentTailFxIdx, ArrayExtensions.ERandomAccessType.Clamp);
				if(prefab) {
					Vector3 pos = transform.position;
					if(tailFxErrorRadius > 0.0f)
						pos += (Vector3)UnityEngine.Random.insideUnitCircle*tailFxErrorRadius;

					var fx = SpriteFx.Pool.Spawn(prefab, pos, null);
					fx.SetBodyYPos(Bullet.TopdownActor.YPos);

					if(lookAtDirection)
                    	fx.SetRotation(new Vector3(0.0f, 0.0f, moveAngle));

					// The index advances only after a spawn and wraps to 0 past the last prefab.
					currentTailFxIdx++;
                }

				if(currentTailFxIdx >= tailFxPrefabs.Length)
					currentTailFxIdx = 0;
			}
		}
	}

	public override void SetMotionData(Vector3 begin, Vector3 end) {
		base.SetMotionData(begin, end);
		CanMove = true;
		// Setting Ratio to 0 restarts the stop wait for the new launch.
		stopTimer.Ratio = 0.0f;
		movePhase = 0;

		Vector3 dir = end-begin;
		moveAngle = BratavexUtility.GetAngleFromVector(dir);
		
		currentSpeed = startSpeed;	
		Vector3 velocity = BratavexUtility.GetVector3FromAngle(moveAngle) * currentSpeed;
		moveVelocity = velocity;		

		// velocity already includes speed, so the distance is scaled by speed: startSpeed 15 and a
		// 2-unit aim put EndPosition 30 units out.
		EndPosition = begin + (velocity*dir.magnitude);

		if(lookAtDirection)
            Bullet.TopdownActor.body.eulerAngles = new Vector3(0.0f, 0.0f, moveAngle);

		// Restarts the lifetime timer together with the new flight.
		destroyTimer.SetTimer(0.0f);
	}
}
