/*
 * Server button-down and button-up calls toggle an attack flag that golem subclasses read on each
 * update.
 */
using UnityEngine;

public class Charm_Golem : Charm_Basic
{
	public bool IsAttackingOnServer { get; private set; }

	public void AttackButtonDownServer()
	{
		IsAttackingOnServer = true;
	}

	public void AttackButtonUpServer()
	{
		IsAttackingOnServer = false;
	}
}
