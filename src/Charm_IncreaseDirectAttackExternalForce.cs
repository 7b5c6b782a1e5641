/// <summary>
/// Multiplies the external force of the avatar's direct slice attacks by externalForceBonus,
/// through the pre-damage attack event subscribed on enable and removed on disable; the value does
/// not vary with level.
/// </summary>
public class Charm_IncreaseDirectAttackExternalForce : Charm_Basic
{
	public float externalForceBonus = 1.5f;

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		NetworkAvatar.OnAttackUnitBeforeOperation += OnAttackUnitBeforeOperation;
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		NetworkAvatar.OnAttackUnitBeforeOperation -= OnAttackUnitBeforeOperation;
	}

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		// "+0.#" keeps one decimal, so 1.5 shows as +1.5 and 2 as +2.
		return new Loc.KeywordValue[1]
		{
			new Loc.KeywordValue("FORCE", externalForceBonus.ToString("+0.#;-#"), Charm_Basic.GetPositiveColor(virtualLevelOffset))
		};
	}

	private void OnAttackUnitBeforeOperation(UnitAvatar target, DamageInstance damage)
	{
		if (damage.damageType == EDamageType.Slice && damage.fromType == EDamageFromType.DirectAttack)
		{
			damage.externalForcePower *= externalForceBonus;
		}
	}

	public override bool Weaved()
	{
		return true;
	}
}
