/*
 * Base network component for weapon add-ons attached to a WeaponSimple parent. EnableAddon and
 * DisableAddon switch isEnabled and call the matching virtual hook only when the state actually
 * changes. Subclasses override the attack and projectile hooks, fire data and BuildKeywords.
 * GetEffectText fills effectText with those keywords.
 */
using Mirror;
using UnityEngine;

public class WeaponAddon : NetworkBehaviour
{
    public WeaponSimple parent;

    public LocalizedString effectText = new LocalizedString("WeaponAddon_X_Effect");

    protected bool isEnabled;

    public void EnableAddon()
    {
        // Because of this early return, OnEnableAddon runs once per enable, so subclasses that
        // subscribe to events there do not subscribe twice.
        if (isEnabled)
            return;

        Debug.Log("Enable Addon : " + name);
        isEnabled = true;
        OnEnableAddon();
    }

    protected virtual void OnEnableAddon() { }

    public void DisableAddon()
    {
        if (!isEnabled)
            return;

        isEnabled = false;
        OnDisableAddon();
    }

    protected virtual void OnDisableAddon() { }

    public virtual void OnParry(DamageInstance damage) { }

    public virtual void OnBasicAttacked(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile) { }
    public virtual void OnDashAttacked(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile) { }
    public virtual void OnSpecialAttacked(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile) { }

    public virtual void OnCreatedBasicAttackProjectile(ProjectileBase projectile) { }
    public virtual void OnCreatedDashAttackProjectile(ProjectileBase projectile) { }

    public virtual Loc.KeywordValue[] BuildKeywords()
    {
        return new Loc.KeywordValue[0];
    }

    public string GetEffectText()
    {
        // The text passes through KeywordDatabase.Convert both before and after Loc.Convert, so
        // the values inserted by BuildKeywords are converted as well.
        return KeywordDatabase
            .Convert(Loc.Convert
            (
                KeywordDatabase.Convert(effectText.ToString(), true, true, true), BuildKeywords()
            ), true, true, true
        );
    }

    public virtual NewWeaponFireData GetFireData(string actionName, int param)
    {
        // The base add-on supplies no fire data.
        return null;
    }

    public virtual void SetAnimationParam() { }
}
