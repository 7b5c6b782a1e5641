/*
 * Gives the owner one point of the EXECUTION stat while the effect is enabled and removes it on
 * disable, so copies stack.
 */
using UnityEngine;
using FMODUnity;
using XNode;
using Mirror;

public class Charm_ScytheOfBerut : Charm_StatusInstance
{
    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();

        NetworkAvatar.AddCustomStat(ECustomStat.EXECUTION, 1);
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();

        NetworkAvatar.AddCustomStat(ECustomStat.EXECUTION, -1);
    }
}
