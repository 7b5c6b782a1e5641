using UnityEngine;

/// <summary>
/// The smoke of a smokescreen. The skill detaches it so the smoke outlives the skill; Stop lets the
/// smoke thin out and then puts it back under its original parent (ready for the pooled skill's
/// next use), or destroys it when that parent is gone.
/// </summary>
public class SmokescreenParticle : MonoBehaviour
{
    public ParticleSystem[] particleSystems = new ParticleSystem[0];
    // Upper bound on the wait for the last particles.
    public float maxFadeTime = 5f;

    private Transform home;
    private Vector3 homeLocalPosition;
    private Quaternion homeLocalRotation;
    private float stopTimer = -1f;

    private void Awake()
    {
        if (particleSystems.Length == 0)
        {
            particleSystems = GetComponentsInChildren<ParticleSystem>(true);
        }

        home = transform.parent;
        homeLocalPosition = transform.localPosition;
        homeLocalRotation = transform.localRotation;
    }

    private void OnEnable()
    {
        stopTimer = -1f;
        foreach (ParticleSystem ps in particleSystems)
        {
            if (ps)
            {
                ps.Play(true);
            }
        }
    }

    public void Stop()
    {
        if (stopTimer >= 0f)
        {
            return;
        }

        stopTimer = 0f;
        foreach (ParticleSystem ps in particleSystems)
        {
            if (ps)
            {
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }
    }

    private void Update()
    {
        if (stopTimer < 0f)
        {
            return;
        }

        stopTimer += Time.deltaTime;
        bool alive = false;
        foreach (ParticleSystem ps in particleSystems)
        {
            if (ps && ps.IsAlive(true))
            {
                alive = true;
                break;
            }
        }

        if (alive && stopTimer < maxFadeTime)
        {
            return;
        }

        stopTimer = -1f;
        if (home)
        {
            transform.SetParent(home, false);
            transform.localPosition = homeLocalPosition;
            transform.localRotation = homeLocalRotation;
        }
        else
        {
            Destroy(gameObject);
        }
    }
}
