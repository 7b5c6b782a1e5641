/*
 * Spawns a networked C4 bomb on the struck unit whenever the owner lands a dash or basic attack.
 * Both hooks call one helper. It drops dead or non-unit victims and counts the owner's unexploded
 * bombs already on that target through the shared static list of active bombs. Only if that count
 * is under the configured cap does it instantiate, initialize and spawn the bomb.
 */
using Mirror;
using UnityEngine;

public class WeaponAddonCommon_C4Bomb : WeaponAddon
{
    public GameObject c4BombPrefab;

    public override void OnDashAttacked(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        CreateC4Bomb(victim);
    }

    public override void OnBasicAttacked(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        CreateC4Bomb(victim);
    }

    private void CreateC4Bomb(CombatBehaviour victim)
    {
        // The Unity bool check also rejects a victim whose object has already been destroyed.
        if (!victim)
            return;

        var target = victim as UnitAvatar;
        if (target == null || target.IsDead)
            return;

        var owner = parent.Networkowner.unitAvatar;

        // 대상당 폭탄 개수 제한 체크
        var maxCountPerTarget = KeywordDatabase.GetConstValue("crossbowC4BombMaxCountPerTarget", true);
        // A cap of zero or less turns the limit off. With a cap of 3 and two live bombs from this
        // owner on the target, a third spawns and a fourth is refused.
        if (maxCountPerTarget > 0)
        {
            var countOnTarget = 0;
            for (var i = 0; i < C4Bomb.activeC4Bombs.Count; i++)
            {
                var existingBomb = C4Bomb.activeC4Bombs[i];
                if (existingBomb && !existingBomb.IsExploded &&
                    existingBomb.Networktarget == target &&
                    existingBomb.Networkowner == owner)
                    countOnTarget++;
            }

            if (countOnTarget >= maxCountPerTarget)
                return;
        }

        var bombObj = Instantiate(c4BombPrefab, target.transform.position, Quaternion.identity);
        var bomb = bombObj.GetComponent<C4Bomb>();
        // Initialize runs before NetworkServer.Spawn, so target and owner are already set when the
        // object is spawned.
        bomb.Initialize(target, owner);
        NetworkServer.Spawn(bombObj);
    }
}
