/*
 * Wraps a native scanned-slide reader in a managed class. Open hands a fresh ImageFileObj to the
 * native init call, and every later reader call passes that same object by reference; until Open
 * succeeds, each reader call returns ErrorCode.NOT_INITIALIZED instead. Each image-fetching method
 * follows one pattern: the native side fills a pointer and a byte length, the bytes are copied
 * into a managed array, and a finally block hands the pointer to the native delete call, so the
 * buffer is released whether or not the copy succeeds. Close, Dispose and the finalizer all lead
 * to the same native close, and the _isInitialized flag stops it from running twice. Native
 * failures come back as integer codes inside the returned values, not as exceptions.
 */
using System;
using System.Runtime.InteropServices;

namespace SMReader;

#region 数据结构定义

/// <summary>
/// 图片头信息
/// </summary>
public class ImageHeader
{
    /// <summary>
    /// Header() copies all eight properties from the out-parameters of GetImageHeaderFunc; ScanTime
    /// and SerialNum are read from the 256-capacity string buffers it fills.
    /// </summary>
    public long Height { get; set; }
    public long Width { get; set; }
    public long Scale { get; set; }
    public float SpendTime { get; set; }
    public string ScanTime { get; set; }
    public float CapRes { get; set; }
    public long BlockSize { get; set; }
    public string SerialNum { get; set; }
}

/// <summary>
/// 扫层详细数据
/// </summary>
public class LevelInfo
{
    /// <summary>
    /// Levels() stores the native return code here instead of returning it in a tuple; when the
    /// reader is not open, CurrentLevel and TotalLevels stay 0.
    /// </summary>
    public int ErrorCode { get; set; }
    public int CurrentLevel { get; set; }
    public int TotalLevels { get; set; }
}

#endregion

#region SMReader 核心类

public class SMReader : IDisposable
{
    #region 字段
    /// <summary>
    /// Passed by ref to every native call; each Open replaces it with a new instance, so no state
    /// carries over from a previously opened file.
    /// </summary>
    private ImageFileObj _imageObj;    // 替代 void* m_obj
    /// <summary>
    /// Set only when InitImageFunc returns 0 and cleared by Close; every public reader method and
    /// DeleteData check it before touching the native object.
    /// </summary>
    private bool _isInitialized;       // 初始化状态标记
    /// <summary>
    /// Makes Dispose(bool) run Close at most once, even if Dispose is called repeatedly.
    /// </summary>
    private bool _disposed;            // 释放状态标记
    #endregion

    #region 构造/析构函数
    /// <summary>
    /// 构造函数（对应 C++ SMReader()）
    /// </summary>
    public SMReader()
    {
        _isInitialized = false;
        _disposed = false;
    }

    #endregion

    #region 属性

    /// <summary>
    /// 文件是否已打开
    /// </summary>
    public bool IsOpen
    {
        // True only between a successful Open and the next Close; a failed Open, including a
        // failed reopen, leaves it false.
        get { return _isInitialized; }
    }

    #endregion

    #region 公共方法

    /// <summary>
    /// 打开扫描图片文件（对应 C++ Open(const char* imagePath)）
    /// </summary>
    /// <param name="imagePath">图片文件路径</param>
    /// <returns>错误码（0=Success,1=FileSuffixError,2=FileIdentifyError,3=FileReadError,4=MemoryError,5=ObjectNoInit）</returns>
    public int Open(string imagePath)
    {
        // Reopening closes the current file first, so the old native object is released before
        // _imageObj is overwritten.
        if (_isInitialized)
        {
            Close();
        }

        _imageObj = new ImageFileObj(); // 初始化结构体（对应 C++ new ImageFileObj()）
        // A nonzero code leaves _isInitialized false, so the caller gets that code back and every
        // reader method keeps returning NOT_INITIALIZED.
        int result = NativeMethods.InitImageFunc(ref _imageObj, imagePath);
        if (result == 0)
        {
            _isInitialized = true;
        }
        return result;
    }

    /// <summary>
    /// 关闭扫描图片文件（对应 C++ Close()）
    /// </summary>
    /// <returns>错误码（0=Success,5=ObjectNoInit）</returns>
    public int Close()
    {
        if (_isInitialized)
        {
            // The flag is cleared even when the native close reports an error, so a later Close or
            // Dispose will not retry the close.
            int result = NativeMethods.CloseImageFileFunc(ref _imageObj);
            _isInitialized = false;
            return result;
        }
        return 0; // 未初始化视为关闭无错误
    }

