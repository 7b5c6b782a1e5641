/*
 * Sends a particle outward in a random direction, lets it slow to a stop and wait, then
 * accelerates it toward a target until it arrives. The target is customTarget if set, otherwise
 * the camera's observer, read on enable and optionally every frame. Nothing moves while the
 * observer is missing.
 */
using UnityEngine;

public class BrokenMiracleParticleFx : MonoBehaviour {
    public GameObject destroyFx;
    public Timer waitTime = new Timer(0.5f, false, false);
    public float speed = 5f;
    public float speedError = 0.5f;
    public float stopSpeed = 2f;
    public float phase2Speed = 5f;

    [Header("Target Settings")]
    public Transform customTarget;
    public bool followTargetContinuously;

    Vector3 targetPosition;

    float spreadAngle;

    void OnEnable() {
        // With speedError 0.5 the speed is scaled by a factor between 0.5 and 1.5.
        speed *= 1.0f + UnityEngine.Random.Range(-speedError, speedError);
        spreadAngle = UnityEngine.Random.Range(0, 360.0f);

        // The factor lies between 0.7 and 1.0, so the default 0.5 s wait becomes 0.35 to 0.5 s.
        waitTime.time *= 1.0f + UnityEngine.Random.Range(0, -0.3f);

        if (customTarget != null) {
            targetPosition = customTarget.position;
        } else if (GameCamera.Instance.Observer != null) {
            targetPosition = GameCamera.Instance.Observer.transform.position;
        }
    }

    void UpdateTargetPosition() {
        if (customTarget != null) {
            targetPosition = customTarget.position;
        } else if (GameCamera.Instance.Observer != null) {
            targetPosition = GameCamera.Instance.Observer.transform.position;
        }
    }

    void Update() {
        if (GameCamera.Instance.Observer) {
            if (followTargetContinuously) { UpdateTargetPosition(); }
            
            // Once waitTime.Check passes, the particle turns toward the target and gains
            // phase2Speed per second.
            if (waitTime.Check()) {
                speed += phase2Speed * Time.deltaTime;
                var dir = targetPosition - transform.position;
                transform.position += dir.normalized * speed * Time.deltaTime;
            } else {
                // Speed decays exponentially toward zero at stopSpeed per second, and the wait
                // only starts counting once it falls to 0.1 or less.
                speed = UnityEngine.Mathf.Lerp(speed, 0, Time.deltaTime * stopSpeed);
                if (speed <= 0.1f) {
                    waitTime.AddTimer(Time.deltaTime);
                }
                transform.position += BratavexUtility.GetVector3FromAngle(spreadAngle) * speed * Time.deltaTime;
            }
            
            // Arrival is tested only in the homing phase; squared distance is compared, so the
            // radius is 0.5 units.
            if (waitTime.Check()) {
                var dis = (targetPosition - transform.position).sqrMagnitude;
                if (dis < 0.5f * 0.5f) {
                    if (destroyFx != null) {
                        SpriteFx.Pool.Spawn(destroyFx, transform.position);
                    }
                    Destroy(gameObject);
                }
            }
        }
    }
}
