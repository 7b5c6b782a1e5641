using Mirror;
using UnityEngine;

/// <summary>
/// Squash-and-stretch bounce of a body: a damped wobble of its scale, played on every client.
/// </summary>
public class BoingToHit : NetworkBehaviour
{
    [Header("Boing")]
    // The scaled body; this object when empty.
    public Transform target;
    // Largest share of the scale added on x and taken from y.
    public float power = 0.25f;
    public float duration = 0.35f;
    // Wobbles during the boing.
    public float frequency = 2f;

    private Vector3 defaultScale;
    private float timer = -1f;

    private void Awake()
    {
        if (!target)
        {
            target = transform;
        }
        defaultScale = target.localScale;
    }

    [ClientRpc]
    public void RpcBoing()
    {
        Boing();
    }

    /// <summary>
    /// Starts the wobble again from the default scale.
    /// </summary>
    public void Boing()
    {
        timer = 0f;
        Apply(0f);
    }

    private void Update()
    {
        if (timer < 0f)
        {
            return;
        }

        timer += Time.deltaTime;
        if (timer >= duration)
        {
            timer = -1f;
            target.localScale = defaultScale;
            return;
        }

        Apply(timer / duration);
    }

    private void Apply(float ratio)
    {
        float wobble = power * (1f - ratio) * Mathf.Cos(ratio * frequency * Mathf.PI * 2f);
        target.localScale = new Vector3(defaultScale.x * (1f + wobble), defaultScale.y * (1f - wobble), defaultScale.z);
    }
}