    /// <summary>
    /// 获取图片数据头信息（对应 C++ Header(ImageHeader& header)）
    /// </summary>
    /// <returns>元组：错误码 + ImageHeader 对象（失败返回 null）</returns>
    public (int ErrorCode, ImageHeader ImageHeader) Header()
    {
        if (!_isInitialized)
            return (ErrorCode.NOT_INITIALIZED, null);

        long height = 0, width = 0, scale = 0, blockSize = 0;
        float spendTime = 0, capRes = 0;
        // The native call writes the scan time and serial number into these buffers; 256
        // characters is the capacity offered for each.
        System.Text.StringBuilder scanTimeSb = new System.Text.StringBuilder(256);
        System.Text.StringBuilder serialNumSb = new System.Text.StringBuilder(256);

        int result = NativeMethods.GetImageHeaderFunc(
            ref _imageObj, ref height, ref width, ref scale,
            ref spendTime, scanTimeSb, ref capRes, ref blockSize, serialNumSb);

        // On a nonzero code no header object is built, so callers must check ErrorCode before they
        // use the second element.
        if (result != 0)
            return (result, null);

        var header = new ImageHeader
        {
            Height = height,
            Width = width,
            Scale = scale,
            SpendTime = spendTime,
            ScanTime = scanTimeSb.ToString(),
            CapRes = capRes,
            BlockSize = blockSize,
            SerialNum = serialNumSb.ToString()
        };

        return (result, header);
    }

    /// <summary>
    /// 获取图像缩略图原始数据（字节数组）
    /// <remarks>矩形. 4096:3072</remarks>
    /// </summary>
    /// <returns>元组：错误码 + byte[]（失败返回 null）</returns>
    public (int ErrorCode, byte[] Buffer, long Width, long Height) Thumbnail()
    {
        if (!_isInitialized)
            return (ErrorCode.NOT_INITIALIZED, null, 0, 0);

        IntPtr dataPtr = IntPtr.Zero;
        long length = 0, width = 0, height = 0;

        int result = NativeMethods.OpenThumnailFunc(
            ref _imageObj, ref dataPtr, ref length, ref width, ref height);

        // A zero code with a null pointer or a non-positive length also counts as no data: the
        // caller gets (0, null, 0, 0), and nothing is passed to DeleteData.
        if (result != 0 || dataPtr == IntPtr.Zero || length <= 0)
            return (result, null, 0, 0);

        try
        {
            // 拷贝非托管数据到托管字节数组
            byte[] buffer = new byte[length];
            // The long length is narrowed to int because Marshal.Copy takes an int count.
            Marshal.Copy(dataPtr, buffer, 0, (int)length);
            // Width and height come straight from the native call, and the buffer holds length raw
            // bytes whose format the native reader decides.
            return (result, buffer, width, height);
        }
        finally
        {
            // 确保释放内存（对应 C++ DeleteData）
            DeleteData(ref dataPtr);
        }
    }

    /// <summary>
    /// 获取图像标签图原始数据（字节数组）
    /// <remarks>矩形.1024:768</remarks> 
    /// </summary>
    /// <returns>元组：错误码 + byte[]（失败返回 null）</returns>
    public (int ErrorCode, byte[] Buffer, long Width, long Height) Label()
    {
        if (!_isInitialized)
            return (ErrorCode.NOT_INITIALIZED, null, 0, 0);

        IntPtr dataPtr = IntPtr.Zero;
        long length = 0, width = 0, height = 0;

        int result = NativeMethods.OpenLabelFunc(
            ref _imageObj, ref dataPtr, ref length, ref width, ref height);

        // Same empty-result rule as Thumbnail: a zero code can still come back with a null buffer
        // and zero size.
        if (result != 0 || dataPtr == IntPtr.Zero || length <= 0)
            return (result, null, 0, 0);

        try
        {
            // 拷贝非托管数据到托管字节数组
            byte[] buffer = new byte[length];
            Marshal.Copy(dataPtr, buffer, 0, (int)length);
            return (result, buffer, width, height);
        }
        finally
        {
            // 确保释放内存（对应 C++ DeleteData）
            DeleteData(ref dataPtr);
        }
    }

