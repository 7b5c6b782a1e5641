/*
 * Executes non-boss enemies whose health would fall to or below a per-level percentage of their
 * maximum after a hit from the owner. HandleHpCheck runs before the damage is applied, adds MaxHp
 * to the hit, tags it with damageId and stores the victim in target. HandleKillCheck runs after
 * the attack and, if that same victim is now dead, tells clients to spawn killFxPrefab at its
 * position. On the server LateUpdate clears target every frame, so the effect only follows a hit
 * marked in the same frame.
 */
using Mirror;
using UnityEngine;

public class Charm_MinHPKill : Charm_Basic
{
	public float[] minHPPercentByLevel = new float[4] { 4f, 8f, 13f, 21f };

	public string damageId = "Charm_MinHPKill";

	public GameObject killFxPrefab;

	/// <summary>
	/// Victim marked by HandleHpCheck this frame; HandleKillCheck compares against it by reference.
	/// </summary>
	private UnitAvatar target;

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		return new Loc.KeywordValue[1]
		{
			new Loc.KeywordValue("LIMIT", (showAllLevel ? (ArrayExtensions.SafeRandomAccess(minHPPercentByLevel, 0).ToString("+0.#;-#.#") + "→" + ArrayExtensions.SafeRandomAccess(minHPPercentByLevel, maxLevel).ToString()) : ArrayExtensions.SafeRandomAccess(minHPPercentByLevel, LevelToIdx(level)).ToString("+0.#;-#.#")) + "%", Charm_Basic.GetPositiveColor(virtualLevelOffset))
		};
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		// Both handlers are removed again in OnDisabledEffect, so the subscriptions stay balanced.
		base.NetworkAvatar.OnAttackUnitBeforeOperation += HandleHpCheck;
		base.NetworkAvatar.OnAttackUnit += HandleKillCheck;
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		base.NetworkAvatar.OnAttackUnitBeforeOperation -= HandleHpCheck;
		base.NetworkAvatar.OnAttackUnit -= HandleKillCheck;
	}

	private void LateUpdate()
	{
		if (base.isServer)
		{
			target = null;
		}
	}

	private void HandleHpCheck(UnitAvatar avatar, DamageInstance instance)
	{
		if (!base.NetworkAvatar.IsDead && avatar.monsterType != EMonsterType.Miniboss && avatar.monsterType != EMonsterType.Boss)
		{
			float hpAfterDamage = avatar.hp - instance.damage;
			float maxHp = avatar.MaxHp;
			// Thresholds are percentages: at 8%, a 200-HP monster at 30 HP hit for 15 drops to
			// 15/200 = 0.075 ≤ 0.08, so the hit gains 200 damage.
			if (hpAfterDamage / maxHp <= ArrayExtensions.SafeRandomAccess(minHPPercentByLevel, CurrentLevelToIdx()) * 0.01f)
			{
				instance.damage += avatar.MaxHp;
				instance.SetElementalTypeToNormal(showParticle: false, new Color(0.647f, 0.458f, 1f, 1f));
				instance.id = damageId;
				target = avatar;
			}
		}
	}

	private void HandleKillCheck(UnitAvatar victim, DamageInstance instance)
	{
		if (!base.NetworkAvatar.IsDead && !(target != victim) && victim.monsterType != EMonsterType.Miniboss && victim.monsterType != EMonsterType.Boss && victim.hp <= 0f)
		{
			RpcCreateKillFx(((Component)victim).transform.position);
		}
	}

	[ClientRpc]
	public void RpcCreateKillFx(Vector3 pos)
	{
		SpriteFx.Pool.Spawn(killFxPrefab, pos + Vector3.down * 0.0001f, null);
	}
}
