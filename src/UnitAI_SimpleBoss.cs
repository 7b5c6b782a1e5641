/*
 * Draws attack patterns from a bag holding the values 0 to 4, without replacement, and refills the
 * bag once it is empty. Every pattern therefore fires exactly once in each run of five attacks,
 * and each value maps to a fixed Unit_SimpleBoss fire call below.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Cysharp.Threading.Tasks;
using System.Threading;

/// <summary>
/// Fires one of five bullet patterns every 3 s while the boss is idle (no pattern running).
/// </summary>
public class UnitAI_SimpleBoss : UnitAI_BossBasic
{
    public Unit_SimpleBoss simpleBoss;
    public Timer tryAttackTimer = new Timer(3f);
    private List<int> patternList = new List<int>();


    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();

        // The return comes before the timer update, so time spent running a pattern does not count
        // toward the next attack.
        if (simpleBoss.state != Unit_SimpleBoss.EState.Idle)
            return;

        if(tryAttackTimer.Update(Time.deltaTime) == true)
        {
            if(patternList.Count == 0)
            {
                patternList.Add(4);
                patternList.Add(3);
                patternList.Add(2);
                patternList.Add(1);
                patternList.Add(0);
            }

            // The int overload of Random.Range excludes its upper bound, so the index always lands
            // inside the list.
            int patternIndex = UnityEngine.Random.Range(0, patternList.Count);
            int pattern = patternList[patternIndex];
            patternList.RemoveAt(patternIndex);

            if(pattern == 4)
            {
                // If Environment is not a BossEnvironment_SimpleBoss, this draw is used up without
                // firing anything.
                BossEnvironment_SimpleBoss simpleBossEnv = Environment as BossEnvironment_SimpleBoss;
                if (simpleBossEnv != null)
                {
                    simpleBoss.FireTetrisBullet(simpleBossEnv.fireStartPoints);
                }
            }
            else if(pattern == 3)
            {
                simpleBoss.FireMultibullet(4, 1f);
            }
            else if(pattern == 2)
            {
                simpleBoss.FireMultibullet(10, 0.5f);
            }
            else if(pattern == 1)
            {
                simpleBoss.FireMultibullet(100, 0.02f);
            }
            else
            {
                simpleBoss.Firebullet();
            }
        }
    }
}
