/*
 * Holds the localized name and description for a weapon's unique effect.
 */
using UnityEngine;

public class WeaponUniqueEffectInformation
{
	public LocalizedString name = new LocalizedString("WeaponUniqueEffect_???_Name");
	public LocalizedString description = new LocalizedString("WeaponUniqueEffect_???_Description");
}
