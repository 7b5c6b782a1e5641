/// <summary>
/// Names of the story switches the code checks by name (used through nameof, so each member's name
/// is the switch's key).
/// </summary>
public enum SwitchNames
{
    PrologueClear,
    Chapter1Clear,
    Chapter2Clear,
    MoleScenario,
    DeepCave_Hero_Meet_1,
    DeepCave_Hero_Meet_2,
    DeepCave_Hero_Meet_3,
    Chapter6_DefeatBoss,
    Chapter6_Earthquake,
    Chapter6_Alert,
    Chapter6_Victory,
    Chapter6TimeOverride
}
