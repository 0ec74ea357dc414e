/*
 * Serves a whole-slide image stored as up to three DICOM files, one per pyramid layer (keys 0, 1
 * and 2), as BruTile tiles and OpenCV matrices. The constructor opens whichever files exist and
 * takes the lowest-numbered loaded one as the primary file for size, resolution and metadata. It
 * then builds a top-left-origin tile schema whose extent is in physical units. Tile requests
 * (GetTileMat, GetTile) turn a tile's extent back into pixel coordinates in that layer, read the
 * raw tile through ReadSingleTile, cache a raw copy, then normalise channels and optionally run
 * per-quadrant image processing. ReadRegion instead stitches many tiles of one layer into a region
 * buffer in parallel, while GetExternImages and ReadSingleFrameDicomImage load thumbnail, macro
 * and label images from sibling DICOM files through the native decoder.
 */
using BruTile;
using BruTile.Cache;
using OpenCvSharp;
using OpenSlideSharp.BruTile.DICOMSlide.Native;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace OpenSlideSharp.BruTile.DICOMSlide
{
    /// <summary>
    /// Derives from SlideSourceBase, whose inherited members Source, Schema, MinUnitsPerPixel,
    /// ExternInfo and the image-processing hooks are filled in or used by the code below.
    /// </summary>
    public class DICOMSlideBase : SlideSourceBase
    {
        /// <summary>
        /// Open files keyed by pyramid layer, where 0 is full resolution and each higher key is a
        /// further 4x downsample. Only layers whose path existed at construction are present, so
        /// lookups must tolerate gaps, for example keys 0 and 2 without 1.
        /// </summary>
        private Dictionary<int, DICOMWSIFile> DicomFiles = new Dictionary<int, DICOMWSIFile>();
        /// <summary>
        /// Set once in the constructor. When false, the tile cache is neither read nor written,
        /// although it is still created.
        /// </summary>
        private readonly bool _enableCache;
        /// <summary>
        /// Holds raw, unprocessed tile copies keyed by TileIndex. Every hit is cloned before use,
        /// so callers can dispose what they receive without touching the cached matrix.
        /// </summary>
        private readonly MemoryCache<Mat> _tileCache;
        /// <summary>
        /// Each path is optional, and the first non-null one among L0, L1 and L2 becomes Source
        /// even if that file does not exist on disk. Paths that are empty or missing on disk are
        /// skipped without error, and an exception is thrown only when no file could be opened.
        /// </summary>
        public DICOMSlideBase(
            string? l0FilePath = null, 
            string? l1FilePath = null, 
            string? l2FilePath = null,
            bool enableCache = true,
            bool useDICOMProperties = false) // 调用方均传 false；当前不改变读取行为
        {
            // 至少需要提供一个文件路径作为初始化名称
            var initFilePath = l0FilePath ?? l1FilePath ?? l2FilePath;
            // Checks only the first non-null path; whether any file actually opens is checked
            // after the three attempts below.
            if (string.IsNullOrEmpty(initFilePath))
            {
                throw new ArgumentException("至少需要提供一个 DICOM 文件路径");
            }
            
            // 尝试打开所有可用的文件
            if (!string.IsNullOrEmpty(l0FilePath) && File.Exists(l0FilePath))
            {
                // The key must equal the layer index later passed to ReadSingleTile and
                // ReadRegion, since both look files up by that number.
                DicomFiles[0] = new DICOMWSIFile(l0FilePath);
                Trace.WriteLine($"[DICOMSlide] 成功打开 L0 文件: {l0FilePath}");
            }
            
            if (!string.IsNullOrEmpty(l1FilePath) && File.Exists(l1FilePath))
            {
                DicomFiles[1] = new DICOMWSIFile(l1FilePath);
                Trace.WriteLine($"[DICOMSlide] 成功打开 L1 文件: {l1FilePath}");
            }
            
            if (!string.IsNullOrEmpty(l2FilePath) && File.Exists(l2FilePath))
            {
                DicomFiles[2] = new DICOMWSIFile(l2FilePath);
                Trace.WriteLine($"[DICOMSlide] 成功打开 L2 文件: {l2FilePath}");
            }
            
            // Reached when paths were given but every one was missing on disk, as opposed to the
            // earlier check for no path at all.
            if (DicomFiles.Count == 0)
            {
                throw new ArgumentException("没有找到有效的 DICOM 文件");
            }
            
            // 使用最高可用层级的文件作为主文件（优先级：L0 > L1 > L2）
            var primaryFile = DicomFiles.ContainsKey(0) ? DicomFiles[0] : 
                             (DicomFiles.ContainsKey(1) ? DicomFiles[1] : DicomFiles.Values.First());
            
            _enableCache = enableCache;
            // Created regardless of _enableCache; the 50 and 100 arguments bound how many tiles it
            // keeps.
            _tileCache = new MemoryCache<Mat>(50, 100, null);

            // GetExternImages later searches the directory of this path for sibling thumbnail,
            // macro and label files.
            Source = initFilePath; // 使用初始化的文件路径
            // MPP 应该是物理尺寸（micrometer per pixel），最高分辨率对应的 MPP
            // 如果禁用 mpp，使用硬核获取的像素尺寸（MinX/-MinY），此时 MPP = 1
            MinUnitsPerPixel = UseRealResolution ? primaryFile.Mpp : 1.0;
            // A primary file reporting zero or negative MPP would collapse every resolution and
            // the extent to zero, so the code falls back to one unit per pixel, meaning pixel
            // units.
            if (MinUnitsPerPixel <= 0)
            {
                MinUnitsPerPixel = 1.0; // 默认值
            }
            
            // Extent 应该是物理尺寸（物理尺寸 = 像素尺寸 * MPP）
            // 如果禁用 mpp，物理尺寸 = 像素尺寸（因为 MPP=1）
            double physicalWidth = primaryFile.Width * MinUnitsPerPixel;
            // Example: a primary file of 100000 x 80000 pixels at 0.25 µm per pixel gives an
            // extent of 25000 x 20000 µm; with MinUnitsPerPixel 1 the extent equals the pixel
            // size.
            double physicalHeight = primaryFile.Height * MinUnitsPerPixel;
            
            // Y runs from -height up to 0, so with the origin at the top-left a tile's MaxY equals
            // minus its top row times units per pixel; GetTileMat relies on this to recover pixel
            // rows. InitResolutions fills the three levels afterwards and must run after
            // MinUnitsPerPixel is final: level i gets MinUnitsPerPixel × 4^i, for example 0.25,
            // 1.0 and 4.0 µm per pixel, each with the primary file's tile size. All three levels
            // are added whether or not a file for that layer was loaded.
            Schema = new TileSchema
            {
                YAxis = YAxis.OSM,              // OSM（Y轴向下，原点在左上角）
                Format = "jpg",                 // 格式为JPEG
                Extent = new Extent(            // 图像和地图的范围（物理尺寸，单位：微米）
                    0, 
                    -physicalHeight, 
                    physicalWidth, 
                    0),
                OriginX = 0,                    // 原点X
                OriginY = 0,                    // 原点Y
            };
            
            Trace.WriteLine($"[DICOMSlide] 框架获取的全场图尺寸: " +
                $"像素尺寸=({primaryFile.Width}, {primaryFile.Height}), " +
                $"物理尺寸=({physicalWidth}μm, {physicalHeight}μm), " +
                $"Extent=({Schema.Extent.MinX}, {Schema.Extent.MinY}, {Schema.Extent.MaxX}, {Schema.Extent.MaxY}), " +
                $"MinUnitsPerPixel={MinUnitsPerPixel}μm/pixel");
            
            // 初始化分辨率层级
            InitResolutions(Schema.Resolutions, primaryFile.TileWidth, primaryFile.TileHeight);

            // 加载扩展信息
            ExternInfo = GetExtraInfos();

            ColorCorrected = true;
            Trace.WriteLine($"[DICOMSlide] 成功打开 WSI 文件，已加载层级: {string.Join(", ", DicomFiles.Keys.OrderBy(k => k))}");
        }

        /// <summary>
        /// 兼容旧构造函数
        /// </summary>
        public DICOMSlideBase(string filePath, bool enableCache)
            : this(filePath, null, null, enableCache)
        {
        }

        /// <summary>
        /// 根据层级获取对应的 DICOMWSIFile 实例
        /// </summary>
        /// <param name="layer">层级（0=最高分辨率，1=中分辨率，2=缩略图）</param>
        /// <returns>对应层级的 DICOMWSIFile，如果不存在则返回 null</returns>
        private DICOMWSIFile? GetDicomFileForLayer(int layer)
        {
            // Returns null for a layer whose file was not supplied or not found. Callers treat
            // that as an empty tile or region, not as an error.
            return DicomFiles.TryGetValue(layer, out var dicomFile) ? dicomFile : null;
        }
        
        /// <summary>
        /// 获取主文件（用于获取元数据等信息）
        /// 优先级：L0 > L1 > L2
        /// </summary>
        private DICOMWSIFile PrimaryDicomFile
        {
            // Returns the first value in the dictionary's enumeration. The constructor inserts
            // layers in the order 0, 1, 2, so in practice this is the lowest loaded layer, the
            // same file the constructor picks as primary. First throws on an empty dictionary,
            // which is the state after Dispose clears it.
            get
            {
                // 如果有 First 可用，说明至少有一个文件，直接返回第一个
                return DicomFiles.Values.First();
            }
        }

        /// <summary>
        /// 初始化分辨率层级
        /// </summary>
        /// <param name="resolutions">分辨率字典</param>
        /// <param name="tileWidth">瓦片宽度</param>
        /// <param name="tileHeight">瓦片高度</param>
        protected void InitResolutions(IDictionary<int, Resolution> resolutions, int tileWidth, int tileHeight)
        {
            // 初始化最大3层：0=L0（最高分辨率），1=L1（中分辨率），2=L2（缩略图）
            // 不再生成 L3（宏观图），原始的L3应该作为可选图片添加到ExternImages中
            
            for (var i = 0; i < 3; i++)
            {
                // 每层下采样 4 倍，MPP 是物理尺寸（micrometer per pixel）
                // L0（i=0）对应最高分辨率，unitsPerPixel 最小
                resolutions.Add(i, new Resolution(i, MinUnitsPerPixel * Math.Pow(4, i), tileWidth, tileHeight));
            }
        }

        /// <summary>
        /// 规范化瓦片通道数：将 RGBA 转为 RGB（丢弃 Alpha），单通道灰度转为 BGR，
        /// 确保 GetTile 输出始终为 3 通道，与 GetTileMat(normal) 行为一致。
        /// </summary>
        private static Mat NormalizeTileChannels(Mat mat)
        {
            // Null or empty input is passed through unchanged, so callers need no checks before
            // calling. When a conversion happens, the input matrix is disposed and a new one is
            // returned, so only the returned value may be used afterwards. Three-channel input and
            // unsupported counts such as 2 come back as the same object.
            if (mat == null || mat.Empty()) return mat;
            int ch = mat.Channels();
            if (ch == 3) return mat;
            Mat result = new Mat();
            if (ch == 4)
                Cv2.CvtColor(mat, result, ColorConversionCodes.BGRA2BGR);
            else if (ch == 1)
                Cv2.CvtColor(mat, result, ColorConversionCodes.GRAY2BGR);
            else
            {
                // For an unsupported channel count, the unused output is discarded and the input
                // is left untouched.
                result.Dispose();
                return mat;
            }
            // The original is disposed only after the conversion has produced result.
            mat.Dispose();
            return result;
        }

        /// <summary>
        /// 分块处理瓦片图像后合并
        /// 将瓦片分为四块（各为原始瓦片的一半尺寸）并行处理，合并后对拼接缝做双边滤波。
        /// </summary>
        private Mat PrepareTileForDisplay(Mat tileMat, int level)
        {
            // Null or empty tiles pass through unchanged so that GetTile can report them as
            // missing.
            if (tileMat == null || tileMat.Empty())
                return tileMat;
            // 先把四通道(RGBA)转换为三通道(BGR)
            tileMat = NormalizeTileChannels(tileMat);
            // When no processing is configured, the tile is returned after channel normalisation
            // alone and is not split.
            if (!NeedProcessImage())
                return tileMat;

            int w = tileMat.Width;
            int h = tileMat.Height;
            // Halving a width or height below 2 would give zero-sized blocks and an invalid Rect,
            // so such slivers are processed whole.
            if (w < 2 || h < 2)
            {
                ProcessImage(ref tileMat, level);
                return tileMat;
            }

            // Odd sizes give the extra column or row to the right and bottom blocks; for example,
            // a 255-pixel width splits into 127 and 128. This keeps the HConcat and VConcat inputs
            // aligned.
            int blockWidth = w / 2;
            int blockHeight = h / 2;
            // 四块并行处理
            Mat topLeft = null, topRight = null, bottomLeft = null, bottomRight = null;
            // Each task clones its own block, so ProcessImage, which takes the block by ref and
            // may replace it, never shares memory with another task or with tileMat.
            var tTL = Task.Run(() => { topLeft = tileMat.Clone(new Rect(0, 0, blockWidth, blockHeight)); ProcessImage(ref topLeft, level); });
            var tTR = Task.Run(() => { topRight = tileMat.Clone(new Rect(blockWidth, 0, w - blockWidth, blockHeight)); ProcessImage(ref topRight, level); });
            var tBL = Task.Run(() => { bottomLeft = tileMat.Clone(new Rect(0, blockHeight, blockWidth, h - blockHeight)); ProcessImage(ref bottomLeft, level); });
            var tBR = Task.Run(() => { bottomRight = tileMat.Clone(new Rect(blockWidth, blockHeight, w - blockWidth, h - blockHeight)); ProcessImage(ref bottomRight, level); });
            // All four blocks must be finished before the concatenation below reads them.
            Task.WaitAll(tTL, tTR, tBL, tBR);
            Mat combinedTop = new Mat();
            // The top pair is joined left to right, then the bottom pair, then the two rows are
            // stacked, restoring the original block layout.
            Cv2.HConcat(new[] { topLeft, topRight }, combinedTop);
            Mat combinedBottom = new Mat();
            Cv2.HConcat(new[] { bottomLeft, bottomRight }, combinedBottom);
            Mat processed = new Mat();
            Cv2.VConcat(new[] { combinedTop, combinedBottom }, processed);
            // 启用超分辨率且为 level 0 时，对拼接缝附近 32 像素宽的区域做双边滤波
            if (SuperResolutionType_ != SuperResolutionType.None && level == 0)
            {
                // Five strips cover the cross-shaped seam where the quadrants meet, each 32 pixels
                // wide around the centre lines: the centre square, the vertical seam above and
                // below it, and the horizontal seam left and right of it. For a 512 x 512 tile,
                // the centre square spans rows and columns 240 to 272, and the upper strip spans
                // rows 0 to 240 within columns 240 to 272. The strips do not overlap, so the five
                // calls run concurrently on separate areas of processed.
                var tf1 = Task.Run(() => BilateralFilter(processed, processed.Rows / 2 - 16, processed.Rows / 2 + 16, processed.Cols / 2 - 16, processed.Cols / 2 + 16));
                var tf2 = Task.Run(() => BilateralFilter(processed, 0, processed.Rows / 2 - 16, processed.Cols / 2 - 16, processed.Cols / 2 + 16));
                var tf3 = Task.Run(() => BilateralFilter(processed, processed.Rows / 2 + 16, processed.Rows, processed.Cols / 2 - 16, processed.Cols / 2 + 16));
                var tf4 = Task.Run(() => BilateralFilter(processed, processed.Rows / 2 - 16, processed.Rows / 2 + 16, 0, processed.Cols / 2 - 16));
                var tf5 = Task.Run(() => BilateralFilter(processed, processed.Rows / 2 - 16, processed.Rows / 2 + 16, processed.Cols / 2 + 16, processed.Cols));
                Task.WaitAll(tf1, tf2, tf3, tf4, tf5);
            }

            // The input and every intermediate are released here and only processed survives, so
            // the caller's original tile reference is no longer valid after this call.
            tileMat.Dispose();
            combinedTop.Dispose();
            combinedBottom.Dispose();
            topLeft.Dispose(); topRight.Dispose(); bottomLeft.Dispose(); bottomRight.Dispose();
            return processed;
        }

        // 返回指定尺寸的空白区域图像
        private static Mat CreateEmptyRegionMat(int width = 1, int height = 1)
        {
            // 注意：白色背景，MatType 需要与项目约定保持一致（默认 CV_8UC3）
            return new Mat(Math.Max(1, height), Math.Max(1, width), MatType.CV_8UC3, Scalar.White);
        }

        /// <summary>
        /// 读取单个瓦片（底层方法）
        /// </summary>
        /// <param name="layer">层级</param>
        /// <param name="x">瓦片X坐标（像素）</param>
        /// <param name="y">瓦片Y坐标（像素）</param>
        /// <returns>瓦片图像矩阵</returns>
        private Mat? ReadSingleTile(int layer, int x, int y)
        {
            // Lookup or decoding failures are logged and turned into null, so one bad tile never
            // aborts the caller's loop.
            try
            {
                // 获取对应层级的文件
                DICOMWSIFile? dicomFile = GetDicomFileForLayer(layer);
                if (dicomFile == null)
                {
                    // 该层级的文件不存在
                    Trace.WriteLine($"[DICOMSlide] 层级 {layer} 的文件不存在，已加载的层级: {string.Join(", ", DicomFiles.Keys.OrderBy(k => k))}");
                    return null;
                }
                
                // 确保坐标对齐到瓦片边界（使用对应层级的瓦片尺寸）
                int tileWidth = dicomFile.TileWidth;
                int tileHeight = dicomFile.TileHeight;
                // Integer division snaps coordinates down to the tile grid; with 256-pixel tiles,
                // x = 300 reads the tile starting at 256. The tile size comes from this layer's
                // own file, not from the schema.
                int alignedX = x / tileWidth * tileWidth;
                int alignedY = y / tileHeight * tileHeight;
                
                // 如果坐标不对齐，微调到最近的瓦片边界
                if (x != alignedX || y != alignedY)
                {
                    Trace.WriteLine($"[DICOMSlide] 坐标对齐: layer={layer}, 原始坐标=({x}, {y}), 对齐后=({alignedX}, {alignedY})");
                }
                
                // 使用 ReadTileImage 直接读取图像瓦片
                return dicomFile.ReadTileImage(layer, alignedX, alignedY);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[DICOMSlide] 读取瓦片失败 (layer={layer}, x={x}, y={y}): {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 快速读取区域图像（基于瓦片读取，性能更好）
        /// 推荐用于大区域读取，避免 WSI 拼图算法的开销
        /// 输出以[0,0]为起点的小图，而不是全场坐标的大图
        /// </summary>
        /// <param name="x">可见区域左上角坐标（使用level=0的全场坐标）</param>
        /// <param name="y">可见区域左上角坐标（使用level=0的全场坐标）</param>
        /// <param name="width">宽度（使用level=0的全场坐标）</param>
        /// <param name="height">高度（使用level=0的全场坐标）</param>
        /// <param name="layer">图层层级（0=最高分辨率，1=中分辨率，2=缩略图）</param>
        /// <param name="realWidth">输出参数：实际读取的宽度（基于层级计算）</param>
        /// <param name="realHeight">输出参数：实际读取的高度（基于层级计算）</param>
        /// <returns>合并后的 Mat 图像，尺寸为 realWidth × realHeight，以[0,0]为起点</returns>
        public Mat ReadRegion(int x, int y, int width, int height, int layer, out int realWidth, out int realHeight)
        {
            // Coordinates and size are given in layer-0 pixels and scaled by 1/4^layer. The result
            // always has at least 1 x 1 pixels. realWidth and realHeight are 0 in the empty cases
            // and equal the buffer size otherwise. Pixels not covered by any readable tile stay
            // white.
            if (layer < 0 || layer > 2)
                throw new ArgumentException("Layer must be 0, 1, or 2", nameof(layer));
            if (width <= 0 || height <= 0)
            {
                realWidth = 0;
                realHeight = 0;
                // 返回 1x1 白色，而不是 0x0，避免后续 Visit 中对 Mat.At<T> 索引异常
                return CreateEmptyRegionMat();
            }

            // 获取对应层级的文件
            DICOMWSIFile? dicomFile = GetDicomFileForLayer(layer);
            if (dicomFile == null)
            {
                realWidth = 0;
                realHeight = 0;
                // 返回 1x1 白色，而不是 0x0，避免后续 Visit 中对 Mat.At<T> 索引异常
                return CreateEmptyRegionMat();
            }

            // 1. 坐标与范围换算：将全场坐标转换到对应层级坐标系
            // 层级 n 的图像尺寸 = 原始尺寸 / 4^n
            double scaleFactor = 1.0 / Math.Pow(4, layer);
            
            // 计算对应层级的坐标和尺寸（向下取整，确保覆盖完整范围）
            int scaledX = (int)Math.Floor(x * scaleFactor);
            // Example for layer 1 with x = 10000, y = 5000, width 4096 and height 2048: the scale
            // of 0.25 gives scaledX 2500, scaledY 1250 and a size of 1024 x 512. The origin is
            // floored and the size ceiled, so even a one-pixel request yields at least one layer
            // pixel.
            int scaledY = (int)Math.Floor(y * scaleFactor);
            int scaledWidth = Math.Max(1, (int)Math.Ceiling(width * scaleFactor));
            int scaledHeight = Math.Max(1, (int)Math.Ceiling(height * scaleFactor));
            
            // 确保坐标不为负数（边界保护）
            if (scaledX < 0)
            {
                // A region starting left of the image is clipped rather than padded. For example,
                // x = -100 with width 500 at layer 0 becomes x 0 with width 400, so the output
                // starts at the image edge, not at the requested point.
                scaledWidth += scaledX; // 调整宽度
                scaledX = 0;
            }
            if (scaledY < 0)
            {
                scaledHeight += scaledY; // 调整高度
                scaledY = 0;
            }
            
            // 获取整个图像的大小（对应层级）
            int levelWidth = (int)dicomFile.Width;
            // Width and Height here are this layer's file dimensions, not the primary file's,
            // because all further arithmetic is in layer pixels.
            int levelHeight = (int)dicomFile.Height;
            
            // 确保不超出图像边界
            if (scaledWidth <= 0 || scaledHeight <= 0 || scaledX >= levelWidth || scaledY >= levelHeight)
            {
                // Covers regions lying entirely off the right or bottom edge, and regions left
                // with no width or height after clipping on the left or top.
                realWidth = 0;
                realHeight = 0;
                // 返回 1x1 白色，而不是 0x0，避免后续 Visit 中对 Mat.At<T> 索引异常
                return CreateEmptyRegionMat();
            }
            
            // 限制尺寸到图像边界内
            scaledWidth = Math.Min(scaledWidth, levelWidth - scaledX);
            // After this step, scaledX + scaledWidth never exceeds levelWidth, so every later tile
            // index lies inside the layer.
            scaledHeight = Math.Min(scaledHeight, levelHeight - scaledY);

            // 2. 计算瓦片起始索引和区域
            int tileWidth = dicomFile.TileWidth;
            int tileHeight = dicomFile.TileHeight;
            
            int startTileX = scaledX / tileWidth;
            int startTileY = scaledY / tileHeight;
            // The tile range is half-open. Continuing the example with 256-pixel tiles, columns
            // 2500 to 3524 give startTileX 9 and endTileX ceil(13.77) = 14, that is, tiles 9 to
            // 13.
            int endTileX = (int)Math.Ceiling((double)(scaledX + scaledWidth) / tileWidth);
            int endTileY = (int)Math.Ceiling((double)(scaledY + scaledHeight) / tileHeight);
            
            // 3. 准备缓冲区（创建大图，尺寸对应层级的区域大小）
            // 使用 CreateEmptyRegionMat，返回 3 通道 BGR 图像
            Mat regionMat = CreateEmptyRegionMat(scaledWidth, scaledHeight);
            // local target ROI 是相对于 regionMat 的坐标，这里总是从 (0,0) 开始
            
            // 4. 遍历瓦片并拼贴（使用对应层级的瓦片大小）
            // 使用锁来保护对 regionMat 的写入操作（Mat 不是线程安全的）
            object regionWriteLock = new object();

            // 使用 Parallel.For 进行并行读取，自动管理线程池大小
            Parallel.For(startTileY, endTileY, tileY =>
            {
                // Rows and columns are both parallel loops. Each tile writes its own part of
                // regionMat, and the lock serialises the copies as well.
                Parallel.For(startTileX, endTileX, tileX =>
                {
                    Mat? tileMat = null;
                    try
                    {
                        // 计算瓦片在原生坐标系（对应层级）中的坐标和尺寸
                        // 注意：边缘瓦片可能会被读取，但我们只使用其与 ROI 相交的部分
                        int tileOriginalX = tileX * tileWidth;
                        // Tile origin in layer pixels. It already lies on the grid, so
                        // ReadSingleTile's alignment leaves it unchanged.
                        int tileOriginalY = tileY * tileHeight;

                        // 直接读取瓦片图像
                        tileMat = ReadSingleTile(layer, tileOriginalX, tileOriginalY);
                        
                        // A missing tile is skipped, and its area stays white.
                        if (tileMat == null || tileMat.Empty())
                        {
                            return;
                        }
                        
                        // 转换为 CV_8UC3 格式
                        if (tileMat.Channels() == 4)
                        {
                            // Tiles are converted to three channels so that CopyTo into the
                            // CV_8UC3 buffer has matching types.
                            Mat converted = new Mat();
                            Cv2.CvtColor(tileMat, converted, ColorConversionCodes.BGRA2BGR);
                            tileMat.Dispose();
                            tileMat = converted;
                        }
                        else if (tileMat.Channels() == 1)
                        {
                            Mat converted = new Mat();
                            Cv2.CvtColor(tileMat, converted, ColorConversionCodes.GRAY2BGR);
                            tileMat.Dispose();
                            tileMat = converted;
                        }

                        // 计算瓦片与ROI的相交区域（在原生坐标系中）
                        // 瓦片源图区域（在原生坐标系中）
                        int tileSrcX = tileOriginalX;
                        int tileSrcY = tileOriginalY;

                        // 目标图像的目标区域（将原生坐标转换为目标图像坐标）
                        int targetDstX = tileSrcX - scaledX; // 减去ROI起始坐标，得到目标图像中的位置
                        // Position of the tile's top-left corner in the output. It is negative for
                        // the first tile when the region starts partway into a tile.
                        int targetDstY = tileSrcY - scaledY;

                        // 确保目标坐标不为负数
                        int targetDstXClamped = Math.Max(0, targetDstX);
                        int targetDstYClamped = Math.Max(0, targetDstY);
                        // Continuing the example, tile 9 starts at 2304, so targetDstX is -196.
                        // The copy starts 196 pixels into the tile at output column 0 and takes
                        // min(256 - 196, 1024) = 60 columns. Tile 13, starting at 3328, lands at
                        // column 828 and takes min(256, 1024 - 828) = 196 columns, so 60 + 3 × 256
                        // + 196 fills the 1024 columns exactly.
                        int srcOffsetX = Math.Max(0, -targetDstX);
                        int srcOffsetY = Math.Max(0, -targetDstY);

                        // Bounded by the decoded tile's actual width and height as well, so a tile
                        // smaller than the nominal tile size is copied only as far as it reaches.
                        int copyWidth = Math.Min(tileMat.Width - srcOffsetX, scaledWidth - targetDstXClamped);
                        int copyHeight = Math.Min(tileMat.Height - srcOffsetY, scaledHeight - targetDstYClamped);

                        // An empty intersection would make the Rect invalid, so nothing is copied
                        // in that case.
                        if (copyWidth > 0 && copyHeight > 0)
                        {
                            // 从瓦片图像中复制区域（如果需要裁剪，瓦片可能小于整个瓦片）
                            using (Mat tileToCopy = tileMat[new Rect(srcOffsetX, srcOffsetY, copyWidth, copyHeight)])
                            using (Mat regionDst = regionMat[new Rect(targetDstXClamped, targetDstYClamped, copyWidth, copyHeight)])
                            {
                                // Both ROI headers share memory with tileMat and regionMat, so
                                // CopyTo writes straight into the output buffer.
                                lock (regionWriteLock)
                                {
                                    tileToCopy.CopyTo(regionDst);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged per tile and the loop continues, leaving the affected
                        // area white.
                        Trace.WriteLine($"[DICOMSlide] Failed to read region tile: {ex.Message}");
                    }
                    finally
                    {
                        // Each tile, converted or not, is released here whether or not the copy
                        // succeeded.
                        tileMat?.Dispose();
                    }
                });
            });
            
            // 返回基于层级的实际尺寸
            realWidth = regionMat.Width;
            // The values are in layer pixels; at layer 1, a 4096-wide request gives 1024.
            realHeight = regionMat.Height;
            return regionMat;
        }

        /// <summary>
        /// Snaps a computed magnification to 20, 40, 60 or 80 when it lies within 8% of that value.
        /// For example, 37.5 is 2.5 from 40, inside the 3.2 tolerance, and becomes 40, while 50
        /// matches none and is kept. The bands 18.4–21.6, 36.8–43.2, 55.2–64.8 and 73.6–86.4 do not
        /// overlap, so the order of the checks does not change the result.
        /// </summary>
        private static double NormalizeDisplayMagnification(double magnification)
        {
            foreach (double standard in new[] { 20.0, 40.0, 60.0, 80.0 })
            {
                if (Math.Abs(magnification - standard) <= standard * 0.08)
                    return standard;
            }

            return magnification;
        }

        /// <summary>
        /// 从 JSON 元数据获取扩展信息
        /// </summary>
        private IReadOnlyDictionary<string, object> GetExtraInfos()
        {
            // Builds the ExternInfo dictionary from the primary file's JSON metadata plus its size
            // and tile fields, and never lets an exception escape. A JSON error drops only the
            // fields not yet read, and the size, tile and layer entries are still added after it.
            // An error from ReadMetadata itself returns an empty dictionary.
            var extraInfos = new Dictionary<string, object>();
            
            try
            {
                // 读取完整的 JSON 元数据
                var jsonMetadata = PrimaryDicomFile.ReadMetadata();
                if (!string.IsNullOrEmpty(jsonMetadata))
                {
                    Trace.WriteLine($"[DICOMSlide] 完整 JSON 元数据: {jsonMetadata}");
                }
                else
                {
                    Trace.WriteLine($"[DICOMSlide] JSON 元数据为空");
                }
                
                // 解析 JSON 元数据
                if (!string.IsNullOrEmpty(jsonMetadata))
                {
                    try
                    {
                        // A malformed string throws here and is caught below, so none of the
                        // metadata fields are added.
                        using var metadataDoc = JsonDocument.Parse(jsonMetadata);
                        var metadataRoot = metadataDoc.RootElement;
                        
                        // 提取 DICOM 元数据字段
                        if (metadataRoot.TryGetProperty("patientName", out var patientName))
                            extraInfos["PatientName"] = patientName.GetString() ?? string.Empty;
                        
                        if (metadataRoot.TryGetProperty("patientID", out var patientID))
                            extraInfos["PatientID"] = patientID.GetString() ?? string.Empty;
                        
                        if (metadataRoot.TryGetProperty("studyInstanceUID", out var studyInstanceUID))
                            extraInfos["StudyInstanceUID"] = studyInstanceUID.GetString() ?? string.Empty;
                        
                        if (metadataRoot.TryGetProperty("seriesInstanceUID", out var seriesInstanceUID))
                            extraInfos["SeriesInstanceUID"] = seriesInstanceUID.GetString() ?? string.Empty;
                        
                        // The study date is preferred; the content date is read only when
                        // studyDate is absent, not when it is empty. Eight-character values are
                        // split 4-2-2 with dashes, and any other length is stored as it is.
                        if (metadataRoot.TryGetProperty("studyDate", out var studyDate))
                        {
                            // DICOM 日期格式是 YYYYMMDD，需要格式化为 YYYY-MM-DD
                            var dateStr = studyDate.GetString() ?? string.Empty;
                            if (!string.IsNullOrEmpty(dateStr) && dateStr.Length == 8)
                            {
                                extraInfos["DICOM.Date"] = $"{dateStr.Substring(0, 4)}-{dateStr.Substring(4, 2)}-{dateStr.Substring(6, 2)}";
                            }
                            else
                            {
                                extraInfos["DICOM.Date"] = dateStr;
                            }
                        }
                        else if (metadataRoot.TryGetProperty("contentDate", out var contentDate))
                        {
                            var dateStr = contentDate.GetString() ?? string.Empty;
                            if (!string.IsNullOrEmpty(dateStr) && dateStr.Length == 8)
                            {
                                extraInfos["DICOM.Date"] = $"{dateStr.Substring(0, 4)}-{dateStr.Substring(4, 2)}-{dateStr.Substring(6, 2)}";
                            }
                            else
                            {
                                extraInfos["DICOM.Date"] = dateStr;
                            }
                        }
                        
                        // The same precedence applies to the time fields. Only the first six
                        // characters are used, so a value with fractional seconds keeps just
                        // hours, minutes and seconds; shorter values are stored unchanged.
                        if (metadataRoot.TryGetProperty("studyTime", out var studyTime))
                        {
                            // DICOM 时间格式是 HHMMSS，需要格式化为 HH:MM:SS
                            var timeStr = studyTime.GetString() ?? string.Empty;
                            if (!string.IsNullOrEmpty(timeStr) && timeStr.Length >= 6)
                            {
                                var formattedTime = timeStr.Length >= 6 ? 
                                    $"{timeStr.Substring(0, 2)}:{timeStr.Substring(2, 2)}:{timeStr.Substring(4, 2)}" : 
                                    timeStr;
                                extraInfos["DICOM.Time"] = formattedTime;
                            }
                            else
                            {
                                extraInfos["DICOM.Time"] = timeStr;
                            }
                        }
                        else if (metadataRoot.TryGetProperty("contentTime", out var contentTime))
                        {
                            var timeStr = contentTime.GetString() ?? string.Empty;
                            if (!string.IsNullOrEmpty(timeStr) && timeStr.Length >= 6)
                            {
                                var formattedTime = timeStr.Length >= 6 ? 
                                    $"{timeStr.Substring(0, 2)}:{timeStr.Substring(2, 2)}:{timeStr.Substring(4, 2)}" : 
                                    timeStr;
                                extraInfos["DICOM.Time"] = formattedTime;
                            }
                            else
                            {
                                extraInfos["DICOM.Time"] = timeStr;
                            }
                        }
                        
                        // 计算放大倍数（如果可能）
                        if (PrimaryDicomFile.Mpp > 0)
                        {
                            // 假设 20x 物镜的 MPP 约为 0.5 μm/pixel
                            // 对于其他物镜，放大倍数 = 20 * (0.5 / 实际MPP)
                            double magnification = 10 / PrimaryDicomFile.Mpp;
                            // Example: an MPP of 0.25 gives 40, and an MPP of 0.26 gives about
                            // 38.5, which is normalised to 40. The value is stored as text with
                            // one decimal place, such as 40.0.
                            extraInfos["DICOM.AppMag"] = NormalizeDisplayMagnification(magnification).ToString("F1");
                        }
                        else if (metadataRoot.TryGetProperty("pixelSpacingX", out var pixelSpacingX))
                        {
                            // Reached only when the file's MPP is not positive; the value is
                            // treated as millimetres. GetDouble throws on a non-numeric value,
                            // which ends field extraction at this point. Example: 0.00025 mm is
                            // 0.25 µm, giving 40.0.
                            double pixelSpacing = pixelSpacingX.GetDouble();
                            if (pixelSpacing > 0)
                            {
                                // 将 mm/pixel 转换为 μm/pixel，然后计算放大倍数
                                double mppMicrometers = pixelSpacing * 1000;
                                double magnification = 10 / mppMicrometers;
                                extraInfos["DICOM.AppMag"] = NormalizeDisplayMagnification(magnification).ToString("F1");
                            }
                        }
                        
                        // WSI 类型
                        if (metadataRoot.TryGetProperty("modality", out var modality))
                        {
                            var modalityStr = modality.GetString() ?? string.Empty;
                            // SM is the DICOM modality code for slide microscopy. Other codes are
                            // stored as given, and a missing modality yields plain DICOM.
                            if (modalityStr == "SM")
                            {
                                extraInfos["DICOM.WSIType"] = "DICOM WSI";
                            }
                            else
                            {
                                extraInfos["DICOM.WSIType"] = modalityStr;
                            }
                        }
                        else
                        {
                            extraInfos["DICOM.WSIType"] = "DICOM";
                        }
                        
                        // 版本信息
                        extraInfos["DICOM.Version"] = "1.0";
                        
                        // 设备信息
                        if (metadataRoot.TryGetProperty("manufacturer", out var manufacturer))
                            extraInfos["Manufacturer"] = manufacturer.GetString() ?? string.Empty;
                        
                        if (metadataRoot.TryGetProperty("manufacturerModelName", out var manufacturerModelName))
                            extraInfos["ManufacturerModelName"] = manufacturerModelName.GetString() ?? string.Empty;
                        
                        if (metadataRoot.TryGetProperty("deviceSerialNumber", out var deviceSerialNumber))
                            extraInfos["DeviceSerialNumber"] = deviceSerialNumber.GetString() ?? string.Empty;
                        
                        // 检查编号
                        if (metadataRoot.TryGetProperty("studyID", out var studyID))
                            extraInfos["StudyID"] = studyID.GetString() ?? string.Empty;
                        
                        if (metadataRoot.TryGetProperty("accessionNumber", out var accessionNumber))
                            extraInfos["AccessionNumber"] = accessionNumber.GetString() ?? string.Empty;
                    }
                    catch (Exception)
                    {
                        // JSON 解析失败，忽略
                    }
                }
                
                // WSI 尺寸和瓦片信息
                extraInfos["Width"] = PrimaryDicomFile.Width;
                // These values come straight from the primary file and are added even when the
                // metadata was empty or could not be parsed. LayerCount below is the highest
                // loaded key plus one, so keys 0 and 2 alone give 3, and key 1 alone gives 2.
                extraInfos["Height"] = PrimaryDicomFile.Height;
                extraInfos["MPP"] = PrimaryDicomFile.Mpp;
                extraInfos["TileWidth"] = PrimaryDicomFile.TileWidth;
                extraInfos["TileHeight"] = PrimaryDicomFile.TileHeight;
                extraInfos["NumberOfFrames"] = PrimaryDicomFile.NumberOfFrames;
                
                // 添加层级信息
                // 层级数量是已加载的最高层级编号加一，最大为3（L0、L1、L2）
                // 注意：不再生成 L3（宏观图），原始的L3应该作为可选图片添加到ExternImages中
                extraInfos["LayerCount"] = DicomFiles.Count > 0 ? DicomFiles.Keys.Max() + 1 : 1;
                extraInfos["DICOM.ColorCorrected"] = "ColorCorrected";
            }
            catch (Exception)
            {
                // 解析失败，返回已收集的信息
            }
            
            return extraInfos;
        }


        /// <summary>
        /// Returns a new matrix that the caller owns, or null when tileInfo is null or the tile is
        /// missing. byLayer selects the display path (channel normalisation plus
        /// PrepareTileForDisplay) over channel normalisation alone. The cache holds only raw tiles,
        /// so both paths can be served from it and processing is repeated on every call. A level
        /// other than 0, 1 or 2 is not in the schema, and the resolution lookup throws for it.
        /// </summary>
        public override Mat? GetTileMat(TileInfo tileInfo, bool byLayer = false)
        {
            if (tileInfo == null)
            {
                return null;
            }
            
            // 检查缓存（如果启用）
            if (_enableCache)
            {
                // Find returns null on a miss, and the pattern test then falls through to a file
                // read.
                if (_tileCache.Find(tileInfo.Index) is Mat mat)
                {
                    // 克隆图像，确保每次返回的都是独立的图像
                    Mat cachedResult = mat.Clone();
                    // 如果byLayer为true，应用图像处理处理（保持3通道，显示格式）
                    return byLayer ? PrepareTileForDisplay(cachedResult, tileInfo.Index.Level) : NormalizeTileChannels(cachedResult);
                }
            }
            
            // 根据瓦片级别选择对应的文件
            int tileLevel = tileInfo.Index.Level;
            
            // 获取瓦片尺寸（像素）
            var resolution = Schema.Resolutions[tileLevel];
            int tileWidth = resolution.TileWidth;
            int tileHeight = resolution.TileHeight;
            
            // 直接计算瓦片左上角在该层级中的像素坐标
            double unitsPerPixel = resolution.UnitsPerPixel;
            // Converts the physical extent back to layer pixels. Example: at level 1 with
            // MinUnitsPerPixel 0.25, the level has 1.0 units per pixel, so a tile with MinX 512
            // and MaxY -256 starts at pixel (512, 256). MaxY is the tile's top edge and is negated
            // because the schema's Y axis runs from 0 down to -height. The cast truncates, and
            // ReadSingleTile snaps any remainder down to its file's tile grid.
            int tileX = (int)(tileInfo.Extent.MinX / unitsPerPixel);
            int tileY = (int)(-tileInfo.Extent.MaxY / unitsPerPixel);
            
            Trace.WriteLine($"[DICOMSlide] 请求瓦片: Level={tileLevel}, Extent=({tileInfo.Extent.MinX}, {tileInfo.Extent.MaxY}, {tileInfo.Extent.MaxX}, {tileInfo.Extent.MinY}), 计算坐标=({tileX}, {tileY}), UnitsPerPixel={unitsPerPixel}");
            
            // 直接读取瓦片
            Mat? tileMat = ReadSingleTile(tileLevel, tileX, tileY);
            
            // 如果启用缓存，先保存原始图像副本到缓存（只缓存原始图像，不缓存处理后的）
            if (_enableCache && tileMat != null && !tileMat.Empty())
            {
                // 克隆原始图像到缓存（确保缓存的是原始图像，不是处理后的）
                Mat originalCopy = tileMat.Clone();
                // A separate clone is cached because the tile returned below may be disposed and
                // replaced by NormalizeTileChannels or PrepareTileForDisplay.
                _tileCache.Add(tileInfo.Index, originalCopy);
            }
            
            // A null result from ReadSingleTile passes through either branch as null.
            if (!byLayer)
            {
                return NormalizeTileChannels(tileMat);
            }
            return PrepareTileForDisplay(tileMat, tileLevel);
        }

        /// <summary>
        /// Encodes the display-processed tile as JPEG, matching the schema's jpg format. A missing
        /// tile yields null rather than an empty array, and the matrix from GetTileMat is disposed
        /// after encoding.
        /// </summary>
        public override byte[] GetTile(TileInfo tileInfo)
        {
            using var mat = GetTileMat(tileInfo, true);
            if (mat == null || mat.Empty())
            {
                return null;
            }
            
            return mat.ImEncode(".jpg");
        }
        

        /// <summary>
        /// Looks in the directory of Source for each side image, preferring the name-prefixed files
        /// (name_thumbnail.dcm, name_macro.dcm, name_label.dcm) over plain thumbnail.dcm, macro.dcm
        /// and label.dcm. The images are stored under the keys preview, macro and label. Each image
        /// is read independently, so a failure on one leaves the others, and the returned matrices
        /// belong to the caller. When Source is not an existing file, for example because the first
        /// constructor path was absent on disk, the result is empty.
        /// </summary>
        public override IReadOnlyDictionary<string, Mat> GetExternImages()
        {
            var extern_images = new Dictionary<string, Mat>();
            try
            {
                // 从文件路径获取并行目录中的外部图像
                // 规则：文件名_thumbnail.dcm, 文件名_macro.dcm, 文件名_label.dcm
                // 或者：thumbnail.dcm, macro.dcm, label.dcm
                string sourceFile = Source;
                if (string.IsNullOrEmpty(sourceFile) || !File.Exists(sourceFile))
                {
                    return extern_images;
                }
                
                string? sourceDir = Path.GetDirectoryName(sourceFile);
                string? sourceFileName = Path.GetFileNameWithoutExtension(sourceFile);
                
                // 检查文件名包含thumbnail的DCM（缩略图）
                // 先尝试精确匹配：文件名_thumbnail.dcm
                string thumbnailFile1 = Path.Combine(sourceDir, $"{sourceFileName}_thumbnail.dcm");
                // 再尝试简单匹配：thumbnail.dcm
                string thumbnailFile2 = Path.Combine(sourceDir, "thumbnail.dcm");
                // The prefixed name wins when both files exist; if neither exists, the check below
                // skips this image.
                string thumbnailFile = File.Exists(thumbnailFile1) ? thumbnailFile1 : thumbnailFile2;
                if (File.Exists(thumbnailFile))
                {
                    try
                    {
                        var extern_image = ReadSingleFrameDicomImage(thumbnailFile);
                        if (extern_image != null && !extern_image.Empty())
                        {
                            // The thumbnail is stored under the key preview rather than under a
                            // name matching its file.
                            extern_images["preview"] = extern_image;
                            Trace.WriteLine($"[DICOMSlide] 成功读取缩略图: {thumbnailFile}");
                        }
                    }
                    catch (Exception)
                    {
                        // 读取失败，忽略
                    }
                }
                
                // 检查文件名包含macro的DCM（宏观图）
                string macroFile1 = Path.Combine(sourceDir, $"{sourceFileName}_macro.dcm");
                string macroFile2 = Path.Combine(sourceDir, "macro.dcm");
                string macroFile = File.Exists(macroFile1) ? macroFile1 : macroFile2;
                if (File.Exists(macroFile))
                {
                    try
                    {
                        var extern_image = ReadSingleFrameDicomImage(macroFile);
                        if (extern_image != null && !extern_image.Empty())
                        {
                            extern_images["macro"] = extern_image;
                            Trace.WriteLine($"[DICOMSlide] 成功读取宏观图: {macroFile}");
                        }
                    }
                    catch (Exception)
                    {
                        // 读取失败，忽略
                    }
                }
                
                // 检查文件名包含label的DCM（标签图）
                string labelFile1 = Path.Combine(sourceDir, $"{sourceFileName}_label.dcm");
                string labelFile2 = Path.Combine(sourceDir, "label.dcm");
                string labelFile = File.Exists(labelFile1) ? labelFile1 : labelFile2;
                if (File.Exists(labelFile))
                {
                    try
                    {
                        var extern_image = ReadSingleFrameDicomImage(labelFile);
                        if (extern_image != null && !extern_image.Empty())
                        {
                            extern_images["label"] = extern_image;
                            Trace.WriteLine($"[DICOMSlide] 成功读取标签图: {labelFile}");
                        }
                    }
                    catch (Exception)
                    {
                        // 读取失败，忽略
                    }
                }
            }
            catch (Exception)
            {
                // 外部图像读取失败
            }
            
            return extern_images;
        }
        
        private Mat? ReadExternalImageFromDicom(string dicomFilePath)
        {
            try
            {
                if (!File.Exists(dicomFilePath))
                {
                    return null;
                }

                var fileInfo = new FileInfo(dicomFilePath);
                if (fileInfo.Length < 1024)
                {
                    return null;
                }

                // 使用 DICOM 解码器打开文件
                var errorMessage = new StringBuilder(1024);
                long fileId = DicomDecoderInterop.OpenDicomFile(dicomFilePath, errorMessage, 1024);
                if (fileId < 0)
                {
                    return null;
                }

                try
                {
                    int frameCount = DicomDecoderInterop.GetDicomNumberOfFrames(fileId);
                    if (frameCount <= 0)
                    {
                        return null;
                    }

                    int dataSize = 0;
                    int originalWidth = 0, originalHeight = 0, originalChannels = 0;
                    
                    // 第一次调用获取数据大小
                    DicomDecoderInterop.ReadDicomFrame(fileId, 0, IntPtr.Zero, ref dataSize, 
                        out originalWidth, out originalHeight, out originalChannels, 
                        errorMessage, 1024);
                    
                    if (dataSize <= 0)
                    {
                        return null;
                    }

                    // 允许较小的图像（如thumbnail.dcm可能是64x64），只要有效数据存在即可
                    // 只要数据大小 >= 100字节，就认为是有效的
                    if (dataSize < 100)
                    {
                        return null;
                    }

                    IntPtr dataPtr = Marshal.AllocHGlobal(dataSize);
                    try
                    {
                        int bufferSize = dataSize;  // 保存原始值，因为会被修改
                        int result = DicomDecoderInterop.ReadDicomFrame(fileId, 0, dataPtr, 
                            ref bufferSize, out originalWidth, out originalHeight, 
                            out originalChannels, errorMessage, 1024);
                        
                        if (result != 0)
                        {
                            return null;
                        }

                        byte[] imageData = new byte[bufferSize];
                        Marshal.Copy(dataPtr, imageData, 0, bufferSize);

                        // 检查是否有有效的图像数据
                        if (imageData == null || imageData.Length == 0)
                        {
                            return null;
                        }

                        // 检查是否是JPEG格式（以FF D8开头）
                        if (imageData.Length >= 2 && imageData[0] == 0xFF && imageData[1] == 0xD8)
                        {
                            // JPEG格式，使用OpenCvSharp解码
                            Mat jpegMat = Cv2.ImDecode(imageData, ImreadModes.Color);
                            if (jpegMat != null && !jpegMat.Empty())
                            {
                                return jpegMat;
                            }
                            else
                            {
                                return null;
                            }
                        }
                        else if (originalChannels == 3 && bufferSize == originalWidth * originalHeight * 3)
                        {
                            // RGB格式（3通道，无压缩）
                            Mat rgbMat = new Mat(originalHeight, originalWidth, MatType.CV_8UC3);
                            Marshal.Copy(imageData, 0, rgbMat.Data, bufferSize);
                            return rgbMat;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(dataPtr);
                    }
                }
                finally
                {
                    DicomDecoderInterop.CloseDicomFile(fileId);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// 读取单帧DICOM图像（用于缩略图、宏观图等）
        /// </summary>
        public static Mat? ReadSingleFrameDicomImage(string dicomFilePath)
        {
            // Opens a DICOM file through the native decoder and returns frame 0 as an 8-bit,
            // three-channel matrix, or null on any failure. Failures include files under 1024
            // bytes, files with no frames, frame data under 100 bytes, and data that is neither
            // JPEG nor raw three-channel. Once obtained, the decoder handle is closed and the
            // native buffer is freed on every path.
            try
            {
                if (!File.Exists(dicomFilePath))
                {
                    return null;
                }

                var fileInfo = new FileInfo(dicomFilePath);
                if (fileInfo.Length < 1024)
                {
                    return null;
                }

                // 使用 DICOM 解码器打开文件
                var errorMessage = new StringBuilder(1024);
                // A negative id means the open failed. The error text is written into
                // errorMessage, whose 1024-character capacity is passed alongside.
                long fileId = DicomDecoderInterop.OpenDicomFile(dicomFilePath, errorMessage, 1024);
                if (fileId < 0)
                {
                    return null;
                }

                try
                {
                    int frameCount = DicomDecoderInterop.GetDicomNumberOfFrames(fileId);
                    if (frameCount <= 0)
                    {
                        return null;
                    }

                    int dataSize = 0;
                    int originalWidth = 0, originalHeight = 0, originalChannels = 0;
                    
                    // 第一次调用获取数据大小（传入 NULL 进行查询）
                    DicomDecoderInterop.ReadDicomFrame(fileId, 0, IntPtr.Zero, ref dataSize, 
                        out originalWidth, out originalHeight, out originalChannels, 
                        errorMessage, 1024);
                    
                    // The return value of the size query is ignored; only the dataSize it writes
                    // back matters, and zero or less means there is nothing to read.
                    if (dataSize <= 0)
                    {
                        return null;
                    }

                    // 允许较小的图像（如thumbnail.dcm可能是64x64），只要有效数据存在即可
                    // 只要数据大小 >= 100字节，就认为是有效的
                    if (dataSize < 100)
                    {
                        return null;
                    }

                    // The native buffer is sized from the query and released in the finally below,
                    // even when decoding fails or an exception is thrown.
                    IntPtr dataPtr = Marshal.AllocHGlobal(dataSize);
                    try
                    {
                        int bufferSize = dataSize;  // 保存原始值，因为会被修改
                        // The second call fills dataPtr and can change bufferSize to the number of
                        // bytes actually written, so only bufferSize bytes are copied out. Any
                        // non-zero result is treated as failure.
                        int result = DicomDecoderInterop.ReadDicomFrame(fileId, 0, dataPtr, 
                            ref bufferSize, out originalWidth, out originalHeight, 
                            out originalChannels, errorMessage, 1024);
                        
                        if (result != 0)
                        {
                            return null;
                        }

                        byte[] imageData = new byte[bufferSize];
                        Marshal.Copy(dataPtr, imageData, 0, bufferSize);

                        // 检查是否有有效的图像数据
                        if (imageData == null || imageData.Length == 0)
                        {
                            return null;
                        }

                        // 检查是否是JPEG格式（以FF D8开头）
                        if (imageData.Length >= 2 && imageData[0] == 0xFF && imageData[1] == 0xD8)
                        {
                            // JPEG格式，使用OpenCvSharp解码
                            Mat jpegMat = Cv2.ImDecode(imageData, ImreadModes.Color);
                            // Data starting with the JPEG start-of-image marker FF D8 is decoded
                            // by ImDecode in colour mode, which yields a three-channel matrix;
                            // bytes it cannot decode give an empty matrix and therefore null.
                            if (jpegMat != null && !jpegMat.Empty())
                            {
                                return jpegMat;
                            }
                            else
                            {
                                return null;
                            }
                        }
                        else if (originalChannels == 3 && bufferSize == originalWidth * originalHeight * 3)
                        {
                            // RGB格式（3通道，无压缩）
                            Mat rgbMat = new Mat(originalHeight, originalWidth, MatType.CV_8UC3);
                            // Raw data is accepted only when it is exactly width × height × 3
                            // bytes, so it can be copied in one block into a newly allocated,
                            // continuous CV_8UC3 matrix, with no channel reordering.
                            Marshal.Copy(imageData, 0, rgbMat.Data, bufferSize);
                            return rgbMat;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(dataPtr);
                    }
                }
                finally
                {
                    // Closing in finally covers every path after a successful open, including the
                    // early returns above.
                    DicomDecoderInterop.CloseDicomFile(fileId);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        #region IDisposable Support
        /// <summary>
        /// Makes Dispose idempotent: the files and the cache are released on the first call only.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// Managed cleanup runs only when disposing is true, while the base class is disposed on
        /// every call, including repeated ones.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // 释放所有 DICOM 文件实例
                    if (DicomFiles != null)
                    {
                        foreach (var file in DicomFiles.Values)
                        {
                            file?.Dispose();
                        }
                        // Clearing leaves the dictionary empty, so PrimaryDicomFile and any later
                        // tile read find no files.
                        DicomFiles.Clear();
                    }
                    
                    // 释放缓存
                    _tileCache?.Dispose();
                }

                disposedValue = true;
            }

            base.Dispose(disposing);
        }
        #endregion
    }
}
