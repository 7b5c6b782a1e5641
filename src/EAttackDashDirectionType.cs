/// <summary>
/// Takes the attack dash direction from the aim or from movement input.
/// </summary>
public enum EAttackDashDirectionType
{
    AimedDirection = 0,
    InputDirection = 1,
}