    /// <summary>
    /// 获取图像小图原始数据（字节数组）
    /// <remarks>正方形.1024:1024</remarks> 
    /// </summary>
    /// <returns>元组：错误码 + byte字节数组（失败返回 null）</returns>
    public (int ErrorCode, byte[] Buffer, long Width, long Height) Preview()
    {
        if (!_isInitialized)
            return (ErrorCode.NOT_INITIALIZED, null, 0, 0);

        IntPtr dataPtr = IntPtr.Zero;
        long length = 0, width = 0, height = 0;

        int result = NativeMethods.OpenPreviewFunc(
            ref _imageObj, ref dataPtr, ref length, ref width, ref height);

        // Same empty-result rule as Thumbnail and Label.
        if (result != 0 || dataPtr == IntPtr.Zero || length <= 0)
            return (result, null, 0, 0);

        try
        {
            // 拷贝非托管数据到托管字节数组
            byte[] buffer = new byte[length];
            Marshal.Copy(dataPtr, buffer, 0, (int)length);
            return (result, buffer, width, height);
        }
        finally
        {
            // 确保释放内存（对应 C++ DeleteData）
            DeleteData(ref dataPtr);
        }
    }

    /// <summary>
    /// 获取无损单块图像
    /// <remarks>正方形.1024:1024</remarks> 
    /// </summary>
    /// <returns>元组：错误码 + TileData 对象（失败返回 null）</returns>
    public (int ErrorCode, TileData TileData) Tile(int level, int x, int y)
    {
        if (!_isInitialized)
            return (ErrorCode.NOT_INITIALIZED, null);

        IntPtr dataPtr = IntPtr.Zero;
        int width = 0, height = 0;
        long length = 0;

        // Level, x and y are passed through unchanged; width and height come back as int here,
        // while Thumbnail, Label and Preview use long.
        int result = NativeMethods.GetsrcImageStreamFunc(
            ref _imageObj, level, x, y, ref width, ref height, ref length, ref dataPtr);

        if (result != 0 || dataPtr == IntPtr.Zero || length <= 0)
            return (result, null);

        try
        {
            // 拷贝数据到托管字节数组
            byte[] buffer = new byte[length];
            Marshal.Copy(dataPtr, buffer, 0, (int)length);

            // Length is the same native byte count used to size the array, so it always equals
            // Data.Length.
            var tileData = new TileData
            {
                Width = width,
                Height = height,
                Length = length,
                Data = buffer
            };

            return (result, tileData);
        }
        finally
        {
            DeleteData(ref dataPtr); // 释放非托管内存
        }
    }

    /// <summary>
    /// 获取调整后的无损单块图像
    /// <remarks>正方形.1024:1024</remarks> 
    /// </summary>
    /// <returns>元组：错误码 + 图片的.Net字节数组（失败返回 null）</returns>
    public (int ErrorCode, byte[] Buffer) TileLut(
        int level, int x, int y,
        float gamma, float contrast, float light,
        float r, float g, float b, bool useColormap, string version)
    {
        if (!_isInitialized)
            return (ErrorCode.NOT_INITIALIZED, null);

        IntPtr dataPtr = IntPtr.Zero;
        long length = 0;

        // Gamma, contrast, light, the r, g and b values, the colormap flag and the version string
        // go to the native call unchanged, and it returns the adjusted bytes; useColormap is
        // marshalled as a 4-byte BOOL.
        int result = NativeMethods.GetImageLUTStreamFunc(
            ref _imageObj, level, x, y, ref length, ref dataPtr,
            gamma, contrast, light, r, g, b, useColormap, version);

        if (result != 0 || dataPtr == IntPtr.Zero || length <= 0)
            return (result, null);

        try
        {
            // 拷贝数据到托管字节数组
            byte[] buffer = new byte[length];
            Marshal.Copy(dataPtr, buffer, 0, (int)length);
            return (result, buffer);
        }
        finally
        {
            DeleteData(ref dataPtr); // 释放非托管内存
        }
    }

    /// <summary>
    /// 获取任意层级下的多种策略处理下的矩形区域图像
    /// </summary>
    /// <returns>元组：错误码 + 图片的.Net字节数组（失败返回 null）</returns>
    public (int ErrorCode, byte[] Buffer) Read(float scale, int x, int y, int width, int height, bool compress = true)
    {
        if (!_isInitialized)
            return (ErrorCode.NOT_INITIALIZED, null);

        IntPtr dataPtr = IntPtr.Zero;
        long length = 0;

        // Scale, origin and size select the region; compress defaults to true and is marshalled as
        // a 4-byte BOOL.
        int result = NativeMethods.GetsrcImageROIFunc(
            ref _imageObj, scale, x, y, width, height, ref length, ref dataPtr, compress);

        if (result != 0 || dataPtr == IntPtr.Zero || length <= 0)
            return (result, null);

        try
        {
            // 拷贝数据到托管字节数组
            byte[] buffer = new byte[length];
            Marshal.Copy(dataPtr, buffer, 0, (int)length);
            return (result, buffer);
        }
        finally
        {
            DeleteData(ref dataPtr); // 释放非托管内存
        }
    }

