/*
 * Keeps a middle distance from the target and alternates between throwing a sword sphere and
 * recalling it. One interval timer drives both actions. When the sphere is available, a full timer
 * throws it; otherwise a full timer asks for its return. The return callback raises the timer's
 * ratio, so the next throw comes sooner than after a throw, which resets the ratio to 0.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;
using System.Threading;

public class UnitAI_SwordSphereThrower : UnitAI_NewBasic
{
    [Header("Sword Sphere Thrower")]
    private Unit_SwordSphereThrower swordSphereThrower;
    public Timer TryAttackIntervalTimer = new Timer(3f);
    public float canThrowSwordSphereAttackSpeedMultiplier = 0.1f;
    private EApproachMovementType currentMovementType;

    protected override void Awake()
    {
        base.Awake();
        swordSphereThrower = GetComponent<Unit_SwordSphereThrower>();
    }

    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();

        // Nothing else runs while attacking, so neither the timer nor movement advances then.
        if (swordSphereThrower.IsAttaking == true)
        {
            Avatar.Stop();
            return;
        }

        float bonusSpeedMultiplier = (100f + Avatar.GetBonusAttackSpeed()) / 100f;
        // While the sphere is out, the timer fills at 0.1 of its rate. With no bonus, the 3-second
        // interval stretches to 30 seconds before a recall is requested.
        TryAttackIntervalTimer.AddTimer(Time.deltaTime * bonusSpeedMultiplier * ((swordSphereThrower.CanThrowSwordSphere == true) ? 1f : canThrowSwordSphereAttackSpeedMultiplier));

        Vector2 toTarget = CurrentTarget.transform.position - transform.position;
        float distance = toTarget.magnitude;

        // Hysteresis with fixed distances: back off when closer than 4 or approach when beyond 8,
        // and in both cases stop again once 6 away.
        if (currentMovementType == EApproachMovementType.None)
        {
            if (distance < 4f)
                currentMovementType = EApproachMovementType.Farther;
            else if (distance > 8f)
                currentMovementType = EApproachMovementType.Closer;
        }
        else if (currentMovementType == EApproachMovementType.Closer)
        {
            if (distance <= 6f)
                currentMovementType = EApproachMovementType.None;
        }
        else if (currentMovementType == EApproachMovementType.Farther)
        {
            if (distance >= 6f)
                currentMovementType = EApproachMovementType.None;
        }

        switch (currentMovementType)
        {
            case EApproachMovementType.None:
                Avatar.Stop();
                break;
            case EApproachMovementType.Farther:
                Avatar.Move(-toTarget);
                break;
            case EApproachMovementType.Closer:
                if (IsPathAvailable == true)
                {
                    Vector2 dir = (Vector2)CurrentPathNode - (Vector2)transform.position;

                    if (dir.magnitude < 0.5f)
                    {
                        MoveNextPathNode();
                    }
                    else
                    {
                        Avatar.Move(dir);
                    }
                }
                else
                {
                    Avatar.Move(toTarget);
                }
                break;
        }


        if (TryAttackIntervalTimer.Check() == true)
        {
            if(swordSphereThrower.CanThrowSwordSphere == true)
            {
                Avatar.Stop();
                swordSphereThrower.ThrowSphere(CurrentTarget.transform);
                TryAttackIntervalTimer.Ratio = 0f;
            }
            else
            {
                // A return is requested only when none is pending, so the callback is not queued
                // again on every frame while the timer stays full.
                if (swordSphereThrower.IsWaitingReturnArrival == false)
                    swordSphereThrower.ReturnSphere(() => { TryAttackIntervalTimer.Ratio = 0.75f; });
            }
        }
    }
}
