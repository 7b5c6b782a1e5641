/*
 * Makes a particle home in on the camera's observer, with speed shaped by moveGraph, and swaps in
 * destroyFx once it arrives.
 */
using UnityEngine;

public class ArkShrineParticleFx : MonoBehaviour {
    public AnimationCurve moveGraph = new AnimationCurve();
    public float time = 3;
    public float timer;
    public GameObject destroyFx;
    public float speed;

    void OnEnable() {
        // Randomizing the duration on each enable stops a burst of particles from arriving at the
        // same moment.
        time = UnityEngine.Random.Range(1.5f, 2.5f);
        timer = 0;
        speed = 0f;
    }

    void Update() {
        if (GameCamera.Instance.Observer) {
            timer += Time.deltaTime;
            // Once within 0.4 s of the end, timer snaps to time, so the curve is read at 1 from
            // then on; with time 2 this happens at 1.6 s.
            if (timer >= time - 0.4f) {
                timer = time;
            }
            
            var targetPosition = GameCamera.Instance.Observer.transform.position;
            
            speed = moveGraph.Evaluate(timer / time) * 9;
            
            var currentToTarget = targetPosition - transform.position;
            
            transform.position += currentToTarget.normalized * speed * Time.deltaTime;

            // Arrival means within 1 unit, since squared distance is compared with 1.
            if (currentToTarget.sqrMagnitude < 1) {
                SpriteFx.Pool.Spawn(destroyFx, transform.position);
                Destroy(gameObject);
            }
        }
    }
}
