/*
 * Links to magic charms in the same inventory column within five rows above or below. Each created
 * magic skill is hooked so its bullets report hits. On every such hit, this charm fires one extra
 * homing bullet per linked magic charm from the avatar toward the struck target. Each bullet's
 * damage is scaled by the elemental stat matching that charm's contained magic. Links are cleared
 * and rebuilt on every refresh, and cleared on disable, so delegates are not subscribed twice.
 */
using System.Collections.Generic;
using UnityEngine;

#region
using static Loc;
using Mirror;
#endregion

public class Charm_NearMagicBullet : Charm_Basic, IAttackableCharm
{
	public GameObject bulletPrefab;
	
	public string damageId = "Charm_NearMagicBullet";
	public int[] damagePercentByLevel = new int[] { 20, 25, 30, 40 };
	public Sprite magicCharmIconSprite;

	/// <summary>
	/// Charms currently subscribed to; ClearMagic walks this list to unsubscribe before emptying
	/// it.
	/// </summary>
	private List<Charm_Magic> connectedCharms = new List<Charm_Magic>();

	protected override void OnEnabledEffect() {
		base.OnEnabledEffect();
	}

	public override void OnCharmEffectRefreshed() {
		base.OnCharmEffectRefreshed();

		// Clear before search so a refresh does not stack a second OnCreateMagic subscription on
		// the same charm.
		ClearMagic();
		SearchMagic();
	}

	protected override void OnDisabledEffect() {
		base.OnDisabledEffect();

		ClearMagic();
	}

	public override KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset,
		bool showAllLevel, bool ignoreAvatarStatus) {
		string text;
		if (!showAllLevel) {
			text = damagePercentByLevel.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp)
				.ToString("+0;-#");
		} else {
			text = damagePercentByLevel.SafeRandomAccess(0, ArrayExtensions.ERandomAccessType.Clamp)
				       .ToString("+0;-#") + "→" +
			       damagePercentByLevel.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp);
		}

		return new KeywordValue[] {
			new("DAMAGE", text + "%", GetPositiveColor(virtualLevelOffset)),
		};
	}

	private void SearchMagic() {
		if (IsEffectEnabled == false) {
			return;
		}

		// Scans 11 cells, rows -5 to +5 relative to this item, in its own column.
		for (int i = -5; i <= 5; i++) {
			var toTarget = NetworkAvatar.Inventory.FindItem(new ItemPosition(Item.XIdx, Item.YIdx + i));
			if (toTarget != null) {
				Charm_Magic charmMagic = toTarget.Charm as Charm_Magic;
				if (charmMagic != null) {
					connectedCharms.Add(charmMagic);
				}
			}
		}

		foreach (var magic in connectedCharms) {
			if (magic) {
				magic.OnCreateMagic += AddCallback;
			}
		}

		Debug.Log($"Near Magic Bullet : Charm 연결 : {connectedCharms.Count}");
		// Pings this item's inventory cell after the links are rebuilt.
		Inventory.UpdatePing(Item.Position);
	}

	private void ClearMagic() {
		foreach (var magic in connectedCharms) {
			if (magic) {
				magic.OnCreateMagic -= AddCallback;
			}
		}

		connectedCharms.Clear();
	}

	private void AddCallback(IMagicCharm charm, ActiveSkill skill) {
		// Every skill a linked charm creates gets a projectile hook, and each projectile then gets
		// an attack hook.
		skill.OnCreateProjectile += AddBulletCallback;
	}

	private void AddBulletCallback(ProjectileBase pbase) {
		Bullet bullet = pbase as Bullet;
		if (bullet != null) {
			bullet.AddAttackEvent(AddBulletAttackCallback);
		}
	}

	private void AddBulletAttackCallback(CombatBehaviour behaviour, DamageInstance instance, ProjectileBase pbase) {
		if (NetworkAvatar.IsDead) {
			return;
		}

		// One extra bullet per linked charm per hit: three linked charms fire three bullets.
		foreach (var magic in connectedCharms) {
			if (magic) {
				float damage = Charm_Basic.CalculateDamage(this);

				EDamageElementalType elementalType;
				int multiple;
				if (magic.ContainedMagic) {
					// Water maps to Ice damage and Air to Lightning; any other class falls back to
					// Physical.
					switch (magic.ContainedMagic.GetMajorClass()) {
						case EMagicClass.Fire:
							elementalType = EDamageElementalType.Fire;
							multiple = NetworkAvatar.GetCustomStat(ECustomStat.FireDamage);
							break;
						case EMagicClass.Water:
							elementalType = EDamageElementalType.Ice;
							multiple = NetworkAvatar.GetCustomStat(ECustomStat.IceDamage);
							break;
						case EMagicClass.Air:
							elementalType = EDamageElementalType.Lightning;
							multiple = NetworkAvatar.GetCustomStat(ECustomStat.LightningDamage);
							break;
						default:
							elementalType = EDamageElementalType.Physical;
							multiple = NetworkAvatar.GetCustomStat(ECustomStat.PhysicalDamage);
							break;
					}
				} else {
					elementalType = EDamageElementalType.Physical;
					multiple = 100;
				}

				// The elemental stat is used as a percentage; charms with no contained magic use a
				// multiplier of 100, which is the full damage.
				damage = damage * multiple / 100f;

				// Random point within 3 units of the avatar, used as a decoy target by the
				// firework homing movement before it reaches the hit target.
				var p = NetworkAvatar.transform.position + (Vector3)(Random.insideUnitCircle * 3f);

				var projectile = Bullet.Pool.Spawn(bulletPrefab, NetworkAvatar.transform.position, true, EDamageFromType.None, damageId, damage, 0, 0, NetworkAvatar, NetworkAvatar.GetHostileFactionLayers(EDamageFromType.None), 0.45f, NetworkAvatar.transform.position, behaviour.transform.position, null, null, 0, elementalType);
				var projectileMove = projectile.MoveModule as BulletMoveModule_FireworkHoming;
				if (projectileMove != null) {
					projectileMove.TurnOnFakeTarget(p);
				}
			}
		}
	}

	/// <summary>
	/// Returns this level's damage percent for the IAttackableCharm interface, clamped to the
	/// table.
	/// </summary>
	public float GetDamage(UnitAvatar avatar) {
		return damagePercentByLevel.SafeRandomAccess(CurrentLevelToIdx(), ArrayExtensions.ERandomAccessType.Clamp);
	}
}
