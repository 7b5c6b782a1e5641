/*
 * A networked double of Askard that fires a delayed sweeping laser. The server runs one coroutine
 * per copy: a wait, a client-side area warning, then a laser bullet turned step by step towards an
 * end angle with growing speed. Animation state moves through three triggers that the server sets
 * on every client by RPC, and a transition table wires them up in Start. Destroy stops the
 * coroutine, the live laser and the networked object, in that order.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// A glitched copy of Askard standing on another laser point during the glitch laser pattern. It
/// fires its own sweeping laser at the target some time after the real one, warning first like
/// the real laser does.
/// </summary>
public class AskardGlitchObject_Laser : NetworkBehaviour
{
    public Animator2D_Basic animator;
    public Transform firePoint;

    /// <summary>
    /// Read by the animator's transition checks; RpcPlayAnimation sets them on every client.
    /// </summary>
    private readonly Trigger readyTrigger = new Trigger();
    private readonly Trigger fireTrigger = new Trigger();
    private readonly Trigger endTrigger = new Trigger();

    private Unit_Askard_Chapter2 owner;
    private Coroutine laserCoroutine;
    private BulletMoveModule_Laser currentLaser;

    void Start()
    {
        if (animator)
        {
            // The states go IDLE, LASER_READY, LASER_FIRE, LASER_END and back to IDLE. The last
            // step has an always-true condition, so LASER_END returns to IDLE on its own.
            animator.SetTransition(new List<FSMTransitionMetadata>
            {
                new FSMTransitionMetadata("IDLE", "LASER_READY", new FSMTransitionCriteria(readyTrigger.IsTriggered), false),
                new FSMTransitionMetadata("LASER_READY", "LASER_FIRE", new FSMTransitionCriteria(fireTrigger.IsTriggered), false),
                new FSMTransitionMetadata("LASER_FIRE", "LASER_END", new FSMTransitionCriteria(endTrigger.IsTriggered), false),
                new FSMTransitionMetadata("LASER_END", "IDLE", new FSMTransitionCriteria(() => true), true),
            });
        }
    }

    /// <summary>
    /// Server only. After fireWaitTime and a warningTime area warning, the laser sweeps from
    /// startAngle behind the aim to startAngle past it, in moveDir, speeding up by moveSpeedAngle
    /// each second; it is aimed where the owner looks when the copy starts warning. The mark on
    /// the player for laser point pointIndex fires with it.
    /// </summary>
    [Server]
    public void StartLaser(Unit_Askard_Chapter2 owner, float startAngle, float moveSpeedAngle, int moveDir, float fireWaitTime, float warningTime, int pointIndex, int fireOrder)
    {
        this.owner = owner;

        if (laserCoroutine != null)
        {
            StopCoroutine(laserCoroutine);
        }

        laserCoroutine = StartCoroutine(LaserCoroutine(startAngle, moveSpeedAngle, moveDir, fireWaitTime, warningTime, pointIndex));
    }

    private IEnumerator LaserCoroutine(float startAngle, float moveSpeedAngle, int moveDir, float fireWaitTime, float warningTime, int pointIndex)
    {
        // Index 0 sets the ready trigger on all clients as the wait begins.
        RpcPlayAnimation(0);

        yield return new WaitForSeconds(fireWaitTime);

        // The owner can die during the wait, and every later step reads from it.
        if (!owner)
        {
            yield break;
        }

        Vector3 origin = firePoint ? firePoint.position : transform.position;
        // The aim is taken only now, after fireWaitTime, so the copy aims where the owner is
        // looking at that moment.
        Vector2 delta = (Vector2)owner.CurrentLookingPosition - (Vector2)origin;
        float aimAngle = BratavexUtility.GetAngle(delta);
        // The sweep starts startAngle on the far side of the aim and ends startAngle past it; for
        // example, aim 90, startAngle 30 and moveDir 1 give a start of 60 and a target of 120.
        float curAngle = aimAngle + startAngle * -moveDir;

        // Clients get the same start angle and sweep settings, so the warning covers the path the
        // laser will take.
        RpcCreateLaserAreaWarning(origin, curAngle, startAngle, moveSpeedAngle, moveDir, warningTime);
        yield return new WaitForSeconds(warningTime);

        if (!owner || Bullet.Pool == null)
        {
            yield break;
        }

        RpcPlayAnimation(1);

        // Phase 0 uses the first laser prefab; any other phase uses the phase-2 prefab.
        GameObject laserPrefab = owner.currentPhase == 0 ? owner.laserBulletPrefab : owner.laserBulletPhase2Prefab;
        // The initial direction is a unit step from the origin along curAngle, so the laser points
        // at the start of the sweep when it appears.
        Bullet laserBullet = Bullet.Pool.Spawn(laserPrefab, origin, false, EDamageFromType.DirectAttack, "BasicAttack",
            owner.RequestStandardDamage() * owner.laserBulletDamage, 5, 5f, owner, owner.GetHostileFactionLayers(EDamageFromType.DirectAttack),
            0f, origin, origin + BratavexUtility.GetVector3FromAngle(curAngle));
        // If no bullet was spawned, currentLaser is null; the loop below then never runs and the
        // copy goes straight to its end animation.
        currentLaser = laserBullet ? laserBullet.GetComponent<BulletMoveModule_Laser>() : null;
        // The player-side mark for this laser point fires at the same moment as the laser.
        owner.FireLaserWarning(pointIndex);

        // The turn speed starts at 0 and grows by moveSpeedAngle each second, so about
        // moveSpeedAngle times t squared over 2 degrees are swept after t seconds; with 60, that
        // is about 120 degrees after 2 seconds.
        float turnAngleSpeed = 0f;
        float targetAngle = aimAngle + startAngle * moveDir;
        // The loop ends when the bullet despawns on its own, or when the target angle is reached.
        while (currentLaser && currentLaser.Bullet && currentLaser.Bullet.IsSpawned)
        {
            // MoveTowardsAngle never overshoots, so the last step lands exactly on targetAngle,
            // which the check below relies on.
            curAngle = Mathf.MoveTowardsAngle(curAngle, targetAngle, turnAngleSpeed * Time.deltaTime);
            currentLaser.SetLaserAngle(curAngle, false);
            turnAngleSpeed += moveSpeedAngle * Time.deltaTime;

            if (Mathf.Abs(Mathf.DeltaAngle(curAngle, targetAngle)) <= Mathf.Epsilon)
            {
                currentLaser.Bullet.DestroySelf(false);
                break;
            }

            yield return null;
        }

        // Clearing the reference here stops Destroy from acting again on a laser that has already
        // ended.
        currentLaser = null;
        RpcPlayAnimation(2);
        laserCoroutine = null;
    }

    [ClientRpc]
    private void RpcCreateLaserAreaWarning(Vector3 origin, float angle, float startAngle, float moveSpeedAngle, int moveDir, float warningTime)
    {
        if (UIManager.Pool == null)
        {
            return;
        }

        // When an owner is set and a CombatManager exists, the warning is skipped if CombatManager
        // reports attack warnings hidden for that owner.
        if (owner && CombatManager.Instance && !CombatManager.Instance.CheckAttackWarningVisible(owner))
        {
            return;
        }

        UI_AOEWarning_AskardLaser warning = UIManager.Pool.Spawn<UI_AOEWarning_AskardLaser>(origin);
        // The prefab is turned an extra 90 degrees when moveDir is 1, so the same fan shape can be
        // drawn for either sweep direction.
        warning.transform.localEulerAngles = new Vector3(0f, 0f, angle + (moveDir == 1 ? 90 : 0));
        // The fan covers the whole sweep, twice startAngle; a startAngle of 30 gives 60 degrees.
        warning.SetAngle(startAngle * 2f, moveSpeedAngle * 0.75f);
        warning.SetColor(AOEWarningFactory.HostileWarningColor);
        // A moveDir of 1 draws counterclockwise; any other value draws clockwise.
        warning.SetClockwise(moveDir != 1);
    }

    [ClientRpc]
    private void RpcPlayAnimation(int index)
    {
        // Any index other than 0 or 1 sets the end trigger.
        switch (index)
        {
            case 0:
                readyTrigger.SetValue(true);
                break;
            case 1:
                fireTrigger.SetValue(true);
                break;
            default:
                endTrigger.SetValue(true);
                break;
        }
    }

    /// <summary>
    /// Stops the laser and removes the copy on every peer.
    /// </summary>
    [Server]
    public void Destroy()
    {
        // The coroutine is stopped first, so it cannot spawn or turn a laser while the copy is
        // being removed.
        if (laserCoroutine != null)
        {
            StopCoroutine(laserCoroutine);
            laserCoroutine = null;
        }

        if (currentLaser && currentLaser.Bullet && currentLaser.Bullet.IsSpawned)
        {
            currentLaser.Bullet.DestroySelf(false);
        }

        currentLaser = null;
        NetworkServer.Destroy(gameObject);
    }
}
