/*
 * Exposes a CSP whole-slide file as a BruTile tile source. The constructor opens the file with
 * CspRawReader, builds a pyramid schema of 2048-pixel tiles whose units per pixel grow by the
 * file's downsampling ratio per level, and records metadata for ExternInfo. GetTile and GetTileMat
 * turn a tile index into a pixel rectangle at that level, stitch it from decoded JPEG tiles (raw
 * tiles first, otherwise SDK reads or a resampled level-0 region), pad it with white, cache the
 * unprocessed result and run display processing on four parallel quadrants. ReadRegion serves
 * level-0 rectangles through the same stitching, GetExternImages decodes label, thumbnail and
 * macro images, and the static Windows helpers open the native reader, falling back to a temporary
 * hard link for paths it cannot open. Calls on the SDK handle are serialized on _readerLock, and
 * Dispose releases the cache, the handle, any borrowed link and the raw reader.
 */
namespace OpenSlideSharp.BruTile.CSPSlide;

using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// CSP 格式病理数字切片源
/// </summary>
public class CSPSlideBase : SlideSourceBase
{
    /// <summary>
    /// Matches native readers that fill a CspImageInfo from the reader handle;
    /// TryReadJpegFromReader takes one of these so every such image goes through the same copy,
    /// free and decode steps.
    /// </summary>
    private delegate int CspReadImageDelegate(IntPtr fp, ref CspSdkNative.CspImageInfo img);
    // ======================== Windows DLL 搜索路径 ========================
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetDllDirectory(string lpPathName);

    /// <summary>
    /// Adds a second directory entry for an existing file and returns false instead of throwing on
    /// failure; Windows only allows hard links within one volume, which is why the borrowed link is
    /// placed under the root of the source file's own drive.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateHardLinkW(string lpFileName, string lpExistingFileName, IntPtr lpReservedAttributes);

    /// <summary>CSP 切片不应用全局扫描仪 LUT。</summary>
    protected override bool ApplyGlobalScannerLut => false;

    /// <summary>
    /// 在 <see cref="SetDllDirectory"/> 之前调用一次：从可执行文件目录预加载 libcsp_sdk.dll，
    /// 以便 SDK 能解析其依赖项。
    /// </summary>
    private static void TryPreloadCspSdkFromAppDir()
    {
        // Preloading only targets the Windows DLL; on other platforms the method returns without
        // doing anything.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // AppContext.BaseDirectory is the directory the application was started from, where the
        // SDK DLL is expected to sit.
        var dir = AppContext.BaseDirectory;
        var file = Path.Combine(dir, "libcsp_sdk.dll");
        if (!File.Exists(file))
        {
            return;
        }

        try
        {
            // Loading by full path maps the SDK from the executable directory before any other
            // copy on the search path can be picked; the success flag and the handle are discarded
            // on purpose.
            _ = NativeLibrary.TryLoad(file, out _);
        }
        catch
        {
            // 非 Windows 或句柄被系统拒
        }
    }

