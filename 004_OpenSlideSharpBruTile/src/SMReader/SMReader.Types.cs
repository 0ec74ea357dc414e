/*
 * Integer status codes, a struct wrapping a native IntPtr handle, and a class carrying one tile's
 * dimensions, byte length and bytes.
 */
namespace SMReader
{
    public static class ErrorCode
    {
        /// <summary>
        /// Zero is success; each nonzero code names one kind of failure.
        /// </summary>
        public const int SUCCESS = 0;
        public const int FILE_NOT_FOUND = 1;
        public const int INVALID_FORMAT = 2;
        public const int MEMORY_ERROR = 3;
        public const int INVALID_PARAMETER = 4;
        public const int NOT_INITIALIZED = 5;
    }

    public struct ImageFileObj
    {
        public IntPtr Handle;
    }

    /// <summary>
    /// 无损单块图像数据
    /// </summary>
    public class TileData
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public long Length { get; set; }
        public byte[] Data { get; set; }
    }
}
