/// <summary>
/// Status that gets bound to a weapon through its controller.
/// </summary>
public interface IWeaponBasedStatus
{
    void SetWeapon(WeaponControllerSimple weaponController);
}