    /// <summary>
    /// True when every UTF-16 code unit is at most 127; an empty string counts as ASCII. Used to
    /// decide whether the ANSI entry point can represent a path and whether a failed path qualifies
    /// for the hard-link fallback.
    /// </summary>
    private static bool IsAllAscii(string path)
    {
        foreach (var c in path)
        {
            if (c > 127)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// 在 exe 目录为 DLL 搜索根的前提下尝试打开：先 Unicode（任意路径），失败后仅对纯 ASCII 路径再试 ANSI。
    /// </summary>
    private static nint TryGetCspReaderWithDllDirectory(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            return CspSdkNative.GetCspReader(path);
        }

        var appDir = AppContext.BaseDirectory;
        // The executable directory is a DLL search root only while the open calls run;
        // dllDirectorySet records whether SetDllDirectory succeeded, so the finally block resets
        // only a change that was actually made.
        var dllDirectorySet = !string.IsNullOrEmpty(appDir) && SetDllDirectory(appDir);
        try
        {
            // 对含 CJK 等路径：必须 Unicode，不可只靠兼容 ANSI
            var p = CspSdkNative.GetCspReader(path);
            if (p != IntPtr.Zero)
            {
                return p;
            }

            // ANSI conversion could mangle non-ASCII characters, so the ANSI entry point is tried
            // only for pure ASCII paths; other paths return the failed Unicode result, which is
            // zero.
            if (IsAllAscii(path))
            {
                p = CspSdkNative.GetCspReaderAnsi(path);
            }

            return p;
        }
        finally
        {
            if (dllDirectorySet)
            {
                // Passing null restores the default DLL search order, so the temporary search root
                // does not affect later library loads elsewhere in the process.
                _ = SetDllDirectory(null);
            }
        }
    }

    /// <summary>
    /// On success returns true with the link path and an open reader handle; on any failure (no
    /// root, link refused, reader still zero, or an exception) returns false with both outputs
    /// empty and removes a link it created. A successful link stays on disk until deleted later, as
    /// Dispose does for _borrowedHardLinkPath.
    /// </summary>
    private static bool TryBorrowViaDriveRootTempHardLink(string fullPath, out string? linkPath, out IntPtr reader)
    {
        linkPath = null;
        reader = IntPtr.Zero;
        string? to = null;
        try
        {
            var root = Path.GetPathRoot(fullPath);
            if (string.IsNullOrEmpty(root))
            {
                return false;
            }

            // Folder and file names come from CspBorrowedHardLinkCleanup, so links made here
            // follow that type's naming; CreateDirectory does nothing when the folder already
            // exists.
            var fallback = Path.Combine(root, CspBorrowedHardLinkCleanup.ViewerTempFolderName);
            _ = Directory.CreateDirectory(fallback);
            to = Path.Combine(fallback, CspBorrowedHardLinkCleanup.CreateBorrowedFileName());
            if (!CreateHardLinkW(to, fullPath, IntPtr.Zero))
            {
                return false;
            }

            // The link sits directly under the drive root, giving a short path; it is opened
            // through the same Unicode-then-ANSI sequence as the original path.
            reader = TryGetCspReaderWithDllDirectory(to);
            if (reader != IntPtr.Zero)
            {
                linkPath = to;
                return true;
            }

            // A link the SDK cannot open is deleted at once so no stray file is left in the root
            // folder.
            TryDeleteFileQuiet(to);
            return false;
        }
        catch
        {
            if (to != null)
            {
                TryDeleteFileQuiet(to);
            }

            return false;
        }
    }

    /// <summary>
    /// Best-effort delete used on cleanup paths: null or empty paths are ignored and any exception,
    /// such as a file still held open or missing permission, is swallowed so callers like Dispose
    /// never throw from here.
    /// </summary>
    private static void TryDeleteFileQuiet(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch
        {
            // 句柄未释放 / 权限
        }
    }

    /// <summary>
    /// 打开 SDK 读取器；原路径打开失败且路径含非 ASCII 字符或过长时，尝试在磁盘根下的
    /// <c>D-viewer-temp</c> 建立硬链接（同一卷）后再打开。
    /// </summary>
    private static nint OpenCspReaderNative(string fullPath, out string? borrowedHardLinkPath)
    {
        // borrowedHardLinkPath is set only when the hard-link fallback succeeded; on non-Windows
        // systems there is no DLL-directory handling and no fallback.
        borrowedHardLinkPath = null;
        TryPreloadCspSdkFromAppDir();
        if (!OperatingSystem.IsWindows())
        {
            return CspSdkNative.GetCspReader(fullPath);
        }

        var h = TryGetCspReaderWithDllDirectory(fullPath);
        if (h != IntPtr.Zero)
        {
            return h;
        }

        // 原路径读不到时借用到 D-viewer-temp
        if ((!IsAllAscii(fullPath) || fullPath.Length >= 240) &&
            TryBorrowViaDriveRootTempHardLink(fullPath, out var linkPath, out h))
        {
            // Reached only when the path contains non-ASCII characters or is at least 240
            // characters long and the borrowed link opened; a short ASCII path that fails, or a
            // failed borrow, leaves h at zero, which is returned.
            borrowedHardLinkPath = linkPath;
        }

        return h;
    }
    // ======================== 结束 ========================
    // CSP 格式切片 SDK 句柄
    private IntPtr _reader;
    /// <summary>
    /// Parses the CSP file directly; the constructor throws when it cannot open, so in a
    /// constructed instance it is non-null and is tried before the SDK handle in every read path.
    /// </summary>
    private readonly CspRawReader? _rawReader;
    /// <summary>
    /// Path of a temporary hard link deleted in Dispose; null when no link was borrowed, which
    /// TryDeleteFileQuiet ignores.
    /// </summary>
    private readonly string? _borrowedHardLinkPath;
    /// <summary>
    /// Image and tile sizes, scan ratio, downsampling ratio and mpp taken from the raw reader; all
    /// level geometry below is derived from these values.
    /// </summary>
    private readonly CspSdkNative.CspConfig _cfg;
    /// <summary>
    /// At least 1, so the schema always contains level 0 even when the file reports no layers.
    /// </summary>
    private readonly uint _layerNum;
    /// <summary>
    /// Size factor between neighbouring levels; a reported value of 0.0001 or less is replaced by 1
    /// so divisions and powers stay finite.
    /// </summary>
    private readonly float _downsamplingRatio;
    /// <summary>
    /// One flag per level telling GetTileMat whether the SDK serves that level directly; a false
    /// entry routes the level through a level-0 read and downscale.
    /// </summary>
    private readonly bool[] _sdkHasImageAtLevel;
    private readonly bool _enableCache;
    /// <summary>
    /// Holds tiles before display processing, keyed by tile index, so a cache hit is still
    /// processed with the current ProcessImage settings.
    /// </summary>
    private readonly global::BruTile.Cache.MemoryCache<Mat> _tileCache = new global::BruTile.Cache.MemoryCache<Mat>(50, 100);
    /// <summary>
    /// Stays 0 until the first displayed raw tile is logged; it is flipped to 1 with Interlocked so
    /// only one thread writes that diagnostic.
    /// </summary>
    private int _rawTileStatsLogged;
    private bool disposedValue;

    /// <summary>
    /// Limit on one level-0 stitch, counted in file tiles per direction; larger requests are shrunk
    /// around their centre so one call decodes at most 24 x 24 tiles.
    /// </summary>
    private const int MaxStitchCols = 24, MaxStitchRows = 24;

    // 线程锁，保证底层 SDK 调用线程安全
    private readonly object _readerLock = new();

    /// <summary>
    /// Throws ArgumentException for a blank path, FileNotFoundException when the file is missing
    /// and InvalidOperationException when the raw parser cannot read it; only the raw reader is
    /// opened here, not the SDK handle.
    /// </summary>
    public CSPSlideBase(string filePath, bool enableCache = true)
    {
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("路径无效", nameof(filePath));
        // The path is made absolute before the existence check so Source and Name both refer to
        // the resolved file.
        string fullPath = Path.GetFullPath(filePath);
        if (!File.Exists(fullPath)) throw new FileNotFoundException("CSP 文件不存在", fullPath);

        // ========== 核心基础赋值 ==========
        Source = fullPath;
        Name = Path.GetFileName(fullPath);
        _enableCache = enableCache;

        if (CspRawReader.TryOpen(fullPath, out var rawReader))
        {
            _rawReader = rawReader;
        }

        if (_rawReader == null)
        {
            throw new InvalidOperationException(
                "CSP raw parser failed. The viewer no longer depends on libcsp_sdk.dll; ensure the file is a valid MEDIC/CSP file written with supported tile metadata.");
        }

        // ========== 初始化 CSP 读取器 ==========
        var cfg = _rawReader.Config;

        _cfg = cfg;
        _layerNum = _rawReader.LayerCount > 0 ? _rawReader.LayerCount : 1;
        _downsamplingRatio = cfg.downsamplingRatio > 0.0001f ? cfg.downsamplingRatio : 1f;

        // ========== 物理分辨率设置 ==========
        float cspMpp = cfg.mpp > 1e-6f ? cfg.mpp : 0.25f;
        // An mpp of 1e-6 or less counts as missing and becomes 0.25. With UseRealResolution the
        // schema is measured in microns; otherwise one unit equals one level-0 pixel.
        MinUnitsPerPixel = UseRealResolution ? cspMpp : 1d;
        if (MinUnitsPerPixel <= 0) MinUnitsPerPixel = 1;

        // ========== 构建金字塔 Schema ==========
        double extentWidth = cfg.imageWidth * MinUnitsPerPixel;
        // The extent is level-0 pixels times units per pixel: 80000 x 60000 pixels at 0.25 give
        // 20000 x 15000 units.
        double extentHeight = cfg.imageHeight * MinUnitsPerPixel;
        // The OSM Y axis with an extent running from minus the height up to 0 puts row 0 at the
        // top edge, matching image row order.
        Schema = new global::BruTile.TileSchema
        {
            YAxis = global::BruTile.YAxis.OSM,
            Format = "jpg",
            Extent = new global::BruTile.Extent(0, -extentHeight, extentWidth, 0),
            OriginX = 0d,
            OriginY = 0d
        };

        for (int i = 0; i < (int)_layerNum; i++)
        {
            // Level i has MinUnitsPerPixel times ratio^i units per pixel: with 0.25 and ratio 2,
            // level 2 is 1.0, so each of its tiles spans four times the distance of a level-0 tile
            // per side.
            double unitsPerPixel = MinUnitsPerPixel * Math.Pow(_downsamplingRatio, i);
            // Every level uses 2048 x 2048 tiles regardless of the file's own tile size;
            // GetTileMat stitches file tiles to fill each one.
            Schema.Resolutions.Add(i, new global::BruTile.Resolution(
                i,
                unitsPerPixel,
                2048,
                2048,
                0d, 0d, 0L, 0L, 0d));
        }
        // Every level is marked as SDK-readable, so UsesClientSidePyramid reports false and
        // GetTileMat's level-0 resampling branch is not taken for this instance.
        _sdkHasImageAtLevel = Enumerable.Repeat(true, (int)_layerNum).ToArray();

        Trace.WriteLine($"[CSPSlide] {Name}: LayerCount={_layerNum}, Reader=RawOnly, DownsamplingRatio={_downsamplingRatio:F2}, PyramidFromFullRes={UsesClientSidePyramid()}");
        Trace.WriteLine($"[CSPSlide] {Name}: RawReader=True, TilePath=Raw, RawPixelDataOffset={_rawReader.PixelDataOffset}, RawLayers=[{_rawReader.GetLayerSummary()}], Config={_cfg.imageWidth}x{_cfg.imageHeight}, Tile={_cfg.tileWidth}x{_cfg.tileHeight}, Mpp={_cfg.mpp:F6}");
        if (_rawReader != null)
        {
            // The first level-0 tile is read and decoded only for trace output; a failed read or
            // decode is logged and construction continues.
            var ok = _rawReader.TryReadFirstTileJpeg(0, out var firstTileJpg);
            var firstTileLen = firstTileJpg?.Length ?? 0;
            var decoded = false;
            int decodedW = 0;
            int decodedH = 0;
            if (ok && firstTileLen > 0)
            {
                using var mat = Cv2.ImDecode(firstTileJpg, ImreadModes.Color);
                decoded = mat != null && !mat.Empty();
                if (decoded)
                {
                    decodedW = mat.Width;
                    decodedH = mat.Height;
                    Trace.WriteLine($"[CSPSlide] {Name}: RawFirstTileStats {DescribeMatStats(mat)}");
                }
            }

            Trace.WriteLine($"[CSPSlide] {Name}: RawFirstTile Read={ok}, Bytes={firstTileLen}, Decoded={decoded}, Size={decodedW}x{decodedH}");
        }

        ColorCorrected = true;
        ExternInfo = BuildExternInfo();
    }

    /// <summary>
    /// Keys compare case-insensitively. The dictionary is freshly built, so each Manufacturer,
    /// ModelName and SerialNumber check below finds no entry and copies the raw reader's value.
    /// </summary>
    private IReadOnlyDictionary<string, object> BuildExternInfo()
    {
        var info = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["CSP.Source"] = Source,
            ["CSP.ImageWidth"] = (int)_cfg.imageWidth,
            ["CSP.ImageHeight"] = (int)_cfg.imageHeight,
            ["CSP.TileWidth"] = (int)_cfg.tileWidth,
            ["CSP.TileHeight"] = (int)_cfg.tileHeight,
            ["CSP.ScanRatio"] = _cfg.scanRatio,
            ["CSP.DownsamplingRatio"] = _cfg.downsamplingRatio,
            ["CSP.LayerCount"] = (int)_layerNum,
            ["CSP.Mpp"] = _cfg.mpp,
            ["CSP.PyramidFromFullRes"] = UsesClientSidePyramid(),
            ["CSP.SdkImageLevelCount"] = 0,
            ["CSP.Reader"] = "RawOnly",
            ["LevelCount"] = (int)_layerNum,
            ["CSP.ColorCorrected"] = "ColorCorrected",
            ["Dimensions"] = new ImageDimension(_cfg.imageWidth, _cfg.imageHeight)
        };

        if (_rawReader != null)
        {
            if (!info.ContainsKey("CSP.Manufacturer") || string.IsNullOrWhiteSpace(info["CSP.Manufacturer"] as string))
            {
                info["CSP.Manufacturer"] = _rawReader.Manufacturer;
            }

            if (!info.ContainsKey("CSP.ModelName") || string.IsNullOrWhiteSpace(info["CSP.ModelName"] as string))
            {
                info["CSP.ModelName"] = _rawReader.ModelName;
            }

            if (!info.ContainsKey("CSP.SerialNumber") || string.IsNullOrWhiteSpace(info["CSP.SerialNumber"] as string))
            {
                // CSP.SerialNumber holds the raw scan-time string, the same text
                // TryParseEquipScanTime splits into CSP.Date and CSP.Time.
                info["CSP.SerialNumber"] = _rawReader.ScanTime;
            }

            // Date and Time are added together, and only when both fields parse.
            if (!info.ContainsKey("CSP.Date") && TryParseEquipScanTime(_rawReader.ScanTime, out var rawDate, out var rawTime))
            {
                info["CSP.Date"] = rawDate;
                info["CSP.Time"] = rawTime;
            }
        }

        return info;
    }

