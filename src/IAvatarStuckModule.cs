/// <summary>
/// Module that can cancel the current action of a stuck avatar.
/// </summary>
public interface IAvatarStuckModule
{
    void CancelAction();
}
