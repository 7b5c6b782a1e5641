using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Charm whose effect is a list of stats on its owner, one value per charm level. The stats are
/// applied while the effect is enabled, follow level changes and are removed when it is disabled.
/// Subclasses add their own behaviour on top and call the base hooks.
/// </summary>
public class Charm_StatusInstance : Charm_Basic
{
    [Serializable]
    public class LevelStatus
    {
        public string statusID = "AP";
        // Indexed by the capped level (0 to maxLevel); a shorter array repeats its last value.
        public int[] valueByLevel = new int[] { 1, 2, 3, 4, 5, 6 };
    }

    [Header("Status By Level")]
    public LevelStatus[] statusByLevel = new LevelStatus[0];

    private StatusInstance[] appliedStatus;

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        if (statusByLevel.Length == 0)
        {
            return base.BuildKeywords(avatar, level, virtualLevelOffset, showAllLevel, ignoreAvatarStatus);
        }

        var keywords = new List<Loc.KeywordValue>();
        for (int i = 0; i < statusByLevel.Length; i++)
        {
            var entry = statusByLevel[i];
            var status = StatusDatabase.CreateStatusEntity(entry.statusID, entry.valueByLevel.SafeRandomAccess(LevelToIdx(level)));
            if (status == null)
            {
                continue;
            }

            string value;
            if (!showAllLevel)
            {
                value = status.ValueToString(false, false);
            }
            else
            {
                // Lowest to highest level, e.g. "+1→6".
                var lowest = StatusDatabase.CreateStatusEntity(entry.statusID, entry.valueByLevel.SafeRandomAccess(0));
                value = lowest.ValueToString(false, false) + AllArrow + entry.valueByLevel.SafeRandomAccess(maxLevel);
            }

            keywords.Add(new Loc.KeywordValue(Loc.Key.STAT + i, status.ToNameString()));
            keywords.Add(new Loc.KeywordValue(Loc.Key.VAL + i, value, GetPositiveColor(virtualLevelOffset)));
        }

        return keywords.ToArray();
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();

        ApplyLevelStatus(CurrentLevelToIdx());
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();

        RemoveLevelStatus();
    }

    protected override void OnUpdatedLevel(int oldLevel, int newLevel)
    {
        base.OnUpdatedLevel(oldLevel, newLevel);

        // The stats are taken off and put back at the new level, so they never stack.
        RemoveLevelStatus();
        ApplyLevelStatus(LevelToIdx(newLevel));
    }

    private void ApplyLevelStatus(int levelIdx)
    {
        if (statusByLevel.Length == 0 || !NetworkAvatar)
        {
            return;
        }

        appliedStatus = new StatusInstance[statusByLevel.Length];
        for (int i = 0; i < statusByLevel.Length; i++)
        {
            var entry = statusByLevel[i];
            var status = StatusDatabase.CreateStatusEntity(entry.statusID, entry.valueByLevel.SafeRandomAccess(levelIdx));
            if (status == null)
            {
                Debug.LogError($"{name} : unknown status '{entry.statusID}'");
                continue;
            }

            status.SetTarget(NetworkAvatar);
            status.ApplyStatus();
            appliedStatus[i] = status;
        }
    }

    private void RemoveLevelStatus()
    {
        if (appliedStatus == null)
        {
            return;
        }

        foreach (var status in appliedStatus)
        {
            if (status != null)
            {
                status.RemoveStatus();
                status.ClearTarget();
            }
        }

        appliedStatus = null;
    }
}
