/*
 * Computes a camera shake offset around a source point for one of several shake types. Activate
 * places the source, sets the strength and starts the shake timer. The caller then calls GetOffset
 * each frame with the listener's position, which advances the timers, computes the raw offset for
 * the type and scales it by distance from the source. SetSmoothEnd, Deactivate and ForceTimeEnd
 * let callers fade out, stop or shorten a running shake.
 */
using UnityEngine;

public class ShakeCamera : MonoBehaviour
{
    public bool IsActivated { get; private set; } = false;
    public EShakeCameraType Type { get; private set; }

    private Vector2 _velocity;
    public Vector2 Velocity
    {
        get
        {
            return _velocity;
        }
        // Setting Velocity also resets Power to its length; Power can still be changed on its own
        // afterwards.
        set
        {
            _velocity = value;
            Power = _velocity.magnitude;
        }
    }
    public float Power { get; set; }

    public float Time { get; private set; }
    public float Sensitivity { get; private set; }

    private Timer smoothEndTimer = new Timer();
    public bool smoothEnd = false;

    private float multiplier = 1;
    private Timer shakeTimer = new Timer();
    /// <summary>
    /// Gates the continuous types: a new random offset is picked only when this timer's Update
    /// returns true, and the last one is held in between.
    /// </summary>
    private Timer continousShakeTimer = new Timer(0.03f);

    private Vector2 currentShakeOffset;

    private void OnDrawGizmos()
    {
        if (IsActivated)
        {
            float zoneBase = 6 * Sensitivity;
            float noneZoneBase = 16 * Sensitivity;
            Gizmos.color = new Color(1f, 0f, 0f, 0.5f);
            // The offset marker is drawn at twice its size; the yellow and red spheres are the
            // full-strength and cut-off radii used in GetOffset.
            Gizmos.DrawCube(transform.position + (Vector3)currentShakeOffset * 2, new Vector3(0.125f, 0.125f));
            Gizmos.color = Color.yellow;
            Gizmos.DrawWireSphere(transform.position, zoneBase);
            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(transform.position, noneZoneBase);
        }   
    }

    public void Activate(Vector3 position, EShakeCameraType type, Vector2 velocity, float time, float sensitivity)
    {
        transform.position = position;
        Type = type;
        Velocity = velocity;
        multiplier = 1;
        if (OptionsBinding.Instance != null)
        {
            // The CameraShake option scales every offset by i/3: the default 3 gives 1, 0 turns
            // shaking off, and 6 doubles it.
            int i = OptionsBinding.Instance.Options.GetInt("CameraShake", 3);
            multiplier = i / 3f;
        }
        
        Power = velocity.magnitude;
        Time = time;
        Sensitivity = Mathf.Clamp(sensitivity, 0, 2);
        IsActivated = true;

        shakeTimer.time = time;
        shakeTimer.SetTimer(0);
        shakeTimer.resetOnTime = false;
        smoothEnd = false;
        currentShakeOffset = Vector2.zero;
    }

    public void Deactivate()
    {
        if (IsActivated)
        {
            // Stops at once, ignoring any smooth end in progress.
            IsActivated = false;
            currentShakeOffset = Vector2.zero;
        }
    }

    public void SetSmoothEnd(float time)
    {
        smoothEnd = true;
        smoothEndTimer.time = time;
        smoothEndTimer.SetTimer(0);
        smoothEndTimer.resetOnTime = false;
    }

    public Vector2 GetOffset(Vector3 listenerPosition, float deltaTime)
    {
        if (IsActivated)
        {
            if (shakeTimer.Update(deltaTime))
            {
                // The smooth end timer is advanced only on frames where shakeTimer.Update returns
                // true, so the fade follows the main shake; meanwhile offsets are scaled by 1
                // minus its Ratio.
                if (smoothEnd)
                {
                    if (smoothEndTimer.Update(deltaTime))
                    {
                        smoothEnd = false;
                        IsActivated = false;
                        currentShakeOffset = Vector2.zero;
                    }
                }
                else
                {
                    IsActivated = false;
                    currentShakeOffset = Vector2.zero;
                }
            }

            if (IsActivated)
            {
                float smoothEffect = 1;
                if (smoothEnd)
                {
                    smoothEffect = 1 - smoothEndTimer.Ratio;
                }

                switch (Type)
                {
                    case EShakeCameraType.Impact:
                        float ratio = shakeTimer.Ratio;
                        // As Ratio goes from 0 to 1, the envelope 0.02^ratio falls from 1 to 0.02
                        // while sin(ratio*50) makes about 8 swings along Velocity.
                        currentShakeOffset = multiplier * Mathf.Pow(0.02f, ratio) * Mathf.Sin(ratio * 50) * Velocity * smoothEffect;
                        break;
                    case EShakeCameraType.Continous:
                        if (continousShakeTimer.Update(deltaTime))
                        {
                            // insideUnitCircle gives a random vector of length up to 1, so the
                            // offset length never exceeds multiplier times Power.
                            currentShakeOffset = multiplier * Power * Random.insideUnitCircle * smoothEffect;
                        }
                        break;
                    case EShakeCameraType.ContinousWithDirection:
                        if (continousShakeTimer.Update(deltaTime))
                        {
                            currentShakeOffset = multiplier * Power * Random.Range(0f, 1f) * Velocity.normalized * smoothEffect;
                        }
                        break;
                    case EShakeCameraType.ImpactAmplification:
                        // Impact's curve run backwards: the envelope grows from 0.02 to 1, so the
                        // shake is strongest at the end.
                        float r1 = 1 - shakeTimer.Ratio;
                        currentShakeOffset = multiplier * Mathf.Pow(0.02f, r1) * Mathf.Sin(r1 * 50) * Velocity * smoothEffect;
                        break;
                    case EShakeCameraType.ImpactAmplification_Type2:
                        float r2 = 1 - shakeTimer.Ratio;
                        // r3 scales Ratio back up by the shake length, so the oscillation speed is
                        // fixed at 5 radians per second of elapsed time, while the amplitude still
                        // grows as in ImpactAmplification.
                        float r3 = shakeTimer.Ratio * shakeTimer.time;
                        currentShakeOffset = multiplier * Mathf.Pow(0.02f, r2) * Mathf.Sin(r3 * 5) * Velocity * smoothEffect;
                        break;
                    default:
                        currentShakeOffset = Vector2.zero;
                        break;
                }
            }

            // With Sensitivity 1, listeners within 6 units get full strength and those beyond 16
            // none. Between the two the factor drops linearly from 1 to 0.125, giving 0.5625 at 11
            // units. With Sensitivity 0 only distance 0 gets any shake, so the division is never
            // reached.
            float zoneBase = 6 * Sensitivity;
            float noneZoneBase = 16 * Sensitivity;
            float subZoneBase = noneZoneBase - zoneBase;

            float distance = Vector2.Distance(listenerPosition, transform.position);
            float distanceMultiplier;
            if (distance > noneZoneBase)
            {
                distanceMultiplier = 0;
            }
            else if (distance <= zoneBase)
            {
                distanceMultiplier = 1;
            }
            else
            {
                distanceMultiplier = Mathf.Lerp(1, 0.125f, (distance - zoneBase) / subZoneBase);
            }

            return currentShakeOffset * distanceMultiplier;
        }
        else
        {
            return Vector2.zero;
        }
    }

    public void ForceTimeEnd()
    {
        // Moves the shake timer's Ratio to 1, the end point of the envelopes used in GetOffset.
        shakeTimer.Ratio = 1;
    }
}
