/*
 * Declares the native calls of libcsp_sdk.dll, plus the structs passed to them by reference. The
 * calls create a writer handle, feed it metadata, associated images, a scan configuration, a
 * region and JPEG tiles, then flush and destroy it. Callers treat an IntPtr.Zero handle as failure
 * and any non-zero int return as an error code. Struct field order and sizes must match the native
 * definitions, since they are marshalled by layout.
 */
using System;
using System.Runtime.InteropServices;

namespace d_converter.SvsToCsp
{
    internal static class CspNative
    {
        const string Dll = "libcsp_sdk.dll";
        /// <summary>
        /// Byte length of each fixed string field in CspScannerInfo; the caller builds exactly this
        /// many bytes.
        /// </summary>
        public const int MaxStrLen = 256;

        /// <summary>
        /// The file name is marshalled as UTF-8 despite CharSet.Ansi, because the parameter's
        /// MarshalAs overrides it; parallelNum is passed through as the writer's concurrency.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "GetCspWriter")]
        public static extern IntPtr GetCspWriter([MarshalAs(UnmanagedType.LPUTF8Str)] string fileName, uint parallelNum);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "DestroyCspWriter")]
        public static extern void DestroyCspWriter(IntPtr fp);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CspWriteEquipInfo")]
        public static extern int CspWriteEquipInfo(IntPtr fp, ref CspScannerInfo scannerInfo);

        /// <summary>
        /// The three image calls share one signature: pixel dimensions, byte length and a pointer
        /// to encoded data that must stay pinned during the call.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CspWritePrevImg")]
        public static extern int CspWritePrevImg(IntPtr fp, uint width, uint height, uint dataLen, IntPtr data);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CspWriteLabelImg")]
        public static extern int CspWriteLabelImg(IntPtr fp, uint width, uint height, uint dataLen, IntPtr data);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CspWriteThumbImg")]
        public static extern int CspWriteThumbImg(IntPtr fp, uint width, uint height, uint dataLen, IntPtr data);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CspSetScanConfig")]
        public static extern int CspSetScanConfig(IntPtr fp, ref CspConfig cfg);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CspAddRoiInfo")]
        public static extern int CspAddRoiInfo(IntPtr fp, uint x, uint y, uint width, uint height);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CspWriteImageSingle")]
        public static extern int CspWriteImageSingle(IntPtr fp, ref CspImageInfo tile);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CspFlushFile")]
        public static extern int CspFlushFile(IntPtr fp);

        /// <summary>
        /// Pack = 4 with the three padding bytes gives a 32-byte struct: five 4-byte fields at
        /// offsets 0 to 16, the mode byte at 20, padding at 21 to 23, downsamplingRatio at 24 and
        /// mpp at 28.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct CspConfig
        {
            public uint tileWidth;
            public uint tileHeight;
            public uint imageWidth;
            public uint imageHeight;
            public float scanRatio;
            public byte downsamplingMode;
            private byte __pad0;
            private byte __pad1;
            private byte __pad2;
            public float downsamplingRatio;
            public float mpp;
        }

        /// <summary>
        /// data points to a pinned JPEG buffer of dataLen bytes; x and y are the tile's pixel
        /// origin in the full image.
        /// </summary>
        public struct CspImageInfo
        {
            public uint x;
            public uint y;
            public uint width;
            public uint height;
            public IntPtr data;
            public uint dataLen;
        }

        /// <summary>
        /// Each field is marshalled inline as 256 bytes; the caller fills them with UTF-8 text
        /// followed by a zero terminator.
        /// </summary>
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
