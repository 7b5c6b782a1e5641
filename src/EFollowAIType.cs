/// <summary>
/// Where a follower keeps itself relative to its target.
/// </summary>
public enum EFollowAIType
{
    JustFollow = 0,
    Front = 1,
    Rear = 2,
    // Keeps beside the leader: the follow point is the leader's own position.
    OnSide = 3,
}