    /// <summary>
    /// 获取扫描层级详细数据
    /// </summary>
    /// <returns>LevelInfo：错误码 + 当前层级 + 总层级</returns>
    public LevelInfo Levels()
    {
        if (!_isInitialized)
            return new LevelInfo { ErrorCode = ErrorCode.NOT_INITIALIZED, CurrentLevel = 0, TotalLevels = 0 };

        int cur = 0, total = 0;
        // Unlike the other methods, this one stores the native code instead of checking it, so a
        // failed call still yields a LevelInfo, with cur and total holding whatever the native
        // side left in them (they start at 0).
        int result = NativeMethods.GetScanLevelFunc(ref _imageObj, ref cur, ref total);

        return new LevelInfo
        {
            ErrorCode = result,
            CurrentLevel = cur,
            TotalLevels = total
        };
    }

    /// <summary>
    /// 获取单通道荧光图像数据
    /// </summary>
    /// <returns>元组：错误码 + PixelData + 长 + 宽 .Net字节数组（失败返回 null）</returns>
    public (int ErrorCode, byte[] Data, int Width, int Height) FluorescenceSingle(int level, int channel)
    {
        if (!_isInitialized)
            return (ErrorCode.NOT_INITIALIZED, null, 0, 0);

        IntPtr dataPtr = IntPtr.Zero;
        int length = 0, width = 0, height = 0;

        // Length is an int here, so the copy below needs no narrowing, unlike the long-length
        // methods.
        int result = NativeMethods.GetFLSingleChannelFunc(
            ref _imageObj, ref dataPtr, ref length, ref width, ref height, level, channel);

        if (result != 0 || dataPtr == IntPtr.Zero || length <= 0)
            return (result, null, 0, 0);

        try
        {
            // 拷贝数据到托管字节数组
            byte[] buffer = new byte[length];
            Marshal.Copy(dataPtr, buffer, 0, length);
            return (result, buffer, width, height);
        }
        finally
        {
            DeleteData(ref dataPtr); // 释放非托管内存
        }
    }

    /// <summary>
    /// 获取多通道荧光图像数据
    /// </summary>
    /// <returns>元组：错误码 + PixelData + 长 + 宽 .Net字节数组（失败返回 null）</returns>
    public (int ErrorCode, byte[] Data, int Width, int Height) FluorescenceMulti(int level, int[] channels)
    {
        if (!_isInitialized)
            return (ErrorCode.NOT_INITIALIZED, null, 0, 0);

        IntPtr dataPtr = IntPtr.Zero;
        int length = 0, width = 0, height = 0;
        // For example, channels {0, 2, 3} becomes "0,2,3", and an empty array becomes an empty
        // string.
        string channelsStr = string.Join(",", channels); // 转换为逗号分隔的通道列表

        int result = NativeMethods.GetFLMoreChannelFunc(
            ref _imageObj, ref dataPtr, ref length, ref width, ref height, level, channelsStr);

        if (result != 0 || dataPtr == IntPtr.Zero || length <= 0)
            return (result, null, 0, 0);

        try
        {
            // 拷贝数据到托管字节数组
            byte[] buffer = new byte[length];
            Marshal.Copy(dataPtr, buffer, 0, length);
            return (result, buffer, width, height);
        }
        finally
        {
            DeleteData(ref dataPtr); // 释放非托管内存
        }
    }


    #endregion

    #region 私有方法

    /// <summary>
    /// 释放非托管内存数据（对应 C++ DeleteData）
    /// </summary>
    /// <param name="dataPtr">非托管内存指针</param>
    private int DeleteData(ref IntPtr dataPtr)
    {
        // Freeing goes through the native object, so once the reader is closed it is skipped and
        // NOT_INITIALIZED is returned; every caller in this class ignores the return value.
        if (!_isInitialized)
            return ErrorCode.NOT_INITIALIZED;

        return NativeMethods.DeleteImageSteamFunc(ref _imageObj, ref dataPtr);
    }

    #endregion

    #region IDisposable 接口实现（确保资源自动释放）

    public void Dispose()
    {
        // Dispose(true) closes the native file; suppressing finalization afterwards keeps the
        // finalizer from running the close path again.
        Dispose(true);
        GC.SuppressFinalize(this); // 抑制终结器
    }

