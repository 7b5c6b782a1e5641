/// <summary>
/// Loading screen numbers a player's loadingScreenType holds while the player travels.
/// </summary>
public static class LoadingManager
{
    public static class LoadingType
    {
        /// <summary>
        /// The screen shown after a death, when the player restarts (RestartNewGame(999)); the
        /// travel code gives it no dissolve wait.
        /// </summary>
        public const int Died = 999;
    }
}
