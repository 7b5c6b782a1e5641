/// <summary>
/// Speech bubble styles: a normal one plus several speaker-specific ones.
/// </summary>
public enum ESpeechBubbleType
{
    Normal = 0,
    Tree = 1,
    Askard = 2,
    QliphothRabbit = 3,
    QliphothTree = 4,
}
