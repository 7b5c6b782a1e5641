/*
 * Sends a SpriteFx from IDLE into LOOP; the list has no EXIT, so the effect cannot despawn through
 * animator exit.
 */
using System.Collections.Generic;

public class SpriteFxAnimation_AskardPointFx : OverrideSpriteFxAnimationTransition
{
    public override List<FSMTransitionMetadata> GetAnimationTransition()
    {
        return new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "LOOP", new FSMTransitionCriteria(() => { return true; }), true),
        };
    }
}
