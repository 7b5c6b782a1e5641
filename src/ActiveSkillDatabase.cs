using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Magic data: the magic entities (Resources/ActiveSkill), each magic class's name and the FX
/// its casting circle uses ("CastingCircle_&lt;Class&gt;" under Resources/FX, falling back to
/// "CastingCircle_Normal").
/// </summary>
public static class ActiveSkillDatabase
{
    private const string CastingCirclePrefix = "CastingCircle_";

    private static List<ActiveSkillEntity> skills;
    private static Dictionary<EMagicClass, LocalizedString> magicTypeNames;
    private static Dictionary<EMagicClass, string> castingCircles;

    public static void Initialize()
    {
        skills = new List<ActiveSkillEntity>(Resources.LoadAll<ActiveSkillEntity>("ActiveSkill"));

        magicTypeNames = new Dictionary<EMagicClass, LocalizedString>();
        foreach (EMagicClass magicClass in Enum.GetValues(typeof(EMagicClass)))
        {
            magicTypeNames[magicClass] = new LocalizedString("MagicClass_" + magicClass);
        }

        var fxNames = new HashSet<string>();
        foreach (GameObject fx in Resources.LoadAll<GameObject>("FX"))
        {
            fxNames.Add(fx.name);
        }
        castingCircles = new Dictionary<EMagicClass, string>();
        foreach (EMagicClass magicClass in Enum.GetValues(typeof(EMagicClass)))
        {
            string name = CastingCirclePrefix + magicClass;
            castingCircles[magicClass] = fxNames.Contains(name) ? name : CastingCirclePrefix + EMagicClass.Normal;
        }
    }

    public static void Destroy()
    {
        skills = null;
        magicTypeNames = null;
        castingCircles = null;
    }

    public static LocalizedString GetMagicTypeName(EMagicClass magicClass)
    {
        return magicTypeNames[magicClass];
    }

    /// <summary>
    /// The FX name of the casting circle shown while casting magic of this class.
    /// </summary>
    public static string FindCastingCircleByClass(EMagicClass magicClass)
    {
        return castingCircles[magicClass];
    }
}
