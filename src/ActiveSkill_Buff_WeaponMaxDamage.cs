/// <summary>
/// Uses ActiveSkill_Buff's behaviour unchanged; the applied buff comes from buffPrefab.
/// </summary>
public class ActiveSkill_Buff_WeaponMaxDamage : ActiveSkill_Buff
{
}
