/// <summary>
/// A weapon skill charm equipped in a WeaponSkillController slot, with the cooldown left before it
/// can be used again.
/// </summary>
public class EquippedWeaponSkillInstance
{
    public Charm_WeaponSkill charm;
    public NewItemOwnInstance item;
    public float cooldownRemaining;

    public EquippedWeaponSkillInstance(Charm_WeaponSkill charm, NewItemOwnInstance item)
    {
        this.charm = charm;
        this.item = item;
    }
}
