/*
 * Timed lightning aura. OnStartMagic fixes a tick damage from the level tables, the lightning
 * stat, the magic bonus and MP cost, with no power factor. On the server, each damageTickTimer
 * tick starts a chain lightning from the caster, and the skill despawns when durationTimer
 * completes. Separately, each Update makes a detached child visual follow the caster, with
 * initialChildObjectPos acting as a three-step state.
 */
using UnityEngine;
/// <summary>
/// 번개 아머
/// </summary>
public class ActiveSkill_LightningArmor : ActiveSkill
{
    public float[] damagesByLevel = new float[] { 5, 10 }; // 공격마다 데미지
    public float[] damagePercentByLevel = new float[] { 150f, 160f, 170f };

    public string damageId = "Magic_LightningArmor";
    public Timer durationTimer = new Timer(10);
    public Timer damageTickTimer = new Timer(0.33f);
    private float calculatedDamage;

    public GameObject childObject;
    /// <summary>
    /// Holds 0 until the child is first snapped to the caster, 1 while it follows the caster, and 2
    /// once the caster is gone and the child is parked far away.
    /// </summary>
    private int initialChildObjectPos;

    public override int GetPossibleMaxLevel()
    {
        return Mathf.Max(base.GetPossibleMaxLevel(), damagesByLevel.Length, damagePercentByLevel.Length);
    }

    void Awake()
    {
        if (childObject != null)
        {
            // Unparenting lets the child trail the caster on its own instead of moving with this
            // object, so OnDestroy destroys it explicitly.
            childObject.transform.SetParent(null);
        }
    }

    void OnDestroy()
    {
        if (childObject != null)
        {
            Destroy(childObject);
        }
    }

    public override Loc.KeywordValue[] BuildKeywords(int level)
    {
        var keyword = KeywordDatabase.GetEntity(ECustomStat.LightningDamage.ToString());

        return new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("STAT", keyword.Name),
            new Loc.KeywordValue("DEFAULT_DAMAGE", damagesByLevel.SafeRandomAccess(level, ArrayExtensions.ERandomAccessType.Clamp).ToString()),
            new Loc.KeywordValue("SCALE_DAMAGE", damagePercentByLevel.SafeRandomAccess(level, ArrayExtensions.ERandomAccessType.Clamp).ToString()),
            new Loc.KeywordValue("DAMAGETICKTIME", damageTickTimer.time.ToString()),
            new Loc.KeywordValue("DURATION", durationTimer.time.ToString()),
        };
    }

    protected override void OnStartMagic()
    {
        base.OnStartMagic();
        // Scaled by LightningDamage. For example, the first entries 5 and 150% with a stat of 20
        // give 5 + 20 × 1.5 = 35 per tick.
        float dmg = damagesByLevel.SafeRandomAccess(Level, ArrayExtensions.ERandomAccessType.Clamp) + NetworkCaster.GetCustomStat(ECustomStat.LightningDamage) * damagePercentByLevel.SafeRandomAccess(Level, ArrayExtensions.ERandomAccessType.Clamp) * 0.01f;
        dmg += dmg * NetworkCaster.GetCustomStat(ECustomStat.MagicDamageBonus) * 0.01f;
        dmg += dmg * MpSkillDamage * 0.01f;

        if (Cost > 0)
        {
            float costByPercent = (float)Cost / 10;
            float mpToPercent = dmg * (costByPercent * (NetworkCaster.GetCustomStatUnsafe("MAGICMP") * 0.01f));
            dmg += mpToPercent;
        }

        calculatedDamage = dmg;
    }

    protected override void Update()
    {
        base.Update();

        if (childObject != null)
        {
            if (initialChildObjectPos == 0)
            {
                if (NetworkCaster != null)
                {
                    childObject.transform.position = NetworkCaster.transform.position;
                    initialChildObjectPos = 1;
                }
                return;
            }
            if (initialChildObjectPos == 1)
            {
                if (NetworkCaster != null)
                {
                    var targetPos = NetworkCaster.transform.position;
                    var childPos = childObject.transform.position;
                    var diff = targetPos - childPos;
                    var distance = diff.magnitude;
                    // Within one unit the child stays put. Beyond that, the step grows with
                    // distance: at 2 units speed is 0.5, so the child moves 5% of the gap per
                    // frame, capped at 10% from 3 units on.
                    if (distance > 1f)
                    {
                        // 멀어질수록 강도가 강함
                        float positionSpeed = 0.1f;
                        float speed = (distance - 1) / 2;
                        speed = Mathf.Clamp01(speed);
                        childObject.transform.position = childPos + diff * (positionSpeed * speed);
                    }
                }
                else
                {
                    // The caster is lost, so the state switches to 2 and this frame is skipped;
                    // the next Update parks the child.
                    initialChildObjectPos = 2;
                    return;
                }
            }

            if (initialChildObjectPos == 2)
            {
                childObject.transform.position = new Vector3(0, -1000, -1000);

            }
        }
    }

    protected override void OnServerUpdate()
    {
        base.OnServerUpdate();

        if (damageTickTimer.Update(Time.deltaTime))
        {
            // Each tick starts a chain lightning from the caster with the stored damage.
            DungeonManager.Instance.CreateChainLightning(3, damageId, calculatedDamage, NetworkCaster, NetworkCaster, EDamageFromType.Magic);
        }

        if (durationTimer.Update(Time.deltaTime))
        {
            Despawn();
        }
    }

    public override bool IsAttackMagic()
    {
        return true;
    }
}
