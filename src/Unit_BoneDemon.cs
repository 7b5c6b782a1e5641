using UnityEngine;

/// <summary>
/// Bone demon; its behaviour comes from UnitAvatar, EState names its synced steps.
/// </summary>
public class Unit_BoneDemon : UnitAvatar
{
    public enum EState
    {
        Idle,
        Ready,
        Attack,
        Recover,
    }
}
