/// <summary>
/// Selects the speed profile of an attack dash: slowing down or constant.
/// </summary>
public enum EAttackDashCurveType
{
    Deceleration = 0,
    Uniform = 1,
}
