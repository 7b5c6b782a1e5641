/*
 * Acts as a one-time revive. When server-side damage leaves the owner at or below zero hp, it
 * broadcasts the event through the dungeon manager if one exists, resets hp, calls HealPercent
 * with healPercent and starts revive invulnerability, then consumes itself from the inventory.
 */
using UnityEngine;

public class Charm_Chintamani: Charm_Basic
{
    public int healPercent = 50;

    public int addLevel = 3;

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        return new Loc.KeywordValue[2]
        {
            new Loc.KeywordValue("PERCENT", healPercent + "%", GetPositiveColor(virtualLevelOffset)),
            new Loc.KeywordValue("LV", addLevel.ToString("+0;-#"), GetPositiveColor(virtualLevelOffset))
        };
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        NetworkAvatar.OnDamagedServerside += Avatar_OnDamagedServerside;
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        NetworkAvatar.OnDamagedServerside -= Avatar_OnDamagedServerside;
    }

    private void Avatar_OnDamagedServerside(DamageInstance damage)
    {
        if (NetworkAvatar.hp <= 0f)
        {
            if ((bool)DungeonManager.Instance)
            {
                DungeonManager.Instance.RpcBroadcastChintamani(NetworkAvatar);
            }

            // Setting hp to exactly zero first means the heal starts from a known value even if
            // the damage pushed hp negative.
            NetworkAvatar.Networkhp = 0f;
            NetworkAvatar.HealPercent(healPercent);
            NetworkAvatar.StartReviveInvulnerable();
            // The permission is held until the method returns and covers both inventory changes;
            // the temporary level is added at the charm's own grid position before the charm is
            // removed from it.
            using var permission = new GridInventory.Permission(Inventory);
            Inventory.AddDungeonTempLevel(new ItemPosition(xIdx, yIdx), addLevel);
            Inventory.ForceRemoveItem(xIdx, yIdx);
        }
    }
}
