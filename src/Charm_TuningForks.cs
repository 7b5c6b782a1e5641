/*
 * A charm that charges the owner's next weapon hit with an area blast whenever it casts magic off
 * cooldown. Each server-side magic creation while the 3 s cooldown is ready restarts the cooldown
 * and adds a stack, up to maxStack, shown in an effect HUD. The next direct attack on a living
 * target spends all stacks on a radius-2 blast at the target, dealing CalculateDamage times the
 * stack count. GetDamage scales the base from the owner's strongest damage stats, and
 * RpcAttackCreated plays the sound, effect and camera distortion on clients.
 */
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using static SpriteFx;
using UnityEngine;

public class Charm_TuningForks : Charm_Basic, IAttackableCharm
{
	public int[]						damagePercentByLevel		= new int[] { 100, 140, 190, 250, 320, 400 };
	public Timer						cooldownTimer				= new Timer(3);
	public string						damageId					= "Charm_TuningForks";
	public Color						damageColor					= Color.red;
	/// <summary>
	/// How many of the four damage stats, highest first, GetDamage averages. GetDamage clamps this
	/// to 1..4 again at runtime.
	/// </summary>
	[Range(1, 4)]
	public int							calculateElementalCount		= 3;
	private bool						enhancedWeaponDamage;
	private Collider2D[]				colliders					= new Collider2D[10];
	private SkillController				skillController;
	[Header("Stack")]
	public int							maxStack					= 5;

	[Header("Value HUD")]
	public string						valueHUD_ID;
	/// <summary>
	/// Stacks charged since the last blast; zero whenever no charge is pending.
	/// </summary>
	private int							currentStack;

	public GameObject					attackFxPrefab;

	[Header("Sound")]
	public EventReference				attackSoundEventReference;

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string damageText;
		if (!showAllLevel)
			damageText = damagePercentByLevel.SafeRandomAccess(
				LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp)
				.ToString();
		else
			damageText = $"{damagePercentByLevel.SafeRandomAccess(0, ArrayExtensions.ERandomAccessType.Clamp)}"
			+ $"→{damagePercentByLevel.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp)}";

