/*
 * Runs a damage-testing dummy that takes hits on the server, heals back to full after each
 * successful hit, and sends the damage figure to the attacking player's client, or to the player
 * leading the attacker. On that client the figure feeds running totals, the best hit and a
 * per-second rate, shown in a pooled panel spawned above the dummy and refreshed every 0.1 s while
 * tracking. A 5-second reset timer ends tracking. Only direct player hits rewind that timer, and
 * the observer walking out of range pushes it to its end. The server can also make every client
 * play a telegraphed swing.
 */
using Mirror;
using Mirror.RemoteCalls;
using UnityEngine;

public class DamageDummy : UnitAvatar
{
	private UI_DamageInfo damageInfo;

	private int lastDamage;

	private int totalDamage;

	private float dps;

	private float trackingTime;

	private bool onDamageCalculate;

	private int bestDamage;

	private float bestDps;

	public SpriteRenderer damageInfoResetArea;

	public NewWeaponFireData swingData;

	public Timer damageInfoResetTimer = new Timer(5f, false, false);

	public Timer damageInfoUpdateTimer = new Timer(0.1f);

	public float playerDistanceThreshold = 5.5f;

	public float Aspeed = 50f;

	protected override void Update()
	{
		base.Update();
		// The panel can be despawned elsewhere, so drop the reference and zero this session's
		// figures. bestDamage and bestDps are kept across panels.
		if (damageInfo != null && !damageInfo.IsSpawned)
		{
			damageInfo = null;
			lastDamage = 0;
			totalDamage = 0;
			dps = 0f;
			trackingTime = 0f;
		}
		if (damageInfo != null)
		{
			if (!damageInfoResetArea.enabled)
			{
				damageInfoResetArea.enabled = true;
			}
			// With Aspeed 50, alpha climbs from 0 to 1 in about 1/50 = 0.02 s. The else branch
			// fades it out at the same rate and disables the renderer at zero.
			Color color = damageInfoResetArea.color;
			if (color.a < 1f)
			{
				color.a = Mathf.MoveTowards(color.a, 1f, Time.deltaTime * Aspeed);
				damageInfoResetArea.color = color;
			}
		}
		else if (damageInfoResetArea.enabled)
		{
			Color color2 = damageInfoResetArea.color;
			color2.a = Mathf.MoveTowards(color2.a, 0f, Time.deltaTime * Aspeed);
			damageInfoResetArea.color = color2;
			if (color2.a <= 0f)
			{
				damageInfoResetArea.enabled = false;
			}
		}
		// When the reset window runs out, tracking stops and the panel is ended. Once the panel
		// reports it is no longer spawned, the block at the top clears the figures.
		if (damageInfoResetTimer.Update(Time.deltaTime))
		{
			onDamageCalculate = false;
			if (damageInfo != null)
			{
				damageInfo.ForcedEnd();
			}
		}
		else
		{
			// Moving the observer beyond playerDistanceThreshold (5.5 units) sets the ratio to its
			// end, so the reset branch follows.
			if (GameCamera.Instance != null && GameCamera.Instance.Observer != null && Vector3.Distance(base.transform.position, GameCamera.Instance.Observer.transform.position) > playerDistanceThreshold)
			{
				damageInfoResetTimer.Ratio = 1f;
			}
			// DPS is recomputed every frame, but pushes to the panel are throttled by the 0.1 s
			// update timer.
			if (onDamageCalculate)
			{
				CalculateDps(Time.deltaTime);
				if (damageInfoUpdateTimer.Update(Time.deltaTime))
				{
					SetDamageInfo(lastDamage, bestDamage, dps, bestDps, totalDamage);
				}
			}
		}
	}

