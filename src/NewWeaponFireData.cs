using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// One attack of a weapon or a monster: the projectile it spawns (a melee hitbox, a bullet or a
/// special projectile), the attack dash it gives the attacker, the swing effect clients show and the
/// stats the damage scales with. CreateAttack runs on the server; CreateSwingFx on clients.
/// </summary>
[CreateAssetMenu(fileName = "NewWeaponFireData", menuName = "Bratavex/NewWeaponFireData")]
public class NewWeaponFireData : ScriptableObject
{
    [Header("Projectile")]
    public GameObject projectilePrefab;
    public int staggeringLevel = 1;
    public float externalForcePower = 2f;

    [Header("Damage")]
    // The weapon passes this to CreateAttack, which puts it on the projectile's damage ratio.
    public float damageMultiplier = 1f;
    public EDamageElementalType damageElementalType = EDamageElementalType.Physical;
    // Which stats the weapon's damage scales with: empty (the element's own stat), a stat name,
    // HIGHEST, LOWEST, AVERAGE/A,B or AVERAGEALL.
    public string relatedStatFormula = "";

    [Header("Attack Dash")]
    // The attacker is pushed along the attack direction at this speed, slowing to a stop over
    // attackDashTime with a Deceleration curve.
    public float attackDashSpeed;
    public float attackDashTime = 0.1f;
    public EAttackDashCurveType attackDashCurveType = EAttackDashCurveType.Deceleration;

    [Header("Camera")]
    public Vector2 cameraShakeVelocityOnFire = Vector2.zero;

    [Header("Swing Fx")]
    public GameObject swingFxPrefab;
    public bool attachSwingFxToOwner = true;
    // Mirrors the effect when the owner faces left.
    public bool flipSwingFxByOwner = true;

    /// <summary>
    /// How far the attack dash carries the attacker, e.g. speed 10 for 0.2 s decelerating gives 1.
    /// </summary>
    public float CalculateAttackDashDistance()
    {
        float distance = attackDashSpeed * attackDashTime;
        if (attackDashCurveType == EAttackDashCurveType.Deceleration)
        {
            // The speed falls linearly to zero, so the distance is half the uniform one.
            distance *= 0.5f;
        }
        return distance;
    }

    /// <summary>
    /// The area the projectile covers when fired at the angle, for attack warnings.
    /// </summary>
    public virtual Vector2 GetProjectileSize(float angle = 0f)
    {
        if (!projectilePrefab)
        {
            return Vector2.zero;
        }
        var meleeCollision = projectilePrefab.GetComponent<MeleeCollision>();
        if (meleeCollision)
        {
            return meleeCollision.GetSize(angle);
        }
        var bullet = projectilePrefab.GetComponent<Bullet>();
        if (bullet && bullet.attackingCollider)
        {
            return bullet.attackingCollider.bounds.size;
        }
        return Vector2.zero;
    }

