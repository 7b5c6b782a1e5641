/// <summary>
/// Projectile that is told how much MP was spent on it.
/// </summary>
public interface IMPRelatedProjectile
{
    void SetUsedMP(int usedMP);
}
