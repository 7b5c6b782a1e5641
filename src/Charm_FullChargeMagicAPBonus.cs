/*
 * A charm with no behavior of its own beyond Weaved returning true.
 */
using UnityEngine;


public class Charm_FullChargeMagicAPBonus : Charm_Basic
{
	public override bool Weaved() => true;
}
