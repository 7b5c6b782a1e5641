using UnityEngine;

/// <summary>
/// Fanatic demon samurai; its behaviour comes from UnitAvatar, EPatternState names its synced pattern steps.
/// </summary>
public class Unit_FanaticDemonSamurai : UnitAvatar
{
    public enum EPatternState
    {
        None,
        Ready,
        Slash,
        Dash,
        Recover,
    }
}
