/*
 * Holds a SpriteFx in IDLE until EndRequest is set, then plays END and exits; despawning clears
 * EndRequest so a reused instance waits again.
 */
using System.Collections.Generic;

public class SpriteFxAnimation_FanaticBufferCircle : OverrideSpriteFxAnimationTransition
{
    public bool EndRequest { get; set; }

    public override List<FSMTransitionMetadata> GetAnimationTransition()
    {
        return new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "END", new FSMTransitionCriteria(() => { return EndRequest; }), true),
            new FSMTransitionMetadata("END", "EXIT", new FSMTransitionCriteria(() => { return true; }), true),
        };
    }

    protected override void OnDespawned()
    {
        EndRequest = false;
    }
}
