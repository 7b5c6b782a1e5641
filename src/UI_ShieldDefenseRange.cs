using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Guard cone around a guarding unit: an arc as wide as the unit's guard angle, turned to its
/// guard direction, following the unit while the guard is up.
/// </summary>
public class UI_ShieldDefenseRange : UI_ObjectPoolable
{
    public Image rangeImage;
    public Sprite defaultSprite;

    private UnitAvatar owner;

    public override EUIObjectPoolingParent GetParent() => EUIObjectPoolingParent.GroundWorld;

    public void Initialize(UnitAvatar owner)
    {
        this.owner = owner;
        SetCustomSprite(null);
        Follow();
    }

    /// <summary>
    /// Null goes back to the default sprite.
    /// </summary>
    public void SetCustomSprite(Sprite sprite)
    {
        if (rangeImage)
        {
            rangeImage.sprite = sprite ? sprite : defaultSprite;
        }
    }

    private void LateUpdate()
    {
        if (!IsSpawned) return;

        if (!owner)
        {
            Despawn();
            return;
        }
        Follow();
    }

    private void Follow()
    {
        if (!owner) return;

        transform.position = owner.transform.position;

        Vector2 direction = owner.GetGuardDirection();
        float angle = BratavexUtility.GetAngle(direction) + owner.guardAngleOffset;
        transform.rotation = Quaternion.Euler(0f, 0f, angle);

        if (rangeImage)
        {
            // The arc image is centred on its facing; fill covers the guard cone.
            rangeImage.fillAmount = Mathf.Clamp01(owner.guardAngle / 360f);
        }
    }

    public override void OnSpawn()
    {
    }

    public override void OnDespawn()
    {
        owner = null;
    }
}
