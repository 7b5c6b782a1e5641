/// <summary>
/// Parameterless predicate that says whether a state machine transition may fire.
/// </summary>
public delegate bool FSMTransitionCriteria();
