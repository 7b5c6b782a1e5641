/*
 * Moves a light from its start point toward targetTransform and fades it out once the observer
 * comes within recognizeRadius. While the observer is not on a loading screen, Update calls
 * StartMoving each frame. Once the observer is in range, moveTime climbs to moveDivide (1.5
 * seconds), and moveTime / moveDivide drives both the alpha curve and the position lerp. The
 * particle system stops once the alpha falls to 0.05.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.Universal;

public class Scenario_PathLight : MonoBehaviour
{
    public SpriteRenderer bodySprite;
    public ParticleSystem particle;
    public float recognizeRadius = 2f;
    public Transform targetTransform;
    /// <summary>
    /// Captured in Start as the lerp origin.
    /// </summary>
    private Vector3 defaultPosition;
    private bool isMoving;
    private float moveDivide = 1.5f;
    private float moveTime;
    public AnimationCurve alphaCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));

    private bool isParticlePlaying = true;
    public FMODUnity.StudioEventEmitter sound;
    /// <summary>
    /// Editor gizmos: the green sphere shows the trigger radius and the red line shows the path.
    /// </summary>
    private void OnDrawGizmos()
    {
        if (targetTransform)
        {
            Gizmos.color = Color.green;
            Gizmos.DrawWireSphere(transform.position, recognizeRadius);
            
            Gizmos.color = Color.red;
            Gizmos.DrawLine(transform.position, targetTransform.position);
        }
    }
    
    private void Start()
    {
        defaultPosition = transform.position;
    }

    private void Update()
    {
        if (isParticlePlaying)
        {
            if (bodySprite.color.a <= 0.05f)
            {
                isParticlePlaying = false;
                particle.Stop();
            }
        }

        // Movement and its timer advance only while the observer exists and has loadingScreenType
        // -1.
        if (GameCamera.Instance && GameCamera.Instance.Observer && GameCamera.Instance.Observer.loadingScreenType == -1)
        {
            if (!isMoving)
            {
                StartMoving();
            }
            else
            {
                moveTime += Time.deltaTime;
                // Clamped so the ratio stays at 1; after 0.75 seconds it is 0.5, which puts the
                // light halfway along the path at 0.5 alpha with the default curve.
                if (moveTime >= moveDivide)
                {
                    moveTime = moveDivide;
                }
            }
        }
        
        // Applied every frame; before moving, moveTime 0 holds the light at defaultPosition with
        // the curve's starting alpha.
        bodySprite.color = new Color(1f, 1f, 1f, alphaCurve.Evaluate(moveTime / moveDivide));
        transform.position = Vector3.Lerp(defaultPosition, targetTransform.position, moveTime / moveDivide);
    }

    public void StartMoving()
    {
        if (isMoving)
            return;
        
        // Compares squared 2D distance, ignoring z; the default radius 2 triggers at a
        // sqrMagnitude of 4 or less.
        if (((Vector2)GameCamera.Instance.Observer.transform.position - (Vector2)transform.position).sqrMagnitude <= recognizeRadius * recognizeRadius)
        {
            if (sound)
            {
                sound.Play();
            }
            
            isMoving = true;
            moveTime = 0f;
        }
    }
}
