/*
 * Wraps an OpenSlide-readable slide as a tile source. The constructor reads the slide's
 * properties, chooses the world unit (microns from openslide.mpp-x, otherwise pixels) and builds
 * one 512-pixel tile resolution per pyramid level over an extent from (0, -height) to (width, 0).
 * GetTileMat reads each tile's region through OpenSlide onto a white BGR canvas, caches the
 * unprocessed tile, then applies the base class display processing; GetTile JPEG-encodes that
 * result. Associated images become BGR Mats, and a preview is generated from the pyramid when
 * OpenSlide has no thumbnail.
 */
using System.Globalization;
using BruTile;
using BruTile.Cache;
using OpenCvSharp;

namespace OpenSlideSharp.BruTile
{
    /// <summary>
    /// 通过 OpenSlide 读取的切片（.svs、.tif 等 OpenSlide 支持的格式）
    /// </summary>
    public class OpenSlideBase : SlideSourceBase
    {
        public readonly OpenSlideImage SlideImage;
        private readonly bool _enableCache;
        /// <summary>
        /// Holds raw tiles keyed by tile index; the numbers are BruTile's minimum and maximum tile
        /// counts.
        /// </summary>
        private readonly MemoryCache<Mat> _tileCache = new MemoryCache<Mat>(50, 100);
        private readonly int _tileSize = 512;
        private bool disposedValue;

