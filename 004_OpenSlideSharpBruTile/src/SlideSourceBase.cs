/*
 * Base for every slide reader: Create picks a reader by file extension, and the class holds the
 * tile schema, metadata and the display pipeline all readers share. Readers produce raw BGR tiles
 * and call NeedProcessImage and ProcessImage, which apply in order per-channel lookup tables,
 * gamma, a scanner colour table, contrast/brightness, CLAHE on lightness and, at level 0 only,
 * super-resolution. One lock guards the lookup tables because tiles may be processed on several
 * threads while settings change. GetSlice assembles a downsampled image of any extent from tiles
 * of a suitable level. The unit choice and super-resolution models are static, so shared by every
 * open slide.
 */
using BruTile;
using OpenCvSharp;
using OpenSlideSharp.BruTile.CSPSlide;
using OpenSlideSharp.BruTile.DICOMSlide;
using OpenSlideSharp.BruTile.DPTSlide;
using OpenSlideSharp.BruTile.QptiffSlide;
using OpenSlideSharp.BruTile.ColorCorrection;

namespace OpenSlideSharp.BruTile
{
    /// <summary>
    /// 切片数据源基类：瓦片结构、元数据，以及所有格式共用的显示处理（色彩、Gamma、对比度、CLAHE、超分）
    /// </summary>
    public abstract class SlideSourceBase : ISlideSource
    {
        /// <summary>
        /// Original applies no colour table; Real and Brilliant select one in GetColorTableToApply.
        /// </summary>
        public enum ColorMode
        {
            Original,
            Brilliant,
            Real
        }

        /// <summary>
        /// true：世界坐标单位为微米（按 mpp）；false：单位为像素
        /// </summary>
        public static bool UseRealResolution { get; set; } = true;

        /// <summary>
        /// Shared models; a slide uses one only when it enables super-resolution and the global
        /// type selects it, and an unassigned model skips the step.
        /// </summary>
        public static SuperResolutionV2 TCTSuperResolutionV2 { get; set; }
        public static SuperResolutionV2 IHCHESuperResolutionV2 { get; set; }

        /// <summary>
        /// 当前超分模型类型（全局）
        /// </summary>
        public static SuperResolutionType SuperResolutionType_ { get; set; } = SuperResolutionType.None;

        /// <summary>
        /// 按路径创建切片数据源，按文件类型选择读取器
        /// </summary>
        public static ISlideSource Create(string source, bool enableCache = true, bool useDICOMProperties = false)
        {
            // Only the lowercased extension decides the reader; unlisted extensions, and names
            // with none, go to OpenSlide.
            var ext = Path.GetExtension(source).ToLowerInvariant();
            switch (ext)
            {
                case ".prilavel":
                    return new DPTSlideBase(source, enableCache);
                case ".qptiff":
                    // This reader is constructed without enableCache.
                    return new QptiffSlideBase(source);
                case ".csp":
                    return new CSPSlideBase(source, enableCache);
                case ".dcm":
                    // L0 文件旁的 L1/L2 层级文件（与 DcmSliceItem 的命名相同）
                    string Level(int l) => source.EndsWith("L0.dcm", StringComparison.OrdinalIgnoreCase) ? source[..^6] + $"L{l}.dcm" : null; // 不存在的文件由构造函数跳过
                    // Level(l) replaces a trailing L0.dcm with Ll.dcm, e.g. slide_L0.dcm gives
                    // slide_L1.dcm; any other file name passes null for both extra levels.
                    return new DICOMSlideBase(source, Level(1), Level(2), enableCache, useDICOMProperties: useDICOMProperties);
                default:
                    return new OpenSlideBase(source, enableCache);
            }
        }

        private string _name;

        public ITileSchema Schema { get; protected set; }
        /// <summary>
        /// Without an explicit name, the file name of Source is used.
        /// </summary>
        public string Name { get => _name ?? Path.GetFileName(Source); protected set => _name = value; }
        public Attribution Attribution { get; protected set; } = new Attribution();
        /// <summary>
        /// Level-0 units per pixel set by each reader; OpenSlideBase sets it to the mpp or 1.
        /// </summary>
        public double MinUnitsPerPixel { get; protected set; }
        public IReadOnlyDictionary<string, object> ExternInfo { get; protected set; }
        public string Source { get; protected set; }

        #region 显示处理参数

