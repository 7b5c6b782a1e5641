/// <summary>
/// Lets an anvil play its enhancement sound.
/// </summary>
public interface IAnvilSound
{
    void PlayEnhanceSound();
}
