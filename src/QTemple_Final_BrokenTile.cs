using UnityEngine;

/// <summary>
/// A broken floor tile falling past the camera while the final temple collapses. It drops with
/// its own gravity (scaled by gravityMultiplier), turns as it falls and is removed once it has
/// fallen far enough.
/// </summary>
public class QTemple_Final_BrokenTile : MonoBehaviour
{
    public float gravity = 9.8f;
    /// <summary>
    /// Scales the fall, so tiles dropped together fall apart: 0.5 floats, 2 plummets.
    /// </summary>
    public float gravityMultiplier = 1f;
    public float maxSpin = 120f;
    public float fallDistance = 30f;

    private Vector3 velocity;
    private float spin;
    private float startY;

    void OnEnable()
    {
        velocity = Vector3.zero;
        spin = Random.Range(-maxSpin, maxSpin);
        startY = transform.position.y;
    }

    void Update()
    {
        velocity.y -= gravity * gravityMultiplier * Time.deltaTime;
        transform.position += velocity * Time.deltaTime;
        transform.Rotate(0f, 0f, spin * Time.deltaTime);

        if (startY - transform.position.y >= fallDistance)
        {
            Destroy(gameObject);
        }
    }
}
