/// <summary>
/// Default amounts of what the world drops. Each name is also the KeywordDatabase constant that
/// holds the value used in game.
/// </summary>
public static class WorldDropTable
{
    public const int fruitSkewerDefaultCount = 3;
}
