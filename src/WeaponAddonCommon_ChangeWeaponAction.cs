/*
 * While enabled, replaces the owner's named weapon action with one driven by this addon, passing
 * the parameter string along, and restores it on disable. Fire data requests get the single
 * configured fireData whatever action name or parameter is asked for.
 */
using Mirror;
using UnityEngine;

public class WeaponAddonCommon_ChangeWeaponAction : WeaponAddonCommon_StatusUnsafe
{
    public string changeWeaponActionName = "FURY";

    public string newActionParameter = "MP=ALL,TEST=123";

    public NewWeaponFireData fireData;

    public string animationIntParamName = "";

    public int animationIntParamValue;

    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        parent.ChangeWeaponActionFromServer(changeWeaponActionName, this, newActionParameter);
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        parent.ResetWeaponActionFromServer(changeWeaponActionName);
    }

    public override NewWeaponFireData GetFireData(string actionName, int param)
    {
        return fireData;
    }

    public override void SetAnimationParam()
    {
        // An empty parameter name skips the animator write entirely.
        if (!string.IsNullOrEmpty(animationIntParamName))
            parent.Networkowner.SetAnimationInt(AnimHashContainer.Instance.GetHash(animationIntParamName), animationIntParamValue);
    }
}
