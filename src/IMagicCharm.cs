/// <summary>
/// Magic charm contract: the contained magic, an event raised on creating magic, cost and cooldown
/// calculations for an avatar, and settable extra cost and cooldown.
/// </summary>
public interface IMagicCharm
{
    event System.Action<IMagicCharm, ActiveSkill> OnCreateMagic;
    ActiveSkillEntity ContainedMagic { get; }
    int GetCost(UnitAvatar avatar, int level, bool ignoreAvatarStatus);
    float CalculateCooldownTime(UnitAvatar avatar, out float decreaseCooldownTime, out float originalCooldownTime);
    int AdditionalCost { get; set; }
    float AdditionalCoolTime { get; set; }
}
