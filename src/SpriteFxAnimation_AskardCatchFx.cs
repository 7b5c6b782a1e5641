/*
 * Drives a SpriteFx through IDLE, CATCH, DRAIN and EXECUTION to EXIT, each step waiting until
 * NextStep raises step to the next value; despawning resets step to 0.
 */
using System.Collections.Generic;

public class SpriteFxAnimation_AskardCatchFx : OverrideSpriteFxAnimationTransition
{
    int step;

    public override List<FSMTransitionMetadata> GetAnimationTransition()
    {
        return new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "CATCH", new FSMTransitionCriteria(() => { return step == 1; }), false),
            new FSMTransitionMetadata("CATCH", "DRAIN", new FSMTransitionCriteria(() => { return step == 2; }), false),
            new FSMTransitionMetadata("DRAIN", "EXECUTION", new FSMTransitionCriteria(() => { return step == 3; }), false),
            new FSMTransitionMetadata("EXECUTION", "EXIT", new FSMTransitionCriteria(() => { return true; }), true),
        };
    }

    protected override void OnDespawned()
    {
        base.OnDespawned();
        step = 0;
    }

    /// <summary>
    /// Each transition checks an exact value, so calling this twice before IDLE is checked leaves
    /// step at 2 and the effect stays in IDLE.
    /// </summary>
    public void NextStep()
    {
        step++;
    }
}
