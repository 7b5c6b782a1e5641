/*
 * A poison debuff. On the server it damages a living target every poisonTickTimer period, using
 * the base damage raised by the caster's POISONDAMAGE percent and multiplied by Amplified and
 * stacks, drawn in a custom color. While the status is applied, it adds debuffResistDecrease to
 * the caster's POISONDEBUFFDAMAGEBONUS stat, and it takes the same amount away on removal.
 */
using System.Collections.Generic;
using UnityEngine;

public class CharacterDebuff_Poison : CharacterDebuff
{
	public string id = "POISON";

	[Header("Poison")]
	public Timer poisonTickTimer = new Timer(1f);

	public string damageId = "Debuff_Poison";

	public Color color = new Color(0.72f, 0.44f, 0.82f, 1f);

	public float damage = 1f;

	public bool isSystemDamage;

	[Header("DebuffResist")]
	public int debuffResistDecrease = 10;

	public const int DefaultStackCount = 1;

	public override string ID => id;

	public override int MaxStackCount
	{
		get
		{
			if (NetworkAttacker != null)
			{
				// The cap is 1 plus the caster's POISONSTACK, and 1 when there is no caster.
				return 1 + NetworkAttacker.GetCustomStatUnsafe("POISONSTACK");
			}
			return 1;
		}
	}

	protected override void OnUpdate_Server()
	{
		base.OnUpdate_Server();
		if (poisonTickTimer.Update(Time.deltaTime) && NetworkTarget != null && !NetworkTarget.IsDead)
		{
			float tickDamage = damage;
			if (NetworkAttacker != null)
			{
				// POISONDAMAGE is a percentage of the base: damage 1 with 50 gives 1.5 before
				// Amplified and stacks.
				tickDamage += damage * NetworkAttacker.GetCustomStatUnsafe("POISONDAMAGE") / 100f;
			}
			DamageInstance damageInstance = DamageInstance.GetDamage(NetworkAttacker, damageId, NetworkTarget.transform.position, uint.MaxValue, Amplified * tickDamage * CurrentStack);
			damageInstance.isSystemDamage = isSystemDamage;
			damageInstance.SetCustomColor(enable: true, color);
			NetworkTarget.ApplyDamage(damageInstance);
		}
	}

	protected override void ApplyStatusInner()
	{
		base.ApplyStatusInner();
		if (NetworkAttacker != null)
		{
			// The add here and the subtract in RemoveStatusInner must stay paired, or the caster's
			// stat drifts with each apply.
			NetworkAttacker.AddCustomStatUnsafe("POISONDEBUFFDAMAGEBONUS", debuffResistDecrease);
		}
	}

	protected override void RemoveStatusInner()
	{
		base.RemoveStatusInner();
		if (NetworkAttacker != null)
		{
			NetworkAttacker.AddCustomStatUnsafe("POISONDEBUFFDAMAGEBONUS", -debuffResistDecrease);
		}
	}

	public override List<(string, string)> ConvertValue()
	{
		List<(string, string)> values = base.ConvertValue();
		values.Add(("TIME", poisonTickTimer.time.ToString("0.##")));
		values.Add(("DURATION", defaultDuration.ToString("0.##")));
		values.Add(("DAMAGE", damage.ToString("0.##")));
		values.Add(("STACK", 1.ToString()));
		values.Add(("RESIST", debuffResistDecrease.ToString()));
		return values;
	}
}
