using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A stone tablet engraved for good: its effect is worked out once, where and how it was placed,
/// and kept as fixed additions to the inventory's level, ignore-criteria, disable and multiply
/// matrices. GridInventory takes these additions off when a write permission opens and adds them
/// back when it is released, so this class only records them.
/// </summary>
public class FixedEngraving
{
    public int entityID;
    public int instanceID;
    // Made by another system (not the player): such engravings are not saved with the run.
    public bool createdByExternalSystem;

    // The effects as applied, kept for saving and reloading.
    public List<StoneTablet.AdditionEffectData> effectRange = new List<StoneTablet.AdditionEffectData>();

    public Dictionary<ItemPosition, int> fixedLevel = new Dictionary<ItemPosition, int>();
    public Dictionary<ItemPosition, int> fixedIgnoreCriteria = new Dictionary<ItemPosition, int>();
    public Dictionary<ItemPosition, int> fixedDisable = new Dictionary<ItemPosition, int>();
    public Dictionary<ItemPosition, int> fixedMultiplyLevel = new Dictionary<ItemPosition, int>();

    public FixedEngraving(int entityID, int instanceID, bool createdByExternalSystem)
    {
        this.entityID = entityID;
        this.instanceID = instanceID;
        this.createdByExternalSystem = createdByExternalSystem;
    }

    /// <summary>
    /// Evaluates the tablet's condition script at (x, y) with the given rotation against the
    /// inventory as it is now and, when it holds, records the effect script's additions. The
    /// rules are the stone tablet's: every criterion must hit, and a PLACED criterion needs the
    /// tablet on one of its slots.
    /// </summary>
    public void ApplyEffect(GridInventory inventory, string conditionQuery, string query, int width, int height, int storage, sbyte x, sbyte y, int rotation)
    {
        RemoveEffect();

        var origin = new ItemPosition(x, y);
        var conditions = StoneTablet.ParseQuery(conditionQuery, width, height, storage, origin, rotation, out _);

        bool hitAll = true;
        bool needPlaced = false;
        bool placed = false;
        foreach (var meta in conditions)
        {
            var criteria = new StoneTablet.AdditionCriteriaData(meta);
            switch (criteria.effectType)
            {
                case StoneTablet.CriteriaType.AnyItem:
                    hitAll &= inventory.FindItem(meta.position) != null;
                    break;
                case StoneTablet.CriteriaType.OnlyCharm:
                    var item = inventory.FindItem(meta.position);
                    hitAll &= item != null && item.Entity && item.Entity.type == EItemType.Charm;
                    break;
                case StoneTablet.CriteriaType.Placed:
                    needPlaced = true;
                    placed |= meta.position == origin;
                    break;
                default:
                    placed = true;
                    break;
            }
        }

        if (conditions.Count > 0 && !(hitAll && (placed || !needPlaced)))
        {
            return;
        }

        foreach (var meta in StoneTablet.ParseQuery(query, width, height, storage, origin, rotation, out _))
        {
            AddEffect(new StoneTablet.AdditionEffectData(meta));
        }
    }

    /// <summary>
    /// Restores the additions of a saved engraving.
    /// </summary>
    public void LoadEffect(List<StoneTablet.AdditionEffectData> effects)
    {
        RemoveEffect();

        foreach (var effect in effects)
        {
            AddEffect(effect);
        }
    }

    /// <summary>
    /// Forgets every addition. The inventory has already taken them off its matrices while its
    /// write permission is open, which is when engravings are removed.
    /// </summary>
    public void RemoveEffect()
    {
        effectRange.Clear();
        fixedLevel.Clear();
        fixedIgnoreCriteria.Clear();
        fixedDisable.Clear();
        fixedMultiplyLevel.Clear();
    }

    private void AddEffect(StoneTablet.AdditionEffectData effect)
    {
        effectRange.Add(effect);

        switch (effect.effectType)
        {
            case StoneTablet.EffectType.IncreaseConstLevel:
                Add(fixedLevel, effect.position, effect.levelParam);
                break;
            case StoneTablet.EffectType.Disable:
                Add(fixedDisable, effect.position, 1);
                break;
            case StoneTablet.EffectType.IgnoreCriteria:
                Add(fixedIgnoreCriteria, effect.position, 1);
                break;
            case StoneTablet.EffectType.MultiplyConstLevel:
                Add(fixedMultiplyLevel, effect.position, effect.levelParam);
                break;
            default:
                Debug.LogWarning($"FixedEngraving {instanceID} : effect without type at {effect.position}");
                break;
        }
    }

    private static void Add(Dictionary<ItemPosition, int> matrix, ItemPosition pos, int value)
    {
        matrix.TryGetValue(pos, out var current);
        matrix[pos] = current + value;
    }
}
