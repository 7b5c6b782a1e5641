/*
 * Static name, info text and version that describe the hosting program.
 */
namespace Miniscript
{
    public static class HostInfo
    {
        public static string name;
        public static string info;
        public static double version;
    }
}
