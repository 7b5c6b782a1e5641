using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A glowing orb of the QQQ boss in the world. Every active orb is listed in Orbs, so the white
/// screen of the boss's fall can draw a UI copy of each.
/// </summary>
public class QQQBossOrb : MonoBehaviour
{
    /// <summary>
    /// The orbs that are active now, in the order they were enabled.
    /// </summary>
    public static List<QQQBossOrb> Orbs { get; } = new List<QQQBossOrb>();

    [SerializeField]
    private SpriteRenderer spriteRenderer;

    /// <summary>
    /// The orb's sprite, which the UI copy mirrors.
    /// </summary>
    public SpriteRenderer SpriteRenderer
    {
        get
        {
            if (!spriteRenderer)
            {
                spriteRenderer = GetComponentInChildren<SpriteRenderer>();
            }

            return spriteRenderer;
        }
    }

    void OnEnable()
    {
        if (!Orbs.Contains(this))
        {
            Orbs.Add(this);
        }
    }

    void OnDisable()
    {
        Orbs.Remove(this);
    }
}
