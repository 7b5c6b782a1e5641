/// <summary>
/// Sets the greatsword's rapidWhirlwind flag and adds specialAttackSpeed to the owner's
/// SpecialAttackSpeed stat while enabled. On disable it clears the flag and subtracts the same
/// amount. The stat change applies whatever the weapon type.
/// </summary>
public class WeaponAddonGreatsword_RapidWhirlwind : WeaponAddon
{
    public int specialAttackSpeed = 50;

    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        if (parent is WeaponSimple_GreatSword w)
        {
            w.rapidWhirlwind = true;
        }

        parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.SpecialAttackSpeed, specialAttackSpeed);
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        if (parent is WeaponSimple_GreatSword w)
        {
            w.rapidWhirlwind = false;
        }

        parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.SpecialAttackSpeed, -specialAttackSpeed);
    }
}
