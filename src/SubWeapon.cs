/*
 * A secondary weapon visual that follows a main weapon, either a NewWeapon or a WeaponBasic.
 * Equip, Activate and Deactivate reparent it under the owner, the owner's sub shoulder or the main
 * weapon. Every frame, the stencil renderer's sorting order is mirrored from the sprite renderer.
 */
using UnityEngine;

public class SubWeapon : MonoBehaviour
{
    public NewWeapon MainWeapon { get; private set; }
    public WeaponBasic MainWeaponBasic { get; private set; }
    public SpriteRenderer weaponSpriteRenderer;
    public SpriteRenderer weaponStencilRenderer;
    public SpriteRenderer weaponAddon;

    public BoxArea weaponArea;

    public void SetMainWeapon(NewWeapon mainWeapon)
    {
        MainWeapon = mainWeapon;
    }

    public void SetMainWeapon(WeaponBasic mainWeapon)
    {
        MainWeaponBasic = mainWeapon;
    }

    public void Equip()
    {
        // Renames the GameObject to a fixed name whenever it is equipped.
        name = "SubWeapon";

        if (MainWeapon != null)
        {
            transform.SetParent(MainWeapon.Owner.transform);
        }
    }

    public void Unequip()
    {

        if (MainWeapon != null)
        {
            transform.SetParent(MainWeapon.Owner.transform.parent);
        }
    }

    public void Destroy()
    {
        Destroy(gameObject);
    }

    public void Stuck()
    {
    }

    private void Update()
    {
        // The stencil order is always the negative of the sprite order; for example, a sprite
        // order of 5 gives a stencil order of -5.
        weaponStencilRenderer.sortingOrder = -weaponSpriteRenderer.sortingOrder;
    }

    public void Activate()
    {
        gameObject.SetActive(true);
        if (MainWeapon != null)
        {
            transform.SetParent(MainWeapon.Owner.subShoulder.transform);
        }

        // If both main weapon references are set, this branch runs last and its parent is the one
        // that stays.
        if (MainWeaponBasic != null)
        {
            transform.SetParent(MainWeaponBasic.Owner.subShoulder.transform);
        }
        // The local offset and rotation are reset after reparenting so the sub weapon sits exactly
        // at the shoulder.
        transform.localPosition = Vector3.zero;
        transform.localEulerAngles = Vector3.zero;
        
    }

    public void Deactivate()
    {
        gameObject.SetActive(false);
        if (MainWeapon != null)
        {
            transform.SetParent(MainWeapon.Owner.transform);
        }

        if (MainWeaponBasic != null)
        {
            transform.SetParent(MainWeaponBasic.transform);
        }

    }
}
