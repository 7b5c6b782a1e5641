/*
 * On the server, each swing start whose index is in targetSwing adds a stacking attack-speed bonus
 * to the owner's avatar, capped at maxAddableAttackSpeed. Update removes the whole bonus once
 * attackSpeedResetTimer reports that it has run out. Disabling removes the bonus at once and
 * unsubscribes.
 */
using System.Linq;
using UnityEngine;

public class WeaponAddonGreatsword_BasicAttackFaster : WeaponAddon
{
    public int addSpeedPerAttack = 5;
    public int maxAddableAttackSpeed = 50;
    public Timer attackSpeedResetTimer = new Timer(1.2f);
    public int[] targetSwing = { 3, 4 };

    /// <summary>
    /// Amount currently added to the avatar's AttackSpeed stat; every path subtracts this value
    /// before changing or clearing it, so it must always match what was applied.
    /// </summary>
    public int addedAttackSpeed;

    void Update()
    {
        if(isServer)
        {
            if (addedAttackSpeed > 0 && attackSpeedResetTimer.Update(Time.deltaTime))
            {
                parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.AttackSpeed, -addedAttackSpeed);
                addedAttackSpeed = 0;
            }
        }
    }

    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        parent.OnStartAttackServerside += AddAttackSpeed;

    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        parent.OnStartAttackServerside -= AddAttackSpeed;
        parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.AttackSpeed, -addedAttackSpeed);
        addedAttackSpeed = 0;
    }

    void AddAttackSpeed(int idx)
    {
        if (targetSwing.Contains(idx))
        {
            // Sets the reset timer back to zero on each qualifying swing, so Update's expiry check
            // counts from the latest one.
            attackSpeedResetTimer.SetTimer(0f);

            // The old bonus is removed and the new total re-added, so the stat moves only by the
            // difference; with the defaults, the eleventh qualifying swing goes from 50 to 55, is
            // clamped back to 50, and leaves the stat where it was.
            parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.AttackSpeed, -addedAttackSpeed);
            this.addedAttackSpeed += addSpeedPerAttack;
            if (addedAttackSpeed > maxAddableAttackSpeed)
            {
                addedAttackSpeed = maxAddableAttackSpeed;
            }
            parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.AttackSpeed, addedAttackSpeed);
        }
    }
}
