/// <summary>
/// Threat level of a floor, from unknown or peaceful up to boss.
/// </summary>
public enum EFloorThreatType
{
    Unknown = 0,
    Peace = 1,
    UnknownBattle = 2,
    Battle = 3,
    HardBattle = 4,
    MiniBoss = 5,
    Boss = 6,
    QliphothScenario = 7,
    BattleFloor = 8,
}
