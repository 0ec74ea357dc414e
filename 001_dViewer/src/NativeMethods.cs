using System.Runtime.InteropServices;

namespace d_Viewer
{
    public class NativeMethods1
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        public static extern int StrCmpLogicalW(string psz1, string psz2);
    }
}
