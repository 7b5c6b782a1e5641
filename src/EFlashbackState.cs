/// <summary>
/// States of a flashback sequence, from the flash wait through the UI fade out.
/// </summary>
public enum EFlashbackState
{
    None = 0,
    FlashWait = 1,
    WaitTimer = 2,
    SlotFadeOut = 3,
    SlotFadeIn = 4,
    UIFadeOut = 5,
}
