/*
 * A wielded item that adds fire data and a default damage of 100.
 */
using Mirror;
using Newtonsoft.Json.Linq;
using UnityEngine.Rendering;
using UnityEngine.UI;

public class ThrowingWeapon : WieldingItem
{
    public NewWeaponFireData fireData;
    public int damage = 100;
}
