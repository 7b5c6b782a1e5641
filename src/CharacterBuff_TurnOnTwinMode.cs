/*
 * Switches the target's equipped switching greatsword into twin mode while the buff's status is
 * applied, and back when it is removed. The server sets the synced twinModeActive flag and sends
 * an RPC to every client. A client that spawns the buff later relies on that flag in OnStartClient
 * instead. Activation caches the greatsword it found, so deactivation acts on that same instance
 * before both cached references are cleared.
 */
using Mirror;
using UnityEngine;

public class CharacterBuff_TurnOnTwinMode : CharacterBuff
{
    public override string ID => "GREATSWORD_TURN_ON_TWINMODE";
    
    private WeaponController weaponController;

    [SyncVar]
    private bool twinModeActive;
    
    protected override void ApplyStatusInner()
    {
        base.ApplyStatusInner();
        Debug.Log("RPC APPLY STATUSINNER");
        twinModeActive = true;
        RpcActivateTwinWeapon();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // A client that spawns the buff after it was applied missed the RPC.
        if (twinModeActive && NetworkTarget != null)
            ActivateTwinWeapon();
    }

    protected override void RemoveStatusInner()
    {
        base.RemoveStatusInner();
        Debug.Log("RPC REMOVE STATUSINNER");
        twinModeActive = false;
        RpcDeactivateTwinWeapon();
    }

    private Weapon_GreatSword_Switching greatSword;

    [ClientRpc]
    private void RpcActivateTwinWeapon()
    {
        Debug.Log("Twin Mode Start");
        ActivateTwinWeapon();
    }

    private void ActivateTwinWeapon()
    {
        weaponController = NetworkTarget.GetComponent<WeaponController>();

        if (weaponController != null)
        {
            // Any weapon other than the switching greatsword leaves the cache empty, so the later
            // deactivation RPC changes nothing.
            Weapon_GreatSword_Switching greatSword = weaponController.GetWeapon() as Weapon_GreatSword_Switching;
            if (greatSword != null)
            {
                this.greatSword = greatSword;
                this.greatSword.ActivateTwinWeapon();
            }
        }
    }

    [ClientRpc]
    private void RpcDeactivateTwinWeapon()
    {
        Debug.Log("Twin Mode End");
        
        if (this.greatSword != null)
        {
            this.greatSword.DeactivateTwinWeapon();
        }
        
        // ⭐ 상태 초기화 (중요!)
        this.weaponController = null;
        this.greatSword = null;
    }
}
