/// <summary>
/// Chooses whether 2D animator frames advance on scaled or unscaled time.
/// </summary>
public enum EAnimator2DFrameMoveType
{
    SCALED = 0,
    UNSCALED = 1,
}
