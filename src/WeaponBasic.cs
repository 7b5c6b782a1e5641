using UnityEngine;

/// <summary>
/// A weapon of the older weapon controller: held by a WeaponController, it deals damage between
/// minimumDamage and maximumDamage, and buffs can raise its maximum.
/// </summary>
public class WeaponBasic : MonoBehaviour
{
    [Header("Damage")]
    public float minimumDamage = 1f;
    public float maximumDamage = 2f;
    // Raised and lowered by buffs while they last.
    public float additionalMaximumDamage;

    public WeaponController Owner { get; private set; }

    public virtual void OnEquipped(WeaponController owner)
    {
        Owner = owner;
    }

    public virtual void OnUnequipped()
    {
        Owner = null;
    }
}
