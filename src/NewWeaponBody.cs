using UnityEngine;

/// <summary>
/// The drawn parts of a weapon: its sprite, the stencil copy drawn behind the avatar, the blade
/// add-on sprite, and the blade and hilt areas effects attach to.
/// </summary>
public class NewWeaponBody : MonoBehaviour
{
    public SpriteRenderer weaponSpriteRenderer;
    public SpriteRenderer weaponStencilRenderer;
    public SpriteRenderer bladeAddOnRenderer;

    public BoxArea bladeArea;
    public BoxArea hiltArea;
}
