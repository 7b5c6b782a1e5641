/*
 * A wound bleed. On the server it damages a living target every tickTimer period, using the base
 * damage raised by the caster's WOUNDDAMAGE percent and multiplied by Amplified and stacks, drawn
 * in a custom color.
 */
using System.Collections.Generic;
using UnityEngine;

public class CharacterDebuff_Wound : CharacterDebuff
{
	public string id = "WOUND";

	[Header("Wound")]
	public Timer tickTimer = new Timer(1f);

	public string damageId = "Debuff_Wound";

	public Color color = new Color(0.72f, 0.44f, 0.82f, 1f);

	public float damage = 1f;

	public const int DefaultStackCount = 4;

	public override string ID => id;

	public override int MaxStackCount
	{
		get
		{
			if (NetworkAttacker != null)
			{
				// The cap is the default 4 plus the caster's WOUNDSTACK, and the base cap when
				// there is no caster.
				return 4 + NetworkAttacker.GetCustomStatUnsafe("WOUNDSTACK");
			}
			return base.MaxStackCount;
		}
	}

	protected override void OnUpdate_Server()
	{
		base.OnUpdate_Server();
		if (tickTimer.Update(Time.deltaTime) && NetworkTarget != null && !NetworkTarget.IsDead)
		{
			float tickDamage = damage;
			if (NetworkAttacker != null)
			{
				// WOUNDDAMAGE is a percentage of the base: damage 1 with 25 gives 1.25, so 4
				// stacks at Amplified 1 deal 5 per tick.
				tickDamage += damage * NetworkAttacker.GetCustomStatUnsafe("WOUNDDAMAGE") / 100f;
			}
			DamageInstance damageInstance = DamageInstance.GetDamage(NetworkAttacker, damageId, NetworkTarget.transform.position, uint.MaxValue, Amplified * tickDamage * CurrentStack);
			damageInstance.SetCustomColor(enable: true, color);
			NetworkTarget.ApplyDamage(damageInstance);
		}
	}

	public override List<(string, string)> ConvertValue()
	{
		List<(string, string)> values = base.ConvertValue();
		values.Add(("DAMAGE", damage.ToString("0.##")));
		// The STACK display value repeats DefaultStackCount, not the stat-raised cap.
		values.Add(("STACK", 4.ToString()));
		return values;
	}
}
