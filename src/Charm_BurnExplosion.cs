/*
 * Deals fire damage in a circle around any unit its owner kills, but only when the dead unit
 * carries a BURN debuff applied by that same owner. Enabling the effect subscribes CreateExplosion
 * to the owner's kill event and disabling unsubscribes it, so explosions happen only while the
 * effect is active. CreateExplosion gathers the colliders within explodeRadius and builds a
 * separate fire damage instance for each one that has a combat behaviour. It then calls the client
 * RPC that spawns the explosion effect at the dead unit's position. The collider buffer is static,
 * so every instance of this charm shares it.
 */
using Mirror;
using UnityEngine;

public class Charm_BurnExplosion: Charm_Basic, IAttackableCharm
{
    /// <summary>
    /// Flat damage for each level index; BuildKeywords and GetDamage both read it through
    /// SafeRandomAccess.
    /// </summary>
    public int[] damageByLevel = new int[6]{10, 13, 16, 19, 22, 25};

    public GameObject explosionFxPrefab;

    public float explodeRadius = 1f;

    public string damageId = "Charm_BurnExplosion";

    /// <summary>
    /// Shared by all instances and reused for every explosion, so no array is allocated per kill.
    /// </summary>
    private static Collider2D[] allocatedHits = new Collider2D[20];

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string value;
        if (!showAllLevel)
        {
            value = damageByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
        }
        else
        {
            // All-level view: the first entry with a sign, an arrow, then the entry at index
            // maxLevel without the sign format, e.g. "+10→25" when maxLevel is 5.
            value = damageByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + damageByLevel.SafeRandomAccess(maxLevel);
        }

        return new Loc.KeywordValue[1]
        {
            new Loc.KeywordValue("DAMAGE", value, GetPositiveColor(virtualLevelOffset))
        };
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        NetworkAvatar.OnKillUnit += CreateExplosion;
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        NetworkAvatar.OnKillUnit -= CreateExplosion;
    }

    public float GetDamage(UnitAvatar avatar)
    {
        return damageByLevel.SafeRandomAccess(CurrentLevelToIdx());
    }

    private void CreateExplosion(UnitAvatar avatar, DamageInstance instance)
    {
        // A dead owner triggers nothing, even though the handler stays subscribed.
        if (NetworkAvatar.IsDead)
        {
            return;
        }

        bool hasOwnBurn = false;
        foreach (CharacterDebuff debuff in avatar.Debuffs)
        {
            // Only a burn that this owner applied counts; burns from other attackers on the same
            // unit do not trigger the explosion.
            if (debuff && debuff.CompareID("BURN") && debuff.NetworkAttacker == NetworkAvatar)
            {
                hasOwnBurn = true;
                break;
            }
        }

        if (!hasOwnBurn)
        {
            return;
        }

        Vector2 center = avatar.transform.position;
        // Only the first hitCount entries are from this query; later slots may hold colliders from
        // earlier calls and must not be read.
        int hitCount = BratavexPhysics2D.OverlapCircle(center, explodeRadius, allocatedHits, CombatManager.Topdown1FLayerMask);
        for (int i = 0; i < hitCount; i++)
        {
            if (allocatedHits[i])
            {
                Hitbox hitbox = allocatedHits[i].GetComponent<Hitbox>();
                if (hitbox)
                {
                    CombatBehaviour combatBehaviour = hitbox.GetCombatBehaviour(0);
                    if (combatBehaviour)
                    {
                        // Damage is recomputed for each target and sourced at the explosion
                        // centre, using the owner's hostile faction layers.
                        float amount = CalculateDamage(this);
                        DamageInstance damage = DamageInstance.GetDamage(NetworkAvatar, damageId, center, NetworkAvatar.GetHostileFactionLayers(), amount, EDamageType.Projectile, EDamageFromType.None, Vector2.zero, 0, 0f);
                        damage.elementalType = EDamageElementalType.Fire;
                        combatBehaviour.ApplyDamage(damage);
                    }
                }
            }
        }

        // Passes the owner's player index when it has a PlayerSpawner, otherwise -1.
        if (NetworkAvatar && NetworkAvatar.TryGetComponent<PlayerSpawner>(out var spawner))
        {
            CreateBurnExplosionFx(avatar.transform.position, spawner.currentPlayerIdx);
        }
        else
        {
            CreateBurnExplosionFx(avatar.transform.position, -1);
        }
    }

    [ClientRpc]
    private void CreateBurnExplosionFx(Vector3 position, int playerIdx)
    {
        SpriteFx.Pool.Spawn(explosionFxPrefab, position, NetworkAvatar ? NetworkAvatar.gameObject : null);
    }
}
