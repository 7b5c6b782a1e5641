/// <summary>
/// Camera shake styles: continuous, directional, impact, and two amplified impacts.
/// </summary>
public enum EShakeCameraType
{
    None = 0,
    Continous = 1,
    ContinousWithDirection = 2,
    Impact = 3,
    ImpactAmplification = 4,
    ImpactAmplification_Type2 = 5,
}
