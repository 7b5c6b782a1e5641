using UnityEngine;

/// <summary>
/// Another player's aim in the world: follows where that player's weapon aims, in the player's
/// colour. The local player's own cursor is the mouse, so this one stays hidden for them.
/// </summary>
public class MultiplayerCursor_Transform : MonoBehaviour
{
    public PlayerSpawner playerTransform;
    public SpriteRenderer cursorRenderer;
    public Color[] playerColors = new Color[]
    {
        new Color(1f, 0.36f, 0.36f),
        new Color(0.36f, 0.6f, 1f),
        new Color(0.45f, 0.9f, 0.4f),
        new Color(1f, 0.85f, 0.3f),
    };

    private WeaponControllerSimple weaponController;

    private void Awake()
    {
        if (!cursorRenderer)
        {
            cursorRenderer = GetComponentInChildren<SpriteRenderer>(true);
        }
    }

    private void LateUpdate()
    {
        if (!playerTransform)
        {
            // The player left; the spawner destroys this object with itself, but a copy may remain.
            Destroy(gameObject);
            return;
        }

        bool visible = !playerTransform.isLocalPlayer && playerTransform.PlayerAvatar && !playerTransform.PlayerAvatar.IsDead;
        if (cursorRenderer)
        {
            cursorRenderer.enabled = visible;
        }

        if (!visible)
        {
            return;
        }

        if (!weaponController)
        {
            weaponController = playerTransform.PlayerAvatar.GetComponent<WeaponControllerSimple>();
        }

        if (weaponController)
        {
            Vector3 position = weaponController.aimedPositionClientside;
            position.z = transform.position.z;
            transform.position = position;
        }

        if (cursorRenderer && playerTransform.currentPlayerIdx >= 0 && playerColors.Length > 0)
        {
            cursorRenderer.color = playerColors.SafeRandomAccess(playerTransform.currentPlayerIdx, ArrayExtensions.ERandomAccessType.Repeat);
        }
    }
}
