/*
 * Flies a projectile toward a point given by SetMove, optionally first steering toward a side
 * point to fake a curved homing path. Each frame its velocity eases toward the current aim point,
 * and the sprite can turn or flip to match the velocity. It is destroyed and destroyFx spawned
 * when destroyTimer runs out or it gets within 0.25 units of the end point. Until SetMove runs,
 * the end point is the world origin.
 */
using UnityEngine;

public class AskardExecutionFx : MonoBehaviour {
    [Header("Moving")]
    public float moveSpeed = 15.0f;
    public float startSpeedMultiplier = 1.0f;
    public Timer destroyTimer = new Timer(3);

    [Header("FX")]
    public GameObject destroyFx;
    public float randomSpeedError;
    public bool lookAtDirection;
    public bool enableBodyFlip;
    
    [Header("Fake Homing")]
    public float homingPower = 0.4f;
    public Timer fakeHomingTimer = new Timer(0.5f);
    public float fakeHomingTimerError = 0.1f;
    public float fakeHomingAngle = 60;
    public float fakeHomingDistance = 3;
    bool fakeHoming = true;
    Vector3 savedScale = Vector3.one;

    Vector2 moveEndPosition;
    Vector2 moveVelocity;
    float finalSpeed;
    
    public float fakeHomingAngleError;
    Vector2 fakeHomingPos;

    void Update() {
        if (destroyTimer.Update(Time.deltaTime)) {
            if (destroyFx != null) {
                SpriteFx.Pool.Spawn(destroyFx, transform.position);
            }
            Destroy(gameObject);
            return;
        }

        var targetDirection = moveEndPosition - (Vector2)transform.position;
        
        if (fakeHoming) {
            if (fakeHomingTimer.Update(Time.deltaTime)) {
                fakeHoming = false;
            } else {
                targetDirection = fakeHomingPos - (Vector2)transform.position;
            }
        }

        // homingPower is applied twice, so the velocity closes homingPower squared of the gap per
        // second; with 0.4 that is 0.16.
        var diffVelocity = (targetDirection.normalized * finalSpeed - moveVelocity) * homingPower;
        moveVelocity += diffVelocity * Time.deltaTime * homingPower;
        var angle = BratavexUtility.GetAngleFromVector(moveVelocity);

        if (lookAtDirection) {
            transform.eulerAngles = new Vector3(0f, 0f, angle);
        }
        if (enableBodyFlip) {
            var scale = savedScale;
            // Mathf.Sign returns 1 for zero, so a purely vertical velocity keeps the unflipped
            // scale.
            scale.x *= Mathf.Sign(moveVelocity.x);
            transform.localScale = scale;
        }
        
        var end = moveEndPosition;
        var currentToEnd = end - (Vector2)transform.position;
        if (currentToEnd.magnitude < 0.25f) {
            if (destroyFx != null) {
                SpriteFx.Pool.Spawn(destroyFx, transform.position);
            }
            Destroy(gameObject);
        }

        var move = moveVelocity * Time.deltaTime;
        transform.position += (Vector3)move;
    }

    public void SetMove(Vector3 end) {
        moveEndPosition = end;
        finalSpeed = moveSpeed + UnityEngine.Random.Range(-randomSpeedError, randomSpeedError);
        var angle = BratavexUtility.GetAngleFromVector(moveEndPosition - (Vector2)transform.position);
        var direction = BratavexUtility.GetVector3FromAngle(angle);
        moveVelocity = direction * finalSpeed * startSpeedMultiplier;

        // Flips are always applied to this saved scale, so repeated flips never compound.
        savedScale = transform.localScale;
        // A zero or negative duration turns the detour off, and the projectile aims straight at
        // the end point.
        if (fakeHomingTimer.time > 0) {
            fakeHoming = true;
            // The detour angle leans left or right at random: with a base angle of 0,
            // fakeHomingAngle 60 and sign -1, the aim is -60 degrees plus or minus
            // fakeHomingAngleError.
            var rotate = angle + BratavexUtility.GetRandomSign() * fakeHomingAngle + UnityEngine.Random.Range(-fakeHomingAngleError, fakeHomingAngleError);
            fakeHomingPos = transform.position + (BratavexUtility.GetVector3FromAngle(rotate) * fakeHomingDistance);
            fakeHomingTimer.SetTimer(0.0f);
            // With the defaults the detour lasts between 0.4 and 0.6 s before steering switches to
            // the end point.
            fakeHomingTimer.time += UnityEngine.Random.Range(-fakeHomingTimerError, fakeHomingTimerError);
            angle = rotate;
            // The starting velocity already points along the detour, so the path begins angled
            // away from the target.
            moveVelocity = BratavexUtility.GetVector3FromAngle(rotate) * finalSpeed * startSpeedMultiplier;
        }
        else {
            fakeHoming = false;
        }

        if (lookAtDirection) {
            transform.eulerAngles = new Vector3(0f, 0f, angle);
        }
        
        if (enableBodyFlip) {
            var scale = savedScale;
            scale.x *= Mathf.Sign(moveVelocity.x);
            transform.localScale = scale;
        }
    }
}