    /// <summary>
    /// The disposing flag is not read: explicit disposal and finalization both go through Close.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            // 关闭文件并释放资源（对应 C++ Close()）
            Close();
            _disposed = true;
        }
    }

    // 终结器（确保未显式释放时也能释放资源）
    ~SMReader()
    {
        Dispose(false);
    }

    #endregion

    #region 内部类

    /// <summary>
    /// 原生方法导入类（直接调用 SMReader.dll）
    /// </summary>
    private static class NativeMethods
    {
        // DLL 路径
        private static string _dllPath;

        // 打开扫描图片文件
        [DllImport("smreader.dll", EntryPoint = "InitImageFunc", CallingConvention = CallingConvention.StdCall)]
        public static extern int InitImageFunc(ref ImageFileObj obj, string imagePath);

        // 关闭扫描图片文件
        [DllImport("smreader.dll", EntryPoint = "CloseImageFileFunc", CallingConvention = CallingConvention.StdCall)]
        public static extern int CloseImageFileFunc(ref ImageFileObj obj);

        // 释放非托管内存数据
        [DllImport("smreader.dll", EntryPoint = "DeleteImageSteamFunc", CallingConvention = CallingConvention.StdCall)]
        public static extern int DeleteImageSteamFunc(ref ImageFileObj obj, ref IntPtr data);

        // 获取图片数据头信息
        [DllImport("smreader.dll", EntryPoint = "GetImageHeaderFunc", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetImageHeaderFunc(
            ref ImageFileObj obj,
            ref long height, ref long width, ref long scale,
            ref float spendTime, System.Text.StringBuilder scanTime,
            ref float capRes, ref long blockSize, System.Text.StringBuilder serialNum);

        // 获取图像缩略图流数据
        [DllImport("smreader.dll", EntryPoint = "OpenThumnailFunc", CallingConvention = CallingConvention.StdCall)]
        public static extern int OpenThumnailFunc(ref ImageFileObj obj, ref IntPtr data, ref long length, ref long width, ref long height);

        // 获取图像标签图像
        [DllImport("smreader.dll", EntryPoint = "OpenLabelFunc", CallingConvention = CallingConvention.StdCall)]
        public static extern int OpenLabelFunc(ref ImageFileObj obj, ref IntPtr data, ref long length, ref long width, ref long height);


        // 获取全分辨率小图图像
        [DllImport("smreader.dll", EntryPoint = "OpenPreviewFunc", CallingConvention = CallingConvention.StdCall)]
        public static extern int OpenPreviewFunc(ref ImageFileObj obj, ref IntPtr data, ref long length,
            ref long width, ref long height);


        // 获取无损单块图片
        [DllImport("smreader.dll", EntryPoint = "GetsrcImageStreamFunc", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetsrcImageStreamFunc(
            ref ImageFileObj obj, int level, int x, int y,
            ref int width, ref int height, ref long length, ref IntPtr data);

        // 获取调整后的单块图片
        [DllImport("smreader.dll", EntryPoint = "GetImageLUTStreamFunc", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetImageLUTStreamFunc(
            ref ImageFileObj obj, int level, int x, int y,
            ref long length, ref IntPtr data,
            float gamma, float contrast, float light, float r, float g, float b,
            [MarshalAs(UnmanagedType.Bool)] bool useColormap, string version);

        // 获取图像矩形块
        [DllImport("smreader.dll", EntryPoint = "GetsrcImageROIFunc", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetsrcImageROIFunc(
            ref ImageFileObj obj, float scale, int x, int y, int width, int height,
            ref long length, ref IntPtr data, [MarshalAs(UnmanagedType.Bool)] bool compress);

        // 获取扫描层级详细数据
        [DllImport("smreader.dll", EntryPoint = "GetScanLevelFunc", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetScanLevelFunc(ref ImageFileObj obj, ref int cur, ref int total);

        // 获取单通道荧光图像数据
        [DllImport("smreader.dll", EntryPoint = "GetFLSingleChannelFunc", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetFLSingleChannelFunc(
            ref ImageFileObj obj, ref IntPtr data, ref int length,
            ref int width, ref int height, int level, int channel);

        // 获取多通道荧光图像数据    
        [DllImport("smreader.dll", EntryPoint = "GetFLMoreChannelFunc", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetFLMoreChannelFunc(
            ref ImageFileObj obj, ref IntPtr data, ref int length,
            ref int width, ref int height, int level, string channels);

        // 设置 DLL 路径
        public static void SetDllPath(string path)
        {
            _dllPath = path;
        }


    }

    #endregion
}
#endregion
