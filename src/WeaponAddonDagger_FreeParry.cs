/*
 * Dagger parry addon: while enabled it sets the dagger's freeParry flag and applies the inherited
 * stat list. On each parry it buffs the owner, restores a percentage of max MP, and tells the
 * owner's client to show effects. BuildKeywords adds the buff duration, MP regen and MP gain
 * values for description text.
 */
using UnityEngine;
using static Loc;
using FMOD;
using FMODUnity;
using Mirror;
using UnityEngine.Serialization;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

public class WeaponAddonDagger_FreeParry : WeaponAddonCommon_StatusUnsafe
{
    public CharacterBuff parryBuff;

    /// <summary>
    /// The percent of MaxMp restored on each parry; a value of 0 or less skips both the gain and
    /// its effects.
    /// </summary>
    public int mpGainPercentOnParry = 20;
    public GameObject mpGainFxPrefab;
    public EventReference mpGainFxEvent;
    
    public override KeywordValue[] BuildKeywords()
    {
        var kv = new System.Collections.Generic.List<KeywordValue>(base.BuildKeywords());
        if (parryBuff)
        {
            kv.Add(new KeywordValue("DURATION", parryBuff.defaultDuration.ToString()));
            if (parryBuff is CharacterBuff_StatusInstance)
            {
                var b = (CharacterBuff_StatusInstance) parryBuff;

                foreach (var addition in b.add)
                {
                    // Only additions with the id MP_REGEN become the MPREGEN keyword, and each
                    // match adds its own entry.
                    if (addition.id == "MP_REGEN")
                    {
                        kv.Add(new KeywordValue("MPREGEN", addition.value.ToString()));
                    }
                }
            }
        }
        
        kv.Add(new KeywordValue("MPGAINONPARRY", mpGainPercentOnParry.ToString()));
        
        return kv.ToArray();
    }

    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();

        if (parent is WeaponSimple_Dagger)
        {
            WeaponSimple_Dagger dagger = (WeaponSimple_Dagger)parent;

            dagger.freeParry = true;
        }
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();

        if (parent is WeaponSimple_Dagger)
        {
            WeaponSimple_Dagger dagger = (WeaponSimple_Dagger)parent;

            dagger.freeParry = false;
        }
    }

    public override void OnParry(DamageInstance damage)
    {
        base.OnParry(damage);

        if (parent.Networkowner)
        {
            if (parryBuff)
            {
                parent.Networkowner.unitAvatar.ApplyBuff(parryBuff);
            }

            if (mpGainPercentOnParry > 0)
            {
                // Dividing by 100f keeps the math in float before rounding: MaxMp 55 at 20% gives
                // 11, and MaxMp 52 gives 10.4, which rounds to 10.
                int mpGain = Mathf.RoundToInt(parent.Networkowner.unitAvatar.MaxMp * mpGainPercentOnParry / 100f);
                parent.Networkowner.unitAvatar.HealMp(mpGain);
                
                // As a Mirror TargetRpc, this reaches only the owner's connection, so only that
                // player sees the effects.
                TargetCreateMpGainFx(parent.Networkowner.connectionToClient, parent.Networkowner.transform.position, mpGain);
            }
        }
    }
    
    [TargetRpc] private void TargetCreateMpGainFx(NetworkConnectionToClient conn, Vector3 position, int amount)
    {
        if (mpGainFxPrefab)
        {
            SpriteFx.Pool.Spawn(mpGainFxPrefab, position);
        }

        if (!mpGainFxEvent.IsNull)
        {
            RuntimeManager.PlayOneShot(mpGainFxEvent, position);
        }

        KeywordEntity mpKeyword = KeywordDatabase.GetEntity("MP");

        // Offsets the popup by a random point within one unit of the given position.
        var particle = UIManager.Pool.Spawn<UI_DamageParticle>(position + (Vector3)Random.insideUnitCircle);

        // Falls back to plain white text when no MP keyword entity exists.
        if (mpKeyword != null)
        {
            particle.SetDamage($"<sprite=\"Keyword\" name=MP> +{amount}", mpKeyword.textColor);
        }
        else
        {
            particle.SetDamage($"+{amount}", Color.white);
        }
    }
}
