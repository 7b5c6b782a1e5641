using System.Collections.Generic;
using System.Runtime.InteropServices;
using Mirror;
using UnityEngine;

/// <summary>
/// The root demon's body. Its parts (Unit_RootDemonPart) rise one by one; each tells the body
/// when its appear animation ends, and once every part has done so the whole boss counts as
/// appeared, which lets parts still appearing skip to idle.
/// </summary>
public class Unit_RootDemon : UnitAvatar
{
    [Header("Root Demon")]
    public List<Unit_RootDemonPart> parts = new List<Unit_RootDemonPart>();

    [SyncVar]
    public bool isAppeared;

    public bool NetworkisAppeared
    {
        get => isAppeared;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isAppeared, 70368744177664uL, null);
    }

    public bool IsAppeared => isAppeared;

    private int appearEndCount;

    /// <summary>
    /// Server only, once from each part.
    /// </summary>
    public void AppearEndSignal()
    {
        if (!isServer)
        {
            return;
        }

        appearEndCount++;

        int partCount = 0;
        foreach (Unit_RootDemonPart part in parts)
        {
            if (part)
            {
                partCount++;
            }
        }

        if (appearEndCount >= Mathf.Max(1, partCount))
        {
            NetworkisAppeared = true;
        }
    }
}
