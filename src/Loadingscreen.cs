/// <summary>
/// Loading screen numbers a player's loadingScreenType holds.
/// </summary>
public static class Loadingscreen
{
    public static class Type
    {
        /// <summary>
        /// No loading screen is shown.
        /// </summary>
        public const int None = -1;
    }
}
