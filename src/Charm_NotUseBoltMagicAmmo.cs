/*
 * Declares a charm type that adds nothing to Charm_Basic beyond the type itself.
 */
using UnityEngine;

#region
using Mirror;
#endregion

public class Charm_NotUseBoltMagicAmmo : Charm_Basic
{
}
