/*
 * Calls SetWeapon on each weapon-aware child before SetAvatar. The order matters because SetAvatar
 * recomputes the value immediately, so the child must already know the weapon.
 */
using UnityEngine;

public class UI_StatsWeaponCategory : MonoBehaviour {
    public EWeaponType relatedWeapon;
    public UI_StatusTooltipOpener[] childs = new UI_StatusTooltipOpener[0];

    public void UpdateStats(AvatarStatsHooker hooker, WeaponControllerSimple weaponController) {
        foreach (var child in childs) {
            if (child is IWeaponBasedStatus statusOpener) {
                statusOpener.SetWeapon(weaponController);
            }

            child.SetAvatar(hooker);
        }
    }
}