        /// <summary>
        /// 图像数据已做过颜色校正（不再应用色彩模式的颜色表）
        /// </summary>
        public bool ColorCorrected { get; set; }
        public ColorMode Color_Mode { get; set; } = ColorMode.Original;
        public double GammaValue { get; set; } = 1.0;
        public bool ExecGamma { get; set; }
        /// <summary>
        /// 对比度/亮度：alpha = Alpha / 100.0，beta = Beta - 100
        /// </summary>
        public bool ExecAB { get; set; }
        /// <summary>
        /// Alpha 100 and Beta 100 are neutral, giving alpha 1.0 and beta 0.
        /// </summary>
        public int Alpha { get; set; } = 100;
        public int Beta { get; set; } = 100;
        public bool ExecClahe { get; set; }
        /// <summary>
        /// CLAHE clip limit and the number of grid cells per side; read only when ExecClahe is set.
        /// </summary>
        public double ClipLimit { get; set; } = 2.0;
        public int TilesGridSize { get; set; } = 8;
        /// <summary>
        /// 按 R/G/B 查找表逐通道调整
        /// </summary>
        public bool ColorChange { get; set; }
        /// <summary>
        /// Created as identity tables on the first ColorChange pass unless a reader sets them
        /// first.
        /// </summary>
        public Mat RLookUpTable { get; protected set; }
        public Mat GLookUpTable { get; protected set; }
        public Mat BLookUpTable { get; protected set; }
        /// <summary>
        /// Gamma 查找表：未建或 GammaValue 已变时按 GammaValue 重建
        /// </summary>
        public Mat GammaLookUpTable
        {
            get
            {
                // Under the lock only one thread rebuilds a stale table; the exact double
                // comparison means any change to GammaValue triggers a rebuild.
                lock (_lutLock)
                {
                    if (_gammaLookUpTable == null || _gammaTableValue != GammaValue)
                        UpdateGammaLookUpTable();
                    return _gammaLookUpTable;
                }
            }
            protected set => _gammaLookUpTable = value;
        }
        private Mat _gammaLookUpTable;
        public ColorCorrectionCsharp.ColorCorrection.ColorTable ColorTable { get; protected set; }
        public bool SuperResolutionEnabled { get; set; }

        /// <summary>
        /// NaN equals nothing, so the first read of GammaLookUpTable always builds a table.
        /// </summary>
        private double _gammaTableValue = double.NaN;
        /// <summary>
        /// One lock covers all lookup tables; Monitor locks are reentrant, so the getter can call
        /// UpdateGammaLookUpTable while holding it.
        /// </summary>
        private readonly object _lutLock = new();

        /// <summary>
        /// 是否应用全局扫描仪 LUT（real.lut / real2.lut）
        /// </summary>
        protected virtual bool ApplyGlobalScannerLut => true;

        /// <summary>
        /// 是否在托管代码中执行 Gamma
        /// </summary>
        protected virtual bool UseManagedGammaCorrection => ExecGamma;

        /// <summary>
        /// 处理前刷新各读取器自身的处理状态
        /// </summary>
        protected virtual void RefreshProcessState()
        {
        }

        #endregion

        public abstract byte[] GetTile(TileInfo tileInfo);

        public abstract Mat GetTileMat(TileInfo tileInfo, bool byLayer = false);

        public abstract IReadOnlyDictionary<string, Mat> GetExternImages();

        /// <summary>
        /// 初始化 R/G/B 查找表（恒等映射）
        /// </summary>
        public void InitRGBLUT()
        {
            lock (_lutLock)
            {
                RLookUpTable?.Dispose();
                GLookUpTable?.Dispose();
                BLookUpTable?.Dispose();
                // Identity maps each byte to itself, so ColorChange with untouched tables leaves
                // pixels unchanged; Clone gives each table its own storage.
                var identity = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
                RLookUpTable = Mat.FromPixelData(1, 256, MatType.CV_8UC1, identity).Clone();
                GLookUpTable = Mat.FromPixelData(1, 256, MatType.CV_8UC1, identity).Clone();
                BLookUpTable = Mat.FromPixelData(1, 256, MatType.CV_8UC1, identity).Clone();
            }
        }

        /// <summary>
        /// 按 GammaValue 重建 Gamma 查找表
        /// </summary>
        public void UpdateGammaLookUpTable()
        {
            lock (_lutLock)
            {
                var table = ColorCorrectionCsharp.ColorCorrection.GammaTableInit((float)GammaValue);
                // 旧表可能仍被其他线程的处理使用，不在此释放
                GammaLookUpTable = Mat.FromPixelData(1, 256, MatType.CV_8UC1, table).Clone();
                // Records the gamma the table was built for, which the getter compares against.
                _gammaTableValue = GammaValue;
            }
        }

