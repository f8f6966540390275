// Stand-in for the outside calls the launcher makes that MonoGame does not have: the engine log
// hooks of FNA (FNALoggerEXT) and the Windows calls that point native library loading at the
// architecture folder (kernel32). Only the members the launcher calls are here.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// The launcher hands its log sink to these hooks. MonoGame writes no messages to them.
    /// </summary>
    public static class FNALoggerEXT
    {
        public static Action<string> LogInfo;
        public static Action<string> LogWarn;
        public static Action<string> LogError;
    }
}

internal static class Kernel32
{
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool SetDefaultDllDirectories(int directoryFlags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr AddDllDirectory(string path);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool SetDllDirectory(string path);
}
