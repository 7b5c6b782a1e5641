/*
 * Polls the current dungeon's environment switches every frame and completes when the named switch
 * compares as configured against compareValue. A missing switch reads as
 * targetSwitchFallbackValue, and nothing happens while no DungeonManager exists.
 */
using UnityEngine;
using System.Collections.Generic;

public class QuestCheckMethod_DungeonEnvironment : QuestCheckMethod
{
    public enum ECompareOperation
    {
        Equal,      // =
        NotEqual    // !=
    }

    public string targetSwitch = "IsInDungeon";
    /// <summary>
    /// Value used when the dungeon environment has no entry for targetSwitch; with NotEqual and a
    /// fallback different from compareValue, a missing switch completes the objective.
    /// </summary>
    public int targetSwitchFallbackValue;
    public int compareValue = 1;
    public ECompareOperation compareOperation;

    #region Private Methods

    protected override void OnUpdate()
    {
        base.OnUpdate();

        if (DungeonManager.Instance)
        {
            bool isTrue = false;

            int switchValue = DungeonManager.Instance.dungeonEnvironment.GetValueOrDefault(targetSwitch, targetSwitchFallbackValue);
            if (compareOperation == ECompareOperation.Equal)
            {
                // Example: with the defaults, targetSwitch "IsInDungeon" equal to 1, the objective
                // completes on the first frame that switch reads 1.
                isTrue = switchValue == compareValue;
            }
            else if (compareOperation == ECompareOperation.NotEqual)
            {
                isTrue = switchValue != compareValue;
            }

            if (isTrue)
            {
                Archive();
            }
        }
    }

    #endregion
}
