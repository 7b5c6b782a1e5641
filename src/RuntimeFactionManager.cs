using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The relations between factions during a run. Each faction name gets one bit of a 64-bit layer
/// mask, so "which factions may this unit attack" is a mask tested against the target's bit.
/// Relations are directional values (how much 'from' likes 'to', -100 to 100, 0 when unset); the
/// behaviour a unit shows toward another faction comes from that value and the unit's
/// personality. A temporary enemy relation (a unit hit by another faction) makes the faction
/// hostile until the next reset (a floor change).
/// </summary>
public class RuntimeFactionManager
{
    private static RuntimeFactionManager instance;

    public static RuntimeFactionManager Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new RuntimeFactionManager();
            }
            return instance;
        }
    }

    private const int MaxFactionCount = 64;
    private const int SameFactionRelation = 100;

    private readonly Dictionary<string, int> factionBits = new Dictionary<string, int>();
    private readonly Dictionary<(string, string), int> relations = new Dictionary<(string, string), int>();
    private readonly HashSet<(string, string)> tempEnemyRelations = new HashSet<(string, string)>();

    #region Layers

    /// <summary>The faction's bit, given the first time the faction is named; 0 for no faction.</summary>
    public long FindFactionLayer(string faction)
    {
        if (string.IsNullOrEmpty(faction))
        {
            return 0L;
        }

        if (!factionBits.TryGetValue(faction, out int bit))
        {
            if (factionBits.Count >= MaxFactionCount)
            {
                Debug.LogError($"팩션이 너무 많음 : {faction}");
                return 0L;
            }
            bit = factionBits.Count;
            factionBits.Add(faction, bit);
        }

        return 1L << bit;
    }

    /// <summary>
    /// The layers of every faction a unit of this faction and personality attacks. Factions not
    /// named yet have relation 0, so their bits are included when relation 0 means hostile.
    /// </summary>
    public long GetAttackableFactionLayer(string faction, EPersonality selector)
    {
        // A unit without a faction attacks nobody.
        if (string.IsNullOrEmpty(faction))
        {
            return 0L;
        }

        FindFactionLayer(faction);

        long layers = BehaviourOf(0, selector) == ERelationBehaviour.Hostile ? -1L : 0L;
        foreach (KeyValuePair<string, int> pair in factionBits)
        {
            long bit = 1L << pair.Value;
            if (GetRelationBehaviour(faction, pair.Key, selector) == ERelationBehaviour.Hostile)
            {
                layers |= bit;
            }
            else
            {
                layers &= ~bit;
            }
        }

        return layers;
    }

    #endregion

    #region Relations

    /// <summary>Starts a run: the relations become the chapter's defaults and temporary enemies are forgotten.</summary>
    public void CreateNewRelation(FactionRelationEntity relationEntity)
    {
        relations.Clear();
        tempEnemyRelations.Clear();

        if (!relationEntity)
        {
            return;
        }

        foreach (FactionRelationEntity.Relation relation in relationEntity.relations)
        {
            SetRelationValue(relation.from, relation.to, relation.value);
        }
    }

    public int GetRelationValue(string from, string to)
    {
        if (from == to)
        {
            return SameFactionRelation;
        }

        return relations.TryGetValue((from, to), out int value) ? value : 0;
    }

    public void SetRelationValue(string from, string to, int value)
    {
        FindFactionLayer(from);
        FindFactionLayer(to);
        relations[(from, to)] = Mathf.Clamp(value, -100, 100);
    }

    /// <summary>'from' treats 'to' as an enemy until ResetTempEnemyRelation.</summary>
    public void SetTempEnemyRelation(string from, string to)
    {
        FindFactionLayer(from);
        FindFactionLayer(to);
        tempEnemyRelations.Add((from, to));
    }

    public void ResetTempEnemyRelation()
    {
        tempEnemyRelations.Clear();
    }

    public ERelationBehaviour GetRelationBehaviour(string from, string to, EPersonality selector)
    {
        if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to))
        {
            return ERelationBehaviour.Neutral;
        }

        if (from == to)
        {
            return ERelationBehaviour.Friendly;
        }

        if (tempEnemyRelations.Contains((from, to)))
        {
            return ERelationBehaviour.Hostile;
        }

        return BehaviourOf(GetRelationValue(from, to), selector);
    }

    // From UnitAvatar.RelationValueCannotAttack up a faction is an ally. Below, the personality
    // decides how low the value must be for an attack: an aggressive unit attacks anything it does
    // not clearly like, a gentle one only what it clearly hates.
    private static ERelationBehaviour BehaviourOf(int value, EPersonality selector)
    {
        if (value >= UnitAvatar.RelationValueCannotAttack)
        {
            return ERelationBehaviour.Friendly;
        }

        int hostileBelow;
        switch (selector)
        {
            case EPersonality.Gentle:
                hostileBelow = -50;
                break;
            case EPersonality.Rational:
                hostileBelow = 0;
                break;
            case EPersonality.Exclusive:
                hostileBelow = UnitAvatar.RelationValueCannotAttack;
                break;
            case EPersonality.Inclusive:
                hostileBelow = -80;
                break;
            default:
                hostileBelow = 21;
                break;
        }

        return value < hostileBelow ? ERelationBehaviour.Hostile : ERelationBehaviour.Neutral;
    }

    #endregion

    /// <summary>The colour of HP bars and marks for that relation.</summary>
    public Color GetRelationColor(ERelationBehaviour relation)
    {
        switch (relation)
        {
            case ERelationBehaviour.Friendly:
                return new Color(0.4f, 1f, 0.4f, 1f);
            case ERelationBehaviour.Neutral:
                return new Color(1f, 0.85f, 0.3f, 1f);
            case ERelationBehaviour.Hostile:
                return new Color(1f, 0.3f, 0.3f, 1f);
            default:
                return Color.white;
        }
    }
}
