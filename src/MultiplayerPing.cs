using UnityEngine;

/// <summary>
/// A ping mark a player drops on the map for everyone: shown in that player's colour, it pops in,
/// stays a while and removes itself.
/// </summary>
public class MultiplayerPing : MonoBehaviour
{
    public SpriteRenderer[] renderers = new SpriteRenderer[0];
    public Color[] playerColors = new Color[]
    {
        new Color(1f, 0.36f, 0.36f),
        new Color(0.36f, 0.6f, 1f),
        new Color(0.45f, 0.9f, 0.4f),
        new Color(1f, 0.85f, 0.3f),
    };
    public float lifetime = 3f;
    public float popTime = 0.15f;

    private Vector3 defaultScale;
    private float age;

    private void Awake()
    {
        if (renderers.Length == 0)
        {
            renderers = GetComponentsInChildren<SpriteRenderer>(true);
        }
        defaultScale = transform.localScale;
    }

    /// <summary>
    /// Colours the ping for the player with this index.
    /// </summary>
    public void SetCursor(int playerIdx)
    {
        if (playerIdx < 0 || playerColors.Length == 0)
        {
            return;
        }

        Color color = playerColors.SafeRandomAccess(playerIdx, ArrayExtensions.ERandomAccessType.Repeat);
        foreach (SpriteRenderer r in renderers)
        {
            if (r)
            {
                r.color = color;
            }
        }
    }

    private void Update()
    {
        age += Time.deltaTime;
        if (age >= lifetime)
        {
            Destroy(gameObject);
            return;
        }

        float pop = popTime > 0f ? Mathf.Clamp01(age / popTime) : 1f;
        transform.localScale = defaultScale * pop;
    }
}
