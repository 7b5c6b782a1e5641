using UnityEngine;

/// <summary>
/// The hard-mode Baba merchant; its behaviour comes from UnitAvatar, EState names its synced steps.
/// </summary>
public class Unit_BabaMerchantHard : UnitAvatar
{
    public enum EState
    {
        Idle,
        Trade,
        Attack,
        Escape,
    }
}
