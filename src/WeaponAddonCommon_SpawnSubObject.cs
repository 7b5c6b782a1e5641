/*
 * Declares no members, so it behaves exactly as WeaponAddonCommon_Status and applies that stat
 * list.
 */
using System;
using FMODUnity;
using UnityEngine;
using UnityEngine.Serialization;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

public class WeaponAddonCommon_SpawnSubObject : WeaponAddonCommon_Status
{
}
