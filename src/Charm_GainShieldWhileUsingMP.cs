/*
 * Converts spent mana into a temporary shield. Server-side MP use adds to a counter, and each
 * update that finds the counter at or past the threshold adds a level-scaled shield, restarts a
 * timer set to shieldTime and takes the threshold off the counter. A later update removes the
 * shield once that timer runs out. Disabling the effect detaches the MP handler and removes the
 * shield at once.
 */
using FMODUnity;
using UnityEngine;

public class Charm_GainShieldWhileUsingMP : Charm_Basic
{
	public float shieldTime = 20f;

	public int mpThreshold = 50;

	public int[] shieldsByLevel = new int[4] { 5, 10, 15, 20 };

	public string shieldId = "SHIELD_MAGICLETTER";

	private Timer shieldTimer = new Timer(3f);

	private int mpCounter;

	private bool shieldAdded;

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string value;
		if (!showAllLevel)
		{
			value = shieldsByLevel.SafeRandomAccess(LevelToIdx(level)).ToString();
		}
		else
		{
			value = shieldsByLevel.SafeRandomAccess(0).ToString() + "→" + shieldsByLevel.SafeRandomAccess(maxLevel).ToString();
		}
		return new Loc.KeywordValue[2]
		{
			new Loc.KeywordValue("VALUE", value, GetPositiveColor(virtualLevelOffset)),
			new Loc.KeywordValue("TIME", shieldTime.ToString("#.#"))
		};
	}

	protected override void OnUpdate()
	{
		base.OnUpdate();
		// Expiry is checked before a new grant, so a shield granted this frame is not removed in
		// the same update. For example, 120 MP used at once with a threshold of 50 grants on two
		// consecutive frames and leaves 20.
		if (shieldAdded && shieldTimer.Update(Time.deltaTime))
		{
			NetworkAvatar.RemoveShield(shieldId);
			shieldAdded = false;
		}
		if (mpCounter >= mpThreshold)
		{
			shieldAdded = true;
			shieldTimer.SetTimer();
			shieldTimer.time = shieldTime;
			mpCounter -= mpThreshold;
			NetworkAvatar.AddShield(shieldsByLevel.SafeRandomAccess(CurrentLevelToIdx()), shieldId);
			NetworkAvatar.SetEffectHUDValue(GetCharmHUDID(), $"{mpCounter}/{mpThreshold}");
			NetworkAvatar.SetEffectHUDFlash(GetCharmHUDID());
		}
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		NetworkAvatar.SetEffectHUDValue(GetCharmHUDID(), $"{mpCounter}/{mpThreshold}");
		NetworkAvatar.OnMpUsedServerside += HandleMPUsing;
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		NetworkAvatar.OnMpUsedServerside -= HandleMPUsing;
		NetworkAvatar.RemoveShield(shieldId);
	}

	private void HandleMPUsing(int usedMp)
	{
		if (NetworkAvatar.IsDead || !NetworkAvatar.IsInBattle || usedMp <= 0)
		{
			return;
		}
		mpCounter += usedMp;
		NetworkAvatar.SetEffectHUDValue(GetCharmHUDID(), $"{mpCounter}/{mpThreshold}");
	}
}
