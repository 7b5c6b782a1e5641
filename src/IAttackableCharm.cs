/// <summary>
/// Marks a charm as attackable and supplies its damage for an avatar.
/// </summary>
public interface IAttackableCharm
{
	public bool IsAttackableCharm()
	{
		return true;
	}

	float GetDamage(UnitAvatar avatar);
}
