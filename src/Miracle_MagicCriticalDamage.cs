/// <summary>
/// Halves the owner's max HP (-50 percent, restored by +50 on destroy) in return for extra critical
/// damage on magic attacks: before each attack operation, magic damage gets criticalDamage added to
/// its criticalDamageRate, shown as "+66".
/// </summary>
public class Miracle_MagicCriticalDamage : Miracle
{
	public int criticalDamage = 66;

	public override Loc.KeywordValue[] CreateEffectKeyword()
	{
		return new Loc.KeywordValue[] {
			new Loc.KeywordValue("CRITICAL_DAMAGE", criticalDamage.ToString("+0;-#")),
		};
	}

	protected override void SetOwnerInner(UnitAvatar owner)
	{
		base.SetOwnerInner(owner);

		Owner.AddMaxHpPercent(-50, true);
        this.Owner.OnAttackUnitBeforeOperation += HandleAttack;
	}

	protected override void DestroyInner()
	{
		base.DestroyInner();
        Owner.AddMaxHpPercent(50, true);
        this.Owner.OnAttackUnitBeforeOperation -= HandleAttack;

	}

	private void HandleAttack(UnitAvatar target, DamageInstance damage)
	{
        if (damage.fromType == EDamageFromType.Magic)
        {
            damage.criticalDamageRate += criticalDamage;
        }
    }
}
