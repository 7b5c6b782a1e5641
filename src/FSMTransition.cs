/// <summary>
/// A runtime animator transition keyed by integer state hashes: it links fromState to toState
/// through a criteria delegate and a flag that marks it as end-triggered, and Expire zeroes the
/// states and drops the criteria.
/// </summary>
public class FSMTransition
{
    public int fromState;
    public int toState;
    public bool transitionOnEnd = false;
    public FSMTransitionCriteria transitionCriteria;
    
    
    public FSMTransition(int from, int to, FSMTransitionCriteria criteria, bool activateOnEnd)
    {
        fromState = from;
        toState = to;
        transitionOnEnd = activateOnEnd;
        transitionCriteria = criteria;
    }

    public void Expire()
    {
        fromState = 0;
        toState = 0;
        transitionCriteria = null;
        transitionOnEnd = false;
    }
}
