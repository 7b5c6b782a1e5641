using UnityEngine;

/// <summary>
/// One hit: every attack fills one through GetDamage and hands it to CombatBehaviour.ApplyDamage,
/// which reads it, writes the outcome back (victim, damageResult, failed, critical flags) and
/// passes it to the hit events.
/// Instances come from a ring pool: GetDamage reuses the oldest one, so a hit must be used right
/// away (within the frame) and never kept.
/// </summary>
public class DamageInstance
{
    // Enough slots that nested hits (thorns, chain lightning, splash) never reuse one in use.
    private const int PoolSize = 256;

    // Critical damage bonus every hit starts from, in percent, before the attacker's stat.
    public const int DefaultCriticalDamageRate = 50;

    private static DamageInstance[] pool;
    private static int poolIndex;

    [Header("Source")]
    public string id;
    public string flag = "";
    public CombatBehaviour origin;
    public GameObject damageObject;
    public long targetFactionLayers;

    [Header("Damage")]
    public float damage;
    public EDamageType damageType;
    public EDamageFromType fromType;
    public EDamageElementalType elementalType;
    public Vector3 damagePoint;
    public Vector2 direction;
    public int staggeringLevel;
    public float externalForcePower;
    public bool stun;
    public bool isSystemDamage;

    [Header("Modifiers")]
    public float criticalChancePercent;
    public int criticalDamageRate = DefaultCriticalDamageRate;
    public float criticalDamageMultiplier = 1f;
    public int ignoreDefense;
    public float hpSteal;
    public float absoluteEvasionPercent;
    public bool ignoreDebuff;
    public bool ignoreDebuffTouch;

    [Header("Display")]
    public bool showDamage = true;
    public bool useCustomColor;
    public Color color = Color.white;

    [Header("Result")]
    public CombatBehaviour victim;
    public int damageResult;
    public EDamageFailType failed;
    public bool isCriticalAttack;
    public bool isExecutionAttack;

    public bool IsCriticalOrExecutionAttack => isCriticalAttack || isExecutionAttack;

    public static void Initialize()
    {
        pool = new DamageInstance[PoolSize];
        for (int i = 0; i < PoolSize; i++)
        {
            pool[i] = new DamageInstance();
        }
        poolIndex = 0;
    }

    public static void Destroy()
    {
        pool = null;
        poolIndex = 0;
    }

    /// <summary>
    /// Takes a cleared instance from the pool and fills it. The attacker's critical stats are
    /// read here: Critical / CriticalDamageBonus for direct attacks, MagicCritical /
    /// MagicCriticalDamageBonus for magic (the stats are in hundredths of a percent).
    /// </summary>
    public static DamageInstance GetDamage(CombatBehaviour unit, string skillName, Vector3 worldPoint, long hostileLayerMask, float standardDamage,
        EDamageType physicalType = EDamageType.Slice, EDamageFromType fromType = EDamageFromType.None, Vector2 dir = default, int staggeringLevel = 0, float externalForcePower = 0f)
    {
        if (pool == null)
        {
            Initialize();
        }

        DamageInstance instance = pool[poolIndex];
        poolIndex = (poolIndex + 1) % PoolSize;

        instance.Reset();

        instance.origin = unit;
        instance.id = skillName;
        instance.damagePoint = worldPoint;
        instance.targetFactionLayers = hostileLayerMask;
        instance.damage = standardDamage;
        instance.damageType = physicalType;
        instance.fromType = fromType;
        instance.direction = dir;
        instance.staggeringLevel = staggeringLevel;
        instance.externalForcePower = externalForcePower;

        UnitAvatar avatar = unit as UnitAvatar;
        if (avatar)
        {
            if (fromType == EDamageFromType.DirectAttack)
            {
                instance.criticalChancePercent = avatar.GetCustomStat(ECustomStat.Critical) / 100f;
                instance.criticalDamageRate += avatar.GetCustomStat(ECustomStat.CriticalDamageBonus);
            }
            else if (fromType == EDamageFromType.Magic)
            {
                instance.criticalChancePercent = avatar.GetCustomStat(ECustomStat.MagicCritical) / 100f;
                instance.criticalDamageRate += avatar.GetCustomStat(ECustomStat.MagicCriticalDamageBonus);
            }
        }

        return instance;
    }

    private void Reset()
    {
        id = null;
        flag = "";
        origin = null;
        damageObject = null;
        targetFactionLayers = 0;

        damage = 0f;
        damageType = EDamageType.Slice;
        fromType = EDamageFromType.None;
        elementalType = EDamageElementalType.Physical;
        damagePoint = Vector3.zero;
        direction = Vector2.zero;
        staggeringLevel = 0;
        externalForcePower = 0f;
        stun = false;
        isSystemDamage = false;

        criticalChancePercent = 0f;
        criticalDamageRate = DefaultCriticalDamageRate;
        criticalDamageMultiplier = 1f;
        ignoreDefense = 0;
        hpSteal = 0f;
        absoluteEvasionPercent = 0f;
        ignoreDebuff = false;
        ignoreDebuffTouch = false;

        showDamage = true;
        useCustomColor = false;
        color = Color.white;

        victim = null;
        damageResult = 0;
        failed = EDamageFailType.None;
        isCriticalAttack = false;
        isExecutionAttack = false;
    }

    /// <summary>Shows the damage number in the given colour instead of the element's colour.</summary>
    public void SetCustomColor(bool enable, Color customColor)
    {
        useCustomColor = enable;
        color = customColor;
    }

    /// <summary>
    /// Turns the hit into plain damage: no elemental effect, the number in the given colour, and
    /// shown or hidden as asked.
    /// </summary>
    public void SetElementalTypeToNormal(bool showParticle, Color customColor)
    {
        elementalType = EDamageElementalType.Normal;
        showDamage = showParticle;
        SetCustomColor(true, customColor);
    }

    /// <summary>True when the hit is of that element, a mixed element counting as both of its parts.</summary>
    public bool IsSameElementalType(EDamageElementalType type)
    {
        if (elementalType == type)
        {
            return true;
        }

        switch (elementalType)
        {
            case EDamageElementalType.IceAndLightning:
                return type == EDamageElementalType.Ice || type == EDamageElementalType.Lightning;
            case EDamageElementalType.FireAndIce:
                return type == EDamageElementalType.Fire || type == EDamageElementalType.Ice;
            case EDamageElementalType.FireAndLightning:
                return type == EDamageElementalType.Fire || type == EDamageElementalType.Lightning;
        }

        return false;
    }
}
