/*
 * Declares the Win32 CreateSymbolicLinkW import so managed code can create symbolic links using
 * Unicode paths.
 */
using System.Runtime.InteropServices;

namespace steamcmdplugin
{
    internal class NativeMethods
    {
        [DllImport("kernel32.dll", EntryPoint = "CreateSymbolicLinkW", PreserveSig = true, CharSet = CharSet.Unicode)]
        public static extern int CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, int dwFlags);
    }
}
