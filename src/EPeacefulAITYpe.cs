/// <summary>
/// Behaviour of a unit that is not in combat.
/// </summary>
public enum EPeacefulAITYpe
{
    Wander = 0,
    StayPosition = 1,
    Nothing = 2,
    LookAround = 3,
    // Short random steps with rests between them: the wandering of Wander.
    IdleMove = Wander,
}
