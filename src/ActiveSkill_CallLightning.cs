/*
 * Runs a timed sequence through the None, Firing and End states. OnStartMagic sets the damage from
 * the charging tier and returns to None. After delayTime, OnServerUpdate starts FireCoroutine and
 * moves to Firing. The coroutine looks for living hostile units around the cast point and picks a
 * random one, or a random nearby point if none is found. After 0.1 s it moves to End, where the
 * skill despawns once no tracked bullet is still spawned.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class ActiveSkill_CallLightning : ActiveSkill
{
	public Timer delayTime = new Timer(0.66f);
	List<UnitAvatar> targets = new List<UnitAvatar>();
	/// <summary>
	/// None waits for the delay, Firing covers the coroutine, and End waits for the bullets to
	/// finish.
	/// </summary>
	private enum EFireState
	{
		None, Firing, End
	}
	private EFireState fireState;

	public float[] damageByChargingTier = new float[] { 0.4f, 0.5f, 0.6f, 0.7f };
	public int maxAttackNum = 5;

	public float aimRadius = 3;
	/// <summary>
	/// This buffer is reused by every overlap query instead of allocating new arrays.
	/// </summary>
	Collider2D[] cachedHits = new Collider2D[15];
	private List<Bullet> bullets = new List<Bullet>();

	public LocalizedString lightningCountFormulaString = new LocalizedString();

	/// <summary>
	/// Resets the state and the tracked bullets so a reused instance starts again from None.
	/// </summary>
	public override void OnDespawn()
    {
        base.OnDespawn();
		fireState = EFireState.None;
		bullets.Clear();
	}

    // privates
    float calculatedDamage = 0;

    protected override void OnStartMagic()
    {
        base.OnStartMagic();
        fireState = EFireState.None;
        targets.Clear();

		// Damage is indexed by charging tier, not by level. Tier 2 gives 0.6, and a 50% magic
		// bonus raises that to 0.9.
		float damage = ArrayExtensions.SafeRandomAccess(damageByChargingTier, ChargingTier);
		damage += damage * (NetworkCaster.GetCustomStat(ECustomStat.MagicDamageBonus) / 100f);
		damage += damage * (MpSkillDamage * 0.01f);

		if (Cost > 0)
		{
			float mpCostRatio = Cost / 10f;
			float bonusByMp = damage * (mpCostRatio * (NetworkCaster.GetCustomStatUnsafe("MAGICMP") * 0.01f));
			damage += bonusByMp;
		}

		damage *= power;
		calculatedDamage = damage;
	}
	protected override void OnServerUpdate()
    {
        base.OnServerUpdate();

        if (fireState == EFireState.None)
        {
			if (delayTime.Update(Time.deltaTime))
			{
				fireState = EFireState.Firing;
				StartCoroutine(FireCoroutine());
			}
		}
		else if (fireState == EFireState.End)
        {
			// The skill stays alive while any tracked bullet is still spawned. An empty list
			// counts as all disabled.
			bool allDisabled = true;
			foreach (Bullet bullet in bullets)
			{
				if (bullet && bullet.IsSpawned)
                    allDisabled = false;
			}
			if (allDisabled)
            {
				Despawn();
			}
		}
	}

    private IEnumerator FireCoroutine()
    {
        // find target
        List<UnitAvatar> list = new List<UnitAvatar>();
        int count = BratavexPhysics2D.OverlapCircle(CastTargetPos, aimRadius, cachedHits, CombatManager.Topdown1FLayerMask);
        for (int i = 0; i < count; i++)
        {
            UnitAvatar avatar = cachedHits[i].GetComponent<UnitAvatar>();
            if (avatar && !avatar.IsDead)
            {
                // Only living units whose faction is hostile to the caster's magic are kept as
                // candidates.
                if (CombatManager.ContainsAttackableFaction(NetworkCaster.GetHostileFactionLayers(EDamageFromType.Magic), avatar.faction))
                {
                    list.Add(avatar);
                }
            }
        }
        if (list.Count > 0)
        {
            UnitAvatar target = list.GetRandom();
            Vector3 targetPos = target.transform.position;
        }
        else
        {
            Vector3 targetPos = CastTargetPos + (Vector3)Random.insideUnitCircle;
        }
        yield return new WaitForSeconds(0.1f);
        fireState = EFireState.End;
    }
    private void HandleAttackTarget(CombatBehaviour target, DamageInstance damage, ProjectileBase projectile)
	{

	}

	public override bool IsAttackMagic()
	{
		return true;
	}
}
