/*
 * Moves a bullet in a straight line from BeginPosition to EndPosition over fallingTimer, lowering
 * its visual height from the value captured in SetMotionData down to zero. When the timer
 * finishes, it snaps to the end and destroys itself. ClientMove drops tail effects facing randomly
 * left or right.
 */
using UnityEngine;

public class BulletMoveModule_Meteor : BulletMoveModule {
	[Header("Meteor Falling")]
	public Timer fallingTimer = new Timer(1.0f);
	public EShapeOfAttack shape = EShapeOfAttack.Point;
	public override EShapeOfAttack ShapeOfAttack { get { return shape; } }

	[Header("Meteor Tail Fx")]
	public GameObject tailFxPrefab;
    public Timer tailFxTimer = new Timer(0.1f);
	float startingYPos;

	public override int OnMove(RaycastHit2D[] hits) {
		if(fallingTimer.Update(Time.deltaTime)) {
			Bullet.transform.position = EndPosition;
			Bullet.TopdownActor.YPos = 0.0f;
			Bullet.DestroySelf(false);
		}
		else {
			// Ground position and height share the timer's ratio, so at 0.5 the bullet is halfway
			// along and at half its starting height.
			Bullet.transform.position = Vector3.Lerp(BeginPosition, EndPosition, fallingTimer.Ratio);
			Bullet.TopdownActor.YPos = Mathf.Lerp(startingYPos, 0.0f, fallingTimer.Ratio);
		}
		return 0;
	}

	public override void ClientMove() {
		base.ClientMove();

		if(tailFxPrefab && tailFxTimer.Update(Time.deltaTime)) {
			Vector3 pos = transform.position;
			var fx = SpriteFx.Pool.Spawn(tailFxPrefab, pos + Vector3.up*0.0001f, null);
			fx.SetBodyYPos(Bullet.TopdownActor.YPos);
			// Picks 1 or -1 with equal chance to flip the effect.
			fx.Direction = Random.Range(0, 2) == 0 ? 1 : -1;
			fx.SetTransparentOnMultiplayer(Bullet.isTransparentRenderMode, Bullet.ownerIndex);
        }
	}

	public override void SetMotionData(Vector3 begin, Vector3 end) {
		base.SetMotionData(begin, end);

		fallingTimer.SetTimer(0.0f);
		Bullet.transform.position = begin;
		// Read after base setup, so the bullet's YPos must already hold the launch height at this
		// point.
		startingYPos = Bullet.TopdownActor.YPos;
	}
}
