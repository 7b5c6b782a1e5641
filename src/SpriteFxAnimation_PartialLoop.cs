/*
 * Sends a SpriteFx from IDLE into LOOP with no transition to EXIT, so it stays in LOOP until
 * despawned by other code.
 */
using System.Collections.Generic;

public class SpriteFXAnimation_PartialLoop : OverrideSpriteFxAnimationTransition
{
    public override List<FSMTransitionMetadata> GetAnimationTransition()
    {
        return new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "LOOP", new FSMTransitionCriteria(() => { return true; }), true),
        };
    }
}
