/*
 * Boomerang skill. OnStartMagic computes damage as the other damage skills do, then spawns one
 * bullet from CastStartPos toward CastTargetPos. When that bullet's move module is a lightning
 * boomerang, it sets the caster as the return target and subscribes OnReturn. The skill lives only
 * as long as that bullet, because OnServerUpdate despawns it once bulletInstance is gone. The AOE
 * warning methods draw and update a line along the throw direction.
 */
using System.Collections.Generic;
using UnityEngine;
/// <summary>
/// 번개 부메랑
/// </summary>
public class ActiveSkill_LightningBoomerang : ActiveSkill
{
    public GameObject bulletPrefab;

    // 해당 스킬이 소환한 오브젝트는 레벨업해도 반영이 안되서 이렇게 처리
    [Header("Damage")]
    public string damageId = "Skill_LightningBoomerang";
    public float[] defaultDamageByLevel = new float[] { 16f, 18f, 20f };
    public string relatedDamage = nameof(ECustomStat.LightningDamage);
    public float[] damagePercentByLevel = new float[] { 150f, 160f, 170f };

    public EDamageElementalType elementalType = EDamageElementalType.Fire;

    /// <summary>
    /// The spawned boomerang; once it is gone, OnServerUpdate ends the skill.
    /// </summary>
    private Bullet bulletInstance;

    /// <summary>
    /// 생각해보니 클라도 최대 레벨을 알아야함<br/>
    ///  왜냐면 Level Up 컷이 다르기 때문
    /// </summary>
    /// <returns></returns>
    public override int GetPossibleMaxLevel()
    {
        return Mathf.Max(base.GetPossibleMaxLevel(), defaultDamageByLevel.Length, damagePercentByLevel.Length); // 가장 큰걸 반환
    }

    protected override void OnServerUpdate()
    {
        base.OnServerUpdate();

        // A Unity object's implicit bool is false for both null and destroyed objects.
        if (!bulletInstance)
            Despawn();
    }
    public override List<UI_ObjectPoolable> CreateAOEWarning(Vector3 magicStart, Vector3 magicTarget, float time, bool hideOnTime = true)
    {
        Vector3 direction = magicTarget - magicStart;
        // The line reaches one unit past the target and is capped at 4 units. A target 2 units
        // away gives a 3-unit line; one 5 units away gives a 4-unit line.
        float distance = 4;

        if ((direction.magnitude + 1) < distance)
            distance = direction.magnitude + 1;

        return new List<UI_ObjectPoolable> { (AOEWarningFactory.CreateAoe_RangeAttackLine(magicStart, magicStart + direction.normalized * distance, AOEWarningFactory.HostileWarningColor, time)) };
    }

    public override void UpdateAOEWarning(List<UI_ObjectPoolable> spawned, Vector3 magicStart, Vector3 magicTarget)
    {
        Vector3 direction = magicTarget - magicStart;
        float distance = 4;

        if ((direction.magnitude + 1) < distance)
            distance = direction.magnitude + 1;

        (spawned[0] as UI_AOEWarning_RangeAttackLine).SetFromTo(magicStart, magicStart + direction.normalized * distance);
    }

    public override void OnDespawn()
    {
        base.OnDespawn();
    }

    protected override void OnStartMagic()
    {
        base.OnStartMagic();

        // The default entry is added to the relatedDamage stat times the percent, then compounded
        // by the magic bonus, MP skill damage, MP cost and power.
        float dmg = defaultDamageByLevel.SafeRandomAccess(Level, ArrayExtensions.ERandomAccessType.Clamp) + NetworkCaster.GetCustomStat(relatedDamage) * damagePercentByLevel.SafeRandomAccess(Level, ArrayExtensions.ERandomAccessType.Clamp) * 0.01f;
        dmg += dmg * NetworkCaster.GetCustomStat(ECustomStat.MagicDamageBonus) * 0.01f;
        dmg += dmg * MpSkillDamage * 0.01f;

        if (Cost > 0)
        {
            float costByPercent = (float)Cost / 10;
            float mpToPercent = dmg * (costByPercent * (NetworkCaster.GetCustomStatUnsafe("MAGICMP") * 0.01f));
            dmg += mpToPercent;
        }
        dmg *= power;

        // Here the stagger of 25 and the force of 1 are fixed values rather than table entries.
        bulletInstance = Bullet.Pool.Spawn(bulletPrefab, CastStartPos, true, EDamageFromType.Magic, damageId, dmg, 25, 1f,
        NetworkCaster, NetworkCaster.GetHostileFactionLayers(EDamageFromType.Magic), CastStartHeight, CastStartPos, CastTargetPos,
        null, null, 0, elementalType);

        BulletMoveModule_LightningBoomerang bulletMoveModuleLightningBoomerang = bulletInstance.MoveModule as BulletMoveModule_LightningBoomerang;
        if (bulletMoveModuleLightningBoomerang != null)
        {
            bulletMoveModuleLightningBoomerang.returnTarget = NetworkCaster.transform;
            // Each return then grants the charm a cooldown bonus of 0.5 through OnReturn.
            bulletMoveModuleLightningBoomerang.OnReturn += OnReturn;
        }

        OnCreateProjectile?.Invoke(bulletInstance);
    }

    public override Loc.KeywordValue[] BuildKeywords(int level)
    {
        var keyword = KeywordDatabase.GetEntity(relatedDamage);

        return new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("STAT", keyword.Name),
            new Loc.KeywordValue("DEFAULT_DAMAGE", defaultDamageByLevel.SafeRandomAccess(level, ArrayExtensions.ERandomAccessType.Clamp).ToString()),
            new Loc.KeywordValue("SCALE_DAMAGE", damagePercentByLevel.SafeRandomAccess(level, ArrayExtensions.ERandomAccessType.Clamp).ToString()),
        };
    }

    void OnReturn(Bullet bullet)
    {
        if (Charm)
        {
            // The bonus applies only when a Charm is attached to this skill.
            Charm.AddCooldownBonus(0.5f);
        }
    }

    public override bool IsAttackMagic()
    {
        return true;
    }
}
