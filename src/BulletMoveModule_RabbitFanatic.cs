/*
 * Moves a bullet in bursts. It travels at finalSpeed until movingTimer fires, then stops moving
 * under its own power while its velocity decays over waitingTimer. It then relaunches toward the
 * homing target with angle jitter, or in a random direction, and counts the relaunch. Once
 * homingCounter reaches homingCount, movingTimer is no longer updated, so the last burst continues
 * indefinitely. Each frame, the displacement is circle-cast against tile layers before it is
 * applied.
 */
using System;
using UnityEngine;

public class BulletMoveModule_RabbitFanatic : BulletMoveModule {
	[Header("Moving")]
	public float baseSpeed = 15.0f;
	public float stopSpeed = 5.0f;
	public float randomErrorRangeRadius = 5.0f;
	public Timer waitingTimer = new Timer(1.0f);

	public Timer movingTimer = new Timer(1.5f);
	public float startMoveTimeRatio = 0.5f;
	public float randomMovingTimeError = 0.25f;
	/// <summary>
	/// Captured in Initialize so that each launch can jitter the moving time around the inspector
	/// value without drift.
	/// </summary>
	float defaultMovingTime;

	/// <summary>
	/// Counts relaunches; with homingCount 2, the first burst is followed by two relaunches.
	/// </summary>
	int homingCounter;
	public int homingCount = 2;
			
	Vector3 moveVelocity;

	public float randomSpeedError;
	float finalSpeed;
	float moveAngle;
	[Header("Shoot Fx")]
	public GameObject shootFxPrefab;

	public override void Initialize(Bullet bullet) {
		base.Initialize(bullet);
		defaultMovingTime = movingTimer.time;
	}

	public override int OnMove(RaycastHit2D[] hits) {
		if(!CanMove) {
			if(waitingTimer.Update(Time.deltaTime)) {
				CanMove = true;

				if(Bullet.isHomingTargetEnabled && Bullet.homingPower > 0.0f) {
					Vector3 targetDir = Bullet.HomingTargetPos-transform.position;
					moveAngle = BratavexUtility.GetAngleFromVector(targetDir) + UnityEngine.Random.Range(-randomErrorRangeRadius, randomErrorRangeRadius);
				}
				else {
					moveAngle = UnityEngine.Random.Range(0.0f, 360.0f);
				}

				moveVelocity = BratavexUtility.GetVector3FromAngle(moveAngle) * finalSpeed;

				Bullet.TopdownActor.body.eulerAngles = new Vector3(0.0f, 0.0f, moveAngle);
				CurMovingDirection = moveVelocity.normalized;
				homingCounter++;
			}

			// Each frame removes a fraction stopSpeed·dt of the speed: at stopSpeed 5 and dt 0.02,
			// about 10% per frame. This also runs on the relaunch frame.
			moveVelocity = Vector3.MoveTowards(moveVelocity, Vector3.zero, moveVelocity.magnitude*stopSpeed*Time.deltaTime);
		}
		else {
			if(homingCounter < homingCount) {
				if(movingTimer.Update(Time.deltaTime)) {
					CanMove  = false;
				}
			}
		}

		// 레이캐스트
		Vector3 velDir = moveVelocity*Bullet.speedScale*Time.deltaTime;
		Vector2 dir = velDir.normalized;
		float dist = velDir.magnitude;
		ContactFilter2D contactFilter = new ContactFilter2D() {
			useLayerMask = true,
			layerMask = CombatManager.TileLayerMask,
			useTriggers = true
		};
		// Runs in both states, so the slowing bullet still collects tile hits.
		int count = Physics2D.CircleCast(Bullet.transform.position, 0.33f, dir, contactFilter, hits, dist);

		Bullet.transform.position += moveVelocity*Bullet.speedScale*Time.deltaTime;
		return count;
	}

	public override void SetMotionData(Vector3 begin, Vector3 end) {
		base.SetMotionData(begin, end);

		// Rolled once per launch; relaunches reuse this speed.
		finalSpeed = baseSpeed + UnityEngine.Random.Range(-randomSpeedError, randomSpeedError);

		Vector3 dir = end-begin;
		moveAngle = BratavexUtility.GetAngleFromVector(dir) + UnityEngine.Random.Range(-randomErrorRangeRadius, randomErrorRangeRadius);
		moveVelocity = BratavexUtility.GetVector3FromAngle(moveAngle) * finalSpeed;
		Bullet.TopdownActor.body.eulerAngles = new Vector3(0.0f, 0.0f, moveAngle);

		CanMove = true;
		waitingTimer.SetTimer(0.0f);
		movingTimer.SetTimer(0.0f);
		movingTimer.time = defaultMovingTime + UnityEngine.Random.Range(-randomMovingTimeError, randomMovingTimeError);
		// The first burst starts part-way through its timer, so it is shorter than later bursts.
		movingTimer.Ratio = startMoveTimeRatio;
		destroyTimer.SetTimer(0.0f);

		homingCounter = 0;
	}

	/// <summary>
	/// The effect is rotated to match the current velocity direction.
	/// </summary>
	public void CreateShootFx() {
		if(shootFxPrefab) {
			Vector3 pos = transform.position;
			var fx = SpriteFx.Pool.Spawn(shootFxPrefab, pos, null);
			fx.SetBodyYPos(Bullet.TopdownActor.YPos);

			float angle = BratavexUtility.GetAngleFromVector(moveVelocity);
			fx.SetRotation(new Vector3(0.0f, 0.0f, angle));
		}
	}
}
