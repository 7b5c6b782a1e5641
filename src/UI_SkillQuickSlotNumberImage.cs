using UnityEngine;

/// <summary>
/// Quick slot number shown on a skill icon of the character panel. It moves onto the icon bound
/// to its slot and pings (pops) when the binding is new.
/// </summary>
public class UI_SkillQuickSlotNumberImage : MonoBehaviour
{
    public float pingScale = 1.5f;
    public float pingRecoverSpeed = 4f;

    Transform homeParent;
    Charm_Magic lastMagic;
    IActiveCasting lastActive;
    int lastWeaponButton = -1;
    bool hasBinding;

    private void Awake()
    {
        homeParent = transform.parent;
    }

    private void Update()
    {
        if (transform.localScale.x > 1f)
        {
            float scale = Mathf.MoveTowards(transform.localScale.x, 1f, Time.unscaledDeltaTime * pingRecoverSpeed);
            transform.localScale = new Vector3(scale, scale, 1f);
        }
    }

    /// <summary>
    /// Puts the number on the icon; null sends it back where it was made.
    /// </summary>
    public void SetParent(Transform parent)
    {
        // Home is where it sat before its first move (also when that comes before its Awake).
        if (homeParent == null)
        {
            homeParent = transform.parent;
        }

        transform.SetParent(parent ? parent : homeParent, false);
        if (transform is RectTransform rect)
        {
            rect.anchoredPosition = Vector2.zero;
        }
    }

    /// <summary>
    /// Shows the binding; a binding that differs from the last one pops the number.
    /// </summary>
    public void Ping(Charm_Magic magic, IActiveCasting active, int weaponButton)
    {
        bool changed = !hasBinding || magic != lastMagic || active != lastActive || weaponButton != lastWeaponButton;

        lastMagic = magic;
        lastActive = active;
        lastWeaponButton = weaponButton;
        hasBinding = true;

        if (changed)
        {
            transform.localScale = new Vector3(pingScale, pingScale, 1f);
        }
    }

    /// <summary>
    /// Forgets the binding, so the next one pings.
    /// </summary>
    public void Clear()
    {
        lastMagic = null;
        lastActive = null;
        lastWeaponButton = -1;
        hasBinding = false;
        transform.localScale = Vector3.one;
    }
}
