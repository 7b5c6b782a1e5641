/*
 * Moves a lobbed projectile across the ground plane at constant velocity so it covers the
 * begin-to-end distance in moveTime seconds, while a launch gravity velocity on the rigidbody
 * gives its arc. SetMotionData computes both and must run before OnMove. OnMove only advances the
 * position and never reports hits, Bounce reflects the ground velocity, and ClientMove spawns
 * cycling trail effects.
 */
using UnityEngine;

/// <summary>
/// 곡사포형 발사체
/// </summary>
public class BulletMoveModule_Howitzer : BulletMoveModule
{
    [Header("Moving")]
    public float moveTime = 2.5f;
    private Vector3 moveVelocity;

    [Header("Body Flip")]
    public bool enableBodyFlip;
    private Vector3 savedScale = Vector3.one;

    [Header("Tail Fx")]
    public GameObject[] tailFxPrefabs = new GameObject[0];
    public float tailFxErrorRadius;
    public Timer tailFxTimer = new Timer(0.1f);
    private int currentTailFxIdx;

    public override int OnMove(RaycastHit2D[] hits)
    {
        if (CanMove)
        {
            var move = Bullet.speedScale * Time.deltaTime * moveVelocity;
            transform.position += move;
        }
        // No cast is made, so the caller always sees zero hits from this module.
        return 0;
    }

    public override void ClientMove()
    {
        base.ClientMove();

        if (tailFxPrefabs.Length > 0)
        {
            if (tailFxTimer.Update(Time.deltaTime))
            {
                var Prefab = tailFxPrefabs.SafeRandomAccess(currentTailFxIdx, ArrayExtensions.ERandomAccessType.Clamp);
                if (Prefab)
                {
                    Vector3 pos = transform.position + (Vector3.up * 0.0001f);
                    {
                        if (tailFxErrorRadius > 0.0f)
                        {
                            pos += (Vector3)Random.insideUnitCircle * tailFxErrorRadius;
                        }
                    }

                    var fx = SpriteFx.Pool.Spawn(Prefab, pos, null);
                    fx.SetBodyYPos(Bullet.TopdownActor.YPos);
                    fx.SetTransparentOnMultiplayer(Bullet.isTransparentRenderMode, Bullet.ownerIndex);
                }

                if (++currentTailFxIdx >= tailFxPrefabs.Length)
                {
                    currentTailFxIdx = 0;
                }
            }
        }
    }

    public override void SetMotionData(Vector3 begin, Vector3 end)
    {
        base.SetMotionData(begin, end);

        // Example: end 10 units from begin with moveTime 2.5 gives 4 units per second, further
        // scaled each frame by the bullet's speedScale.
        moveVelocity = ((end - begin) / moveTime);

        // 마치 속도는 일정하며 중력 가속도를 받는 것처럼 계산하여, 무조건 moveTime 후에 지정된 높이에 도착하도록 함
        var yPos = TopdownRigidbody.YPosition;
        // Example: gravityScale 1, moveTime 2.5 and a current height of 0 give (12.5 × 1 × 6.25 -
        // 0) / 2.5 = 31.25; a higher starting height lowers the launch value.
        var gravity = (12.5f * TopdownRigidbody.gravityScale * moveTime * moveTime - yPos) / moveTime;
        TopdownRigidbody.SetGravityVelocity(gravity);

        savedScale = Bullet.TopdownActor.body.localScale;
        if (enableBodyFlip)
        {
            var scale = savedScale;
            scale.x *= Mathf.Sign(moveVelocity.x);
            Bullet.TopdownActor.body.localScale = scale;
        }

        CanMove = true;

        destroyTimer.SetTimer();
    }

    public override void Bounce(RaycastHit2D hit)
    {
        base.Bounce(hit);

        Vector2 velocity = moveVelocity.normalized;

        if (Vector2.Dot(velocity, hit.normal) < 0)
        {
            // Reflects only when moving into the surface and keeps the current ground speed, so
            // the flight duration is unaffected.
            moveVelocity = (velocity - 2 * Vector2.Dot(velocity, hit.normal) * hit.normal) * moveVelocity.magnitude;

            if (enableBodyFlip)
            {
                var scale = savedScale;
                scale.x *= Mathf.Sign(moveVelocity.x);
                Bullet.TopdownActor.body.localScale = scale;
            }
        }
    }

    public override bool Weaved() { return true; }
}
