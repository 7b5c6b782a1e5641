using UnityEngine;

/// <summary>
/// Library guard; its behaviour comes from UnitAvatar, EState names its synced steps.
/// </summary>
public class Unit_LibraryGuard : UnitAvatar
{
    public enum EState
    {
        Idle,
        Guard,
        Attack,
        Recover,
    }
}
