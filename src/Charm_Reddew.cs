/*
 * Adds an area hit around a unit the owner strikes, but only on a critical or execution hit that
 * this charm did not cause itself and only when it is off cooldown. While the effect is enabled,
 * SummonDueFromVictim listens to the owner's attack event. Each trigger clears the chance flag,
 * and OnUpdate sets it again once coolDownTimer elapses. Every hit in the area uses one elemental
 * type, taken from the owner's strongest of four elemental damage stats.
 */
using System.Collections.Generic;
using UnityEngine;
using FMODUnity;
using Mirror;

public class Charm_Reddew : Charm_StatusInstance, IAttackableCharm
{
    public string damageId = "Charm_RedDew";
    /// <summary>
    /// Percent of the chosen elemental stat dealt per level, indexed through LevelToIdx or
    /// CurrentLevelToIdx; empty until set on the instance.
    /// </summary>
    public float[] damagePercentByLevel = new float[] { };
    public float attackRadius = 2f;
    public Timer coolDownTimer = new Timer(.5f);
	public GameObject fxPrefab;

    /// <summary>
    /// True while the charm is ready to trigger; cleared on each trigger and set again by OnUpdate.
    /// </summary>
    bool chance = true;
    
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        // The 0.5 vertical factor matches the doubled y offset used in the hit test, so the gizmo
        // shows the real elliptical reach.
        GizmosExtensions.DrawEllipse(transform.position, attackRadius, .5f);
    }

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string s;

        if (!showAllLevel)
        {
            s = damagePercentByLevel.SafeRandomAccess(LevelToIdx(level)).ToString();
        }
        else
        {
            // Range mode shows the first and the maxLevel entries, e.g. "10→40", with no per-level
            // formatting.
            s = damagePercentByLevel.SafeRandomAccess(0) + "→" + damagePercentByLevel.SafeRandomAccess(maxLevel);
        }

        return new Loc.KeywordValue[] { new Loc.KeywordValue("PERCENT", s, GetPositiveColor(virtualLevelOffset)) };
    }
    
    protected override void OnUpdate()
    {
        base.OnUpdate();

        // The timer is only advanced while the charm is on cooldown, so it counts time since the
        // last trigger, not time since the charm was enabled.
        if (chance == false && coolDownTimer.Update(Time.deltaTime))
        {
            chance = true;
        }
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        NetworkAvatar.OnAttackUnit += SummonDueFromVictim;
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        NetworkAvatar.OnAttackUnit -= SummonDueFromVictim;
    }

    public void SummonDueFromVictim(UnitAvatar unit, DamageInstance damage)
    {
        if (NetworkAvatar.IsDead)
            return;

        if (damage.IsCriticalOrExecutionAttack == false)
            return;
        
        if (chance == false)
            return;

        // Stops this charm's own hits, which carry damageId, from triggering it again.
        if (damage.id == damageId)
            return;

        chance = false;

        Vector2 pos = unit.transform.position;
        
        // As a ClientRpc, this call from the server makes every client spawn the effect at the
        // victim's position.
        RpcCreateFx(pos);

        ECustomStat type = GetHighestDamageElementalType(NetworkAvatar);

        float damageAmount = CalculateDamage(this);

        // The static 12-slot buffer is shared by every instance and caps how many colliders one
        // trigger can hit.
        int count = BratavexPhysics2D.OverlapCircle(pos, attackRadius, allocatedHits, CombatManager.Topdown1FLayerMask);

        for (int c = 0; c < count; c++)
        {
            Vector2 offset = pos - (Vector2)allocatedHits[c].transform.position;
            // Doubling y makes the area an ellipse half as tall as it is wide: with radius 2, a
            // collider 1.2 units to the side is hit, but one 1.2 units above (scaled to 2.4) is
            // skipped.
            offset.y *= 2f;

            if (offset.magnitude > attackRadius)
                continue;
            
            Hitbox hitbox = allocatedHits[c].transform.GetComponent<Hitbox>();

            if (hitbox)
            {
                CombatBehaviour pl = hitbox.GetCombatBehaviour(0);
                
                if (pl)
                {
                    var dmg = DamageInstance.GetDamage(NetworkAvatar, damageId, pl.transform.position, NetworkAvatar.GetHostileFactionLayers(), damageAmount, EDamageType.Projectile, EDamageFromType.None, 
                        (Vector2)pl.transform.position - pos, 1, 1);
                    // Pushes critical chance far below zero so the area hits do not roll critical.
                    dmg.criticalChancePercent = -999999f;
                    
                    // Maps the chosen stat to a damage element; any other value falls back to
                    // Physical.
                    dmg.elementalType = type switch
                    {
                        ECustomStat.PhysicalDamage => EDamageElementalType.Physical,
                        ECustomStat.FireDamage => EDamageElementalType.Fire,
                        ECustomStat.IceDamage => EDamageElementalType.Ice,
                        ECustomStat.LightningDamage => EDamageElementalType.Lightning,
                        _ => EDamageElementalType.Physical
                    };
                    
                    pl.ApplyDamage(dmg);
                }
            }
        }
    }

	[ClientRpc] private void RpcCreateFx(Vector2 position) 
	{ 
		SpriteFx.Pool.Spawn(fxPrefab, position); 
	}

    static readonly Collider2D[] allocatedHits = new Collider2D[12];

    public float GetDamage(UnitAvatar avatar)
    {
        ECustomStat type = GetHighestDamageElementalType(avatar);
        
        // Example: the owner's fire stat is 40 and the level entry is 25, so the damage is 40 × 25
        // / 100 = 10.
        return NetworkAvatar.GetCustomStat(type) * damagePercentByLevel.SafeRandomAccess(CurrentLevelToIdx()) / 100;
    }

    public ECustomStat GetHighestDamageElementalType(UnitAvatar avatar)
    {
        int physicalDamage = avatar.GetCustomStat(ECustomStat.PhysicalDamage);
        int fireDamage = avatar.GetCustomStat(ECustomStat.FireDamage);
        int iceDamage = avatar.GetCustomStat(ECustomStat.IceDamage);
        int thunderDamage = avatar.GetCustomStat(ECustomStat.LightningDamage);

        // Example: physical 30, fire 30, ice 10 and lightning 0 give two candidates, Physical and
        // Fire; when all four are 0, every type is a candidate.
        int maxValue = Mathf.Max(physicalDamage, fireDamage, iceDamage, thunderDamage);

        // 최대값이 여러 개일 경우 랜덤 반환
        List<ECustomStat> maxTypes = new List<ECustomStat>();
        if (maxValue == physicalDamage)
            maxTypes.Add(ECustomStat.PhysicalDamage);
        if (maxValue == fireDamage)
            maxTypes.Add(ECustomStat.FireDamage);
        if (maxValue == iceDamage)
            maxTypes.Add(ECustomStat.IceDamage);
        if (maxValue == thunderDamage)
            maxTypes.Add(ECustomStat.LightningDamage);

        return maxTypes.GetRandom();
    }
}
