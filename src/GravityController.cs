using UnityEngine;

/// <summary>
/// Simple height physics for a thrown object: AddForce gives an upward speed, gravity pulls the
/// body (TopdownActorRenderingMetadata.YPos) back to the ground, where it stops.
/// </summary>
[RequireComponent(typeof(TopdownActorRenderingMetadata))]
public class GravityController : MonoBehaviour
{
    public float gravity = 20f;

    private TopdownActorRenderingMetadata topdownActor;
    private float velocity;

    /// <summary>
    /// On the ground and not moving up.
    /// </summary>
    public bool IsGrounded => topdownActor && topdownActor.YPos <= 0f && velocity <= 0f;

    private void Awake()
    {
        topdownActor = GetComponent<TopdownActorRenderingMetadata>();
    }

    /// <summary>
    /// Adds upward speed in units per second.
    /// </summary>
    public void AddForce(float force)
    {
        velocity += force;
    }

    private void Update()
    {
        if (!topdownActor || (topdownActor.YPos <= 0f && velocity <= 0f))
        {
            return;
        }

        velocity -= gravity * Time.deltaTime;
        float yPos = topdownActor.YPos + velocity * Time.deltaTime;
        if (yPos <= 0f)
        {
            yPos = 0f;
            velocity = 0f;
        }
        topdownActor.YPos = yPos;
    }
}
