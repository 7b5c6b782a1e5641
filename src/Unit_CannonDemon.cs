using UnityEngine;

/// <summary>
/// Cannon demon; its behaviour comes from UnitAvatar, EState names its synced steps.
/// </summary>
public class Unit_CannonDemon : UnitAvatar
{
    public enum EState
    {
        Idle,
        Aim,
        Fire,
        Reload,
    }
}
