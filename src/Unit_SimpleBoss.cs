/*
 * Gives a boss unit three bullet attacks drawn from Bullet.Pool: a single shot toward the looking
 * position, a timed burst of shots toward it, and repeated volleys from a set of transforms. The
 * two timed patterns run as coroutines and share the state field as a lock. While one runs, the
 * other pattern and a second call of the same one are ignored until the coroutine sets state back
 * to Idle. Firebullet neither reads nor changes state.
 */
using System.Collections;
using UnityEngine;

public class Unit_SimpleBoss : UnitAvatar
{
    /// <summary>
    /// Idle means no coroutine pattern is running; the other values name the pattern that currently
    /// holds the lock.
    /// </summary>
    public enum EState
    {
        Idle,
        FireMultibullet,
        FireTetrisBullet
    }

    public EState state = EState.Idle;

    [Header("Parttern: FireBullet")]
    public GameObject bulletPrefab; // Normal Bullet

    [Header("Parttern: FireMultibullet")]
    public GameObject multibulletPrefab; // Bullet for FireMultibullet

    [Header("Parttern: FireTetrisBullet")]
    public GameObject tetrisBulletPrefab; // Bullet for FireTetrisBullet

    /// <summary>
    /// Fires one bullet from the unit's position with CurrentLookingPosition used directly as the
    /// end point; because it ignores state, it can also fire while either coroutine pattern is
    /// running.
    /// </summary>
    public void Firebullet()
    {
        var damage = RequestStandardDamage();
        var hostileLayers = GetHostileFactionLayers(EDamageFromType.DirectAttack);

        var animationStartPosition = transform.position;
        var startPosition = transform.position;

        var lookingDir = (Vector3)CurrentLookingPosition;

        var endPosition = lookingDir;

        Debug.Log("Firebullet");
        Bullet.Pool.Spawn(
            bulletPrefab,
            animationStartPosition,
            false,
            EDamageFromType.DirectAttack,
            "SimpleBullet",
            damage,
            25,
            1f,
            this,
            hostileLayers,
            0.5f,
            startPosition,
            endPosition);
    }

    // TetrisBullet Pattern
    public void FireTetrisBullet(Transform[] points)
    {
        // State is set before the coroutine starts, so a second call in the same frame is already
        // rejected.
        if (state != EState.Idle) return;
        state = EState.FireTetrisBullet;
        StartCoroutine(FireTetrisBulletCoroutine(points));
    }

    private IEnumerator FireTetrisBulletCoroutine(Transform[] points)
    {
        // Four volleys 0.25 seconds apart, each firing one bullet per point along that point's
        // local up axis; with the final 0.1 second wait, the lock is released about 1.1 seconds
        // after the start.
        for (int i = 0; i < 4; i++)
        {
            foreach (var point in points)
            {
                // Damage and hostile layers are requested per bullet, so stat changes between
                // volleys apply to later bullets.
                var damage = RequestStandardDamage();
                var hostileLayers = GetHostileFactionLayers(EDamageFromType.DirectAttack);

                var startPos = point.position;
                var endPos = point.position + point.up;
                Debug.Log("Firebullet");
                Bullet.Pool.Spawn(
                    tetrisBulletPrefab,
                    startPos,
                    false,
                    EDamageFromType.DirectAttack,
                    "SimpleBullet",
                    damage,
                    25,
                    1f,
                    this,
                    hostileLayers,
                    0.5f,
                    startPos,
                    endPos);
            }
            yield return new WaitForSeconds(0.25f);
        }
        yield return new WaitForSeconds(0.1f);
        state = EState.Idle;
    }

    // Multibullet Pattern
    public void FireMultibullet(int count, float fireInterval)
    {
        // Rejected while any pattern holds the lock, including an earlier multibullet burst.
        if (state != EState.Idle) return;
        state = EState.FireMultibullet;
        StartCoroutine(FireMultibulletCoroutine(count, fireInterval));
    }

    private IEnumerator FireMultibulletCoroutine(int count, float fireInterval)
    {
        // Fires count bullets and waits fireInterval after each, so 5 bullets at 0.2 seconds hold
        // the lock for about 1 second; with count zero or less the loop is skipped and state
        // returns to Idle straight away.
        for (int i = 0; i < count; i++)
        {
            var damage = RequestStandardDamage();
            var hostileLayers = GetHostileFactionLayers(EDamageFromType.DirectAttack);

            var startPos = transform.position;
            // The looking position is read again for every shot, so the burst follows a target
            // that moves.
            var dir = (Vector3)CurrentLookingPosition;
            var endPos = dir;
            Debug.Log("Firebullet");
            Bullet.Pool.Spawn(
                multibulletPrefab,
                transform.position,
                false,
                EDamageFromType.DirectAttack,
                "SimpleBullet",
                damage,
                25,
                1f,
                this,
                hostileLayers,
                0.5f,
                startPos,
                endPos);
            yield return new WaitForSeconds(fireInterval);
        }
        state = EState.Idle;
    }
}
