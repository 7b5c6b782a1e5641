/*
 * Unlocks a lore entry once, when the camera observer's position falls inside this object's 2D
 * collider, by passing it to the current player's LoreController.
 */
using UnityEngine;

public class LoreActivateTrigger : MonoBehaviour
{
    public LoreEntity lore;

    private Collider2D currentCollider2D;
    private void Awake()
    {
        currentCollider2D = GetComponent<Collider2D>();
    }

    private void Update()
    {
        if (!GameCamera.Instance || !GameCamera.Instance.Observer) return;
        
        if (currentCollider2D.OverlapPoint(GameCamera.Instance.Observer.transform.position))
        {
            if (CombatManager.Instance.CurrentPlayer.TryGetComponent(out LoreController loreController))
            {
                loreController.ActivateLore(lore);
            }

            // Disabled even without a LoreController, so the check fires only once.
            enabled = false;
        }
    }
}
