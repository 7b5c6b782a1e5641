/*
 * Networked chair projectile that, on the server, slides from its spawn point toward a target,
 * carries a melee hitbox and lowers its body from a start height. Update reads the owner and the
 * target that SetMove sets, so SetMove must run first. Movement stops when the chair leaves the
 * owner's prevent bounds, overlaps a blocking collider or arrives; the hitbox is then despawned
 * and the height eases to zero. yPos is a SyncVar, so clients draw the server's height, and each
 * instance spawns silhouette trail effects while its own moveStop is false.
 */
using Mirror;
using UnityEngine;

public class LibraryGhostChair : NetworkBehaviour
{
    public SpriteRenderer bodySpriteRenderer;
    public SpriteRenderer bodyUnlitSpriteRenderer;
    public Transform body;
    public Sprite[] bodySprites = new Sprite[5];
    public Sprite[] bodyUnlitSprites = new Sprite[5];
    float moveSpeed;
    Vector2 targetPos = Vector2.zero;
    Vector3 startPos = (Vector2.zero);
    float startYPos = 0;
    [SyncVar]
    public float yPos;
    public Timer silhouetteFxTimer = new Timer(0.05f);
    public MeleeCollision collisionPrefab;
    Timer raycastIntervalTimer = new Timer(1 / 20f);
    MeleeCollision curCollision;
    bool moveStop = false;
    UnitAvatar owner;
    
    public void Destroy()
    {
        // Only the server destroys the networked object and its hitbox; on clients this does
        // nothing.
        if (!isServer) return;
        NetworkServer.Destroy(gameObject);
        if (curCollision != null)
        {
            curCollision.Despawn();
            curCollision = null;
        }
    }
    
    void Update()
    {
        if (isServer)
        {
            if (!moveStop)
            {
                // Leaving the prevent bounds on either axis stops the chair for good.
                if (owner.TopdownRigidbody.calculatedPreventActivation)
                {
                    var position = transform.position;
                    var preventBottomLeft = owner.TopdownRigidbody.calculatedPreventBottomLeft;
                    var preventTopRight = owner.TopdownRigidbody.calculatedPreventTopRight;
                    if (position.x < preventBottomLeft.x)
                    {
                        moveStop = true;
                    }
                    else if (position.x > preventTopRight.x)
                    {
                        moveStop = true;
                    }

                    if (position.y < preventBottomLeft.y)
                    {
                        moveStop = true;
                    }
                    else if (position.y > preventTopRight.y)
                    {
                        moveStop = true;
                    }
                }

                // The blocking-overlap check runs only on frames when raycastIntervalTimer reports
                // true, at its 1/20 s period, rather than on every frame.
                if (!moveStop && raycastIntervalTimer.Update(Time.deltaTime))
                {
                    if (Physics2D.OverlapCircle(transform.position, 0.5f, CombatManager.BlockCharacterLayerMask) != null)
                    {
                        moveStop = true;
                    }
                }

                if (!moveStop)
                {
                    transform.position = Vector3.MoveTowards(transform.position, targetPos, moveSpeed * Time.deltaTime);
                    float distance = BratavexUtility.InverseLerp(transform.position, this.targetPos, this.startPos);

                    // Dividing by 0.25 and clamping keeps yPos at startYPos for any distance of
                    // 0.25 or more and lowers it linearly below that; a distance of 0.1 gives 40%
                    // of startYPos.
                    float ratio = Mathf.Clamp(distance / (0.25f), 0, 1);
                    yPos = Mathf.Lerp(0, startYPos, ratio);

                    if (distance <= Mathf.Epsilon)
                    {
                        moveStop = true;
                    }
                }
            }

            if (moveStop && yPos > 0)
            {
                // Once stopped, the height sinks at 10 units per second until it reaches the
                // ground.
                yPos = Mathf.MoveTowards(yPos, 0, 10 * Time.deltaTime);
            }

            if (curCollision)
            {
                // The hitbox follows the chair and is despawned on the first frame that moveStop
                // is true.
                curCollision.transform.position = transform.position;
                if (moveStop)
                {
                    curCollision.Despawn();
                    curCollision = null;
                }
            }
        }

        if (moveStop == false && silhouetteFxTimer.Update(Time.deltaTime))
        {
            SilhouetteFx silhouetteFx = SilhouetteFx.Pool.Spawn(transform.position);
            Vector3 scale = transform.localScale;
            silhouetteFx.SetSprite(bodySpriteRenderer.sprite, Color.white, scale, 0.3f);
        }

        // Applied on every instance, so clients show the synced yPos.
        body.localPosition = new Vector3(0, yPos);
    }

    public void SetMove(Vector2 targetPos, float yPos, float speed, UnitAvatar owner)
    {
        this.owner = owner;
        // Sets the interval timer to full so the overlap check isn't left waiting for a whole
        // period.
        raycastIntervalTimer.Ratio = 1;
        startPos = transform.position;
        this.targetPos = targetPos;
        startYPos = yPos;
        body.localPosition = new Vector3(0, yPos);
        moveSpeed = speed;
        Vector2 direction = (targetPos - (Vector2)transform.position);
        // The hitbox deals the owner's standard damage and targets the owner's hostile factions
        // for direct attacks.
        curCollision = MeleeCollision.Pool.Spawn(collisionPrefab.gameObject, transform.position, false,
            EDamageFromType.DirectAttack, "BasicAttack",
            owner.RequestStandardDamage(), 25, 2f, owner,
            owner.GetHostileFactionLayers(EDamageFromType.DirectAttack), 0, transform.position, targetPos);
        curCollision.attachOwnerPosition = false;
        // The absolute angle in degrees selects one of five sprites: below 22.5 gives 0, below
        // 67.5 gives 1, below 112.5 gives 2, below 157.5 gives 3, and anything else gives 4; 100°
        // gives sprite 2.
        float angle = Mathf.Abs(BratavexUtility.GetAngle(direction));

        int spriteKind = 4;
        if (angle < 180.0f / 8)
        {
            spriteKind = 0;
        }
        else if (angle < 180.0f * 3 / 8)
        {
            spriteKind = 1;
        }
        else if (angle < 180.0f * 5 / 8)
        {
            spriteKind = 2;
        }
        else if (angle < 180.0f * 7 / 8)
        {
            spriteKind = 3;
        }
        bodySpriteRenderer.sprite = bodySprites[spriteKind];
        bodyUnlitSpriteRenderer.sprite = bodyUnlitSprites[spriteKind];

        // Mirrors the body when the target is to the left; Mathf.Sign(0) is 1, so straight up or
        // down is not mirrored.
        body.localScale = new Vector3(1 * Mathf.Sign(direction.x), 1, 1);
    }
    
}
