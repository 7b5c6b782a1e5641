/*
 * Declares a unit type that adds nothing to UnitAvatar's behaviour.
 */
using System;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;

public class Unit_QTempleMB : UnitAvatar
{
}
