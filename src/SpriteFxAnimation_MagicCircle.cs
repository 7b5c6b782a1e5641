/*
 * Runs IDLE into LOOP, holds LOOP until EndRequest is set, then goes through END to EXIT;
 * despawning clears EndRequest so the next spawn loops again until asked to end.
 */
using System.Collections.Generic;

public class SpriteFxAnimation_MagicCircle : OverrideSpriteFxAnimationTransition
{
    public bool EndRequest { get; set; }

    public override List<FSMTransitionMetadata> GetAnimationTransition()
    {
        return new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "LOOP", new FSMTransitionCriteria(() => { return true; }), true),
            new FSMTransitionMetadata("LOOP", "END", new FSMTransitionCriteria(() => { return EndRequest; }), false),
            new FSMTransitionMetadata("END", "EXIT", new FSMTransitionCriteria(() => { return true; }), true),
        };
    }

    protected override void OnDespawned()
    {
        EndRequest = false;
    }
}
