using UnityEngine;

/// <summary>
/// A client-side mark that sits on the local player while one of Askard's lasers is aimed from
/// laser point idx; Fire plays the mark's fire effect and removes it.
/// </summary>
public class AskardLaserWarning : MonoBehaviour
{
    public Vector3 offset = new Vector3(0f, 1.5f, 0f);
    public GameObject fireFxPrefab;
    public float fireDuration = 0.3f;
    /// <summary>
    /// A mark that is never fired is removed after this many seconds.
    /// </summary>
    public float maxLifeTime = 10f;

    public int Index { get; private set; }
    public bool IsFired { get; private set; }

    private Transform target;
    private float lifeTimer;

    public void Initialize(Transform target, int idx)
    {
        this.target = target;
        Index = idx;
        IsFired = false;
        lifeTimer = 0f;
        Follow();
    }

    public void Fire()
    {
        if (IsFired)
        {
            return;
        }

        IsFired = true;

        if (fireFxPrefab && SpriteFx.Pool != null)
        {
            SpriteFx.Pool.Spawn(fireFxPrefab, transform.position, null);
        }

        Destroy(gameObject, fireDuration);
    }

    void LateUpdate()
    {
        Follow();

        lifeTimer += Time.deltaTime;
        if (!IsFired && lifeTimer >= maxLifeTime)
        {
            Destroy(gameObject);
        }
    }

    private void Follow()
    {
        if (target)
        {
            transform.position = target.position + offset;
        }
    }
}
