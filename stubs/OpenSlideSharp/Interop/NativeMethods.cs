// Stand-in for OpenSlideSharp.Interop.NativeMethods: P/Invoke declarations of the OpenSlide C library
// (Debian's libopenslide0, libopenslide.so.0; libopenslide-1.dll on Windows).
using System.Reflection;
using System.Runtime.InteropServices;

namespace OpenSlideSharp.Interop
{
    public static unsafe class NativeMethods
    {
        internal const string LibraryName = "libopenslide";
        internal static string SearchDirectory;

        static NativeMethods()
        {
            NativeLibrary.SetDllImportResolver(typeof(NativeMethods).Assembly, Resolve);
        }

        private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? path)
        {
            if (name != LibraryName) return IntPtr.Zero;
            string[] names = OperatingSystem.IsWindows()
                ? new[] { "libopenslide-1.dll", "libopenslide-0.dll" }
                : OperatingSystem.IsMacOS() ? new[] { "libopenslide.1.dylib", "libopenslide.0.dylib" } : new[] { "libopenslide.so.1", "libopenslide.so.0" };
            foreach (var n in names)
            {
                if (SearchDirectory != null && NativeLibrary.TryLoad(Path.Combine(SearchDirectory, n), out var h)) return h;
                if (NativeLibrary.TryLoad(n, assembly, path, out h)) return h;
            }
            return IntPtr.Zero;
        }

        /// <summary>openslide_open: a handle, or IntPtr.Zero when the file is not a format OpenSlide knows.</summary>
        public static IntPtr Open(string filename) => openslide_open(filename);

        public static void Close(IntPtr osr) => openslide_close(osr);

        [DllImport(LibraryName)] private static extern IntPtr openslide_open([MarshalAs(UnmanagedType.LPUTF8Str)] string filename);
        [DllImport(LibraryName)] private static extern void openslide_close(IntPtr osr);
        [DllImport(LibraryName)] internal static extern int openslide_get_level_count(IntPtr osr);
        [DllImport(LibraryName)] internal static extern void openslide_get_level_dimensions(IntPtr osr, int level, out long w, out long h);
        [DllImport(LibraryName)] internal static extern double openslide_get_level_downsample(IntPtr osr, int level);
        [DllImport(LibraryName)] internal static extern void openslide_read_region(IntPtr osr, void* dest, long x, long y, int level, long w, long h);
        [DllImport(LibraryName)] internal static extern IntPtr openslide_get_error(IntPtr osr);
        [DllImport(LibraryName)] internal static extern IntPtr openslide_get_property_names(IntPtr osr);
        [DllImport(LibraryName)] internal static extern IntPtr openslide_get_property_value(IntPtr osr, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
        [DllImport(LibraryName)] internal static extern IntPtr openslide_get_associated_image_names(IntPtr osr);
        [DllImport(LibraryName)] internal static extern void openslide_get_associated_image_dimensions(IntPtr osr, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, out long w, out long h);
        [DllImport(LibraryName)] internal static extern void openslide_read_associated_image(IntPtr osr, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, void* dest);

        /// <summary>Reads a NULL-terminated array of UTF-8 strings.</summary>
        internal static string[] ReadStringArray(IntPtr array)
        {
            var list = new List<string>();
            if (array == IntPtr.Zero) return list.ToArray();
            for (int i = 0; ; i++)
            {
                var p = Marshal.ReadIntPtr(array, i * IntPtr.Size);
                if (p == IntPtr.Zero) break;
                list.Add(Marshal.PtrToStringUTF8(p));
            }
            return list.ToArray();
        }
    }
}
