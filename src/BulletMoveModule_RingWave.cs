/*
 * Grows a ring outward on the server and reports what its edge overlaps on each move. Clients size
 * a particle ring from the synced scale.
 */
using UnityEngine;
using Mirror;
using UnityEngine.Rendering.Universal;
using System.Runtime.InteropServices;

public class BulletMoveModule_RingWave : BulletMoveModule
{
    public ParticleSystem ringParticle = new ParticleSystem();
    public float ringMoveSpeed = 2f;
    [SyncVar]
    public float moveScale = 1f;

    public float NetworkmoveScale
    {
        get => moveScale;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref moveScale, 2uL, null);
    }

    private ParticleSystem.ShapeModule shape;
    private ParticleSystem.EmissionModule emission;

    ContactFilter2D filter;

    public EdgeCollider2D ringCollider;

    void Awake()
    {
        filter = new ContactFilter2D
        {
            useLayerMask = true,
            layerMask = CombatManager.Topdown1FLayerMask,
            useTriggers = false
        };
        // The shape and emission modules are handles into the particle system, so writes to them
        // in ClientMove change the live system.
        shape = ringParticle.shape;
        emission = ringParticle.emission;
    }

    public override int OnMove(RaycastHit2D[] hits)
    {
        // The scale grows by ringMoveSpeed per second through the synced setter. With speed 2, the
        // ring reaches scale 4 after 1.5 s.
        NetworkmoveScale = moveScale + Time.deltaTime * ringMoveSpeed;
        ringCollider.transform.localScale = new Vector3(moveScale, moveScale, 1f);
        // A zero direction and zero distance make the cast an overlap test of the edge at its
        // current size, with triggers skipped.
        return ringCollider.Cast(Vector2.zero, filter, hits, 0);
    }

    public override void ClientMove()
    {
        base.ClientMove();

        shape.radius = moveScale;
        emission.rateOverTime = Mathf.Max(250 + shape.radius * 250, 1000);
    }
}
