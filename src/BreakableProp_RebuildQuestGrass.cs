/*
 * Implements a breakable prop that takes damage only from a unit holding one specific weapon, and
 * sets a named switch on clients once it breaks. On the server its maximum health is scaled by a
 * random factor and its break event is subscribed, then unsubscribed when the server stops.
 */
using UnityEngine;
using Mirror;
using System.Collections.Generic;

public class BreakableProp_RebuildQuestGrass : BreakableProp
{
    [Header("Switch")]
    public string rebuildSwitchName= "RebuildDone";
    [Header("Rebuild Quest Grass")]
    public WeaponEntity targetWeapon;
    public GameObject fxPrefab;

    [Header("Hit Fragment")]
    public List<Unit_LibraryLivingStatue_Fragment> hitFxFragments = new List<Unit_LibraryLivingStatue_Fragment>();

    public override void OnStartServer()
    {
        base.OnStartServer();

        OnBreak += BreakableProp_DamagedPlayerHouse_OnBreak;
        // Health and maximum health both become the original maximum times 1 to 1.5, so a maximum
        // of 10 becomes a value between 10 and 15.
        hp = MaxHP = MaxHP * UnityEngine.Random.Range(1f, 1.5f);
    }

    public override void OnStopServer()
    {
        base.OnStopServer();

        OnBreak -= BreakableProp_DamagedPlayerHouse_OnBreak;
    }

    protected override void Start()
    {
        base.Start();

        destroyTimer.SetTimer(0.75f);
    }

    private void BreakableProp_DamagedPlayerHouse_OnBreak(BreakableProp obj)
    {
        RpcBreakEffect();
    }

    [ClientRpc]
    private void RpcBreakEffect()
    {
        // Runs on every client, so each one sets the switch locally.
        SwitchManager.SetSwitch(rebuildSwitchName, true);
    }

    public override EApplyDamageResult ApplyDamage(DamageInstance instance)
    {
        if (!isServer || IsBroken) return EApplyDamageResult.Fail_Absolute;
        if (instance.origin == null) return EApplyDamageResult.Fail_Absolute;

        // Only units whose WeaponControllerSimple holds a weapon with targetWeapon's id get past
        // this check; any other origin fails outright.
        if (instance.origin is UnitAvatar actor)
        {
            var wc = actor.GetComponent<WeaponControllerSimple>();
            if (wc == null || wc.currentWeapon == null || wc.currentWeapon.entityId != targetWeapon.id)
                return EApplyDamageResult.Fail_Absolute;
        }
        else
            return EApplyDamageResult.Fail_Absolute;
        var res = base.ApplyDamage(instance);
        if (res == EApplyDamageResult.Success)
        {
            RpcCreateBuildFx(instance.damagePoint);
        }
        return res;
    }

    [ClientRpc]
    private void RpcCreateBuildFx(Vector3 point)
    {
        // Spawns one randomly chosen fragment within one unit of the hit point and activates it.
        var fragment = Instantiate(hitFxFragments.SafeRandomAccess(Random.Range(0, hitFxFragments.Count), ArrayExtensions.ERandomAccessType.Clamp), point + (Vector3)(Random.insideUnitCircle * 1f), Quaternion.identity);
        fragment.gameObject.SetActive(true);
    }
}
