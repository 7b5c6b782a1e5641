/*
 * Moves a SpriteFx from IDLE straight into LOOP, keeps it there until EndRequest is set, then
 * exits; despawning clears EndRequest for the next use.
 */
using System.Collections.Generic;

public class SpriteFxAnimation_AskardCircle : OverrideSpriteFxAnimationTransition
{
    public bool EndRequest { get; set; }

    public override List<FSMTransitionMetadata> GetAnimationTransition()
    {
        return new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "LOOP", new FSMTransitionCriteria(() => { return true; }), true),
            new FSMTransitionMetadata("LOOP", "EXIT", new FSMTransitionCriteria(() => { return EndRequest; }), false),
        };
    }

    protected override void OnDespawned()
    {
        EndRequest = false;
    }
}
