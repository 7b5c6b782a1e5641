/*
 * Meteor shower. OnStartMagic fixes the per-meteor damage. On the server, each meteorFireTimer
 * tick starts a CreateMeteorCoroutine until the level's meteor count is reached. Each coroutine
 * picks a random non-tile point within 6.5 units of CastTargetPos and spawns a falling meteor
 * bullet there; most meteors prefer a point within one unit of a hostile creature. The meteor
 * flagged as last sets isLastMeteor, and the next timer tick despawns the skill.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
/// <summary>
/// 운석소환 공격 발산형으로 변형
/// </summary>
public class ActiveSkill_MeteorShower : ActiveSkill
{
    public GameObject meteorBulletPrefab;
    public Timer meteorFireTimer = new Timer(0.5f);

    /// <summary>
    /// Counts the timer ticks that request a meteor; it is incremented before the limit check.
    /// </summary>
    private int meteorFireCounter;
    public int[] numberOfMeteorsByLevel = new int[] { 12, 15, 18 };

    private bool isLastMeteor;

    [Header("Damage")]

    public float[] defaultDamageByLevel = new float[] { 16f, 18f, 20f };
    public string relatedDamage = nameof(ECustomStat.FireDamage);
    public float[] damagePercentByLevel = new float[] { 150f, 160f, 170f };
    public string damageId = "Skill_MeteorShower";

    public EDamageElementalType elementalType = EDamageElementalType.Fire;
    private float calculatedDamage;

    /// <summary>
    /// 생각해보니 클라도 최대 레벨을 알아야함<br/>
    ///  왜냐면 Level Up 컷이 다르기 때문
    /// </summary>
    /// <returns></returns>
    public override int GetPossibleMaxLevel()
    {
        return Mathf.Max(base.GetPossibleMaxLevel(), defaultDamageByLevel.Length, damagePercentByLevel.Length, numberOfMeteorsByLevel.Length); // 가장 큰걸 반환
    }

    protected override void OnStartMagic()
    {
        base.OnStartMagic();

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
        calculatedDamage = dmg;
    }

    protected override void OnServerUpdate()
    {
        base.OnServerUpdate();

        if (meteorFireTimer.Update(Time.deltaTime))
        {
            // The despawn waits for the tick after the last meteor's coroutine has actually
            // spawned it.
            if (isLastMeteor)
            {
                Despawn();
                return;
            }

            int meteorNum = numberOfMeteorsByLevel.SafeRandomAccess(Level, ArrayExtensions.ERandomAccessType.Clamp);
            // With 12 meteors the counter runs from 1 to 11, starting a coroutine on each tick.
            // Requests 3, 6 and 9 skip the enemy search, and request 11 is flagged as the last.
            if (++meteorFireCounter < meteorNum)
                StartCoroutine(CreateMeteorCoroutine(meteorFireCounter % 3 != 0, meteorFireCounter >= meteorNum - 1));
        }
    }
    public override Loc.KeywordValue[] BuildKeywords(int level)
    {
        var keyword = KeywordDatabase.GetEntity(relatedDamage);

        return new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("STAT", keyword.Name),
            new Loc.KeywordValue("DEFAULT_DAMAGE", defaultDamageByLevel.SafeRandomAccess(level, ArrayExtensions.ERandomAccessType.Clamp).ToString()),
            new Loc.KeywordValue("SCALE_DAMAGE", damagePercentByLevel.SafeRandomAccess(level, ArrayExtensions.ERandomAccessType.Clamp).ToString()),
            new Loc.KeywordValue("COUNT", numberOfMeteorsByLevel.SafeRandomAccess(level, ArrayExtensions.ERandomAccessType.Clamp).ToString()),
        };
    }

    private IEnumerator CreateMeteorCoroutine(bool searchEnemy, bool isLastMeteor)
    {
        int count = 0;
        Vector2 pos;
        while (true)
        {
            // After 100 counted attempts the coroutine ends without spawning a meteor.
            if (count >= 100)
            {
                Debug.Log("CreateMeteorCoroutine : count >= 100");
                yield break;
            }
            pos = (Vector2)CastTargetPos + Random.insideUnitCircle * 6.5f;
            // A point on a tile collider is rejected and retried on the next frame, costing one
            // attempt.
            if (Physics2D.OverlapPoint(pos, CombatManager.TileLayerMask))
            {
                count++;
                yield return null;
                continue;
            }

            if (searchEnemy == false)
                break;

            // Past 60 attempts the enemy requirement is dropped, so the next tile-free point is
            // accepted.
            if (count > 60)
                searchEnemy = false;

            var monsters = CombatManager.Instance ? CombatManager.Instance.AllCreatures : null;
            bool anyNearEnemy = false;

            if (monsters != null)
            {
                foreach (var monster in monsters)
                {
                    // A point qualifies when a living creature of a hostile faction stands within
                    // one unit of it.
                    if (monster && !monster.IsDead &&
                        CombatManager.ContainsAttackableFaction(NetworkCaster.GetHostileFactionLayers(EDamageFromType.Magic), monster.faction) &&
                        Vector3.Distance(monster.transform.position, pos) <= 1)
                    {
                        anyNearEnemy = true;
                        break;
                    }
                }
            }

            if (anyNearEnemy)
                break;

            // An enemy-search miss retries in the same frame, without yielding.
            count++;
        }


        // The start height is random between 8 and 12, and the start point lies within 0.5 units
        // of pos, which is the target.
        var bullet = Bullet.Pool.Spawn(meteorBulletPrefab, pos, true, EDamageFromType.Magic, damageId, calculatedDamage, 25, 1.5f,
        NetworkCaster, NetworkCaster.GetHostileFactionLayers(EDamageFromType.Magic), Random.Range(8f, 12f), pos - Random.insideUnitCircle * 0.5f, pos, null, null, 0, elementalType);
        OnCreateProjectile?.Invoke(bullet);

        if (isLastMeteor)
        {
            // The this prefix separates the field from the parameter of the same name; the next
            // timer tick sees the field and despawns the skill.
            this.isLastMeteor = true;
            Debug.Log("Last Meteor Requested");
        }
    }

    public override bool IsAttackMagic()
    {
        return true;
    }
}
