/*
 * Declares no members; its behaviour, including applying a string-keyed stat list, is inherited
 * from WeaponAddonCommon_StatusUnsafe.
 */
using Mirror;
using UnityEngine;

public class WeaponAddonCommon_MiniBallista : WeaponAddonCommon_StatusUnsafe
{
}
