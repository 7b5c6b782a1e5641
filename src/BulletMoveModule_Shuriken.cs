/*
 * Flies a thrown blade in two phases. First, with collision off, a sideways push along the
 * owner-to-launch direction decays while forward speed builds toward the target. Then collision
 * turns on and the blade keeps straight on at its current heading. Each move also lowers the body
 * toward a height limit and circle-casts against tiles before stepping.
 */
using UnityEngine;
using Mirror;

public class BulletMoveModule_Shuriken : BulletMoveModule
{
    public float gravityScale = 0.1f;
    public float defaultMoveSpeed = 15f;
    public float accelerateSpeed = 5f;
    public float limitedHeightPos = 0f;

    float moveSpeed = 15f;
    float curMoveSpeed = 0f;
    float curMoveSpeed2 = 0f;

    Vector3 moveVelocity;

    Vector3 targetPos = Vector3.zero;

    bool onMoveroutine = true;

    TopdownActorRenderingMetadata topdownActor;

    float startAngle;

    public override void Initialize(Bullet bullet)
    {
        base.Initialize(bullet);

        topdownActor = GetComponent<TopdownActorRenderingMetadata>();
    }

    public override int OnMove(RaycastHit2D[] hits)
    {
        float bodyYPos = topdownActor.YPos;

        if (bodyYPos >= limitedHeightPos)
        {
            // The step is gravityScale*25 per second, for example 2.5 per second at the default
            // 0.1. The body is lowered only while it is at or above the limit.
            bodyYPos = Mathf.MoveTowards(bodyYPos, limitedHeightPos, -(gravityScale * -25 * Time.deltaTime));
            topdownActor.body.localPosition = new Vector3(0, bodyYPos);
        }

        if (curMoveSpeed2 > 0)
        {
            curMoveSpeed2 = Mathf.MoveTowards(curMoveSpeed2, 0, accelerateSpeed * Time.deltaTime);
        }

        // Forward speed ramps from 0 toward moveSpeed at accelerateSpeed per second. With the
        // defaults, the sideways push of 3.75 drains in 0.75 s.
        curMoveSpeed = Mathf.MoveTowards(curMoveSpeed, moveSpeed, accelerateSpeed * Time.deltaTime);

        if (onMoveroutine)
        {
            // The switch is checked before this frame's velocity is built, so the frame that turns
            // collision on still steers at the target.
            if (curMoveSpeed2 <= Mathf.Epsilon)
            {
                // 공격 판정 및 충돌 켬
                Bullet.ActivateCollision();
                // 감속 주기 끝
                onMoveroutine = false;
            }

            Vector3 dir = (targetPos - transform.position).normalized;
            moveVelocity =  dir * curMoveSpeed + BratavexUtility.GetVector3FromAngle(startAngle) * curMoveSpeed2;
        }
        else
        {
            moveVelocity = moveVelocity.normalized * curMoveSpeed;
        }

        var velocity = moveVelocity * Bullet.speedScale * Time.deltaTime;

        var dirVec3 = velocity.normalized;
        var distance = velocity.magnitude;

        var contactFilter = new ContactFilter2D
        {
            useLayerMask = true,
            layerMask = CombatManager.TileLayerMask,
            useTriggers = true
        };
            
        var hitCount = Physics2D.CircleCast(Bullet.transform.position, 0.33f, dirVec3, contactFilter, hits, distance);

        transform.position += moveVelocity * Bullet.speedScale * Time.deltaTime;

        return hitCount;
    }

    public override void SetMotionData(Vector3 begin, Vector3 end)
    {
        base.SetMotionData(begin, end);

        Bullet.DeactivateCollision();

        targetPos = end;

        // 공격자와 이 객체의 거리
        var dist = Bullet.NetworkOwner.transform.position - transform.position;

        // The height limit is 0.8 of the owner-to-bullet distance at launch, and it overwrites the
        // inspector value.
        limitedHeightPos = dist.magnitude * 0.8f;

        onMoveroutine = true;

        moveSpeed = defaultMoveSpeed * Random.Range(0.8f, 1.2f);
        curMoveSpeed = 0f;
        curMoveSpeed2 = defaultMoveSpeed * 0.25f;

        var vectorRad = BratavexUtility.GetAngleFromVector((begin - Bullet.NetworkOwner.transform.position).normalized);
        startAngle = vectorRad;
    }
}
