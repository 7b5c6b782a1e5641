using UnityEngine;

#region
using Loc;
using Mirror;
using SpriteFx;
#endregion

/// <summary>
/// Adds no behaviour of its own beyond Charm_Basic.
/// </summary>
public class Charm_NotUseBoltMagicAmmo : Charm_Basic
{
}
