/*
 * Declares Cdecl bindings to a native DICOM decoder. OpenDicomFile turns a UTF-8 path into a
 * 64-bit handle, zero on failure, that the per-file calls take until CloseDicomFile releases it.
 * Calls that can fail take a StringBuilder for error text plus an int giving its size. Outputs of
 * variable size, such as frame bytes, missing frame indices and metadata JSON, pass a count by ref
 * so the native side can read it and write a value back. ReadDicomFrame writes into unmanaged
 * memory given as an IntPtr, so the caller allocates and frees that buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace OpenSlideSharp.BruTile.DICOMSlide.Native
{
    /// <summary>
    /// DICOME.dll 的 P/Invoke 接口定义
    /// 对应 Win32/C++ DicomDecoderApi.h
    /// </summary>
    public static class DicomDecoderInterop
    {
        /// <summary>
        /// The DLL is found by file name through the platform's normal library search. A
        /// StringBuilder is marshaled as a buffer of its capacity, so the size argument should not
        /// exceed that capacity; for example, pass new StringBuilder(256) with 256. The handle is a
        /// C# long, 64 bits on every platform, so storing it in an int would lose bits.
        /// </summary>
        private const string DllName = "DICOME.dll";

        /// <summary>
        /// 打开DICOM文件并建立字典
        /// </summary>
        /// <param name="filePath">DICOM文件路径（UTF-8）</param>
        /// <param name="errorMsg">错误信息缓冲区（可为null）</param>
        /// <param name="errorMsgSize">缓冲区大小</param>
        /// <returns>文件句柄，0表示失败</returns>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern long OpenDicomFile(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string filePath,
            StringBuilder errorMsg,
            int errorMsgSize);

        /// <summary>
        /// 关闭DICOM文件并清理资源
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int CloseDicomFile(long handle);

        /// <summary>
        /// 获取DICOM文件帧数
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetDicomNumberOfFrames(long handle);

        /// <summary>
        /// 获取DICOM文件分片数（用于调试和测试）
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetDicomFragmentCount(long handle);

        /// <summary>
        /// 检查DICOM文件是否有BasicOffsetTable
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int HasDicomBasicOffsetTable(long handle);

        /// <summary>
        /// 读取DICOM帧数据
        /// </summary>
        /// <param name="handle">文件句柄</param>
        /// <param name="frameIndex">帧索引（0开始）</param>
        /// <param name="imageData">图像数据输出缓冲区（可为null，用于获取大小）</param>
        /// <param name="imageDataSize">缓冲区大小输入/输出参数</param>
        /// <param name="width">图像宽度</param>
        /// <param name="height">图像高度</param>
        /// <param name="channels">通道数（1或3）</param>
        /// <param name="errorMsg">错误信息缓冲区</param>
        /// <param name="errorMsgSize">错误消息缓冲区大小</param>
        /// <returns>0成功，-1失败</returns>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int ReadDicomFrame(
            long handle,
            int frameIndex,
            IntPtr imageData,
            ref int imageDataSize,
            out int width,
            out int height,
            out int channels,
            StringBuilder errorMsg,
            int errorMsgSize);

        /// <summary>
        /// 验证DICOM文件分片完整性
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int ValidateDicomFragments(
            long handle,
            [Out] int[]? missingFrameIndices,
            ref int missingCount,
            StringBuilder errorMsg,
            int errorMsgSize);

        /// <summary>
        /// 读取DICOM元数据（JSON格式）
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int ReadDicomMetadata(
            long handle,
            StringBuilder metadataJson,
            ref int metadataJsonSize,
            StringBuilder errorMsg,
            int errorMsgSize);

        /// <summary>
        /// 读取DICOM瓦片信息（从ContainerIdentifier解析）
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int ReadDicomTileInfo(
            long handle,
            int frameIndex,
            out int row,
            out int col,
            out int level,
            out int offsetX,
            out int offsetY,
            out double positionX,
            out double positionY,
            out int width,
            out int height,
            StringBuilder errorMsg,
            int errorMsgSize);

        /// <summary>
        /// 获取解码器版本
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetDecoderVersion(StringBuilder version, int versionSize);
    }
}
