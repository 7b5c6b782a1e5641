/*
 * Delegate that receives each piece of text output as a string.
 */
namespace Miniscript
{
    public delegate void TextOutputMethod(string output);
}
