/// <summary>
/// Text helpers brought in with 'using static TextHelper'; the files that import it use none of
/// its members yet.
/// </summary>
public static class TextHelper
{
}
