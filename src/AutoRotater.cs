using UnityEngine;

/// <summary>
/// Spins the object around z, speeding up from rest to full speed over accelerationTime.
/// </summary>
public class AutoRotater : MonoBehaviour
{
    // Degrees per second; negative turns clockwise.
    public float speed = 90f;
    // Seconds from rest to full speed; 0 starts at full speed.
    public float accelerationTime = 0f;
    public bool useUnscaledTime = false;

    private float elapsed;

    private void OnEnable()
    {
        elapsed = 0f;
    }

    private void Update()
    {
        float deltaTime = useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
        elapsed += deltaTime;

        float currentSpeed = accelerationTime > 0f ? speed * Mathf.Clamp01(elapsed / accelerationTime) : speed;
        transform.Rotate(0f, 0f, currentSpeed * deltaTime);
    }
}
