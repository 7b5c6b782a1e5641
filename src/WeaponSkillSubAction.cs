using System;
using Mirror;
using UnityEngine;

/// <summary>
/// The action a weapon skill runs, made under its avatar when the skill is used: it strikes with
/// its fire data toward where the avatar looks, reports every hit to onAttack, and ends after
/// duration. The avatar's WeaponController is told when it begins and ends.
/// </summary>
public class WeaponSkillSubAction : MonoBehaviour
{
    [Header("Attack")]
    public NewWeaponFireData fireData;
    public string damageId = "WeaponSkill";
    public string swingId = "";
    public float[] damageByLevel = new float[] { 10f, 15f, 20f };
    public float duration = 0.5f;

    public Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack;

    protected int level;
    protected UnitAvatar avatar;
    private WeaponController weaponController;
    private float elapsed;
    private bool ended;

    public void SetLevel(int level)
    {
        this.level = level;
    }

    private void Start()
    {
        avatar = GetComponentInParent<UnitAvatar>();
        weaponController = avatar ? avatar.GetComponent<WeaponController>() : null;

        if (weaponController)
        {
            weaponController.BeginSubAction(this);
        }
        OnBeginAction();
    }

    private void Update()
    {
        if (ended)
        {
            return;
        }

        elapsed += Time.deltaTime;
        OnUpdateAction(Time.deltaTime);

        if (elapsed >= duration)
        {
            End();
        }
    }

    protected virtual void OnBeginAction()
    {
        Attack();
    }

    protected virtual void OnUpdateAction(float deltaTime)
    {
    }

    /// <summary>
    /// Strikes once on the server with the level's damage toward where the avatar looks.
    /// </summary>
    protected void Attack()
    {
        if (!fireData || !avatar || !NetworkServer.active)
        {
            return;
        }

        Vector3 from = avatar.transform.position;
        Vector3 to = avatar.CurrentLookingPosition;
        float damage = damageByLevel.SafeRandomAccess(level, ArrayExtensions.ERandomAccessType.Clamp);
        fireData.CreateAttack(EDamageFromType.DirectAttack, damage, damageId, true, avatar, from, to, 0f,
            (idx, projectile) => projectile.swingId = swingId, null, 0f, HandleAttack, false, 0f, fireData.damageMultiplier);
    }

    private void HandleAttack(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        onAttack?.Invoke(victim, damage, projectile);
    }

    private void End()
    {
        ended = true;
        if (weaponController)
        {
            weaponController.EndSubAction(this);
        }
        Destroy(gameObject);
    }
}