    /// <summary>
    /// Splits on '|' and takes the trimmed text after case-insensitive 'Date=' and 'Time='
    /// prefixes; a later field of the same kind overwrites an earlier one. 'X | date= A |Time=B'
    /// gives date 'A', time 'B' and true; if either is missing the result is false, though the
    /// other output may still be set.
    /// </summary>
    internal static bool TryParseEquipScanTime(string? serialNumber, out string date, out string time)
    {
        date = string.Empty;
        time = string.Empty;
        if (string.IsNullOrWhiteSpace(serialNumber))
        {
            return false;
        }

        foreach (var part in serialNumber.Split('|'))
        {
            var item = part.Trim();
            if (item.StartsWith("Date=", StringComparison.OrdinalIgnoreCase))
            {
                date = item[5..].Trim();
            }
            else if (item.StartsWith("Time=", StringComparison.OrdinalIgnoreCase))
            {
                time = item[5..].Trim();
            }
        }

        return date.Length > 0 && time.Length > 0;
    }

    /// <summary>
    /// Decodes a fixed-size, zero-padded byte buffer: the text ends at the first zero byte or at
    /// the buffer end, so bytes 0x41 0x42 0 0 give "AB"; null or empty input gives an empty string.
    /// </summary>
    private static string Utf8FromFixed(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) return string.Empty;
        var idx = Array.IndexOf(bytes, (byte)0);
        if (idx < 0) idx = bytes.Length;
        return System.Text.Encoding.UTF8.GetString(bytes, 0, idx);
    }

    private static string DescribeMatStats(Mat mat)
    {
        if (mat == null || mat.Empty()) return "Empty=True";
        // Channel means over the whole image, printed in OpenCV's BGR order; used only for trace
        // output.
        var mean = Cv2.Mean(mat);
        return $"Size={mat.Width}x{mat.Height}, MeanBGR=({mean.Val0:F1},{mean.Val1:F1},{mean.Val2:F1})";
    }

    /// <summary>
    /// 根据 CSP 格式特性计算指定层级尺寸（每级按 downsamplingRatio 缩小）
    /// </summary>
    private void GetLevelSize(int level, out uint w, out uint h)
    {
        // Divides by the ratio once per level and truncates at every step, so rounding
        // accumulates: width 100001 with ratio 2 gives 50000 at level 1 and 25000 at level 2;
        // width 1000 with ratio 1.5 gives 666 and then 444.
        w = _cfg.imageWidth;
        h = _cfg.imageHeight;
        float ratio = _downsamplingRatio > 0.0001f ? _downsamplingRatio : 1f;
        for (int i = 0; i < level; i++)
        {
            w = (uint)(w / ratio);
            h = (uint)(h / ratio);
        }
    }

    /// <summary>
    /// 获取指定层级的缩放比例
    /// </summary>
    private float GetScaleForLevel(int level)
    {
        // 用 float 计算，避免 double→float 精度截断
        float scale = _cfg.scanRatio;
        // Starts from the scan ratio at level 0 and divides by the ratio per level without
        // rounding: scan ratio 40 with ratio 2 gives 20 at level 1 and 10 at level 2. This value
        // selects the level in CspReadImg calls.
        float ratio = _downsamplingRatio > 0.0001f ? _downsamplingRatio : 1f;
        for (int i = 0; i < level; i++)
        {
            scale /= ratio;
        }
        return scale;
    }

    /// <summary>
    /// True when any level lacks SDK tiles and therefore needs level-0 resampling; the value is
    /// reported in the trace and in ExternInfo.
    /// </summary>
    private bool UsesClientSidePyramid()
    {
        return _sdkHasImageAtLevel.Any(level => !level);
    }

    /// <summary>
    /// All levels are probed under one hold of the reader lock, so the probe reads cannot
    /// interleave with tile reads on other threads.
    /// </summary>
    private bool[] ProbeWhichLevelsHaveSdkTiles()
    {
        var result = new bool[(int)_layerNum];
        lock (_readerLock)
        {
            for (int level = 0; level < (int)_layerNum; level++)
            {
                result[level] = TryProbeSdkTileAtLevel(level);
            }
        }

        return result;
    }

    /// <summary>
    /// Requests the top-left tile, or the whole level if smaller, and accepts the level only when
    /// the SDK returns a decodable image within 16 pixels of the requested size on each axis: for
    /// 512 x 512, a 520 x 500 reply passes, 600 x 512 or 400 x 512 fails. A zero handle or
    /// zero-sized level returns false without a native call.
    /// </summary>
    private bool TryProbeSdkTileAtLevel(int level)
    {
        if (_reader == IntPtr.Zero) return false;
        GetLevelSize(level, out var levelWidth, out var levelHeight);
        if (levelWidth == 0 || levelHeight == 0) return false;
        uint w = Math.Min(_cfg.tileWidth, levelWidth);
        uint h = Math.Min(_cfg.tileHeight, levelHeight);
        if (w == 0 || h == 0) return false;

        float scanRatio = GetScaleForLevel(level);
        CspSdkNative.CspImageInfo imgInfo = new CspSdkNative.CspImageInfo
        {
            x = 0,
            y = 0,
            width = w,
            height = h
        };

        int result = CspSdkNative.CspReadImg(_reader, scanRatio, ref imgInfo);
        if (result != 0 || imgInfo.dataLen == 0 || imgInfo.data == IntPtr.Zero)
        {
            return false;
        }

        // The native buffer is copied into managed memory and freed with CspDestroyImage before
        // decoding, so the decode works on the managed copy only.
        byte[] data = new byte[imgInfo.dataLen];
        Marshal.Copy(imgInfo.data, data, 0, (int)imgInfo.dataLen);
        CspSdkNative.CspDestroyImage(ref imgInfo);

        using var probeMat = Cv2.ImDecode(data, ImreadModes.Color);
        if (probeMat == null || probeMat.Empty()) return false;

        int pw = probeMat.Width;
        int ph = probeMat.Height;
        int reqW = (int)w;
        int reqH = (int)h;

        // SDK 返回尺寸与请求明显不符时，判定为“无效顶层/不完整层级”
        if (pw > reqW + 16 || ph > reqH + 16) return false;
        if (pw < Math.Max(1, reqW - 16) || ph < Math.Max(1, reqH - 16)) return false;

        return true;
    }

    /// <summary>
    /// 从 raw 金字塔层级中拼接读取指定区域。
    /// </summary>
    private Mat ReadRawStitchedRegion(int level, int x, int y, int width, int height)
    {
        // Returns an empty Mat for a missing raw reader, negative level, non-positive size or
        // zero-sized level; otherwise a BGR Mat of the clipped size, white wherever no tile data
        // landed.
        if (_rawReader is null || level < 0 || width <= 0 || height <= 0)
        {
            return new Mat();
        }

        GetLevelSize(level, out var levelWidth, out var levelHeight);
        if (levelWidth == 0 || levelHeight == 0)
        {
            return new Mat();
        }

        // x and y are clamped into the level and the size trimmed at the right and bottom edges; a
        // region starting at x = -50 is moved to 0 with its width unchanged, so it is shifted
        // rather than cut.
        x = Math.Clamp(x, 0, (int)Math.Max(1u, levelWidth) - 1);
        y = Math.Clamp(y, 0, (int)Math.Max(1u, levelHeight) - 1);
        width = Math.Min(width, (int)levelWidth - x);
        height = Math.Min(height, (int)levelHeight - y);
        if (width <= 0 || height <= 0)
        {
            return new Mat();
        }

        var output = new Mat(height, width, MatType.CV_8UC3, new Scalar(255, 255, 255));
        // Tiles are found in level coordinates; each tile's DisplayWidth and DisplayHeight give
        // its footprint in the level, which may differ from the decoded JPEG size.
        var tiles = _rawReader.GetTilesIntersecting(level, (uint)x, (uint)y, (uint)width, (uint)height);

        foreach (var tile in tiles)
        {
            if (!_rawReader.TryReadTileJpeg(tile, out var jpegBytes) || jpegBytes == null || jpegBytes.Length == 0)
            {
                continue;
            }

            using var source = Cv2.ImDecode(jpegBytes, ImreadModes.Color);
            if (source is null || source.Empty())
            {
                continue;
            }

            // A zero display size is treated as 1 so the scale divisions below never divide by
            // zero.
            int displayW = (int)Math.Max(1u, tile.DisplayWidth);
            int displayH = (int)Math.Max(1u, tile.DisplayHeight);
            int tileX = (int)tile.X;
            int tileY = (int)tile.Y;
            int tileRight = tileX + displayW;
            int tileBottom = tileY + displayH;

            int intersectX = Math.Max(tileX, x);
            int intersectY = Math.Max(tileY, y);
            int intersectRight = Math.Min(tileRight, x + width);
            int intersectBottom = Math.Min(tileBottom, y + height);
            if (intersectX >= intersectRight || intersectY >= intersectBottom)
            {
                continue;
            }

            int intersectW = intersectRight - intersectX;
            int intersectH = intersectBottom - intersectY;

            int outX = intersectX - x;
            int outY = intersectY - y;

            // The overlap is mapped into the decoded image by the ratio of decoded to display
            // size: a tile shown 512 wide but decoded 1024 wide maps an overlap starting 100 in
            // and 50 wide to source x 200, width 100. Floor on the start and ceiling on the size
            // keep every contributing source pixel.
            int srcX = (int)Math.Floor((intersectX - tileX) * source.Width / (double)displayW);
            int srcY = (int)Math.Floor((intersectY - tileY) * source.Height / (double)displayH);
            int srcW = (int)Math.Ceiling(intersectW * source.Width / (double)displayW);
            int srcH = (int)Math.Ceiling(intersectH * source.Height / (double)displayH);
            // The source rectangle is kept inside the decoded image, and the bounds test below
            // drops any overlap still outside either image instead of letting OpenCV throw.
            srcW = Math.Clamp(srcW, 1, source.Width - srcX);
            srcH = Math.Clamp(srcH, 1, source.Height - srcY);

            if (outX < 0 || outY < 0 || srcX < 0 || srcY < 0 ||
                outX + intersectW > output.Width ||
                outY + intersectH > output.Height ||
                srcX + srcW > source.Width ||
                srcY + srcH > source.Height)
            {
                continue;
            }

            // dst is a view into output, so copying or resizing into it writes the output
            // directly; resizing to dst.Size() keeps the view's buffer and absorbs the extra pixel
            // from ceiling rounding.
            using var dst = output[new Rect(outX, outY, intersectW, intersectH)];
            using var src = source[new Rect(srcX, srcY, srcW, srcH)];
            if (src.Width == dst.Width && src.Height == dst.Height)
            {
                src.CopyTo(dst);
            }
            else
            {
                Cv2.Resize(src, dst, dst.Size(), interpolation: InterpolationFlags.Linear);
            }
        }

        return output;
    }

    /// <summary>
    /// Reads a level-0 rectangle after capping and clamping it, from raw tiles when a raw reader
    /// exists and otherwise tile by tile through the SDK. Returns an empty Mat for a zero image
    /// size, a tile size below 1 or a region wholly outside the image.
    /// </summary>
    private Mat ReadLevel0StitchedRegion(int x0, int y0, int w0, int h0)
    {
        int tw = (int)_cfg.tileWidth;
        int th = (int)_cfg.tileHeight;
        uint L0W = _cfg.imageWidth;
        uint L0H = _cfg.imageHeight;
        if (L0W == 0 || L0H == 0 || tw < 1 || th < 1)
            return new Mat();

        int maxStitchWidth = MaxStitchCols * tw;
        int maxStitchHeight = MaxStitchRows * th;
        if (w0 > maxStitchWidth || h0 > maxStitchHeight)
        {
            // Oversized requests keep their centre: with 512-pixel tiles the cap is 12288, so a
            // 20000-wide request at x0 = 1000 (centre 11000) becomes x0 = 4856 with width 12288.
            int cx = x0 + w0 / 2, cy = y0 + h0 / 2;
            w0 = Math.Min(w0, maxStitchWidth);
            h0 = Math.Min(h0, maxStitchHeight);
            x0 = cx - w0 / 2;
            y0 = cy - h0 / 2;
        }

        // Clamping happens after the cap, so a window that was centred partly left of the image
        // moves to 0 and is then trimmed at the right edge.
        x0 = Math.Clamp(x0, 0, (int)Math.Max(1u, L0W) - 1);
        y0 = Math.Clamp(y0, 0, (int)Math.Max(1u, L0H) - 1);
        w0 = Math.Min(w0, (int)L0W - x0);
        h0 = Math.Min(h0, (int)L0H - y0);
        if (w0 <= 0 || h0 <= 0)
            return new Mat();

        if (_rawReader is not null)
        {
            return ReadRawStitchedRegion(0, x0, y0, w0, h0);
        }

        var output = new Mat(h0, w0, MatType.CV_8UC3, new Scalar(255, 255, 255));
        float ratio0 = GetScaleForLevel(0);
        // Grid columns and rows covering the region: x0 = 1000 and w0 = 600 with 512-pixel tiles
        // give columns 1 to 3.
        int col0 = x0 / tw, col1 = (x0 + w0 - 1) / tw;
        int row0 = y0 / th, row1 = (y0 + h0 - 1) / th;

        // The whole SDK loop runs under the reader lock, serializing it with other SDK reads and
        // with Dispose.
        lock (_readerLock)
        {
            for (int tx = col0; tx <= col1; tx++)
            {
                for (int ty = row0; ty <= row1; ty++)
                {
                    uint ox = (uint)(tx * tw);
                    uint oy = (uint)(ty * th);
                    if (ox >= L0W || oy >= L0H) continue;
                    // Edge tiles are requested only up to the image border.
                    uint reqW = (uint)Math.Min(tw, (int)(L0W - ox));
                    uint reqH = (uint)Math.Min(th, (int)(L0H - oy));
                    if (reqW == 0 || reqH == 0) continue;

                    var img = new CspSdkNative.CspImageInfo { x = ox, y = oy, width = reqW, height = reqH };
                    int ret = CspSdkNative.CspReadImg(_reader, ratio0, ref img);
                    if (ret != 0 || img.dataLen == 0 || img.data == IntPtr.Zero) continue;

                    byte[] tileData = new byte[(int)img.dataLen];
                    Marshal.Copy(img.data, tileData, 0, (int)img.dataLen);
                    CspSdkNative.CspDestroyImage(ref img);

                    using var tileMat = Cv2.ImDecode(tileData, ImreadModes.Color);
                    if (tileMat == null || tileMat.Empty()) continue;

                    int tileX = (int)ox, tileY = (int)oy;
                    // The footprint uses the decoded size, and a copy that would not fit inside
                    // the decoded tile is skipped, so a tile smaller than requested leaves white
                    // area instead of failing.
                    int tileRight = tileX + tileMat.Width, tileBottom = tileY + tileMat.Height;
                    int intersectX = Math.Max(tileX, x0), intersectY = Math.Max(tileY, y0);
                    int intersectRight = Math.Min(tileRight, x0 + w0), intersectBottom = Math.Min(tileBottom, y0 + h0);
                    if (intersectX >= intersectRight || intersectY >= intersectBottom) continue;

                    int w = intersectRight - intersectX, h = intersectBottom - intersectY;
                    int outX = intersectX - x0, outY = intersectY - y0;
                    int srcX = intersectX - tileX, srcY = intersectY - tileY;

                    if (outX < 0 || outY < 0 || srcX < 0 || srcY < 0 || outX + w > output.Width || outY + h > output.Height || srcX + w > tileMat.Width || srcY + h > tileMat.Height)
                        continue;

                    using var dstROI = output[new Rect(outX, outY, w, h)];
                    using var srcROI = tileMat[new Rect(srcX, srcY, w, h)];
                    srcROI.CopyTo(dstROI);
                }
            }
        }
        return output;
    }

    /// <summary>
    /// Only layer 0 is accepted; any other value throws. A negative x or y shrinks the size by the
    /// overhang (x = -100, width 300 reads columns 0 to 199), then the size is trimmed to the
    /// image; realWidth and realHeight report the returned Mat, which the stitch cap can make
    /// smaller still.
    /// </summary>
    public Mat ReadRegion(int x, int y, int width, int height, int layer, out int realWidth, out int realHeight)
    {
        if (layer != 0)
        {
            throw new ArgumentException("CSP ReadRegion 当前仅支持 layer 0。", nameof(layer));
        }

        uint l0W = _cfg.imageWidth;
        uint l0H = _cfg.imageHeight;
        if (l0W == 0 || l0H == 0 || width <= 0 || height <= 0)
        {
            realWidth = 0;
            realHeight = 0;
            return new Mat();
        }

        if (x < 0) { width += x; x = 0; }
        if (y < 0) { height += y; y = 0; }
        if (width <= 0 || height <= 0 || x >= l0W || y >= l0H)
        {
            realWidth = 0;
            realHeight = 0;
            return new Mat();
        }

        width = Math.Min(width, (int)l0W - x);
        height = Math.Min(height, (int)l0H - y);

        var mat = ReadLevel0StitchedRegion(x, y, width, height);
        realWidth = mat.Width;
        realHeight = mat.Height;
        return mat;
    }

    /// <summary>
    /// 通过 SDK 读取并解码一个 JPEG 瓦块；读取失败时返回白色瓦片，不足瓦片尺寸的部分以白色填充。
    /// </summary>
    private Mat? ReadTileMatViaSdk(
        int level, uint xInLevel, uint yInLevel,
        uint reqW, uint reqH, int curTileWidth, int curTileHeight,
        int tileWidth, int tileHeight)
    {
        // The read, copy and decode all run under the reader lock. A failed read or decode yields
        // a fresh white tileWidth x tileHeight Mat; the clone gives the caller its own Mat while
        // the local one is disposed.
        float scanRatio = GetScaleForLevel(level);
        var img = new CspSdkNative.CspImageInfo
        {
            x = xInLevel,
            y = yInLevel,
            width = reqW,
            height = reqH
        };

        Mat? decodedFrame;
        lock (_readerLock)
        {
            int result = CspSdkNative.CspReadImg(_reader, scanRatio, ref img);
            if (result != 0 || img.dataLen == 0 || img.data == IntPtr.Zero)
            {
                using var emptyTile = new Mat(tileHeight, tileWidth, MatType.CV_8UC3, new Scalar(255, 255, 255));
                return emptyTile.Clone();
            }

            var data = new byte[(int)img.dataLen];
            Marshal.Copy(img.data, data, 0, (int)img.dataLen);
            CspSdkNative.CspDestroyImage(ref img);
            decodedFrame = Cv2.ImDecode(data, ImreadModes.Color);
        }

        if (decodedFrame is null || decodedFrame.Empty())
        {
            decodedFrame?.Dispose();
            using var fb = new Mat(tileHeight, tileWidth, MatType.CV_8UC3, new Scalar(255, 255, 255));
            return fb.Clone();
        }

        // A full-sized tile whose decode already matches the tile size is returned unchanged;
        // otherwise the decode is cropped to the smaller of its size and the valid size, placed
        // top-left in a white tile, and disposed.
        if (curTileWidth == tileWidth && curTileHeight == tileHeight
            && decodedFrame.Width == tileWidth && decodedFrame.Height == tileHeight)
        {
            return decodedFrame;
        }

        var imCrop = new Mat(tileHeight, tileWidth, MatType.CV_8UC3, new Scalar(255, 255, 255));
        int copyW = Math.Min(decodedFrame.Width, curTileWidth);
        int copyH = Math.Min(decodedFrame.Height, curTileHeight);
        if (copyW > 0 && copyH > 0)
        {
            using var dstCrop = imCrop[new Rect(0, 0, copyW, copyH)];
            using var srcCrop = decodedFrame[new Rect(0, 0, copyW, copyH)];
            srcCrop.CopyTo(dstCrop);
        }
        decodedFrame.Dispose();
        return imCrop;
    }

    /// <summary>
    /// 获取切片瓦片数据（核心方法）
    /// </summary>
    public override byte[] GetTile(global::BruTile.TileInfo tileInfo)
    {
        // Returns null when no tile can be produced, otherwise the processed tile encoded as JPEG;
        // the Mat is disposed once encoded.
        using var mat = GetTileMat(tileInfo, true);
        if (mat is null || mat.Empty()) return null;

        return mat.ImEncode(".jpg");
    }

    /// <summary>
    /// 获取切片瓦片 Mat（核心业务逻辑）
    /// </summary>
    public override Mat GetTileMat(global::BruTile.TileInfo tileInfo, bool byLayer = false)
    {
        // Returns null for a null tile, when neither reader exists, or for a level outside the
        // schema. A cache hit is cloned before ProcessTile because ProcessTile may dispose the Mat
        // it receives.
        if (tileInfo == null || (_reader == IntPtr.Zero && _rawReader == null)) return null;

        if (_enableCache)
        {
            var cachedMat = _tileCache.Find(tileInfo.Index);
            if (cachedMat != null) return ProcessTile(cachedMat.Clone(), tileInfo);
        }

        int level = tileInfo.Index.Level;
        if (level < 0 || level >= (int)_layerNum)
        {
            return null;
        }

        var resolution = Schema.Resolutions[level];
        double levelUnitsPerPixel = resolution.UnitsPerPixel;
        int tileWidth = resolution.TileWidth;
        int tileHeight = resolution.TileHeight;

        GetLevelSize(level, out var levelWidth, out var levelHeight);
        int col = tileInfo.Index.Col, row = tileInfo.Index.Row;
        // Tile origin in level pixels: column 3 with 2048-pixel tiles starts at x 6144.
        uint xInLevel = (uint)(col * tileWidth), yInLevel = (uint)(row * tileHeight);

        // Edge tiles reach past the schema extent, and the overhang, converted to level pixels, is
        // cut off: at 1 unit per pixel with width 5000, column 2 (MaxX 6144) keeps 2048 - 1144 =
        // 904 columns.
        int actualTileWidth = tileInfo.Extent.MaxX > Schema.Extent.Width
            ? (int)(tileWidth - (tileInfo.Extent.MaxX - Schema.Extent.Width) / levelUnitsPerPixel)
            : tileWidth;
        // Rows use -MinY because the extent runs downward from 0 to minus the height.
        int actualTileHeight = -tileInfo.Extent.MinY > Schema.Extent.Height
            ? (int)(tileHeight - (-tileInfo.Extent.MinY - Schema.Extent.Height) / levelUnitsPerPixel)
            : tileHeight;
        // At least one pixel, so the rectangles built below always have a positive size.
        actualTileWidth = Math.Max(1, actualTileWidth);
        actualTileHeight = Math.Max(1, actualTileHeight);

        // Tiles starting beyond the level's truncated size from GetLevelSize become plain white
        // tiles.
        if (xInLevel >= levelWidth || yInLevel >= levelHeight)
        {
            using var emptyMat = new Mat(tileHeight, tileWidth, MatType.CV_8UC3, new Scalar(255, 255, 255));
            return emptyMat.Clone();
        }

        // The request is limited both by the valid tile size and by the remaining level width and
        // height.
        uint reqW = (uint)Math.Min(actualTileWidth, levelWidth - xInLevel);
        uint reqH = (uint)Math.Min(actualTileHeight, levelHeight - yInLevel);
        if (reqW == 0 || reqH == 0)
        {
            using var emptyMat = new Mat(tileHeight, tileWidth, MatType.CV_8UC3, new Scalar(255, 255, 255));
            return emptyMat.Clone();
        }

        Mat imTmp;
        if (_rawReader != null)
        {
            // The raw path stitches exactly the requested level region and places it top-left in a
            // white 2048 tile, resampling with area interpolation if the stitched size differs,
            // for example after clamping; OpenCV errors are swallowed and leave the tile white.
            using var tileSourceMat = ReadRawStitchedRegion(level, (int)xInLevel, (int)yInLevel, (int)reqW, (int)reqH);

            imTmp = new Mat(tileHeight, tileWidth, MatType.CV_8UC3, new Scalar(255, 255, 255));
            if (!tileSourceMat.Empty() && tileSourceMat.Width > 0 && tileSourceMat.Height > 0 && actualTileWidth > 0 && actualTileHeight > 0)
            {
                try
                {
                    if (tileSourceMat.Width == actualTileWidth && tileSourceMat.Height == actualTileHeight)
                    {
                        using var dstRoi = imTmp[new Rect(0, 0, actualTileWidth, actualTileHeight)];
                        tileSourceMat.CopyTo(dstRoi);
                    }
                    else
                    {
                        using var dstRoi = imTmp[new Rect(0, 0, actualTileWidth, actualTileHeight)];
                        Cv2.Resize(tileSourceMat, dstRoi, new Size(actualTileWidth, actualTileHeight), 0, 0, InterpolationFlags.Area);
                    }
                }
                catch (OpenCvSharpException) { }
            }
        }
        else if (_sdkHasImageAtLevel[level])
        {
            // Used for levels the SDK serves; ReadTileMatViaSdk returns a white tile rather than
            // null on failure.
            imTmp = ReadTileMatViaSdk(
                level, xInLevel, yInLevel, reqW, reqH, actualTileWidth, actualTileHeight, tileWidth, tileHeight)!;
        }
        else
        {
            // Fallback for levels without SDK tiles: the rectangle is scaled to level 0 by
            // ratio^level, read stitched and shrunk. Level 1 with ratio 2, x 2048 and width 2048
            // reads level-0 x 4096 with width 4096.
            double converterLevel = Math.Pow(_downsamplingRatio, level);
            int xInLevel0 = (int)Math.Floor(xInLevel * converterLevel);
            int yInLevel0 = (int)Math.Floor(yInLevel * converterLevel);
            int level0W = (int)Math.Ceiling(reqW * converterLevel);
            int level0H = (int)Math.Ceiling(reqH * converterLevel);
            level0W = Math.Max(1, level0W);
            level0H = Math.Max(1, level0H);

            using var level0Tile = ReadLevel0StitchedRegion(xInLevel0, yInLevel0, level0W, level0H);

            imTmp = new Mat(tileHeight, tileWidth, MatType.CV_8UC3, new Scalar(255, 255, 255));
            if (!level0Tile.Empty() && level0Tile.Width > 0 && level0Tile.Height > 0 && actualTileWidth > 0 && actualTileHeight > 0)
            {
                try
                {
                    // Area interpolation averages the covered source pixels, which suits shrinking
                    // the level-0 read.
                    Cv2.Resize(level0Tile, imTmp, new Size(actualTileWidth, actualTileHeight), 0, 0, InterpolationFlags.Area);
                }
                catch (OpenCvSharpException) { }
            }
        }

        // Logs statistics of the first displayed raw tile once per instance.
        if (_rawReader != null && Interlocked.CompareExchange(ref _rawTileStatsLogged, 1, 0) == 0)
        {
            Trace.WriteLine($"[CSPSlide] {Name}: RawDisplayedTileStats Level={level}, Col={col}, Row={row}, X={xInLevel}, Y={yInLevel}, Req={reqW}x{reqH}, {DescribeMatStats(imTmp)}");
        }

        // The cache gets its own copy of the unprocessed tile, because imTmp itself goes to
        // ProcessTile and then to the caller.
        if (_enableCache) _tileCache.Add(tileInfo.Index, imTmp.Clone());
        return ProcessTile(imTmp, tileInfo);
    }

    /// <summary>
    /// 显示处理（缓存中为处理前的瓦片，命中缓存时同样处理）
    /// </summary>
    private Mat ProcessTile(Mat imTmp, global::BruTile.TileInfo tileInfo)
    {
        // Runs ProcessImage only when NeedProcessImage is true. Tiles narrower or shorter than 2
        // pixels are processed whole; larger ones are cut into four quadrants processed in
        // parallel and joined again, with odd sizes giving the extra pixel to the right or bottom
        // block (width 905 splits into 452 and 453).
        if (NeedProcessImage())
        {
            int w = imTmp.Width, h = imTmp.Height;
            if (w < 2 || h < 2)
            {
                ProcessImage(ref imTmp, tileInfo.Index.Level);
            }
            else
            {
                int blockWidth = w / 2;
                int blockHeight = h / 2;
                Mat topLeft = null, topRight = null, bottomLeft = null, bottomRight = null;

                // Each task clones its own quadrant, so ProcessImage can change or replace it
                // through ref without touching the others; the captured locals are read only after
                // WaitAll.
                var taskTL = Task.Run(() => { topLeft = imTmp.Clone(new Rect(0, 0, blockWidth, blockHeight)); ProcessImage(ref topLeft, tileInfo.Index.Level); });
                var taskTR = Task.Run(() => { topRight = imTmp.Clone(new Rect(blockWidth, 0, w - blockWidth, blockHeight)); ProcessImage(ref topRight, tileInfo.Index.Level); });
                var taskBL = Task.Run(() => { bottomLeft = imTmp.Clone(new Rect(0, blockHeight, blockWidth, h - blockHeight)); ProcessImage(ref bottomLeft, tileInfo.Index.Level); });
                var taskBR = Task.Run(() => { bottomRight = imTmp.Clone(new Rect(blockWidth, blockHeight, w - blockWidth, h - blockHeight)); ProcessImage(ref bottomRight, tileInfo.Index.Level); });
                Task.WaitAll(taskTL, taskTR, taskBL, taskBR);

                // HConcat needs equal heights within each row and VConcat equal widths of the two
                // rows, which holds as long as ProcessImage keeps each block's size.
                Mat top = new Mat(), bottom = new Mat(), result = new Mat();
                Cv2.HConcat(new[] { topLeft, topRight }, top);
                Cv2.HConcat(new[] { bottomLeft, bottomRight }, bottom);
                Cv2.VConcat(new[] { top, bottom }, result);

                // The input Mat is disposed and replaced by the joined result, which is why
                // callers pass a clone of any Mat they keep.
                imTmp.Dispose();
                top.Dispose();
                bottom.Dispose();
                topLeft.Dispose();
                topRight.Dispose();
                bottomLeft.Dispose();
                bottomRight.Dispose();
                imTmp = result;
            }
        }

        return imTmp;
    }

    /// <summary>
    /// 获取附加图像
    /// </summary>
    public override IReadOnlyDictionary<string, Mat> GetExternImages()
    {
        // Keys compare case-insensitively; without a raw reader the dictionary is returned empty.
        var dict = new Dictionary<string, Mat>(StringComparer.OrdinalIgnoreCase);

        if (_rawReader == null)
        {
            return dict;
        }

        // Associated type 0 is stored as label, 2 as thumbnail and 1 as macro, each only when its
        // bytes decode to a non-empty image.
        if (!dict.ContainsKey("label") && TryReadJpegFromRawAssociated(0, out var rawLabelMat))
        {
            dict["label"] = rawLabelMat;
        }
        if (!dict.ContainsKey("thumbnail") && TryReadJpegFromRawAssociated(2, out var rawThumbnailMat))
        {
            dict["thumbnail"] = rawThumbnailMat;
        }
        if (!dict.ContainsKey("macro") && TryReadJpegFromRawAssociated(1, out var rawMacroMat))
        {
            dict["macro"] = rawMacroMat;
        }

        // Preview prefers a copy of the thumbnail, then of the macro, so every dictionary entry is
        // a separate Mat the caller can dispose independently.
        if (!dict.ContainsKey("preview"))
        {
            if (dict.TryGetValue("thumbnail", out var thumbnailMat) && thumbnailMat is not null)
            {
                dict["preview"] = thumbnailMat.Clone();
            }
            else if (dict.TryGetValue("macro", out var macroMat) && macroMat is not null)
            {
                dict["preview"] = macroMat.Clone();
            }
        }

        if (!dict.ContainsKey("preview"))
        {
            // As a last resort the slide is rendered through GetSlice at a resolution that makes
            // its longer side about 512 pixels: an extent of 100000 x 50000 units gives 195.3125
            // units per pixel.
            var target = new SliceInfo
            {
                Extent = Schema.Extent,
                Resolution = Math.Max(Schema.Extent.Height, Schema.Extent.Width) / 512
            };
            var previewMat = GetSlice(target);
            if (previewMat is not null && !previewMat.Empty())
            {
                dict["preview"] = previewMat;
            }
        }

        return dict;
    }

    /// <summary>
    /// Calls the given native reader on the SDK handle, copies its buffer, frees it with
    /// CspDestroyImage and decodes. Returns false on a native error or an empty buffer; mat can
    /// hold an empty Mat when decoding fails.
    /// </summary>
    private bool TryReadJpegFromReader(CspReadImageDelegate readFn, out Mat? mat)
    {
        mat = null;
        var info = new CspSdkNative.CspImageInfo();
        var ret = readFn(_reader, ref info);
        if (ret != 0 || info.dataLen == 0 || info.data == IntPtr.Zero)
        {
            return false;
        }

        var bytes = new byte[(int)info.dataLen];
        Marshal.Copy(info.data, bytes, 0, (int)info.dataLen);
        CspSdkNative.CspDestroyImage(ref info);
        mat = Cv2.ImDecode(bytes, ImreadModes.Color);
        return mat != null && !mat.Empty();
    }

    /// <summary>
    /// Returns false when the raw reader lacks the associated image or yields no bytes; mat can
    /// hold an empty Mat when decoding fails.
    /// </summary>
    private bool TryReadJpegFromRawAssociated(byte type, out Mat? mat)
    {
        mat = null;
        if (_rawReader == null || !_rawReader.TryReadAssociated(type, out var bytes) || bytes == null || bytes.Length == 0)
        {
            return false;
        }

        mat = Cv2.ImDecode(bytes, ImreadModes.Color);
        return mat != null && !mat.Empty();
    }

    /// <summary>
    /// Only the first call releases resources. The handle is destroyed and the borrowed link
    /// deleted under the reader lock, so no SDK read in progress still uses the handle; the link is
    /// removed after the handle is gone, since a file still held open may refuse deletion.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                _tileCache.Dispose();
                lock (_readerLock)
                {
                    if (_reader != IntPtr.Zero)
                    {
                        CspSdkNative.DestroyCspReader(_reader);
                        _reader = IntPtr.Zero;
                    }

                    // _borrowedHardLinkPath may be null; TryDeleteFileQuiet ignores null and empty
                    // paths.
                    TryDeleteFileQuiet(_borrowedHardLinkPath!);
                }

                _rawReader?.Dispose();
            }
            disposedValue = true;
        }
        // The base class gets its own Dispose call on every invocation, including repeated ones.
        base.Dispose(disposing);
    }
}