	[Server]
	public override EApplyDamageResult ApplyDamage(DamageInstance instance)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'EApplyDamageResult DamageDummy::ApplyDamage(DamageInstance)' called when server was not active");
			return default(EApplyDamageResult);
		}
		// Only successful hits are reported. A direct player hit restarts the reset window; a hit
		// from a unit led by a player does not.
		EApplyDamageResult result = base.ApplyDamage(instance);
		if (result == EApplyDamageResult.Success)
		{
			UnitAvatar unitAvatar = instance.origin as UnitAvatar;
			if ((object)unitAvatar != null)
			{
				if (unitAvatar is PlayerAvatar playerAvatar)
				{
					if (playerAvatar.connectionToClient != null)
					{
						TargetSendDamage(playerAvatar.connectionToClient, instance.damageResult, resetTime: true);
					}
				}
				else if ((bool)unitAvatar.NetworkLeader && unitAvatar.NetworkLeader is PlayerAvatar playerAvatar2 && playerAvatar2.connectionToClient != null)
				{
					TargetSendDamage(playerAvatar2.connectionToClient, instance.damageResult);
				}
			}
			// Refills health after each counted hit so the next hit starts from full.
			HealPercent(100f, ignorePenalty: true);
		}
		return result;
	}

	[TargetRpc]
	public void TargetSendDamage(NetworkConnectionToClient conn, int damage, bool resetTime = false)
	{
		// Writes damage, then resetTime; the receiving handler reads them back in the same order,
		// so both sides must change together.
		NetworkWriterPooled writer = NetworkWriterPool.Get();
		writer.WriteVarInt(damage);
		writer.WriteBool(resetTime);
		SendTargetRPCInternal(conn, "System.Void DamageDummy::TargetSendDamage(Mirror.NetworkConnectionToClient,System.Int32,System.Boolean)", -1947518017, writer, 0);
		NetworkWriterPool.Return(writer);
	}

	private void SetDamageInfo(int damage, int bestDamage, float dps, float bestDps, int totalDamage)
	{
		if (!(damageInfo == null))
		{
			damageInfo.SetDamageInfo(damage, bestDamage, dps, bestDps, totalDamage);
		}
	}

	private void OpenDamageInfo(bool resetTime)
	{
		if (damageInfo == null)
		{
			damageInfo = UIManager.Pool.Spawn<UI_DamageInfo>(base.transform.position + Vector3.up * 1.2f);
		}
		if (resetTime)
		{
			damageInfo.ResetTimer();
		}
	}

	/// <summary>
	/// Once at least a second has been tracked, DPS is total over elapsed time; before that it is
	/// the raw total, which avoids dividing by a tiny time. Example: 300 damage at 0.4 s gives 300,
	/// and the same 300 at 2 s gives 150.
	/// </summary>
	private void CalculateDps(float time)
	{
		trackingTime += time;
		if (trackingTime >= 1f)
		{
			dps = totalDamage / trackingTime;
		}
		else
		{
			dps = totalDamage;
		}
		bestDps = Mathf.Max(bestDps, dps);
	}

	[Server]
	public void CreateSwing()
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void DamageDummy::CreateSwing()' called when server was not active");
			return;
		}
		RpcSwing();
	}

	[ClientRpc]
	public void RpcSwing()
	{
		NetworkWriterPooled writer = NetworkWriterPool.Get();
		SendRPCInternal("System.Void DamageDummy::RpcSwing()", 237425255, writer, 0, includeOwner: true);
		NetworkWriterPool.Return(writer);
	}

	private System.Collections.IEnumerator SwingCoroutine()
	{
		// Shows the hostile warning for 0.5 s, then waits that long before spawning the swing
		// effect and the attack at the dummy's own position.
		AOEWarningFactory.CreateAoe_MeleeAttackLine_Windmill(base.transform.position, swingData.GetProjectileSize(0f), 0f, 0.5f, 0.2f, AOEWarningFactory.HostileWarningColor);
		yield return new WaitForSeconds(0.5f);
		swingData.CreateSwingFx(true, base.transform, base.transform.position, Vector3.zero, 1f, -1, 0f);
		swingData.CreateAttack(EDamageFromType.DirectAttack, 1f, "BasicAttack", false, this, base.transform.position, base.transform.position, 0f, null, null, 1f, null, false, 0f, 1f, 0, default(EDamageElementalType?));
	}

	public override bool Weaved()
	{
		return true;
	}

	/// <summary>
	/// Client side of TargetSendDamage: setting the ratio to 0 restarts the 5-second window for
	/// direct player hits.
	/// </summary>
	protected void UserCode_TargetSendDamage__NetworkConnectionToClient__Int32__Boolean(NetworkConnectionToClient conn, int damage, bool resetTime = false)
	{
		if (resetTime)
		{
			damageInfoResetTimer.Ratio = 0f;
		}
		totalDamage += damage;
		lastDamage = damage;
		bestDamage = Mathf.Max(bestDamage, lastDamage);
		// A zero time step refreshes dps from the new total without advancing trackingTime, so the
		// panel shows the hit at once.
		CalculateDps(0f);
		onDamageCalculate = true;
		OpenDamageInfo(resetTime);
		SetDamageInfo(damage, bestDamage, dps, bestDps, totalDamage);
	}

	/// <summary>
	/// Reads the var-int damage and then the bool, matching the write order; the connection
	/// argument is passed as null.
	/// </summary>
	protected static void InvokeUserCode_TargetSendDamage__NetworkConnectionToClient__Int32__Boolean(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("TargetRPC TargetSendDamage called on server.");
		}
		else
		{
			((DamageDummy)obj).UserCode_TargetSendDamage__NetworkConnectionToClient__Int32__Boolean(null, reader.ReadVarInt(), reader.ReadBool());
		}
	}

	/// <summary>
	/// Starts the swing locally on each client that receives the RPC.
	/// </summary>
	protected void UserCode_RpcSwing()
	{
		StartCoroutine(SwingCoroutine());
	}

	protected static void InvokeUserCode_RpcSwing(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcSwing called on server.");
		}
		else
		{
			((DamageDummy)obj).UserCode_RpcSwing();
		}
	}

	static DamageDummy()
	{
		// Handlers are keyed by these signature strings, which must match the strings passed to
		// the send calls.
		RemoteProcedureCalls.RegisterRpc(typeof(DamageDummy), "System.Void DamageDummy::RpcSwing()", InvokeUserCode_RpcSwing);
		RemoteProcedureCalls.RegisterRpc(typeof(DamageDummy), "System.Void DamageDummy::TargetSendDamage(Mirror.NetworkConnectionToClient,System.Int32,System.Boolean)", InvokeUserCode_TargetSendDamage__NetworkConnectionToClient__Int32__Boolean);
	}
}
