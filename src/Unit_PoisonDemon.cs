using UnityEngine;

/// <summary>
/// Poison demon; its behaviour comes from UnitAvatar, EState names its synced steps.
/// </summary>
public class Unit_PoisonDemon : UnitAvatar
{
    public enum EState
    {
        Idle,
        Ready,
        Spit,
        Recover,
    }
}