		return new Loc.KeywordValue[]
		{
			new Loc.KeywordValue("DAMAGEPERCENT", damageText, Charm_Basic.GetPositiveColor(virtualLevelOffset)),
			new Loc.KeywordValue("COOLDOWN", cooldownTimer.time.ToString()),
			new Loc.KeywordValue("MAXSTACK", maxStack.ToString()),
			new Loc.KeywordValue("ELEMENTALCOUNT", calculateElementalCount.ToString()),
		};
	}
	protected override void OnConnected(int instanceID)
	{
		base.OnConnected(instanceID);
		// OnEnabledEffect and OnDisabledEffect subscribe through this reference, so it has to be
		// set here before either runs.
		skillController = NetworkAvatar.GetComponent<SkillController>();
	}
	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		skillController.OnCreateMagicServerside += OnCreateMagic;
		NetworkAvatar.OnAttackUnit += HandleAttackUnit;
		// Starts full so the first magic cast after enabling charges at once.
		cooldownTimer.Ratio = 1f;
	}
	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		skillController.OnCreateMagicServerside -= OnCreateMagic;
		NetworkAvatar.OnAttackUnit -= HandleAttackUnit;
		// Disabling the effect discards any pending charge and its HUD.
		enhancedWeaponDamage = false;
		currentStack = 0;
		NetworkAvatar.DestroyEffectHUD(GetCharmHUDID());
	}
	protected override void OnUpdate()
	{
		base.OnUpdate();

		// Ticks only while the cooldown is not ready.
		if (!cooldownTimer.Check())
			cooldownTimer.AddTimer(Time.deltaTime);
	}
	void OnCreateMagic(ActiveSkill skill)
	{
		if (cooldownTimer.Check())
		{
			cooldownTimer.Ratio = 0f;
			// The first charge creates the HUD with one stack. Later charges add a stack capped at
			// maxStack, so with maxStack 5 a sixth cast still leaves 5.
			if (!enhancedWeaponDamage)
			{
				currentStack = 1;
				NetworkAvatar.CreateEffectHUD(valueHUD_ID, GetCharmHUDID());
				enhancedWeaponDamage = true;
			}
			else
			{
				currentStack++;
				currentStack = Mathf.Clamp(currentStack, 0, maxStack);
				NetworkAvatar.SetEffectHUDValue(GetCharmHUDID(), currentStack.ToString());
			}
		}
	}
	void HandleAttackUnit(UnitAvatar target, DamageInstance damageInstance)
	{
		if (NetworkAvatar.IsDead)
			return;

		if (!IsEffectEnabled)
			return;

		if (!enhancedWeaponDamage)
			return;

		// Only direct weapon hits consume the charge. A hit carrying fromType None, as this
		// charm's blast does, is ignored.
		if (damageInstance.fromType != EDamageFromType.DirectAttack)
			return;

		if (target.IsDead)
			return;

		// The charge state is cleared before the blast, and the stack count is passed in before it
		// is zeroed.
		enhancedWeaponDamage = false;
		NetworkAvatar.DestroyEffectHUD(GetCharmHUDID());
		CreateAttack(target.transform.position, currentStack);
		currentStack = 0;
	}
	void CreateAttack(Vector2 position, int stack)
	{
		// The RPC is sent first. Then damage is applied on the server to each combat target found
		// within radius 2, using the ten-slot colliders buffer.
		RpcAttackCreated(position);

		float damage = Charm_Basic.CalculateDamage(this);

		damage *= stack;

		int hitCount = BratavexPhysics2D.OverlapCircle(position, 2f, colliders, CombatManager.Topdown1FLayerMask);
		for (int i = 0; i < hitCount; i++)
		{
			if (colliders[i].TryGetComponent(out Hitbox hitbox))
			{
				CombatBehaviour target = hitbox.GetCombatBehaviour(0);
				if (target)
				{
					DamageInstance damageInstance =
						DamageInstance.GetDamage(NetworkAvatar, damageId, target.transform.position, NetworkAvatar.GetHostileFactionLayers(EDamageFromType.None), damage, EDamageType.Slice, EDamageFromType.None, Vector2.zero, 0, 0);
					damageInstance.SetCustomColor(true, damageColor);

					// Magic crit stats are added on top: MagicCritical is treated as a percent and
					// divided by 100, while MagicCriticalDamageBonus is added unchanged.
					damageInstance.criticalChancePercent += NetworkAvatar.GetCustomStat(ECustomStat.MagicCritical) / 100f;
					damageInstance.criticalDamageRate += NetworkAvatar.GetCustomStat(ECustomStat.MagicCriticalDamageBonus);

					target.ApplyDamage(damageInstance);
				}
			}
		}
	}
	public float GetDamage(UnitAvatar avatar)
	{
		int actualChargerElementalCount = Mathf.Clamp(calculateElementalCount, 1, 4);
		List<float> physicalStatList = new() { avatar.GetCustomStat(ECustomStat.PhysicalDamage), avatar.GetCustomStat(ECustomStat.FireDamage), avatar.GetCustomStat(ECustomStat.IceDamage), avatar.GetCustomStat(ECustomStat.LightningDamage) };
		// Sorted descending so the loop below sums the highest stats. With 40, 30, 20 and 10 and a
		// count of 3, the average is 30.
		physicalStatList.Sort((a, b) => b.CompareTo(a));

		float totalDamage = 0;
		for (int i = 0; i < actualChargerElementalCount; i++)
			totalDamage += physicalStatList[i];

		float avgDamageBase = (totalDamage / actualChargerElementalCount) *
			(damagePercentByLevel.SafeRandomAccess(CurrentLevelToIdx(), ArrayExtensions.ERandomAccessType.Clamp) / 100f);
		// Continuing the example at 100% level damage, MagicDamageBonus 20 turns 30 into 36, and
		// CooldownRecoverySpeed 10 adds 3.6 for 39.6.
		float avgDamageFinal = avgDamageBase + (avgDamageBase * (avatar.GetCustomStat(ECustomStat.MagicDamageBonus) * 0.01f));

		float magicDamageBonus = avgDamageFinal * (avatar.GetCustomStat(ECustomStat.CooldownRecoverySpeed) * 0.01f);
		return avgDamageFinal + magicDamageBonus;
	}

	//Rpc
	[ClientRpc]
	private void RpcAttackCreated(Vector2 position)
	{
		// The sound, the effect and the camera distortion are each skipped on their own when their
		// reference or the camera is absent.
		if (!attackSoundEventReference.IsNull)
			RuntimeManager.PlayOneShot(attackSoundEventReference, position);

		if (attackFxPrefab)
			Pool.Spawn(attackFxPrefab, position);

		if (GameCamera.Instance)
			GameCamera.Instance.radialDistortion.Play(position, RadialDistortion.Type.VeryWeak);
	}
}
