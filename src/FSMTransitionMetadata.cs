/*
 * The authoring form of an animator transition, which names states by string; ToTransition builds
 * the runtime FSMTransition by hashing both names through AnimHashContainer and keeps the criteria
 * and end flag.
 */
using XNode;

public class FSMTransitionMetadata
{
    public string fromState;
    public string toState;
    public bool transitionOnEnd = false;
    public FSMTransitionCriteria transitionCriteria;

    /// <summary>
    /// activateOnEnd defaults to false, so transitions that depend only on their criteria can leave
    /// it out.
    /// </summary>
    public FSMTransitionMetadata(string from, string to, FSMTransitionCriteria criteria, bool activateOnEnd = false)
    {
        fromState = from;
        toState = to;
        transitionOnEnd = activateOnEnd;
        transitionCriteria = criteria;
    }

    public FSMTransition ToTransition()
    {
        return new FSMTransition(AnimHashContainer.Instance.GetHash(fromState), AnimHashContainer.Instance.GetHash(toState), transitionCriteria, transitionOnEnd);
    }
}
