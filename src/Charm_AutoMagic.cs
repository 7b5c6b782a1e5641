/*
 * While enabled, keeps one networked caster object that fires on an interval taken from the
 * charm's level. The caster is linked to the charm in the inventory slot at the same X and Y plus
 * one. That link holds only when the neighbour is an enabled Charm_Magic whose magic is a bolt
 * skill; otherwise the caster gets null. The same neighbour check drives the connection hint and
 * the sub-icon. UpdateMagic reruns the check whenever charm effects are refreshed.
 */
using Mirror;
using Steamworks;
using UnityEngine;

public class Charm_AutoMagic : Charm_Basic
{
	public float[] cooldownByLevel = new float[4] { 5f, 4f, 3f, 1.5f };

	public GameObject casterPrefab;

	private AutoMagicCaster casterObject;

	public Sprite magicCharmIconSprite;

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string s;
		if (!showAllLevel)
		{
			int idx = LevelToIdx(level);
			s = cooldownByLevel.SafeRandomAccess(idx).ToString();
		}
		else
		{
			s = cooldownByLevel.SafeRandomAccess(0).ToString() + "→" + cooldownByLevel.SafeRandomAccess(maxLevel);
		}
		return new Loc.KeywordValue[1]
		{
			new Loc.KeywordValue("COOLDOWN", s, GetPositiveColor(virtualLevelOffset))
		};
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		GameObject gameObject = Object.Instantiate(casterPrefab, base.transform.position, Quaternion.identity);
		casterObject = gameObject.GetComponent<AutoMagicCaster>();
		// Interval and linked magic are set before NetworkServer.Spawn, so the object is already
		// configured when it is spawned.
		casterObject.castIntervalTimer.time = cooldownByLevel.SafeRandomAccess(CurrentLevelToIdx());
		UpdateMagic();
		NetworkServer.Spawn(gameObject);
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		if ((bool)casterObject)
		{
			NetworkServer.Destroy(casterObject.gameObject);
			// Clearing the field makes UpdateMagic and OnUpdatedLevel skip the caster until the
			// charm is enabled again.
			casterObject = null;
		}
	}

	public override void OnCharmEffectRefreshed()
	{
		base.OnCharmEffectRefreshed();
		UpdateMagic();
	}

	protected override void OnUpdatedLevel(int oldLevel, int newLevel)
	{
		base.OnUpdatedLevel(oldLevel, newLevel);
		if ((bool)casterObject)
		{
			int idx = LevelToIdx(newLevel);
			// Only the interval follows a level change. A caster created later reads the current
			// level when the effect is enabled.
			casterObject.castIntervalTimer.time = cooldownByLevel.SafeRandomAccess(idx);
		}
	}

	private void UpdateMagic()
	{
		if (!casterObject)
		{
			return;
		}
		ItemPosition pos = new ItemPosition(Item.XIdx, (sbyte)(Item.YIdx + 1));
		NewItemOwnInstance newItemOwnInstance = NetworkAvatar.Inventory.FindItem(pos);
		Charm_Magic charm_Magic = null;
		if (newItemOwnInstance != null && (bool)newItemOwnInstance.Charm && newItemOwnInstance.Charm.IsEffectEnabled)
		{
			Charm_Magic charm_Magic2 = newItemOwnInstance.Charm as Charm_Magic;
			if (charm_Magic2 != null && charm_Magic2.ContainedMagic.magicPrefab.GetComponent<ActiveSkill>() is ActiveSkill_Bolt)
			{
				charm_Magic = charm_Magic2;
			}
		}
		// Passes null when no bolt charm qualifies, so the caster gets no magic.
		casterObject.Initialize(NetworkAvatar, charm_Magic);
		Inventory.UpdatePing(Item.Position);
	}

	public override CharmConnectionData[] GetConnectedCharmPositions()
	{
		// Returns null, meaning no hint, when the charm is disabled or a qualifying bolt charm
		// already sits in the linked slot. Otherwise it marks that slot with the magic charm icon.
		if (!IsEffectEnabled)
		{
			return null;
		}
		ItemPosition pos = new ItemPosition(Item.XIdx, (sbyte)(Item.YIdx + 1));
		NewItemOwnInstance newItemOwnInstance = NetworkAvatar.Inventory.FindItem(pos);
		if (newItemOwnInstance != null && (bool)newItemOwnInstance.Charm && newItemOwnInstance.Charm.IsEffectEnabled)
		{
			Charm_Magic charm_Magic = newItemOwnInstance.Charm as Charm_Magic;
			if (charm_Magic != null && charm_Magic.ContainedMagic.magicPrefab.GetComponent<ActiveSkill>() is ActiveSkill_Bolt)
			{
				return null;
			}
		}
		return new CharmConnectionData[1]
		{
			new CharmConnectionData(magicCharmIconSprite, new Vector2Int(Item.XIdx, Item.YIdx + 1))
		};
	}

	public override int GetSubIconCount()
	{
		return 1;
	}

	public override Sprite GetSubIconImage(ItemPosition pos, bool isInstance, int idx)
	{
		// Only instances with an avatar show the linked bolt's icon; non-instance views get null.
		if (!isInstance)
		{
			return null;
		}
		if (!NetworkAvatar)
		{
			return null;
		}
		NewItemOwnInstance newItemOwnInstance = NetworkAvatar.Inventory.FindItem(new ItemPosition(pos.x, (sbyte)(pos.y + 1)));
		if (newItemOwnInstance != null && (bool)newItemOwnInstance.Charm && newItemOwnInstance.Charm.IsEffectEnabled)
		{
			Charm_Magic charm_Magic = newItemOwnInstance.Charm as Charm_Magic;
			if (charm_Magic != null && charm_Magic.ContainedMagic.magicPrefab.GetComponent<ActiveSkill>() is ActiveSkill_Bolt)
			{
				return charm_Magic.ContainedMagic.icon;
			}
		}
		return null;
	}

	public override Vector2 GetSubIconImageOffset(int index)
	{
		// Uses the same fixed offset for every index, since GetSubIconCount reports a single
		// sub-icon.
		return new Vector2(4f, -4f);
	}
}
