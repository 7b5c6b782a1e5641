/// <summary>
/// What a boss unit is doing; its AI starts a new pattern only while it waits.
/// </summary>
public enum EBossUnitAction
{
    Wait = 0,
    Move = 1,
    BulletHell = 2,
    RockFall = 3,
    GravityBall = 4,
    StoneAttack = 5,
}
