/*
 * Grants an all-damage bonus, chosen by charm level, only while the avatar's HP is at or above
 * overHpPercent of its max HP. Once the effect is enabled, the server's HP-change event drives
 * UpdateEffect. UpdateEffect takes back the old bonus, re-tests the ratio and applies the new
 * amount. When the state flips, the blue ring UI opens or closes, directly if this object is
 * locally owned and otherwise through a targeted RPC to the owning client, and the effect HUD
 * follows.
 */
using System;
using Mirror;
using Mirror.RemoteCalls;
using UnityEngine;

public class Charm_IncreaseAllDamageByHP : Charm_Basic
{
	public int[] damagePercentByLevel = new int[4] { 10, 20, 25, 30 };

	public int overHpPercent = 75;

	private bool isEnabled;

	/// <summary>
	/// Exact amount currently added to AllDamageBonus; zero whenever isEnabled is false, so
	/// OnDisabledEffect can subtract it unconditionally.
	/// </summary>
	private int enabledValue;

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string damagePercentText;
		if (!showAllLevel)
		{
			damagePercentText = damagePercentByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
		}
		else
		{
			// Pairs the signed first entry with the unsigned entry at maxLevel, e.g. "+10→30" when
			// that entry is 30.
			damagePercentText = damagePercentByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + damagePercentByLevel.SafeRandomAccess(maxLevel);
		}
		return new Loc.KeywordValue[2]
		{
			new Loc.KeywordValue("HP", overHpPercent.ToString()),
			new Loc.KeywordValue("DAMAGE", damagePercentText, Charm_Basic.GetPositiveColor(virtualLevelOffset))
		};
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		NetworkAvatar.OnHpChangedServerside += UpdateEffect;
		// Evaluates the current HP at once, so the bonus is right before any HP change arrives.
		UpdateEffect(NetworkAvatar.hp);
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		NetworkAvatar.OnHpChangedServerside -= UpdateEffect;
		NetworkAvatar.AddCustomStat(ECustomStat.AllDamageBonus, -enabledValue);
		enabledValue = 0;
		isEnabled = false;
		RemoveEffectHUD();
		if (base.isOwned)
		{
			StaticSingletonInstance<UIManager>.Instance.GetElement<UI_BlueRingEffect>().Close();
		}
		else
		{
			TargetSetEffectUI(base.NetworkAvatar.connectionToClient, value: false);
		}
	}

	public override void CreateEffectHUD()
	{
		// UpdateEffect calls this on the off-to-on transition; the base HUD never shows while the
		// HP condition fails.
		if (isEnabled)
		{
			base.CreateEffectHUD();
		}
	}

	protected override void OnUpdatedLevel(int oldLevel, int newLevel)
	{
		base.OnUpdatedLevel(oldLevel, newLevel);
		// Only an active bonus is swapped here; an inactive one picks up the new level when
		// UpdateEffect next applies it.
		if (isEnabled)
		{
			NetworkAvatar.AddCustomStat(ECustomStat.AllDamageBonus, -enabledValue);
			enabledValue = damagePercentByLevel.SafeRandomAccess(CurrentLevelToIdx());
			NetworkAvatar.AddCustomStat(ECustomStat.AllDamageBonus, enabledValue);
		}
	}

	private void UpdateEffect(float h)
	{
		bool wasEnabled = isEnabled;
		// Withdrawing the previous bonus first keeps repeated HP events from stacking it.
		if (isEnabled)
		{
			NetworkAvatar.AddCustomStat(ECustomStat.AllDamageBonus, -enabledValue);
			enabledValue = 0;
			isEnabled = false;
		}
		// The threshold is inclusive: with MaxHp 200 and overHpPercent 75, hp 150 gives 0.75 and
		// enables, hp 149 gives 0.745 and disables.
		if (h / NetworkAvatar.MaxHp >= (float)overHpPercent / 100f)
		{
			isEnabled = true;
			enabledValue = damagePercentByLevel.SafeRandomAccess(CurrentLevelToIdx());
			NetworkAvatar.AddCustomStat(ECustomStat.AllDamageBonus, enabledValue);
		}
		// UI and HUD change only on a transition.
		if (wasEnabled == isEnabled)
		{
			return;
		}
		if (isEnabled)
		{
			if (base.isOwned)
			{
				StaticSingletonInstance<UIManager>.Instance.GetElement<UI_BlueRingEffect>().Open();
			}
			else
			{
				TargetSetEffectUI(base.NetworkAvatar.connectionToClient, value: true);
			}
			CreateEffectHUD();
		}
		else
		{
			if (base.isOwned)
			{
				StaticSingletonInstance<UIManager>.Instance.GetElement<UI_BlueRingEffect>().Close();
			}
			else
			{
				TargetSetEffectUI(base.NetworkAvatar.connectionToClient, value: false);
			}
			RemoveEffectHUD();
		}
	}

	/// <summary>
	/// Sends a single bool to the client behind conn, then returns the pooled writer.
	/// </summary>
	[TargetRpc]
	public void TargetSetEffectUI(NetworkConnectionToClient conn, bool value)
	{
		NetworkWriterPooled networkWriterPooled = NetworkWriterPool.Get();
		((NetworkWriter)networkWriterPooled).WriteBool(value);
		SendTargetRPCInternal((NetworkConnection)(object)conn, "System.Void Charm_IncreaseAllDamageByHP::TargetSetEffectUI(Mirror.NetworkConnectionToClient,System.Boolean)", -1059369776, (NetworkWriter)(object)networkWriterPooled, 0);
		NetworkWriterPool.Return(networkWriterPooled);
	}

	public override bool Weaved()
	{
		return true;
	}

	protected void UserCode_TargetSetEffectUI__NetworkConnectionToClient__Boolean(NetworkConnectionToClient conn, bool value)
	{
		if (value)
		{
			StaticSingletonInstance<UIManager>.Instance.GetElement<UI_BlueRingEffect>().Open();
		}
		else
		{
			StaticSingletonInstance<UIManager>.Instance.GetElement<UI_BlueRingEffect>().Close();
		}
	}

	/// <summary>
	/// On a process with no active client this only logs an error; otherwise it reads the bool and
	/// runs the UI change.
	/// </summary>
	protected static void InvokeUserCode_TargetSetEffectUI__NetworkConnectionToClient__Boolean(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError((object)"TargetRPC TargetSetEffectUI called on server.");
		}
		else
		{
			((Charm_IncreaseAllDamageByHP)(object)obj).UserCode_TargetSetEffectUI__NetworkConnectionToClient__Boolean(null, ((NetworkReader)reader).ReadBool());
		}
	}

	/// <summary>
	/// Registers the handler under the method's signature string before any call can arrive.
	/// </summary>
	static Charm_IncreaseAllDamageByHP()
	{
		RemoteProcedureCalls.RegisterRpc(typeof(Charm_IncreaseAllDamageByHP), "System.Void Charm_IncreaseAllDamageByHP::TargetSetEffectUI(Mirror.NetworkConnectionToClient,System.Boolean)", InvokeUserCode_TargetSetEffectUI__NetworkConnectionToClient__Boolean);
	}
}
