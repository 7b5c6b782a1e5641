using UnityEngine;

/// <summary>
/// Panther rogue king; its behaviour comes from UnitAvatar, EPatternState names its synced pattern steps.
/// </summary>
public class Unit_PantherRogueKing : UnitAvatar
{
    public enum EPatternState
    {
        None,
        DaggerThrow,
        Dash,
        Slash,
        Recover,
    }
}
