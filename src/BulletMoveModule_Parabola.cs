/*
 * Flies a bullet from BeginPosition to EndPosition at constant ground speed over parabolaTime. Its
 * height follows an arc 4·h·t·(1−t) above Bullet.height. All of this runs in ClientMove; OnMove
 * reports no hits. Only the server moves the transform, while every instance writes the arc height
 * into the actor's YPos.
 */
using UnityEngine;

public class BulletMoveModule_Parabola : BulletMoveModule {
	[Header("Moving")]
	Vector3 moveVelocity;

	[Header("Parabola")]	
	public float currentY;
	public float parabolaHeight = 10.0f;
	float parabolaTime;
	float parabolaTimer;
	public bool overrideParabolaTime;
	public float overrideParabolaTimeValue;

	[Header("Tail Fx")]
	public GameObject[] tailFxPrefabs = new GameObject[0];
    public Timer tailFxTimer = new Timer(0.1f);
	public float tailFxErrorRadius;
	int currentTailFxIdx;

	public override int OnMove(RaycastHit2D[] hits) {
		return 0;
	}

	public override void ClientMove() {
		base.ClientMove();

		if(tailFxPrefabs.Length>0 && tailFxTimer.Update(Time.deltaTime)) {
            if(tailFxPrefabs[currentTailFxIdx]) {
                Vector3 pos = transform.position + Vector3.up*0.0001f;
                if(tailFxErrorRadius > 0.0f)
                    pos += (Vector3)UnityEngine.Random.insideUnitCircle*tailFxErrorRadius;
                var fx = SpriteFx.Pool.Spawn(tailFxPrefabs[currentTailFxIdx], pos, null);
				if(Bullet.TopdownActor)
                    fx.SetBodyYPos(Bullet.TopdownActor.CenterYPos);
                fx.SetTransparentOnMultiplayer(Bullet.isTransparentRenderMode, Bullet.ownerIndex);
			}
			// The index advances even when a slot is empty, and wraps to 0 past the end.
			if(++currentTailFxIdx >= tailFxPrefabs.Length)
					currentTailFxIdx = 0;
		}

		parabolaTimer += Time.deltaTime;
		float bezierRatio = parabolaTimer/parabolaTime;
		bezierRatio = Mathf.Clamp01(bezierRatio);

		// With parabolaHeight 10, a ratio of 0.5 gives b = 20 and a = -10, so the peak is 10 above
		// the base. At ratio 1, b + a = 0 and the bullet lands at base height.
		float b = 4 * parabolaHeight*bezierRatio;
		float a = - 4 * parabolaHeight*bezierRatio*bezierRatio;
		currentY = Bullet.height + b + a;

		if(isServer) {
			// The final frame snaps to EndPosition rather than stepping past it.
			if(parabolaTimer < parabolaTime)
				transform.position += moveVelocity*Time.deltaTime;
			else
				transform.position = EndPosition;
		}

		if(Bullet.TopdownActor) {
			Bullet.TopdownActor.YPos = currentY;
		}
    }

	public override void OnStartClient() {
		base.OnStartClient();
		currentY = this.Bullet.height;
	}

	public override void SetMotionData(Vector3 begin, Vector3 end) {
		base.SetMotionData(begin, end);

        // By default the arc lasts as long as the bullet's lifetime, so it lands when destroyTimer
        // expires; overrideParabolaTime replaces this.
        parabolaTime = destroyTimer.time;
		if(overrideParabolaTime) {
			parabolaTime = overrideParabolaTimeValue;
		}
        
        // For example, 12 units over 2 seconds gives a speed of 6.
        float speed = (EndPosition-BeginPosition).magnitude / parabolaTime;
		moveVelocity = (EndPosition - BeginPosition).normalized*speed;

		CanMove = true;
		destroyTimer.SetTimer(0.0f);
	}
}