    public void DrawGizmos(Vector3 position)
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireCube(position, GetProjectileSize(0f));
        float dashDistance = CalculateAttackDashDistance();
        if (dashDistance > 0f)
        {
            Gizmos.DrawLine(position, position + Vector3.right * dashDistance);
        }
    }

    /// <summary>
    /// Creates the attack from startPosition toward endPosition on the server. onCreated gets each
    /// spawned projectile with its index; damageMultiplier becomes the projectiles' damage ratio
    /// and additionalSizePercent their range bonus. Without elementalType the data's element is
    /// used.
    /// </summary>
    public void CreateAttack(EDamageFromType fromType, float damage, string damageId, bool canBeTransparentOnMultiplayer, UnitAvatar owner, Vector3 startPosition, Vector3 endPosition, float height = 0f, Action<int, ProjectileBase> onCreated = null, List<CombatBehaviour> sharedTarget = null, float attackDashScale = 1f, Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack = null, bool forceFinalCombo = false, float additionalSizePercent = 0f, float damageMultiplier = 1f, int mpConsumed = 0, EDamageElementalType? elementalType = null)
    {
        CreateAttack<ProjectileBase>(fromType, damage, damageId, canBeTransparentOnMultiplayer, owner, startPosition, endPosition, height, onCreated, sharedTarget, attackDashScale, onAttack, forceFinalCombo, additionalSizePercent, damageMultiplier, mpConsumed, elementalType);
    }

    /// <summary>
    /// CreateAttack that hands onCreated the projectiles as T; projectiles of other types are
    /// spawned but not reported.
    /// </summary>
    public void CreateAttack<T>(EDamageFromType fromType, float damage, string damageId, bool canBeTransparentOnMultiplayer, UnitAvatar owner, Vector3 startPosition, Vector3 endPosition, float height = 0f, Action<int, T> onCreated = null, List<CombatBehaviour> sharedTarget = null, float attackDashScale = 1f, Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack = null, bool forceFinalCombo = false, float additionalSizePercent = 0f, float damageMultiplier = 1f, int mpConsumed = 0, EDamageElementalType? elementalType = null) where T : ProjectileBase
    {
        if (!NetworkServer.active)
        {
            return;
        }

        Vector2 direction = endPosition - startPosition;

        if (owner && attackDashScale > 0f && attackDashSpeed > 0f && direction.sqrMagnitude > 0f)
        {
            owner.SetAttackDash((Vector3)direction.normalized * (attackDashSpeed * attackDashScale), attackDashCurveType, attackDashTime);
        }

        if (!projectilePrefab)
        {
            return;
        }

        long targetTeam = owner ? owner.GetHostileFactionLayers(fromType) : 0;
        EDamageElementalType element = elementalType ?? damageElementalType;

        List<Vector3> targets = GetTargetPositions(startPosition, endPosition);
        for (int i = 0; i < targets.Count; i++)
        {
            ProjectileBase projectile = SpawnProjectile(projectilePrefab, startPosition, targets[i], canBeTransparentOnMultiplayer, fromType, damageId, damage, owner, targetTeam, height, sharedTarget, onAttack, additionalSizePercent, element);
            if (!projectile)
            {
                continue;
            }

            projectile.defaultDamageRatio = damageMultiplier;
            projectile.forceFinalCombo = forceFinalCombo;
            if (mpConsumed > 0 && projectile is IMPRelatedProjectile mpRelated)
            {
                mpRelated.SetUsedMP(mpConsumed);
            }

            if (projectile is T typed)
            {
                onCreated?.Invoke(i, typed);
            }
        }
    }

    /// <summary>
    /// Where each projectile of one attack flies to; a plain attack fires one at the aimed point.
    /// </summary>
    protected virtual List<Vector3> GetTargetPositions(Vector3 startPosition, Vector3 endPosition)
    {
        return new List<Vector3> { endPosition };
    }

    /// <summary>
    /// Spawns one projectile through the pool of its kind (bullets and melee hitboxes), or directly
    /// for the special projectiles, in the order the pools use.
    /// </summary>
    protected ProjectileBase SpawnProjectile(GameObject prefab, Vector3 startPosition, Vector3 endPosition, bool canBeTransparentOnMultiplayer, EDamageFromType fromType, string damageId, float damage, UnitAvatar owner, long targetTeam, float height, List<CombatBehaviour> sharedTarget, Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack, float rangeBonus, EDamageElementalType elementalType)
    {
        if (prefab.GetComponent<Bullet>() && Bullet.Pool != null)
        {
            return Bullet.Pool.Spawn(prefab, startPosition, canBeTransparentOnMultiplayer, fromType, damageId, damage, staggeringLevel, externalForcePower, owner, targetTeam, height, startPosition, endPosition, sharedTarget, onAttack, rangeBonus, elementalType);
        }
        if (prefab.GetComponent<MeleeCollision>() && MeleeCollision.Pool != null)
        {
            return MeleeCollision.Pool.Spawn(prefab, startPosition, canBeTransparentOnMultiplayer, fromType, damageId, damage, staggeringLevel, externalForcePower, owner, targetTeam, height, startPosition, endPosition, sharedTarget, onAttack, rangeBonus, elementalType);
        }

        var instance = Instantiate(prefab, startPosition, Quaternion.identity);
        var projectile = instance.GetComponent<ProjectileBase>();
        if (!projectile)
        {
            Debug.LogError($"{prefab.name} 에 ProjectileBase 가 없습니다.");
            Destroy(instance);
            return null;
        }
        projectile.OnSpawn();
        projectile.Initialize(canBeTransparentOnMultiplayer, fromType, damageId, damage, staggeringLevel, externalForcePower, owner, targetTeam, height, startPosition, endPosition, sharedTarget, onAttack, rangeBonus, elementalType);
        NetworkServer.Spawn(instance);
        projectile.OnSpawnFinalized();
        projectile.spawnedPrefabName = prefab.name;
        return projectile;
    }

    /// <summary>
    /// Shows the swing effect on a client at the position and rotation, scaled by sizeMultiplier
    /// and faded by the multiplayer effect options (localVisibilityIndex 1 = own, 0 = party member,
    /// -1 = not a player's).
    /// </summary>
    public void CreateSwingFx(bool isMePlayer, Transform owner, Vector3 position, Vector3 eulerAngles, float sizeMultiplier = 1f, int localVisibilityIndex = -1, float height = 0f)
    {
        if (!swingFxPrefab || SpriteFx.Pool == null)
        {
            return;
        }

        SpriteFx fx = SpriteFx.Pool.Spawn(swingFxPrefab, position);
        if (!fx)
        {
            return;
        }

        fx.SetRotation(eulerAngles);
        if (height != 0f)
        {
            fx.SetBodyYPos(height);
        }

        Vector3 scale = fx.transform.localScale;
        if (owner)
        {
            if (attachSwingFxToOwner)
            {
                fx.SetParent(owner);
            }
            if (flipSwingFxByOwner)
            {
                scale.x *= Mathf.Sign(owner.localScale.x);
            }
        }
        fx.SetScale(scale * sizeMultiplier);

        fx.SetTransparentOnMultiplayer(isMePlayer, localVisibilityIndex);
    }
}
