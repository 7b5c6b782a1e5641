/*
 * An active skill: when cast while ready, it makes the FLAMESWORD combo effect return all swords,
 * passing the charm's computed damage times 100. The cooldown state (chance, duration, elapsed
 * time) is kept and advanced on the client in Update_Client. A cooldown reduction is sent by
 * TargetRpc to the owner's client connection, or applied here when the avatar has no client
 * connection.
 */
using System;
using Mirror;
using Mirror.RemoteCalls;
using UnityEngine;

public class Charm_FlameSwordFall : Charm_Active, IAttackableCharm
{
	[Header("Flag")]
	public float[] cooldownTimeByLevel = new float[5] { 15f, 13f, 11f, 9f, 7f };

	/// <summary>
	/// Fixed at cast time, so a level change during a cooldown does not change the cooldown already
	/// running.
	/// </summary>
	private float currentCooldownTime;

	private float currentCooldownTimer;

	/// <summary>
	/// True means the skill is ready; a cast sets it to false until the timer reaches the duration.
	/// </summary>
	private bool chance = true;

	protected override void Update_Client()
	{
		base.Update_Client();
		if (!chance)
		{
			currentCooldownTimer += Time.deltaTime;
			if (currentCooldownTimer >= currentCooldownTime)
			{
				chance = true;
				currentCooldownTimer = 0f;
			}
		}
	}

	public override float GetCooldownTime(out bool changeByLevel, int level, int virtualLevelOffset)
	{
		changeByLevel = true;
		return cooldownTimeByLevel.SafeRandomAccess(LevelToIdx(level));
	}

	public override float GetCooldownRatio()
	{
		if (!chance)
		{
			// Gives the fraction still remaining: 3.25 s elapsed of 13 s leaves 0.75.
			return 1f - currentCooldownTimer / currentCooldownTime;
		}
		return 0f;
	}

	/// <summary>
	/// The ratio is a fraction of the full cooldown duration.
	/// </summary>
	public override void CooldownDecrease(float ratio)
	{
		if ((bool)NetworkAvatar)
		{
			if (NetworkAvatar.connectionToClient != null)
			{
				TargetCooldownDecrease(NetworkAvatar.connectionToClient, ratio);
			}
			else
			{
				LocalCooldownDecrease(ratio);
			}
		}
	}

	[TargetRpc]
	private void TargetCooldownDecrease(NetworkConnectionToClient conn, float changedRatio)
	{
		NetworkWriterPooled networkWriter = NetworkWriterPool.Get();
		networkWriter.WriteFloat(changedRatio);
		// The name string and hash must match the registration in the static constructor for the
		// client to dispatch this call.
		SendTargetRPCInternal(conn, "System.Void Charm_FlameSwordFall::TargetCooldownDecrease(Mirror.NetworkConnectionToClient,System.Single)", -55686146, networkWriter, 0);
		NetworkWriterPool.Return(networkWriter);
	}

	private void LocalCooldownDecrease(float ratio)
	{
		// Example: a ratio of 0.2 on a 15 s cooldown adds 3 s of elapsed time, and Update_Client
		// ends the cooldown once the duration is reached.
		currentCooldownTimer += ratio * currentCooldownTime;
	}

	public override void FireCasting(Vector3 aimedPosition, UnitAvatar aimedTarget)
	{
		// A cast during the cooldown is dropped without any message.
		if (!chance)
		{
			return;
		}
		try
		{
			if (!NetworkAvatar || NetworkAvatar.IsDead)
			{
				return;
			}
			if (!IsEffectEnabled)
			{
				// When the effect is disabled, the cast reports a failure and no cooldown starts.
				UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc._($"SystemMessage_UseSkill{ECanUseSkillResult.Failed_Common}"));
				return;
			}
			// The cooldown starts before the combo lookup, so the cast is used up even when no
			// flame sword combo is active.
			chance = false;
			currentCooldownTime = cooldownTimeByLevel.SafeRandomAccess(CurrentLevelToIdx());
			currentCooldownTimer = 0f;
			if ((bool)NetworkAvatar && (bool)NetworkAvatar.Inventory)
			{
				ComboEffectBase comboEffectBase = NetworkAvatar.Inventory.FindComboEffect("FLAMESWORD");
				if (!(comboEffectBase == null) && comboEffectBase.isEnabled && comboEffectBase is ComboEffect_FlameSword comboEffect_FlameSword)
				{
					float damage = Charm_Basic.CalculateDamage(this);
					// Damage is passed as whole hundredths: 1.5 becomes 150.
					comboEffect_FlameSword.ReturnAllSwordClientside((int)(damage * 100f));
				}
			}
		}
		catch (Exception message)
		{
			Debug.LogError((object)message);
		}
	}

	public float GetDamage(UnitAvatar avatar)
	{
		return 1f;
	}

    #region Mirror Weaved

    public override bool Weaved()
    {
        return true;
    }

    protected void UserCode_TargetCooldownDecrease__NetworkConnectionToClient__Single(NetworkConnectionToClient conn, float changedRatio)
	{
		LocalCooldownDecrease(changedRatio);
	}

	protected static void InvokeUserCode_TargetCooldownDecrease__NetworkConnectionToClient__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		// A TargetRpc handler runs only on an active client; elsewhere it just logs an error.
		if (!NetworkClient.active)
		{
			Debug.LogError((object)"TargetRPC TargetCooldownDecrease called on server.");
		}
		else
		{
			((Charm_FlameSwordFall)obj).UserCode_TargetCooldownDecrease__NetworkConnectionToClient__Single(null, reader.ReadFloat());
		}
	}

	static Charm_FlameSwordFall()
	{
		// Registers the handler so an incoming RPC with this name is dispatched to the class.
		RemoteProcedureCalls.RegisterRpc(typeof(Charm_FlameSwordFall), "System.Void Charm_FlameSwordFall::TargetCooldownDecrease(Mirror.NetworkConnectionToClient,System.Single)", InvokeUserCode_TargetCooldownDecrease__NetworkConnectionToClient__Single);
	}

    #endregion
}
