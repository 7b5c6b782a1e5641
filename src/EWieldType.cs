/// <summary>
/// Whether a weapon attacks by swinging or by a trigger.
/// </summary>
public enum EWieldType
{
    BySwing = 0,
    ByTrigger = 1,
}
