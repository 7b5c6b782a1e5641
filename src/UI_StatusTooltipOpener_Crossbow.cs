/*
 * Turns crossbow stat hooks into final figures by combining the hooker's extra value with the
 * equipped crossbow's defaults. SetWeapon caches the crossbow, or null when another weapon is
 * equipped; the weapon category calls it before SetAvatar. Without a crossbow the raw hooked text
 * is shown unchanged.
 */
using static Loc;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class UI_StatusTooltipOpener_Crossbow : UI_StatusTooltipOpener, IWeaponBasedStatus {
    private WeaponSimple_Crossbow crossbow;

    public void SetWeapon(WeaponControllerSimple weaponController) {
        crossbow = weaponController.currentWeapon as WeaponSimple_Crossbow;
    }

    protected override string GetStatValue(out AvatarStatsHooker.EStatValueSign sign, out bool hasStat) {
        var text = base.GetStatValue(out sign, out hasStat);
        // Forced true, so crossbow stats always count as present.
        hasStat = true;
        if (crossbow == null) {
            return text;
        }

        switch (statHookID) {
            case "CROSSBOWAMMO":
                // Default capacity plus the parsed extra: a default of 6 with "2" gives "8".
                // Unparseable text falls through and returns the raw text.
                int defaultMagazineCapacity = crossbow.defaultMagazineCapacity;
                if (int.TryParse(text, out var extraMagazineCapacity)) {
                    return (defaultMagazineCapacity + extraMagazineCapacity).ToString();
                }
                break;
            case "CROSSBOWRELOADSPEED":
                return text;
            case "CROSSBOWFIRESPEED":
                // "%" is stripped and the percent p parsed, then rate = fireTime / (p/100) and
                // 1/rate is shown. With fireTime 0.5 and "125%", rate is 0.4 and the result is
                // "2.5".
                float fireTime = crossbow.fireIntervalTimer.time;
                text = text.Replace("%", "");
                if (!int.TryParse(text, out var extraSpeedValue)) {
                    break;
                }
                float rate = fireTime / (extraSpeedValue / 100f);
                return (1f / rate).ToString("#.#");
            case "CROSSBOWADDITIONALMAGAZINE":
                // Default magazine count plus the parsed extra count.
                int defaultAdditionalMagazine = crossbow.defaultMagazineCount;
                if (!int.TryParse(text, out int tmp)) {
                    break;
                }
                return (defaultAdditionalMagazine + tmp).ToString();
        }

        return text;
    }

    protected override KeywordValue[] GetKeywords() {
        AvatarStatsHooker.EStatValueSign sign;
        bool hasStat;
        if (statHookID == "CROSSBOWFIRESPEED") {
            return new[] {
                new KeywordValue("ATTACK_SPEED", hooker.HookStat("ATTACK_SPEED", out sign, out hasStat))
            };
        }
        else if (statHookID == "CROSSBOWRELOADSPEED") {
            // Reload time is divided by the parsed percent: 2 with "80%" gives "2.5(s)". With no
            // crossbow or unparseable text, null is returned.
            string text = hooker.HookStat(statHookID, out sign, out hasStat);

            if (crossbow != null) {
                float reloadTime = crossbow.reloadTime;
                text = text.Replace("%", "");
                if (int.TryParse(text, out var extraSpeedValue)) {
                    float finalSpeed = reloadTime / (extraSpeedValue / 100f);
                    return new[] {
                        new KeywordValue("TIME", $"{finalSpeed.ToString("#.#")}(s)")
                    };
                }
            }
            return null;
        }

        // Every other ID uses the shared stat mappings.
        return base.GetKeywords();
    }
}
