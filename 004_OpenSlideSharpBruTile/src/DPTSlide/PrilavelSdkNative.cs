/*
 * Declares the native SDK entry points for opening a slide, querying its size and
 * colour-correction settings, reading pixel regions and associated JPEG images, and correcting
 * already decoded pixels. OpenSlide returns a SafeHandle subclass, so the native slide is closed
 * once when the handle is disposed or finalized, and every other call takes that handle, which
 * keeps it alive for the duration of the call. ReadRegion can first be called with IntPtr.Zero to
 * learn the byte count, then with a buffer of that size.
 */
using System.Runtime.InteropServices;

namespace OpenSlideSharp.BruTile.DPTSlide
{
    /// <summary>
    /// Prilavel SDK 句柄，释放时关闭原生切片。
    /// </summary>
    public sealed class PrilavelSdkSafeHandle : SafeHandle
    {
        /// <summary>
        /// Starts as IntPtr.Zero; marshalling stores the native pointer, and true marks the handle
        /// as owned so ReleaseHandle will run.
        /// </summary>
        public PrilavelSdkSafeHandle() : base(IntPtr.Zero, true) { }

        /// <summary>
        /// Zero means opening failed; the runtime never calls ReleaseHandle on an invalid handle.
        /// </summary>
        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle()
        {
            // Always reports success, since CloseSlide returns nothing to check.
            PrilavelSdkNative.CloseSlide(handle);
            return true;
        }
    }

    /// <summary>
    /// Prilavel SDK (PrilavelSdk.dll) 的 P/Invoke 接口。
    /// </summary>
    internal static class PrilavelSdkNative
    {
        /// <summary>
        /// The library is located by the runtime's native search on the first call into it.
        /// </summary>
        private const string DllName = "PrilavelSdk.dll";

        /// <summary>
        /// The MarshalAs attribute overrides CharSet, so the path is passed as UTF-8; bools go as
        /// one byte to match a C bool.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern PrilavelSdkSafeHandle OpenSlide([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
            [MarshalAs(UnmanagedType.I1)] bool enableNativeColorCorrection, [MarshalAs(UnmanagedType.I1)] bool enableNativeCache);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void CloseSlide(IntPtr handle);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetWSIWidth(PrilavelSdkSafeHandle handle);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetWSIHeight(PrilavelSdkSafeHandle handle);

        /// <summary>
        /// Private raw import; the public wrapper reads the returned pointer as a UTF-8 string and
        /// maps a null pointer to "None".
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetColorCorrectMethod")]
        private static extern IntPtr GetColorCorrectMethodNative(PrilavelSdkSafeHandle handle);

        public static string GetColorCorrectMethod(PrilavelSdkSafeHandle handle) =>
            Marshal.PtrToStringUTF8(GetColorCorrectMethodNative(handle)) ?? "None";

        /// <summary>
        /// Bool results are marshalled as single bytes here and in the setters below.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool HasColorCorrectionTable(PrilavelSdkSafeHandle handle);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool HasGammaCorrection(PrilavelSdkSafeHandle handle);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern double GetRuntimeGammaValue(PrilavelSdkSafeHandle handle);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SetColorCorrectionEnabled(PrilavelSdkSafeHandle handle, [MarshalAs(UnmanagedType.I1)] bool enabled);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SetGammaValue(PrilavelSdkSafeHandle handle, double gamma);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SetGammaCorrectionEnabled(PrilavelSdkSafeHandle handle, [MarshalAs(UnmanagedType.I1)] bool enabled);

        /// <summary>buffer 为 IntPtr.Zero 时只查询所需字节数；返回字节数，负数为错误码。</summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReadRegion(PrilavelSdkSafeHandle handle, IntPtr buffer, int bufferByteCount,
            int x, int y, int width, int height, int layer, int z,
            out int realWidth, out int realHeight, out int matType);

        /// <summary>返回 JPEG 字节数，0 表示不存在。</summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetAssociatedImageData(PrilavelSdkSafeHandle handle, PrilavelAssociatedImageType imageType,
            IntPtr buffer, int bufferByteCount);

        /// <summary>
        /// Operates on caller-owned pixel memory described by cols, rows, bytesPerRow and a pixel
        /// order code; applyGamma chooses whether gamma is applied as well.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ApplyColorCorrectionToDecodedImage(PrilavelSdkSafeHandle handle, IntPtr data, int byteCount,
            int cols, int rows, int bytesPerRow, int pixelOrder, [MarshalAs(UnmanagedType.I1)] bool applyGamma);
    }
}
