/*
 * A weapon stand that, after the normal equip, checks whether a weapon-related charm is stored in
 * the saved dimension pocket. If it finds one, it shows a system message box.
 */
using UnityEngine;

public class TownWeaponStand_RandomWeapon : TownWeaponStand
{
	public LocalizedString randomWeaponSelectMessage = new LocalizedString("UI_SystemMessage_RandomWeaponSelect");

	protected override void Equip(GameObject actor)
	{
		base.Equip(actor);

		bool weaponRelatedCharmEquipped = false;
		int count = SaveManager.Current.GetInt("DimensionPocketCount", 0);
		// Walks the saved slot count. Slots storing -1 or an unknown item id are skipped. The
		// first charm whose prefab has a Charm_Basic marked weapon-related ends the scan.
		for (int i = 0; i < count; i++)
		{
			int entityId = SaveManager.Current.GetInt($"DimensionPocket{i}_EntityID", -1);
			if (entityId >= 0)
			{
				var entity = ItemDatabase.FindItemById(entityId);
				if (entity != null && entity.type == EItemType.Charm && entity.resourcePrefab)
				{
					var charmPrefab = entity.resourcePrefab;
					if (charmPrefab.TryGetComponent<Charm_Basic>(out var c) && c.isWeaponRelatedCharm)
					{
						weaponRelatedCharmEquipped = true;
						break;
					}
				}
			}
		}

		// The message shows at most once per equip, however many such charms are stored.
		if (weaponRelatedCharmEquipped)
			UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYes(randomWeaponSelectMessage.ToString());
	}
}
