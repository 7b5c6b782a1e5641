/*
 * Declares a Mirror NetworkBehaviour with no fields or methods of its own.
 */
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;

public class UnitElemental_FlameSword : NetworkBehaviour
{
}
