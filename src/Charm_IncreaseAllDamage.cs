/*
 * A status charm with no members of its own, built only on Charm_StatusInstance.
 */
using UnityEngine;

public class Charm_IncreaseAllDamage : Charm_StatusInstance
{
}
