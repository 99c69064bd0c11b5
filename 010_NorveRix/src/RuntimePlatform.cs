/*
 * Answers which operating system the process runs on by asking the runtime; each method tests a
 * single platform, so on any other platform all three return false.
 */
using System.Runtime.InteropServices;

namespace NorveRix
{
    /// <summary>
    /// Which operating system the program runs on.
    /// </summary>
    public static class RuntimePlatform
    {
        public static bool IsWindows()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }

        public static bool IsLinux()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        }

        public static bool IsMacOS()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        }
    }
}
