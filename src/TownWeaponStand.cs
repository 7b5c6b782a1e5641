/*
 * An interactable stand that gives the interacting actor its weapon. Equip is skipped while the
 * actor is mid-attack. Otherwise it equips the weapon, spawns the effect, and records the weapon
 * as the network default. For the locally observed player it also saves the choice as the starting
 * weapon, then plays the sound. Subclasses override Equip to add behavior after or around this
 * sequence.
 */
using FMODUnity;
using UnityEngine;

public class TownWeaponStand : Interactable
{
	public WeaponEntity weapon;
	public GameObject equipFxPrefab;
	public StudioEventEmitter equipSoundEvent;

	public override void Interactive(GameObject actor)
	{
		base.Interactive(actor);
		Equip(actor);
	}

	protected virtual void Equip(GameObject actor)
	{
		// check attack
		ItemController controller = actor.GetComponent<ItemController>();
		// Actors without an ItemController are not blocked here.
		if (controller && controller.IsAttacking)
			return;

		// equip weapon
		actor.GetComponent<WeaponControllerSimple>().EquipWeapon(true, weapon.id);

		// equip fx
		if (equipFxPrefab)
		{
			SpriteFx spriteFx = SpriteFx.Pool.Spawn(equipFxPrefab, transform.position);
			spriteFx.SetBodyYPos(TopdownActor.CenterYPos);
		}

		// set default weapon
		if (actor.TryGetComponent(out PlayerLocalDataStorage dataStorage))
			dataStorage.NetworkdefaultWeapon = weapon.id;

		// save weapon data
		if (actor.gameObject == GameCamera.Instance.Observer.gameObject)
		{
			SaveManager.Current.SetInt("StartingWeaponID", weapon.id);
			SaveManager.Save(true);
		}

		// play sound
		if (equipSoundEvent)
			equipSoundEvent.Play();
	}
}
