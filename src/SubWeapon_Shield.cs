/*
 * Subclass of SubWeapon that adds nothing and behaves like its base.
 */
using UnityEngine;

public class SubWeapon_Shield : SubWeapon
{

}
