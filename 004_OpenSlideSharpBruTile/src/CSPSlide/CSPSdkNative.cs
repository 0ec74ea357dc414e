/*
 * Declares Cdecl bindings to a native slide reader library. GetCspReader opens a file and returns
 * an opaque IntPtr handle that the other reader calls take, and DestroyCspReader releases it, so
 * reads belong between those two calls. Read calls fill a caller-supplied CspImageInfo, CspConfig
 * or CspScannerInfo by reference and return an int status. Image structs come back pointing at
 * native memory, which is released by passing the same struct to CspDestroyImage. The structs
 * mirror native layouts, so field order, types and padding can't change without breaking the
 * native side.
 */
using System.Runtime.InteropServices;

namespace OpenSlideSharp.BruTile.CSPSlide
{
    internal static class CspSdkNative
    {
        /// <summary>
        /// Byte length of each fixed text field in CspScannerInfo; it is used as SizeConst, so
        /// changing it changes the struct layout the native side sees.
        /// </summary>
        public const int MaxStrLen = 256;
        private const string Dll = "libcsp_sdk.dll";

        /// <summary>
        /// This and GetCspReaderAnsi bind the same native entry point. This one sends the path as
        /// UTF-8 bytes and the other uses the system ANSI code page, so a non-ASCII path reaches
        /// the library as different bytes depending on which one is called.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
                   ExactSpelling = true, EntryPoint = "GetCspReader")]
        public static extern IntPtr GetCspReader([MarshalAs(UnmanagedType.LPUTF8Str)] string fileName);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
                   ExactSpelling = true, EntryPoint = "GetCspReader")]
        public static extern IntPtr GetCspReaderAnsi([MarshalAs(UnmanagedType.LPStr)] string fileName);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl,
                   ExactSpelling = true, EntryPoint = "DestroyCspReader")]
        public static extern void DestroyCspReader(IntPtr fp);

        /// <summary>
        /// The ref parameter lets the native side write the position, size, data pointer and
        /// dataLen into the caller's struct; that same struct is then handed to CspDestroyImage.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl,
                   ExactSpelling = true, EntryPoint = "CspReadPreview")]
        public static extern int CspReadPreview(IntPtr fp, ref CspImageInfo prevImg);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl,
                   ExactSpelling = true, EntryPoint = "CspReadLabel")]
        public static extern int CspReadLabel(IntPtr fp, ref CspImageInfo labelImg);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl,
                   ExactSpelling = true, EntryPoint = "CspReadThumb")]
        public static extern int CspReadThumb(IntPtr fp, ref CspImageInfo thumbImg);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl,
                   ExactSpelling = true, EntryPoint = "CspDestroyImage")]
        public static extern void CspDestroyImage(ref CspImageInfo img);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl,
                   ExactSpelling = true, EntryPoint = "CspReadScannerInfo")]
        public static extern int CspReadScannerInfo(IntPtr fp, ref CspScannerInfo scannerInfo);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl,
                   ExactSpelling = true, EntryPoint = "CspReadConfig")]
        public static extern int CspReadConfig(IntPtr fp, ref CspConfig cfg);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl,
                   ExactSpelling = true, EntryPoint = "CspGetLayerNum")]
        public static extern int CspGetLayerNum(IntPtr fp, out uint layerNum);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl,
                   ExactSpelling = true, EntryPoint = "CspReadImg")]
        public static extern int CspReadImg(IntPtr fp, float scale, ref CspImageInfo img);

        /// <summary>
        /// With Pack = 4 the layout is four uints at offsets 0, 4, 8 and 12, scanRatio at 16,
        /// downsamplingMode at 20, three explicit pad bytes at 21 to 23, downsamplingRatio at 24
        /// and mpp at 28, for 32 bytes in total.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct CspConfig
        {
            public uint  tileWidth;
            public uint  tileHeight;
            public uint  imageWidth;
            public uint  imageHeight;
            public float scanRatio;
            public byte  downsamplingMode;
            private byte __pad0, __pad1, __pad2;
            public float downsamplingRatio;
            public float mpp;
        }

        /// <summary>
        /// Default alignment applies. In a 64-bit process the four uints fill offsets 0 to 15, data
        /// sits at 16, dataLen at 24, and the struct is padded to 32 bytes; in a 32-bit process it
        /// is 24 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CspImageInfo
        {
            public uint   x;
            public uint   y;
            public uint   width;
            public uint   height;
            public IntPtr data;      // 非 inline，CLR 不复制内存，需 CspDestroyImage 释放
            public uint   dataLen;
        }

        /// <summary>
        /// Each array is marshaled inline as exactly MaxStrLen bytes, so the struct spans 1024
        /// bytes, and callers must decode the text from the raw bytes themselves.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CspScannerInfo
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxStrLen)]
            public byte[] manufacturer;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxStrLen)]
            public byte[] modelName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxStrLen)]
            public byte[] serialNumber;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxStrLen)]
            public byte[] softwareVersion;
        }
    }
}
