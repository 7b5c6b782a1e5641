/*
 * Pooled particle effect that plays on spawn and despawns itself once its particle system is no
 * longer alive. SetParent makes it follow a transform at the offset it had at that moment, and
 * despawning clears the parent. Body height and rotation are applied to particleWrapper, not the
 * root.
 */
using UnityEngine;

public class ParticleFx : ObjectPoolable
{
    public ParticleSystem particle;
    public Transform particleWrapper;

    Vector3 followDelta = Vector3.zero;

    public static ObjectPoolingFactory<ParticleFx> Pool { get; set; }
    public Transform FollowParent { get; private set; }

    void Update()
    {
        if (FollowParent)
        {
            transform.position = FollowParent.transform.position + followDelta;
        }

        if (!particle.IsAlive())
        {
            Despawn();
        }
    }

    public override void OnSpawn()
    {
        particle.Play();
    }

    public override void OnDespawn()
    {
        SetParent(null);
    }

    public void SetBodyYPos(float yPos)
    {
        particleWrapper.localPosition = new Vector3(0f, yPos, 0f);
    }

    public void SetRotation(Vector3 eulerAngles)
    {
        particleWrapper.eulerAngles = eulerAngles;
    }

    public void SetParent(Transform parent)
    {
        FollowParent = parent;

        if (FollowParent)
        {
            // The offset is captured once: at (2,1,0) beside a parent at the origin, the effect
            // stays 2 right and 1 up as the parent moves.
            followDelta = transform.position - parent.position;
        }
        else
        {
            followDelta = Vector3.zero;
        }
    }
}
