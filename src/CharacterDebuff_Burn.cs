/*
 * Burn is a damage-over-time debuff: on each tick of its own timer, the server deals fire or ice
 * damage to the target, scaled by stack count, Amplified and the attacker's elemental stats.
 * Attacker custom stats shape the maximum and per-application stacks, tick speed, duration and
 * damage bonus. They also enable a blue burn variant that mixes fire and ice. The blue burn flag
 * is a SyncVar whose hook rebuilds the loop effect on clients, and clients choose the blue start
 * and loop prefabs from the attacker's stats.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using System.Runtime.InteropServices;

public class CharacterDebuff_Burn : CharacterDebuff        
{
    public string id = "BURN";
    public override string ID => id;
    
    [Header("Burn")]
    public Timer tickTimer = new Timer(0.5f);
    public string damageId = "Debuff_Burn";
    
    [SyncVar(hook = nameof(OnIsBlueBurnChanged))]
    public bool isBlueBurn;

    public bool NetworkisBlueBurn
    {
        get => isBlueBurn;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isBlueBurn, 8uL, OnIsBlueBurnChanged);
    }

    [Header("Blue Burn")]
    public GameObject blueBurnStartFxPrefab;
    public GameObject blueBurnLoopFxPrefab;

    public const float BurnDamageMultiplier = 0.18f;
    public const float BurnEvoDamageMultiplier = 0.28f;
    
    /// <summary>
    /// With an attacker, the cap is 2 plus its BURNSTACK stat; without one, it falls back to the
    /// base cap of 1.
    /// </summary>
    public override int MaxStackCount
    {
        get
        {
            if (NetworkAttacker)
            {
                return DefaultStackCount + NetworkAttacker.GetCustomStatUnsafe("BURNSTACK");
            }
            else
            {
                return base.MaxStackCount;
            }
        }
    }
    
    public const int DefaultStackCount = 2;
    
    public static float CalculateTickDamage(UnitAvatar avatar, out EDamageElementalType elementalType)
    {
        elementalType = EDamageElementalType.Fire;
        
        // With no avatar, the tick deals a flat 1 damage as fire.
        if (!avatar)
        {
            return 1f;
        }

        float damageMultiplier = avatar.GetCustomStatUnsafe("BURNEVO") > 0 ? BurnEvoDamageMultiplier : BurnDamageMultiplier;
        
        int blueBurnChange = avatar.GetCustomStatUnsafe("BLUEBURNCHANGE");
        
        int fireDamage = avatar.GetCustomStat(ECustomStat.FireDamage);
        int iceDamage = avatar.GetCustomStat(ECustomStat.IceDamage);

        float totalDamage;
        
        // Blue burn uses the larger element in full and a quarter of the smaller: fire 100 and ice
        // 40 at 0.18 give 18 + 1.8 = 19.8. The type becomes ice only when ice is strictly higher.
        if (blueBurnChange > 0)
        {
            int greaterDamage = Mathf.Max(fireDamage, iceDamage);
            int lesserDamage = Mathf.Min(fireDamage, iceDamage);

            totalDamage = greaterDamage * damageMultiplier + lesserDamage * damageMultiplier * 0.25f;

            if (fireDamage < iceDamage)
            {
                elementalType = EDamageElementalType.Ice;
            }
        }
        else
        {
            totalDamage = fireDamage * damageMultiplier;
        }

        // BURNDAMAGE is a percent increase, so a value of 50 turns 19.8 into 29.7.
        totalDamage += totalDamage * avatar.GetCustomStatUnsafe("BURNDAMAGE") / 100f;
        
        return totalDamage;
    }
    
    protected override void CreateStartFx(Vector3 pos)
    {
        // The choice comes from the attacker's current stat on the client, not from the synced
        // isBlueBurn flag.
        if (NetworkAttacker && NetworkAttacker.GetCustomStatUnsafe("BLUEBURNCHANGE") > 0)
        {
            if (blueBurnStartFxPrefab)
            {
                SpriteFx.Pool.Spawn(blueBurnStartFxPrefab, pos, null);
            }
        }
        else
        {
            base.CreateStartFx(pos);
        }
    }

    protected override void CreateLoopFx()
    {
        if (NetworkAttacker && NetworkAttacker.GetCustomStatUnsafe("BLUEBURNCHANGE") > 0)
        {
            DestroyLoopFx();
            
            if (blueBurnLoopFxPrefab)
            {
                // Same steps as the base CreateLoopFx, but with the blue prefab.
                loopFxObject = Instantiate(blueBurnLoopFxPrefab, new Vector3(-4000f, 4000f, 0f), Quaternion.identity);
                loopElementalParticle = loopFxObject.GetComponent<ElementalParticle>();
            }
        }
        else
        {
            base.CreateLoopFx();
        }
    }
    
    protected override void OnUpdate_Server()
    {
        base.OnUpdate_Server();
        
        float tickSpeed = 1f;

        if (NetworkAttacker)
        {
            // A BURNSPEED of 50 advances the tick timer 1.5 times as fast.
            tickSpeed += NetworkAttacker.GetCustomStatUnsafe("BURNSPEED") / 100f;
        }

        if (NetworkTarget && !NetworkTarget.IsDead && tickTimer.Update(Time.deltaTime * tickSpeed))
        {
            float damage = 1f;
            EDamageElementalType elementalType = EDamageElementalType.Fire;
            
            if (NetworkAttacker)
            {
                damage = CalculateTickDamage(NetworkAttacker, out elementalType);
            }

            // Tick damage is stack count times Amplified times the per-stack value; for example, 3
            // stacks of 19.8 deal 59.4.
            DamageInstance instance = DamageInstance.GetDamage(NetworkAttacker, damageId, NetworkTarget.transform.position, uint.MaxValue, CurrentStack * Amplified * damage, EDamageType.ElementalEffectDamage, EDamageFromType.None, Vector2.zero, 0, 0f);
            instance.elementalType = elementalType;
            NetworkTarget.ApplyDamage(instance);
        }
    }

    public override void AddStack()
    {
        base.AddStack();

        // Changing the synced flag runs OnIsBlueBurnChanged on clients, which rebuilds the loop
        // effect with the matching prefab.
        if (NetworkAttacker.GetCustomStatUnsafe("BLUEBURNCHANGE") > 0)
        {
            NetworkisBlueBurn = true;
        }
        else
        {
            NetworkisBlueBurn = false;
        }
    }

    protected override void AddStackInner()
    {
        // Each application adds 1 plus BURNADD stacks, so BURNADD 2 adds 3; the caller then clamps
        // the total to MaxStackCount.
        sbyte total = 1;

        if (NetworkAttacker)
        {
            total += (sbyte) NetworkAttacker.GetCustomStatUnsafe("BURNADD");
            Debug.Log($"Burn Total Stack in once : {total}");
        }

        NetworkCurrentStack = (sbyte) (CurrentStack + total);
    }

    protected override float GetBonusPercent(UnitAvatar attacker)
    {
        if (attacker)
        {
            // Burn adds its own BURNDURATION percent to the general debuff duration bonus.
            return attacker.GetCustomStat(ECustomStat.DebuffDuration) + attacker.GetCustomStatUnsafe("BURNDURATION");
        }
        else
        {
            return base.GetBonusPercent(attacker);
        }
    }

    public override List<(string, string)> ConvertValue()
    {
        List<(string, string)> ret = base.ConvertValue();

        // 18 and 28 are the two damage multipliers expressed as percentages.
        float damage = 18f;
        float evoDamage = 28f;
        
        ret.Add(("DAMAGE", damage.ToString("0.##")));
        ret.Add(("DAMAGE_EVO", evoDamage.ToString("0.##")));
        ret.Add(("STACK", DefaultStackCount.ToString()));

        return ret;
    }
    
    private void OnIsBlueBurnChanged(bool oldValue, bool newValue)
    {
        CreateLoopFx();
    }
}
