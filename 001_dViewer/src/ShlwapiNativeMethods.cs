/*
 * Imports the Windows shell's natural-order string comparison, in which embedded numbers compare
 * numerically.
 */
using System.Runtime.InteropServices;

namespace d_Viewer
{
    public class ShlwapiNativeMethods
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        public static extern int StrCmpLogicalW(string psz1, string psz2);
    }
}
