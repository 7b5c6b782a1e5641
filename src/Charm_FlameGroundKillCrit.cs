/*
 * Gives the owning avatar a Critical custom stat worth 100 per kill made with elemental-effect
 * damage, capped by a per-level kill limit, and shows an effect HUD entry for it. Enabling
 * subscribes to the avatar's kill event and applies the bonus from the synced kill count. Each
 * qualifying kill first removes the old bonus, then increments the count, recomputes the bonus and
 * adds it back, so the avatar's stat holds only the current addedCritical from this charm.
 * Disabling unsubscribes, removes the bonus and the HUD entry, and zeroes addedCritical but keeps
 * killCount. Both counters are Mirror SyncVars and are written through the Network* setters so
 * their dirty bits get set.
 */
using System.Runtime.InteropServices;
using Mirror;
using UnityEngine;

public class Charm_FlameGroundKillCrit : Charm_Basic
{
	/// <summary>
	/// Cleared nowhere in this class, so kills gathered before a disable still count when the
	/// effect is enabled again.
	/// </summary>
	[SyncVar]
	public int killCount;

	/// <summary>
	/// Holds what this charm has added to Critical, so the same amount can be subtracted before
	/// each recompute or on disable.
	/// </summary>
	[SyncVar]
	public int addedCritical;

	[Header("Crit HUD")]
	public UI_EffectHUD_Basic critHUDPrefab;

	public string critHUD_ID;

	/// <summary>
	/// Caps the kills that count, not the stat itself: at level index 1 with 14 kills, min(14, 10)
	/// * 100 = 1000 Critical is added.
	/// </summary>
	public int[] critLimitByLevel = new int[3] { 5, 10, 25 };

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		// With showAllLevel this gives a range such as "+5→25", where only the first value gets a
		// sign; otherwise a single value such as "+10".
		string limitText = (showAllLevel ? (critLimitByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + critLimitByLevel.SafeRandomAccess(maxLevel).ToString()) : critLimitByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#"));
		return new Loc.KeywordValue[1]
		{
			new Loc.KeywordValue("LIMIT", limitText + "%", Charm_Basic.GetPositiveColor(virtualLevelOffset))
		};
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		Debug.Log((object)"Enabled");
		NetworkAvatar.OnKillUnit += HandleKillUnit;
		// Built from the kept kill count, so re-enabling restores the bonus already earned.
		NetworkaddedCritical = Mathf.Min(killCount, critLimitByLevel.SafeRandomAccess(CurrentLevelToIdx())) * 100;
		NetworkAvatar.AddCustomStat(ECustomStat.Critical, addedCritical);
		// The HUD is created only when there is a bonus, and it displays the level cap rather than
		// the current bonus.
		if (addedCritical > 0 && critHUD_ID != null)
		{
			NetworkAvatar.CreateEffectHUD(critHUD_ID, GetCharmHUDID() + "_Crit");
			NetworkAvatar.SetEffectHUDValue(GetCharmHUDID() + "_Crit", critLimitByLevel.SafeRandomAccess(CurrentLevelToIdx()).ToString());
		}
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		Debug.Log((object)"Disabled");
		NetworkAvatar.OnKillUnit -= HandleKillUnit;
		// Takes away exactly the amount added earlier, before addedCritical is zeroed.
		NetworkAvatar.AddCustomStat(ECustomStat.Critical, -addedCritical);
		NetworkaddedCritical = 0;
		NetworkAvatar.DestroyEffectHUD(GetCharmHUDID() + "_Crit");
	}

	private void HandleKillUnit(UnitAvatar target, DamageInstance damage)
	{
		// Only kills by elemental-effect damage count, and none while the owner is dead.
		if (!NetworkAvatar.IsDead && damage.damageType == EDamageType.ElementalEffectDamage)
		{
			Debug.Log((object)"먹구름 & 불길 둘 다");
			// Removing before re-adding keeps the stat from piling up: with 3 kills, 300 is
			// removed, the count becomes 4 and 400 is added, a net +100. At the cap the removal
			// and addition cancel out.
			NetworkAvatar.AddCustomStat(ECustomStat.Critical, -addedCritical);
			NetworkkillCount = killCount + 1;
			NetworkaddedCritical = Mathf.Min(killCount, critLimitByLevel.SafeRandomAccess(CurrentLevelToIdx())) * 100;
			NetworkAvatar.AddCustomStat(ECustomStat.Critical, addedCritical);
			if (addedCritical > 0)
			{
				string effectHudKey = GetCharmHUDID() + "_Crit";
				NetworkAvatar.CreateEffectHUD(critHUD_ID, effectHudKey);
				NetworkAvatar.SetEffectHUDValue(effectHudKey, critLimitByLevel.SafeRandomAccess(CurrentLevelToIdx()).ToString());
				// Flashes the HUD entry on every qualifying kill, including kills made after the
				// cap is reached.
				NetworkAvatar.SetEffectHUDFlash(effectHudKey);
			}
		}
	}

    #region Mirror Weaved

    public override bool Weaved()
    {
        return true;
    }

    public int NetworkkillCount
    {
        get
        {
            return killCount;
        }
        [param: In]
        set
        {
            // Bit 512 (0x200) marks killCount as dirty and must match the mask checked in
            // DeserializeSyncVars.
            GeneratedSyncVarSetter(value, ref killCount, 512uL, null);
        }
    }

    public int NetworkaddedCritical
    {
        get
        {
            return addedCritical;
        }
        [param: In]
        set
        {
            // Bit 1024 (0x400) marks addedCritical as dirty.
            GeneratedSyncVarSetter(value, ref addedCritical, 1024uL, null);
        }
    }

    public override void SerializeSyncVars(NetworkWriter writer, bool forceAll)
    {
        base.SerializeSyncVars(writer, forceAll);
        // A full sync writes both values without a mask, in the same order the initial-state read
        // expects.
        if (forceAll)
        {
            writer.WriteVarInt(killCount);
            writer.WriteVarInt(addedCritical);
            return;
        }
        // A delta sync writes the dirty mask first, then only the flagged values, in field order.
        writer.WriteVarULong(base.syncVarDirtyBits);
        if ((base.syncVarDirtyBits & 512uL) != 0uL)
        {
            writer.WriteVarInt(killCount);
        }
        if ((base.syncVarDirtyBits & 1024uL) != 0uL)
        {
            writer.WriteVarInt(addedCritical);
        }
    }

    public override void DeserializeSyncVars(NetworkReader reader, bool initialState)
    {
        base.DeserializeSyncVars(reader, initialState);
        if (initialState)
        {
            GeneratedSyncVarDeserialize(ref killCount, null, reader.ReadVarInt());
            GeneratedSyncVarDeserialize(ref addedCritical, null, reader.ReadVarInt());
            return;
        }
        // The mask read here must be tested in the same order Serialize wrote the values, or later
        // fields would be misread.
        long num = (long)reader.ReadVarULong();
        if ((num & 0x200L) != 0L)
        {
            GeneratedSyncVarDeserialize(ref killCount, null, reader.ReadVarInt());
        }
        if ((num & 0x400L) != 0L)
        {
            GeneratedSyncVarDeserialize(ref addedCritical, null, reader.ReadVarInt());
        }
    }


    #endregion
}