        private ColorCorrectionCsharp.ColorCorrection.ColorTable GetColorTableToApply()
        {
            // Data already corrected by the reader gets no table, whatever the mode.
            if (ColorCorrected)
                return null;
            // Real prefers the reader's own ColorTable, then the global real table; Brilliant uses
            // only the global table; both yield null when global LUTs are turned off.
            return Color_Mode switch
            {
                ColorMode.Real => ColorTable ?? (ApplyGlobalScannerLut ? GlobalColorTable.RealColorTable : null),
                ColorMode.Brilliant => ApplyGlobalScannerLut ? GlobalColorTable.BrilliantColorTable : null,
                _ => null
            };
        }

        private SuperResolutionV2 GetSuperResolution()
        {
            if (!SuperResolutionEnabled)
                return null;
            // A type without a matching model, or a model still null, returns null.
            return SuperResolutionType_ switch
            {
                SuperResolutionType.TCT => TCTSuperResolutionV2,
                SuperResolutionType.HEIHC => IHCHESuperResolutionV2,
                _ => null
            };
        }

        public bool NeedProcessImage()
        {
            // Readers refresh their flags first so the answer reflects current settings; false
            // lets callers skip processing entirely.
            RefreshProcessState();
            return ColorChange || UseManagedGammaCorrection || GetColorTableToApply() != null || ExecAB || ExecClahe
                   || GetSuperResolution() != null;
        }

        /// <summary>
        /// 对 BGR 图像执行显示处理；level 为金字塔层级（超分只在第 0 层）
        /// </summary>
        public void ProcessImage(ref Mat mat, int level)
        {
            if (mat == null || mat.Empty())
                return;

            RefreshProcessState();

            if (ColorChange)
            {
                // Identity tables are built on the first pass that needs them.
                if (RLookUpTable == null)
                    InitRGBLUT();
                // Channels split in BGR order, so plane 0 takes the B table and plane 2 the R
                // table; the planes are disposed after merging back.
                Cv2.Split(mat, out Mat[] channels);
                Cv2.LUT(channels[0], BLookUpTable, channels[0]);
                Cv2.LUT(channels[1], GLookUpTable, channels[1]);
                Cv2.LUT(channels[2], RLookUpTable, channels[2]);
                Cv2.Merge(channels, mat);
                foreach (var channel in channels)
                    channel.Dispose();
            }

            if (UseManagedGammaCorrection)
            {
                // A single-channel table applied to a three-channel image maps every channel the
                // same way.
                Cv2.LUT(mat, GammaLookUpTable, mat);
            }

            var ct = GetColorTableToApply();
            if (ct != null)
            {
                // mat is replaced by the corrected image returned from the colour table step.
                mat = ColorCorrectionCsharp.ColorCorrection.RgbColorCorrect(mat, ct, ColorCorrectionCsharp.ColorCorrection.ColorStyle.Real);
            }

            if (ExecAB)
            {
                // Computes pixel × alpha + beta with saturation; e.g. Alpha 120 and Beta 90 give
                // 1.2p − 10, so 200 becomes 230.
                mat.ConvertTo(mat, -1, Alpha / 100.0, Beta - 100);
            }

            if (ExecClahe)
            {
                using Mat imgLab = new Mat();
                // Only the L plane is equalised, which raises local contrast without shifting hue;
                // the result is converted back to BGR into mat.
                Cv2.CvtColor(mat, imgLab, ColorConversionCodes.BGR2Lab);
                Cv2.Split(imgLab, out Mat[] labPlanes);
                using var clahe = Cv2.CreateCLAHE(ClipLimit, new Size(TilesGridSize, TilesGridSize));
                clahe.Apply(labPlanes[0], labPlanes[0]);
                Cv2.Merge(labPlanes, imgLab);
                Cv2.CvtColor(imgLab, mat, ColorConversionCodes.Lab2BGR);
                foreach (Mat plane in labPlanes)
                    plane.Dispose();
            }

            // Super-resolution runs only on level-0 tiles; the input Mat is disposed and replaced
            // by the inference result.
            var superResolution = level == 0 ? GetSuperResolution() : null;
            if (superResolution != null)
            {
                var result = superResolution.Inference(mat);
                mat.Dispose();
                mat = result;
            }
        }

        /// <summary>
        /// 对图像指定区域做双边滤波（超分后平滑分块拼接缝）
        /// </summary>
        public void BilateralFilter(Mat mat, int rowStart, int rowEnd, int colStart, int colEnd)
        {
            // Empty or inverted ranges do nothing; row and column ends are exclusive.
            if (rowEnd <= rowStart || colEnd <= colStart)
                return;
            using var roi = mat[rowStart, rowEnd, colStart, colEnd];
            using var filtered = new Mat();
            // OpenCV's bilateral filter cannot run in place, so it writes to a separate Mat that
            // is copied back through the view into mat.
            Cv2.BilateralFilter(roi, filtered, 9, 50, 50);
            filtered.CopyTo(roi);
        }

