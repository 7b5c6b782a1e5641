/*
 * Flies a dropped sword pickup from its spawn point to a nearby landing spot over lifeTime
 * seconds: the root moves in a straight line on the plane while the child transform's local height
 * follows a separate gravity arc. Initialize chooses the landing spot and derives the planar
 * velocity, the gravity scale and the launch speed. Update integrates the arc, grounds the pickup,
 * can steer it toward the avatar while airborne, and picks it up when the avatar is near or the
 * auto-destroy timer fires. Pick destroys the object, spawns an effect and returns one sword to
 * the combo effect, and CopyOrigin copies flight state from another instance.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

public class FlameSwordPickLocal : MonoBehaviour
{
    public float gravity = -9.81f;
    public float gravityScale = 1f;
    public float gravityHeight = 4.75f;
    private Vector2 velocity = Vector3.zero;
    public float lifeTime = 2f;
    private Vector3 targetPosition = Vector3.zero;
    public Timer autoDestroyTimer = new Timer(20f);
    public GameObject pickFxPrefab;
    public SortingGroup sortingGroup;
    public Animator2D_Basic animator;
    public Transform childTransform;
    private bool isGrounded = false;
    private float currentY;
    public float gravityVelocity;
    private float currentTime = 0f;
    private ComboEffect_FlameSword comboEffect;
    private bool isPicked = false;
    public bool returnMagnetic;
    
    public bool IsGrounded => isGrounded;
    public bool IsPicked => isPicked;

    void Start()
    {
        // The animator leaves IDLE for GROUNDED once isGrounded is true.
        var transitions = new System.Collections.Generic.List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "GROUNDED",
                new FSMTransitionCriteria(() =>
                {
                    return isGrounded;
                }), false)
        };
        this.animator.SetTransition(transitions);
    }
    
    /// <summary>
    /// Copies the arc state, sorting order, flight clock and timer progress so this instance
    /// continues where the origin was; currentY is copied, so the next Update restores the child's
    /// height.
    /// </summary>
    public void CopyOrigin(FlameSwordPickLocal origin)
    {
        isGrounded = origin.isGrounded;
        currentY = origin.currentY;
        gravityScale = origin.gravityScale;
        gravityVelocity = origin.gravityVelocity;
        sortingGroup.sortingOrder = origin.sortingGroup.sortingOrder;
        lifeTime = origin.lifeTime;
        currentTime = origin.currentTime;
        returnMagnetic = origin.returnMagnetic;
        comboEffect = origin.comboEffect;
        autoDestroyTimer.Ratio = origin.autoDestroyTimer.Ratio;
    }

    // Update is called once per frame
    void Update()
    {
        // Velocity is updated before height, so each step uses the new velocity.
        gravityVelocity += gravity * gravityScale * Time.deltaTime;
        currentY += gravityVelocity * Time.deltaTime;

        // Tests the height applied on the previous frame; landing needs both a descending arc and
        // a child at or below zero.
        if (gravityVelocity <= 0 && childTransform.localPosition.y <= 0)
        {
            if (!isGrounded)
            {
                // Sorting order drops to 0 only on the first landing frame.
                sortingGroup.sortingOrder = 0;
            }

            isGrounded = true;
            currentY = 0;
        }

        childTransform.localPosition = new Vector3(0, currentY, 0);

        // When the auto-destroy timer fires, Pick destroys the object and the early return skips
        // the rest of the frame.
        if (!isPicked && autoDestroyTimer.Update(Time.deltaTime))
        {
            Pick();
            return;
        }
        // While airborne the root moves and returns before the proximity check, so only a grounded
        // sword is picked up by nearness.
        if(!isGrounded)
        {
            currentTime += Time.deltaTime;
            if(returnMagnetic && comboEffect && comboEffect.Networkavatar)
            {
                float remainingTime = lifeTime - currentTime;
                // Clamping the remaining time to 0.1 keeps the division finite once currentTime
                // passes lifeTime.
                if (remainingTime < 0.1f)
                {
                    remainingTime = 0.1f;
                }
                Vector2 placedVelocity = ((Vector2)(comboEffect.Networkavatar.transform.position - transform.position)) / remainingTime;
                // The lerp weight grows with flight time, so steering tightens as the flight goes
                // on; at currentTime 0.5 and deltaTime 1/60 the weight is about 0.17.
                velocity = Vector2.Lerp(velocity, placedVelocity, currentTime * 20 * Time.deltaTime);
            }
            transform.position += (Vector3)velocity * Time.deltaTime;
            return;
        }
        if(comboEffect && comboEffect.Networkavatar)
        {
            var direction = comboEffect.Networkavatar.transform.position - transform.position;
            // Squared distance against 1.5 squared avoids a square root; the pickup radius is 1.5
            // units.
            if (direction.sqrMagnitude < 1.5f * 1.5f)
            {
                Pick();
            }
        }
    }
    
    public void Pick(bool addsword = true)
    {
        // Destroy takes effect at the end of the frame, so the code below still runs; isPicked
        // makes repeated calls spawn the effect and add a sword only once.
        Destroy(gameObject);
        if (!isPicked)
        {
            isPicked = true;
            if (pickFxPrefab)
            {
                SpriteFx.Pool.Spawn(pickFxPrefab, transform.position, null);
            }
            if(comboEffect & addsword)
            {
                comboEffect.AddSword(1, invokeCallback:true); 
            }
        }
    }

    public void Initialize(ComboEffect_FlameSword comboEffect, Vector3 startPosition, int fastFall)
    {
        this.comboEffect = comboEffect;
        // The integer Random.Range(-1, 1) returns -1 or 0, and Mathf.Sign(0) is 1, so the sprite
        // is mirrored or not at random.
        transform.localScale = new Vector3(Mathf.Sign(UnityEngine.Random.Range(-1, 1)), 1, 1);
        lifeTime += UnityEngine.Random.Range(-0.1f, 0.1f);
        int tryTimes = 0;
        // fastFall is a percentage speed-up: fastFall 50 gives 1.5, so a lifeTime of 2 becomes
        // about 1.33 seconds.
        float addedGravity = 1 + fastFall / 100f;
        lifeTime /= addedGravity;
        if (comboEffect && comboEffect.Networkavatar)
        {
            targetPosition = startPosition;
            if(comboEffect.Networkavatar.GetCustomStatUnsafe(CAttacher.Stat_FlameSwordReturn) > 0)
            {
                returnMagnetic = true;
            }
            // Samples up to 150 spots within 4.25 units, clamped into the avatar's prevent bounds
            // when those are active, and keeps the first spot from which a ray to the avatar hits
            // nothing in the blocking mask; if none is found, targetPosition stays at
            // startPosition and the sword falls in place.
            while (tryTimes < 150)
            {
                Vector3 randomPlace = startPosition + (Vector3)UnityEngine.Random.insideUnitCircle * 4.25f;
                if (comboEffect.Networkavatar.TopdownRigidbody)
                {
                    var rigidbody = comboEffect.Networkavatar.TopdownRigidbody;
                    if (rigidbody.calculatedPreventActivation)
                    {
                        randomPlace.x = Mathf.Clamp(randomPlace.x, rigidbody.calculatedPreventBottomLeft.x,
                            rigidbody.calculatedPreventTopRight.x);
                        randomPlace.y = Mathf.Clamp(randomPlace.y, rigidbody.calculatedPreventBottomLeft.y,
                            rigidbody.calculatedPreventTopRight.y);
                    }
                }
                var direction = comboEffect.Networkavatar.transform.position - randomPlace;
                if (Physics2D.Raycast(randomPlace, direction.normalized, direction.magnitude,
                        CombatManager.BlockCharacterLayerMask))
                {
                    tryTimes++;
                }
                else
                {
                    targetPosition = randomPlace;
                    break;
                }
            }
        }
        else
        {
            targetPosition = startPosition;
            while (tryTimes < 150)
            {
                Vector3 randomPlace = startPosition + (Vector3)UnityEngine.Random.insideUnitCircle * 4.25f;
                // Without an avatar, a spot is accepted when no blocking collider lies within 0.5
                // units of it.
                if (Physics2D.OverlapCircle(randomPlace, 0.5f, CombatManager.BlockCharacterLayerMask))
                {
                    tryTimes++;
                }
                else
                {
                    targetPosition = randomPlace;
                    break;
                }
            }
        }

        // This planar velocity covers the whole displacement in exactly lifeTime.
        velocity = (Vector2)(targetPosition - startPosition) / lifeTime;
        gravityScale = 0;
        gravityVelocity = 0;
        currentY = 0;
        // Without this guard the division below could blow up; gravityScale then stays 0 and the
        // sword lands on its first Update.
        if (Mathf.Abs(gravity) > 0.0001f && lifeTime > 0.01f)
        {
            // Peak height at lifeTime/2 is 0.5·|g·s|·(lifeTime/2)², so s =
            // -gravityHeight/(0.125·g·lifeTime²); with g -9.81, lifeTime 2 and height 4.75, s ≈
            // 0.968 and the launch speed is about 9.5, which peaks at 4.75 and lands at t = 2.
            gravityScale = -gravityHeight / (0.5f * 0.25f * gravity * lifeTime * lifeTime);
            float halfTime = lifeTime * 0.5f;
            gravityVelocity = (-gravity) * gravityScale * halfTime;
        }
    }
}
