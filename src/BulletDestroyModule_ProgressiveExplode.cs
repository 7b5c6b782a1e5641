/*
 * Runs a staged explosion once the bullet is asked to be destroyed, and only on the server.
 * Instead of finishing at once, it hides the bullet, stops its movement and, each time the
 * interval timer fires, strikes a wider ring of points around it. Ring n (counting from 0) has
 * 3*(n+1) points at radius explodeRadius*(n+1), squashed to half height. Each point plays an
 * effect on clients, damages units inside an ellipse around it and may leave flame ground. After
 * ring explodeTier, the base destroy runs with the force flag stored when the request came in.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.Events;

[RequireComponent(typeof(Bullet))]
public class BulletDestroyModule_ProgressiveExplode : BulletDestroyModule
{
    [Header("Progressive Explosion Generation")]
    public Timer explodeIntervalTimer = new Timer(0.2f);
    public int explodeTier = 1;
    /// <summary>
    /// -1 marks a finished explosion so Update does nothing more; otherwise it is the ring to fire
    /// next.
    /// </summary>
    private int currentExplodeTier = 0;

    /// <summary>
    /// Holds every unit already damaged, so a unit caught by several points or rings takes damage
    /// once per spawn.
    /// </summary>
    private List<UnitAvatar> sameHit = new List<UnitAvatar>();


    public float explodeRadius = 1f;

    [Header("Each Explosion Element")]
    public GameObject explodeFxPrefab;

    bool forceDestroy = false;

    /// <summary>
    /// These buffers are shared by all instances and are filled and read within a single call, so
    /// no ring allocates.
    /// </summary>
    static TopdownRigidbody[] rigidbodies = new TopdownRigidbody[4];

    static Vector2[] points = new Vector2[15];

    private void Update()
    {
        if (!Bullet.isServer) return;
        if (currentExplodeTier == -1) return;
        if (IsDestroyed && explodeIntervalTimer.Update(Time.deltaTime))
        {
            // A forced destroy skips the rings but still steps through the tiers, so removal waits
            // the same number of ticks.
            if (!forceDestroy)
            {
                // Example: with explodeTier 1, the first tick casts 3 points at explodeRadius and
                // the next casts 6 points at twice that, then the tier passes 1 and destruction
                // completes.
                int beamCount = 3 * (currentExplodeTier + 1);
                GetEquallySpacedPointsOnCircleNonAlloc(explodeRadius * (currentExplodeTier + 1), beamCount, transform.position, points);
                for (int i = 0; i < beamCount; i++)
                {
                    CheckExplodeCollision(points[i]);
                }
            }

            currentExplodeTier++;
            if (currentExplodeTier > explodeTier)
            {
                currentExplodeTier = -1;
                base.OnDestroyRequestReceived(forceDestroy);
            }
        }
    }
    public override void OnSpawn()
    {
        base.OnSpawn();
        Bullet.TopdownActor.bodyRenderer.enabled = true;
        sameHit.Clear();
    }
    public override void OnDestroyRequestReceived(bool forceDestroy)
    {
        this.forceDestroy = forceDestroy;

        MoveModule.CanMove = false;
        Bullet.TopdownActor.bodyRenderer.enabled = false;

        IsDestroyed = true;
        currentExplodeTier = 0;
        explodeIntervalTimer.SetTimer(99);

        if (!forceDestroy)
        {
            GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Continous, Vector2.one * 0.075f, 0.2f, 1f);
        }
    }
    void CheckExplodeCollision(Vector3 pos)
    {
        RpcExplodeFx(pos);

        int count = TopdownSpatialHash.CircleCastNonAlloc(pos, explodeRadius, rigidbodies);

        for (int i = 0; i < count; i++)
        {
            Vector3 separated = pos - rigidbodies[i].transform.position;
            // Doubling the vertical gap matches the half-height rings: with radius 1, a body 0.6
            // above the point counts as 1.2 away and is skipped.
            separated.y *= 2;
            if (separated.magnitude > explodeRadius)
            {
                continue;
            }
            var unit = rigidbodies[i].transform.GetComponent<UnitAvatar>();
            if (!unit) continue;

            if (sameHit.Contains(unit)) continue;
            var damageInstance = DamageInstance.GetDamage(
                Bullet.NetworkOwner,
                Bullet.damageId,
                rigidbodies[i].transform.position,
                Bullet.AttackableFactionLayers,
                Bullet.Damage * Bullet.defaultDamageRatio,
                EDamageType.Projectile,
                EDamageFromType.None,
                ((Vector2)unit.transform.position - (Vector2)Bullet.transform.position),
                Bullet.StaggeringLevel,
                Bullet.ExternalForcePower);

            damageInstance.flag = Bullet.swingId;

            unit.ApplyDamage(damageInstance);
            sameHit.Add(unit);
        }



        // Flame ground is laid at every ring point whenever the owner has a flame ground
        // component.
        if (explodeRadius > 0 && Bullet.NetworkOwner && Bullet.NetworkOwner.NetworkflameGround)
        {
            Bullet.NetworkOwner.NetworkflameGround.CreateFlameGround(pos, explodeRadius, 3);
        }
    }

    [ClientRpc]
    void RpcExplodeFx(Vector3 pos)
    {
        SpriteFx.Pool.Spawn(explodeFxPrefab, pos);
    }

    static void GetEquallySpacedPointsOnCircleNonAlloc(float radius, int count, Vector2 offset, Vector2[] points)
    {
        float deltaRad = 2 * Mathf.PI / count;
        for (int i = 0; i < count; i++)
        {
            float circlePos = deltaRad * i;

            points[i].Set(radius * Mathf.Cos(circlePos) + offset.x,
                radius * Mathf.Sin(circlePos) / 2 + offset.y);
        }

    }

}
