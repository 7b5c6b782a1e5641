/*
 * Instant self-heal. OnStartMagic spawns a heal effect at the caster, heals by the level's table
 * entry and adds Cost to the caster's reservedMp. OnServerUpdate then keeps the skill alive for
 * just over one second before despawning it.
 */
using UnityEngine;
/// <summary>
/// 즉시 발동식 자힐
/// </summary>
public class ActiveSkill_HealSelf : ActiveSkill
{
    public GameObject healFxPrefab;

    public float[] healTableByLevel = new float[] { 1, 1, 2 };
    /// <summary>
    /// 본래 +1 해야하는데 회복력에 의해 0으로 회귀하기 때문에 보정함.
    /// </summary>
    /// <returns></returns>
    public override int GetPossibleMaxLevel()
    {
        return Mathf.Max(base.GetPossibleMaxLevel(), healTableByLevel.Length);
    }

    protected override void OnServerUpdate()
    {
        base.OnServerUpdate();

        timer += Time.deltaTime;

        // 1초지나면 자동으로 사라짐
        if (timer > 1)
        {
            Despawn();
        }
    }
    protected override void OnStartMagic()
    {
        base.OnStartMagic();

        // 객체 생성
        RpcHeal(NetworkCaster.transform.position + new Vector3(0f, -0.0001f));

        // 치유
        NetworkCaster.Heal(healTableByLevel.SafeRandomAccess(Level, ArrayExtensions.ERandomAccessType.Clamp));

        // MP 소모
        NetworkCaster.reservedMp += Cost;

    }

    /// <summary>
    /// Seconds since the start, accumulated by OnServerUpdate; the skill despawns once this passes
    /// 1.
    /// </summary>
    private float timer;

    public void RpcHeal(Vector3 pos)
    {
        SpriteFx.Pool.Spawn(healFxPrefab, pos);
    }

    public override string GetSpecsValue(int level)
    {
        return KeywordDatabase.Convert(base.GetSpecsValue(level), false, true, true);
    }

    public override Loc.KeywordValue[] BuildKeywords(int level)
    {
        return new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("AMOUNT", healTableByLevel.SafeRandomAccess(level, ArrayExtensions.ERandomAccessType.Clamp).ToString()),
        };
    }
}
