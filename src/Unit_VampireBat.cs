using UnityEngine;

/// <summary>
/// Vampire bat (the iron maiden's owner); its behaviour comes from UnitAvatar, EState names its synced steps.
/// </summary>
public class Unit_VampireBat : UnitAvatar
{
    public enum EState
    {
        Idle,
        Fly,
        Dive,
        Recover,
    }
}
