/*
 * A combined burn and electric debuff. On the server it deals burn ticks scaled by stacks,
 * Amplified and the caster's custom stats. It also builds up an electric burst, which fires when
 * the duration is refreshed or the debuff is destroyed and is scaled by how much of addDamageTimer
 * has run. A luck roll on each stack attempt can fire an extra one-stack burst. The caster's
 * BLUEBURNCHANGE stat switches the fx to blue prefabs and the tick element to Ice, and burst fx
 * asked for before spawn finalization are held until OnSpawnFinalized.
 */
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class CharacterDebuff_Plasma : CharacterDebuff
{
	public const float BurnDamageMultiplier = 0.18f;

	public const float BurnEvoDamageMultiplier = 0.28f;

	[SyncVar(hook = "OnIsBlueBurnChanged")]
	public bool isBlueBurn;

	public bool NetworkisBlueBurn
	{
		get => isBlueBurn;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref isBlueBurn, 8uL, OnIsBlueBurnChanged);
	}

	public GameObject damageFxPrefab;

	public EventReference chimDamageEvent;

	private bool attackFxRequestedBeforeSpawn;

	private Vector3 attackFxRequestedBeforeSpawnPosition = Vector3.zero;

	[Header("Blue Burn")]
	public GameObject blueBurnStartFxPrefab;

	public GameObject blueBurnLoopFxPrefab;

	public const int DefaultStackCount = 2;

	public string id = "PLASMA";

	[Header("Burn")]
	public Timer tickTimer = new Timer(0.5f);

	public string damageId = "Debuff_Burn";

	[Header("Electric")]
	public int statDamagePercent = 100;

	public Timer addDamageTimer = new Timer(0.999f);

	public string electricDamageId = "Debuff_Electric";

	public override string ID => id;

	public override int MaxStackCount
	{
		get
		{
			if (NetworkAttacker != null)
			{
				// The stack cap is the default 2 plus the caster's BURNSTACK and ELECTRICSTACK;
				// for example 1 and 2 give a cap of 5.
				return 2 + NetworkAttacker.GetCustomStatUnsafe("BURNSTACK") + NetworkAttacker.GetCustomStatUnsafe("ELECTRICSTACK");
			}
			return base.MaxStackCount;
		}
	}

	public override bool CompareID(string id)
	{
		// Also matches "BURN" and "ELECTRIC", so a lookup by either id finds this debuff.
		return base.CompareID(id) || id == "BURN" || id == "ELECTRIC";
	}

	/// <summary>
	/// Returns the per-stack burn tick damage from the caster's stats; a missing avatar gives 1
	/// with the Fire element.
	/// </summary>
	public static float CalculateTickDamage(UnitAvatar avatar, out EDamageElementalType elementalType)
	{
		elementalType = EDamageElementalType.Fire;
		if (!avatar)
		{
			return 1f;
		}
		float multiplier = ((avatar.GetCustomStatUnsafe("BURNEVO") > 0) ? BurnEvoDamageMultiplier : BurnDamageMultiplier);
		int blueBurnChange = avatar.GetCustomStatUnsafe("BLUEBURNCHANGE");
		int lightningDamage = avatar.GetCustomStat(ECustomStat.LightningDamage);
		int fireDamage = avatar.GetCustomStat(ECustomStat.FireDamage);
		int iceDamage = avatar.GetCustomStat(ECustomStat.IceDamage);
		float tickDamage;
		if (blueBurnChange > 0)
		{
			// Blue burn example: fire 10, ice 20, lightning 6, multiplier 0.18 gives main (20+6)/2
			// = 13 and sub 10, so the tick is 13*0.18 + 10*0.18*0.25 = 2.34 + 0.45 = 2.79, with
			// the Ice element because fire is below ice.
			float mainDamage = (Mathf.Max(fireDamage, iceDamage) + lightningDamage) / 2f;
			float subDamage = Mathf.Min(fireDamage, iceDamage);
			tickDamage = mainDamage * multiplier + subDamage * multiplier * 0.25f;
			if (fireDamage < iceDamage)
			{
				elementalType = EDamageElementalType.Ice;
			}
		}
		else
		{
			// Without blue burn, fire and lightning add at full weight; fire 10 and lightning 6 at
			// 0.18 give 2.88.
			tickDamage = (fireDamage + lightningDamage) * multiplier;
		}
		float plasmaBonus = 1f + avatar.GetCustomStatUnsafe("PLASMADAMAGE") / 100f;
		int damageBonus = avatar.GetCustomStatUnsafe("BURNDAMAGE") + avatar.GetCustomStatUnsafe("ELECTRICDAMAGE");
		// The bonuses multiply: BURNDAMAGE 20 plus ELECTRICDAMAGE 10 gives ×1.3, and with
		// PLASMADAMAGE 50 (×1.5) the total factor is 1.95.
		tickDamage *= (100f + damageBonus) / 100f * plasmaBonus;
		return tickDamage;
	}

	protected override void CreateStartFx(Vector3 pos)
	{
		// A missing caster, or one without BLUEBURNCHANGE, falls back to the base start fx.
		if (!NetworkAttacker || NetworkAttacker.GetCustomStatUnsafe("BLUEBURNCHANGE") <= 0)
		{
			base.CreateStartFx(pos);
		}
		else if (blueBurnStartFxPrefab != null)
		{
			SpriteFx.Pool.Spawn(blueBurnStartFxPrefab, pos);
		}
	}

	protected override void CreateLoopFx()
	{
		if (!NetworkAttacker || NetworkAttacker.GetCustomStatUnsafe("BLUEBURNCHANGE") <= 0)
		{
			base.CreateLoopFx();
			return;
		}
		// The current loop fx is removed first so that switching to the blue prefab leaves only
		// one loop object.
		DestroyLoopFx();
		if (blueBurnLoopFxPrefab != null)
		{
			loopFxObject = UnityEngine.Object.Instantiate(blueBurnLoopFxPrefab, new Vector3(-4000f, 4000f, 0f), Quaternion.identity);
			loopElementalParticle = loopFxObject.GetComponent<ElementalParticle>();
		}
	}

	protected override void OnUpdate_Server()
	{
		base.OnUpdate_Server();
		// Advances the electric timer every server frame; its elapsed time divided by its length
		// later scales the burst.
		addDamageTimer.AddTimerNoLimit(Time.deltaTime);
		float speedMultiplier = 1f;
		if (NetworkAttacker != null)
		{
			// BURNSPEED is a percentage on the tick clock: 50 makes it run at 1.5×, so 0.5 s ticks
			// come about every 0.33 s.
			speedMultiplier += NetworkAttacker.GetCustomStatUnsafe("BURNSPEED") / 100f;
		}
		if (NetworkTarget != null && !NetworkTarget.IsDead && tickTimer.Update(Time.deltaTime * speedMultiplier))
		{
			float amplifyRatio = 1f;
			EDamageElementalType elementalType = EDamageElementalType.Fire;
			if (NetworkAttacker != null)
			{
				amplifyRatio = CalculateTickDamage(NetworkAttacker, out elementalType);
			}
			// Tick damage is stacks × Amplified × the per-stack value, which stays 1 when there is
			// no caster.
			DamageInstance damage = DamageInstance.GetDamage(NetworkAttacker, damageId, NetworkTarget.transform.position, uint.MaxValue, CurrentStack * Amplified * amplifyRatio);
			damage.elementalType = elementalType;
			NetworkTarget.ApplyDamage(damage);
		}
	}

	protected override void DestroyInner()
	{
		// The final burst is scaled by the fraction of addDamageTimer that has run; for example
		// 1.5 s of a 2.999 s timer gives about 0.5.
		float amplifyRatio = addDamageTimer.GetTimer() / addDamageTimer.time;
		Attack(NetworkTarget, CurrentStack, amplifyRatio);
		base.DestroyInner();
	}

	[ClientRpc]
	private void RpcChimFx(uint ownerNetId, Vector2 pos)
	{
		if (damageFxPrefab != null)
		{
			SpriteFx spriteFx = SpriteFx.Pool.Spawn(damageFxPrefab, pos);
			if (spriteFx != null && GameCamera.Instance != null && GameCamera.Instance.Observer != null)
			{
				// Passes 1 when the local observer is the caster and 0 for everyone else.
				int multiplier = ((GameCamera.Instance.Observer.netId == ownerNetId) ? 1 : 0);
				spriteFx.SetTransparentOnMultiplayer(isTransparent: true, multiplier);
			}
		}
		if (!chimDamageEvent.IsNull)
		{
			RuntimeManager.PlayOneShot(chimDamageEvent, pos);
		}
	}

	protected override void InitializeInner(UnitAvatar caster, UnitAvatar target, float amplified, float defaultDuration, float durationBonusPercent)
	{
		base.InitializeInner(caster, target, amplified, defaultDuration, durationBonusPercent);
		// The electric timer's length follows the debuff's default duration.
		addDamageTimer.time = defaultDuration - 0.001f;
	}

	public override void RefreshDurationTimer(float defaultDuration, float bonusPercent)
	{
		// The burst built up so far is discharged before the timer is reset to zero; if the reset
		// came first, the elapsed ratio would be lost.
		float ratio = addDamageTimer.GetTimer() / addDamageTimer.time;
		Attack(NetworkTarget, CurrentStack, ratio);
		base.RefreshDurationTimer(defaultDuration, bonusPercent);
		addDamageTimer.time = defaultDuration - 0.001f;
		addDamageTimer.SetTimer(0f);
	}

	private void Attack(UnitAvatar target, int stack, float damageRatio)
	{
		if (!(target == null) && !target.IsDead)
		{
			float statDamage = 1f;
			if (NetworkAttacker != null)
			{
				// The fire plus lightning sum is halved in integer math before the cast, so 5 + 6
				// gives 5, which is then scaled by statDamagePercent / 100.
				statDamage = (float)((NetworkAttacker.GetCustomStat(ECustomStat.FireDamage) + NetworkAttacker.GetCustomStat(ECustomStat.LightningDamage)) / 2) * (float)statDamagePercent * 0.01f;
			}
			float attackDamage = statDamage * damageRatio;
			if (NetworkAttacker != null)
			{
				float plasmaBonus = 1f + NetworkAttacker.GetCustomStatUnsafe("PLASMADAMAGE") / 100f;
				int damageBonus = NetworkAttacker.GetCustomStatUnsafe("BURNDAMAGE") + NetworkAttacker.GetCustomStatUnsafe("ELECTRICDAMAGE");
				attackDamage *= (100f + damageBonus) / 100f * plasmaBonus;
			}
			// The stack count passed in is CurrentStack for refresh and destroy bursts and 1 for
			// luck bursts.
			attackDamage *= stack;
			UnityEngine.Debug.Log(string.Format("Attack: {0}, Stack: {1}, Damage Ratio: {2}, Amplified: {3}", attackDamage, stack, damageRatio, Amplified));
			DamageInstance damage = DamageInstance.GetDamage(NetworkAttacker, electricDamageId, target.transform.position, uint.MaxValue, Amplified * attackDamage);
			damage.elementalType = EDamageElementalType.Lightning;
			damage.flag = "DEBUFF_ELECTRIC";
			target.ApplyDamage(damage);
			// The fx is placed half the target actor's height above its position.
			Vector3 fxPosition = target.transform.position + new Vector3(0f, target.TopdownActor.size.y * 0.5f);
			// Before spawn finalization the RPC is not sent; only the latest position is stored,
			// and OnSpawnFinalized replays it once.
			if (IsSpawnFinalized)
			{
				if (NetworkAttacker != null)
				{
					RpcChimFx(NetworkAttacker.netId, fxPosition);
				}
			}
			else
			{
				attackFxRequestedBeforeSpawnPosition = fxPosition;
				attackFxRequestedBeforeSpawn = true;
			}
		}
	}

	protected override void OnSpawnFinalized()
	{
		base.OnSpawnFinalized();
		if (attackFxRequestedBeforeSpawn)
		{
			if (NetworkAttacker != null)
			{
				RpcChimFx(NetworkAttacker.netId, attackFxRequestedBeforeSpawnPosition);
			}
			attackFxRequestedBeforeSpawn = false;
		}
	}

	public override void AddStack()
	{
		base.AddStack();
		// Blue burn is set again from the caster's current BLUEBURNCHANGE on each stack add; this
		// field's change hook rebuilds the loop fx.
		if (NetworkAttacker.GetCustomStatUnsafe("BLUEBURNCHANGE") > 0)
		{
			isBlueBurn = true;
		}
		else
		{
			isBlueBurn = false;
		}
	}

	protected override void AddStackInner()
	{
		sbyte addCount = 1;
		if (NetworkAttacker != null)
		{
			// BURNADD adds extra stacks per add: BURNADD 2 adds 3 stacks at once. The values are
			// cast to sbyte.
			addCount = (sbyte)(addCount + (sbyte)NetworkAttacker.GetCustomStatUnsafe("BURNADD"));
			UnityEngine.Debug.Log($"Plasma Total Stack in once : {addCount}");
		}
		NetworkCurrentStack = (sbyte)(CurrentStack + addCount);
		// The luck roll runs on every stack attempt, both here and when the cap blocks the add.
		CheckLuck();
	}

	protected override void AddStackFailedByMaxStackCount()
	{
		base.AddStackFailedByMaxStackCount();
		CheckLuck();
	}

	private void CheckLuck()
	{
		if (NetworkAttacker != null && NetworkTarget != null)
		{
			int luck = NetworkAttacker.GetCustomStatUnsafe("ELECTRICLUCK");
			// Range(0, 100) returns 0 to 99, so a luck of 30 fires 30% of the time and 100 or more
			// always fires.
			if (luck > 0 && UnityEngine.Random.Range(0, 100) < luck)
			{
				// A luck burst uses one stack and a ratio of 1 plus the duration bonus percent /
				// 100; a bonus of 40 gives 1.4.
				float ratio = 1f + GetBonusPercent(NetworkAttacker) / 100f;
				Attack(NetworkTarget, 1, ratio);
			}
		}
	}

	protected override float GetBonusPercent(UnitAvatar attacker)
	{
		if (attacker != null)
		{
			// The duration bonus percent is the general DebuffDuration stat plus BURNDURATION.
			return attacker.GetCustomStat(ECustomStat.DebuffDuration) + attacker.GetCustomStatUnsafe("BURNDURATION");
		}
		return base.GetBonusPercent(attacker);
	}

	protected override float GetAdditionalDuration(UnitAvatar attacker)
	{
		if (attacker != null)
		{
			// ELECTRICQUICKNESS shortens the duration: a value of 5 returns -0.5.
			return (float)(-attacker.GetCustomStatUnsafe("ELECTRICQUICKNESS")) / 10f;
		}
		return 0f;
	}

	public override List<(string, string)> ConvertValue()
	{
		List<(string, string)> values = base.ConvertValue();
		// These display values repeat BurnDamageMultiplier and BurnEvoDamageMultiplier as
		// percentages.
		float damagePercent = 18f;
		float evoDamagePercent = 28f;
		values.Add(("DAMAGE", damagePercent.ToString("0.##")));
		values.Add(("DAMAGE_EVO", evoDamagePercent.ToString("0.##")));
		values.Add(("ELECTRIC_DAMAGE", statDamagePercent.ToString()));
		values.Add(("STACK", 2.ToString()));
		return values;
	}

	private void OnIsBlueBurnChanged(bool oldValue, bool newValue)
	{
		CreateLoopFx();
	}
}
