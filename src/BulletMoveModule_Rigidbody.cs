/*
 * Launches a ballistic bullet through TopdownRigidbody. SetMotionData picks an upward gravity
 * velocity and a ground velocity from the target distance plus random error. OnMove then requests
 * that motion every frame while CanMove is set.
 */
using UnityEngine;
using Mirror;

public class BulletMoveModule_Rigidbody : BulletMoveModule
{
    public float maxSpeed = 10f;
    [Header("Accuracy")]
    public float accuracyGravityDefaultVelocity = 5f; public float accuracyMultiplier = 1.5f;
    public float heightError;
    public float speedError;
    public float speedBonus;

    private Vector2 velocity = Vector2.zero;

    public override int OnMove(RaycastHit2D[] hits)
    {
        if (CanMove)
        {
            TopdownRigidbody.RequestMove(velocity * Time.deltaTime);

            if(TopdownRigidbody.IsGrounded)
            {
                // Once the bullet is grounded, its velocity bleeds off at 30 units per second per
                // second, so it slides to a stop.
                velocity = Vector3.MoveTowards(velocity, Vector3.zero, Time.deltaTime * 30);
            }
        }

        return 0;
    }

    public override void OnDamageApplied(Vector2 direction)
    {
        base.OnDamageApplied(direction);
    }

    public override void SetMotionData(Vector3 begin, Vector3 end)
    {
        base.SetMotionData(begin, end);

        CanMove = true;
        var randomizedHeight = Random.Range(0f, heightError);
        var randomizedSpeed = 1f + Random.Range(0f, speedError) + speedBonus;

        var value = (end - begin);

        // Worked case with maxSpeed 10 and a 14-unit throw: the upward velocity is 5 + (14-10)/2 -
        // h = 7 - h, and the ground speed is capped near 1.5*10. A 6-unit throw instead gets 5 - h
        // and a speed proportional to 6.
        if (value.magnitude > maxSpeed)
        {
            TopdownRigidbody.SetGravityVelocity(accuracyGravityDefaultVelocity + ((value.magnitude - maxSpeed) / 2) - randomizedHeight);
            velocity = accuracyMultiplier * maxSpeed * randomizedSpeed * TopdownRigidbody.gravityScale * value.normalized;
        }
        else
        {
            TopdownRigidbody.SetGravityVelocity(accuracyGravityDefaultVelocity - randomizedHeight);
            velocity = accuracyMultiplier * randomizedSpeed * TopdownRigidbody.gravityScale * (end - begin);
        }
    }
}