        /// <summary>
        /// 读取金字塔的降采样切片：输出尺寸 = Extent / Resolution
        /// </summary>
        public virtual Mat GetSlice(SliceInfo sliceInfo)
        {
            var extent = sliceInfo.Extent;
            // Output size in pixels, at least 1; e.g. a 10000-unit-wide extent at resolution 20
            // gives 500 pixels.
            int dstWidth = Math.Max(1, (int)Math.Round(extent.Width / sliceInfo.Resolution));
            int dstHeight = Math.Max(1, (int)Math.Round(extent.Height / sliceInfo.Resolution));

            // 选取每像素单位数不大于请求值的最粗层级，再缩放到目标尺寸
            var level = Schema.Resolutions
                .Where(r => r.Value.UnitsPerPixel <= sliceInfo.Resolution * 1.000001)
                .OrderByDescending(r => r.Value.UnitsPerPixel)
                .Select(r => r.Key)
                .DefaultIfEmpty(Schema.Resolutions.OrderBy(r => r.Value.UnitsPerPixel).First().Key)
                .First();
            // The level is the coarsest with units per pixel at most the request (the 1.000001
            // factor absorbs rounding), or the finest if all are coarser; e.g. levels 0.25, 1 and
            // 4 with a request of 2 pick 1.
            var resolution = Schema.Resolutions[level];
            double upp = resolution.UnitsPerPixel;

            // Offsets of the requested extent from the schema's top-left in this level's pixels;
            // top uses MaxY because world Y grows upward.
            double left = (extent.MinX - Schema.Extent.MinX) / upp;
            double top = (Schema.Extent.MaxY - extent.MaxY) / upp;
            int canvasWidth = Math.Max(1, (int)Math.Round(extent.Width / upp));
            int canvasHeight = Math.Max(1, (int)Math.Round(extent.Height / upp));
            // The canvas covers the extent at the level's scale and starts white, so areas without
            // tiles stay white.
            using var canvas = new Mat(canvasHeight, canvasWidth, MatType.CV_8UC3, new Scalar(255, 255, 255));

            foreach (var tileInfo in Schema.GetTileInfos(extent, level))
            {
                using var tile = GetTileMat(tileInfo);
                if (tile == null || tile.Empty())
                    continue;
                // Four-channel tiles lose alpha and other non-three-channel tiles are treated as
                // grey.
                using var tile3 = tile.Channels() == 3 ? tile.Clone() : tile.CvtColor(tile.Channels() == 4 ? ColorConversionCodes.BGRA2BGR : ColorConversionCodes.GRAY2BGR);

                // 瓦片在画布上的位置
                int x = (int)Math.Round(tileInfo.Index.Col * resolution.TileWidth - left);
                // Tile origin on the canvas; e.g. column 2 of 512-pixel tiles with left 800 is
                // placed at x 224.
                int y = (int)Math.Round(tileInfo.Index.Row * resolution.TileHeight - top);
                // The destination is clipped to the canvas and the source ROI is shifted by the
                // same amount, so tiles straddling an edge copy only their visible part.
                var dst = new Rect(x, y, tile3.Width, tile3.Height).Intersect(new Rect(0, 0, canvasWidth, canvasHeight));
                if (dst.Width <= 0 || dst.Height <= 0)
                    continue;
                using var srcRoi = tile3[new Rect(dst.X - x, dst.Y - y, dst.Width, dst.Height)];
                using var dstRoi = canvas[dst];
                srcRoi.CopyTo(dstRoi);
            }

            var slice = new Mat();
            // Area interpolation brings the canvas to the requested size; the caller owns the
            // returned Mat.
            Cv2.Resize(canvas, slice, new Size(dstWidth, dstHeight), 0, 0, InterpolationFlags.Area);
            return slice;
        }

        #region IDisposable

        private bool disposedValue;

        /// <summary>
        /// Releases the lookup tables once; subclasses release their own resources and then call
        /// this.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    RLookUpTable?.Dispose();
                    GLookUpTable?.Dispose();
                    BLookUpTable?.Dispose();
                    // The field is used so disposal does not trigger a rebuild through the getter.
                    _gammaLookUpTable?.Dispose();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            // Suppresses finalization in case a subclass declares a finalizer.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
