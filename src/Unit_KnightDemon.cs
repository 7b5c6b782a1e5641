/*
 * Runs a melee enemy whose attack starts on the server and then moves forward through
 * animation-event methods. StartAttack sets the synced state to Attack, raises blockMoveByInput by
 * one and triggers the client's "Attack" animation. CreateWarningAni, AllowReAimAni, FireAni and
 * EndAtkAni then show the warning, loosen steering, deal damage and end the attack. Each increment
 * is matched by one decrement, in EndAtkAni or CancelCurrentAction, and only while state is
 * Attack.
 */
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class Unit_KnightDemon : UnitAvatar
{
	public enum EState
	{
		Idle,
		Attack
	}

	[Header("Animation")]
	[SyncVar]
	public EState state;

	public EState Networkstate
	{
		get => state;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref state, 70368744177664uL, null);
	}

	public Animator weaponAnimator;

	[Header("Attack")]
	public Transform swingPoint;

	public Transform swingWarningPoint;

	public NewWeaponFireData[] attackFireData;

	private UI_AOEWarning_MeleeAttackLine basicAttackWarning;

	private NewWeaponFireData currentBasicAttackWarningConnection;

	public Transform shoulderTransform;

	/// <summary>
	/// On clients, each frame re-sizes the warning to the current aim angle. Its length is the dash
	/// distance plus 0.8 of the projectile length. The references are dropped once the warning has
	/// despawned itself.
	/// </summary>
	protected override void Update()
	{
		base.Update();
		if (base.isClient)
		{
			float angle = BratavexUtility.GetAngle(CurrentLookingPosition, base.transform.position);
			if ((bool)basicAttackWarning && (bool)currentBasicAttackWarningConnection)
			{
				if (basicAttackWarning.IsSpawned)
				{
					Vector2 boxSize = new Vector2(0f, currentBasicAttackWarningConnection.CalculateAttackDashDistance());
					Vector2 projectileSize = currentBasicAttackWarningConnection.GetProjectileSize(angle);
					boxSize.x += projectileSize.x;
					boxSize.y += projectileSize.y * 0.8f;
					basicAttackWarning.transform.position = swingWarningPoint.position;
					basicAttackWarning.SetMatrix(boxSize, angle);
				}
				else
				{
					basicAttackWarning = null;
					currentBasicAttackWarningConnection = null;
				}
			}
			shoulderTransform.eulerAngles = new Vector3(0f, 0f, angle);
		}
	}

	public override void CancelCurrentAction()
	{
		base.CancelCurrentAction();
		if (state == EState.Attack)
		{
			// Undo StartAttack's increment only if an attack was running, keeping the counter
			// balanced.
			NetworkblockMoveByInput = (sbyte)(blockMoveByInput - 1);
		}
		Networkstate = EState.Idle;
	}

	protected override void OnRpcCancelCurrentAction()
	{
		base.OnRpcCancelCurrentAction();
		steeringSpeed = 1f;
		if ((bool)basicAttackWarning)
		{
			basicAttackWarning.Despawn();
			basicAttackWarning = null;
		}
	}

	/// <summary>
	/// Ignored unless Idle, so repeated calls never raise blockMoveByInput twice.
	/// </summary>
	[Server]
	public void StartAttack()
	{
		if (state != EState.Idle)
		{
			return;
		}
		Networkstate = EState.Attack;
		NetworkblockMoveByInput = (sbyte)(blockMoveByInput + 1);
		Stop();
		RpcStartAttack();
	}

	[ClientRpc]
	private void RpcStartAttack()
	{
		steeringSpeed = 0f;
		weaponAnimator.SetTrigger("Attack");
	}

	/// <summary>
	/// idx picks the attackFireData entry. The connection is stored even when the warning stays
	/// hidden. The initial length uses half the projectile length, until Update resizes it.
	/// </summary>
	public void CreateWarningAni(int idx)
	{
		if (base.isClient)
		{
			Vector2 aimDirection = CurrentLookingPosition - (Vector2)base.transform.position;
			if ((bool)basicAttackWarning)
			{
				basicAttackWarning.Despawn();
				basicAttackWarning = null;
			}
			currentBasicAttackWarningConnection = attackFireData[idx];
			if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
			{
				Vector2 boxSize = new Vector2(0f, currentBasicAttackWarningConnection.CalculateAttackDashDistance());
				float angleFromVector = BratavexUtility.GetAngleFromVector(aimDirection);
				Vector2 projectileSize = currentBasicAttackWarningConnection.GetProjectileSize(angleFromVector);
				boxSize.x += projectileSize.x;
				boxSize.y += projectileSize.y * 0.5f;
				basicAttackWarning = AOEWarningFactory.CreateAoe_MeleeAttackLine(swingWarningPoint.position, boxSize, angleFromVector, 0.35f, 0.12f, AOEWarningFactory.HostileWarningColor);
			}
		}
	}

	/// <summary>
	/// Half-speed steering between warning and swing.
	/// </summary>
	public void AllowReAimAni()
	{
		steeringSpeed = 0.5f;
	}

	/// <summary>
	/// Server and client each compute the aim from their own CurrentLookingPosition.
	/// </summary>
	public void FireAni(int idx)
	{
		steeringSpeed = 0f;
		Vector2 aimDirection = CurrentLookingPosition - (Vector2)base.transform.position;
		Vector2 swingPosition = swingPoint.position;
		if (base.isServer)
		{
			attackFireData[idx].CreateAttack(EDamageFromType.DirectAttack, RequestStandardDamage(), "BasicAttack", false, this, swingPosition, swingPosition + aimDirection, 0f);
		}
		if (base.isClient)
		{
			attackFireData[idx].CreateSwingFx(false, swingPoint, swingPosition, new Vector3(0f, 0f, BratavexUtility.GetAngleFromVector(aimDirection)), 1f, -1, 0f);
		}
	}

	/// <summary>
	/// Steering is restored on every instance, but state changes only on the server.
	/// </summary>
	public void EndAtkAni()
	{
		if (base.isServer && state == EState.Attack)
		{
			Networkstate = EState.Idle;
			NetworkblockMoveByInput = (sbyte)(blockMoveByInput - 1);
		}
		steeringSpeed = 1f;
	}
}
