/*
 * Does the same action swap as the single-action addon, but for a list. Every entry is swapped on
 * enable and reset on disable, and each entry carries its own array of fire data, chosen by index.
 */
using Mirror;

public class WeaponAddonCommon_ChangeWeaponAction_More : WeaponAddonCommon_StatusUnsafe
{
    [System.Serializable]
    public class ChangeWeaponActionInfo
    {
        public string changeWeaponActionName = "FURY";

        public string newActionParameter = "MP=ALL,TEST=123";

        public NewWeaponFireData[] fireDatas;
    }
    public ChangeWeaponActionInfo[] changeWeaponActionInfos = new ChangeWeaponActionInfo[0];

    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        foreach (var changeWeaponActionInfo in changeWeaponActionInfos)
        {
            parent.ChangeWeaponActionFromServer(changeWeaponActionInfo.changeWeaponActionName, this, changeWeaponActionInfo.newActionParameter);
        }
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        foreach (var changeWeaponActionInfo in changeWeaponActionInfos)
        {
            parent.ResetWeaponActionFromServer(changeWeaponActionInfo.changeWeaponActionName);
        }
    }

    public override NewWeaponFireData GetFireData(string actionName, int param)
    {
        foreach (var changeWeaponActionInfo in changeWeaponActionInfos)
        {
            // The first entry whose name matches wins, so a duplicate name never reaches later
            // entries. param must be a valid index: FURY with param 1 returns that entry's second
            // fire data. No match returns null.
            if (changeWeaponActionInfo.changeWeaponActionName == actionName)
                return changeWeaponActionInfo.fireDatas[param];
        }
        return null;
    }
}