        public OpenSlideBase(string source, bool enableCache = true)
        {
            Source = source;
            Name = Path.GetFileName(source);
            _enableCache = enableCache;
            SlideImage = OpenSlideImage.Open(source);

            var properties = SlideImage.GetProperties();
            // A missing or unparsable mpp, or UseRealResolution false, makes one unit equal one
            // level-0 pixel; e.g. mpp 0.25 makes a 40000-pixel-wide slide 10000 units wide.
            double mpp = properties.TryGetValue("openslide.mpp-x", out var mppText)
                         && double.TryParse(mppText, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
            MinUnitsPerPixel = UseRealResolution && mpp > 0 ? mpp : 1;

            // Every OpenSlide property is copied; LevelCount and Dimensions overwrite any property
            // with the same key.
            var info = new Dictionary<string, object>();
            foreach (var item in properties)
                info[item.Key] = item.Value;
            info["LevelCount"] = SlideImage.LevelCount;
            info["Dimensions"] = SlideImage.Dimensions;
            ExternInfo = info;

            var width = SlideImage.Dimensions.Width * MinUnitsPerPixel;
            var height = SlideImage.Dimensions.Height * MinUnitsPerPixel;
            // Y runs from 0 downward into negative values, so row 0 is the top edge of the slide.
            Schema = new TileSchema
            {
                YAxis = YAxis.OSM,
                Format = "jpg",
                Extent = new Extent(0, -height, width, 0),
                OriginX = 0,
                OriginY = 0
            };
            // Each level's units per pixel is the base unit times OpenSlide's downsample; e.g. mpp
            // 0.25 and downsample 4 give 1.0.
            for (int i = 0; i < SlideImage.LevelCount; i++)
                Schema.Resolutions.Add(i, new Resolution(i, MinUnitsPerPixel * SlideImage.GetLevelDownsample(i), _tileSize, _tileSize));
        }

        /// <summary>
        /// 读取区域，(x, y) 为第 0 层坐标；返回 BGRA 数据
        /// </summary>
        public byte[] ReadRegion(int level, long x, long y, long width, long height)
        {
            // x and y must be level-0 coordinates even when level is higher.
            return SlideImage.ReadRegion(level, x, y, width, height);
        }

        public override byte[] GetTile(TileInfo tileInfo)
        {
            using var mat = GetTileMat(tileInfo, true);
            // Missing or empty tiles give null instead of an empty JPEG.
            if (mat is null || mat.Empty()) return null;

            return mat.ImEncode(".jpg");
        }

        public override Mat GetTileMat(TileInfo tileInfo, bool byLayer = false)
        {
            if (tileInfo == null) return null;
            int level = tileInfo.Index.Level;
            // 缓存原始瓦片，显示处理（色彩、Gamma、超分）在取出后进行，参数变化后立即生效
            if (_enableCache && _tileCache.Find(tileInfo.Index) is Mat cached)
            {
                // The clone is what gets processed and returned, so the cached Mat stays raw and
                // is never changed or disposed by callers.
                var cachedTile = cached.Clone();
                if (NeedProcessImage())
                    ProcessImage(ref cachedTile, level);
                return cachedTile;
            }

            var resolution = Schema.Resolutions[level];
            var levelSize = SlideImage.GetLevelDimension(level);
            // Tile origin in the level's own pixels; e.g. column 3 with 512-pixel tiles starts at
            // x 1536.
            long xInLevel = (long)tileInfo.Index.Col * resolution.TileWidth;
            long yInLevel = (long)tileInfo.Index.Row * resolution.TileHeight;
            // Edge tiles are clipped to what remains of the level; a tile wholly outside gets a
            // non-positive size and stays blank.
            int width = (int)Math.Min(resolution.TileWidth, levelSize.Width - xInLevel);
            int height = (int)Math.Min(resolution.TileHeight, levelSize.Height - yInLevel);

            // Every tile is a full-size white BGR Mat, so clipped edge tiles are padded with white
            // on the right and bottom.
            var tile = new Mat(resolution.TileHeight, resolution.TileWidth, MatType.CV_8UC3, new Scalar(255, 255, 255));
            if (width > 0 && height > 0)
            {
                double downsample = SlideImage.GetLevelDownsample(level);
                // Level coordinates are scaled back to level 0 for OpenSlide; e.g. x 1536 at
                // downsample 4 becomes 6144.
                var bgra = ReadRegion(level, (long)(xInLevel * downsample), (long)(yInLevel * downsample), width, height);
                using var region = Mat.FromPixelData(height, width, MatType.CV_8UC4, bgra);
                // The sub-view shares tile's memory, so the conversion writes straight into its
                // top-left corner.
                using var dst = tile[new Rect(0, 0, width, height)];
                Cv2.CvtColor(region, dst, ColorConversionCodes.BGRA2BGR);
            }

            // The cache receives a copy taken before processing, so later changes to display
            // settings take effect on cached tiles too.
            if (_enableCache) _tileCache.Add(tileInfo.Index, tile.Clone());

            if (NeedProcessImage())
                ProcessImage(ref tile, level);
            return tile;
        }

        /// <summary>
        /// 附加图像：label、macro、preview（缩略图，没有时由金字塔生成）
        /// </summary>
        public override IReadOnlyDictionary<string, Mat> GetExternImages()
        {
            // Keys ignore case, so a name differing only in case replaces an earlier entry.
            var dict = new Dictionary<string, Mat>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in SlideImage.GetAssociatedImageNames())
            {
                if (!SlideImage.TryGetAssociatedImage(name, out var image))
                    continue;
                // Associated images arrive as BGRA and are converted to new three-channel Mats
                // that the caller owns.
                using var bgra = Mat.FromPixelData((int)image.Dimensions.Height, (int)image.Dimensions.Width, MatType.CV_8UC4, image.Data);
                var key = name == "thumbnail" ? "preview" : name;
                dict[key] = bgra.CvtColor(ColorConversionCodes.BGRA2BGR);
            }

            if (!dict.ContainsKey("preview"))
            {
                // The generated preview spans the whole extent with a 512-pixel longest side; e.g.
                // 40000 by 30000 units gives 78.125 units per pixel and a 512 by 384 image.
                dict["preview"] = GetSlice(new SliceInfo
                {
                    Extent = Schema.Extent,
                    Resolution = Math.Max(Schema.Extent.Height, Schema.Extent.Width) / 512
                });
            }
            return dict;
        }

        /// <summary>
        /// Releases the cache and the OpenSlide image once, then lets the base release its lookup
        /// tables.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _tileCache.Dispose();
                    SlideImage.Dispose();
                }
                disposedValue = true;
            }
            base.Dispose(disposing);
        }
    }
}
