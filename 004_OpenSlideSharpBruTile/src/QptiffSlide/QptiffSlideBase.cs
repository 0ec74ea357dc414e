/*
 * Serves a multi-channel QPTIFF slide as BruTile tiles. OpenSlideImage supplies pixel data;
 * QptiffSlide supplies size, microns per pixel and the channel-to-color map; SMReader supplies
 * magnification, scan time and the label, macro and thumbnail images. The constructor builds a
 * tile schema in micrometres with one 2048x2048 resolution per level. GetTileMat turns a tile's
 * extent into level-0 pixels and picks an image group for each level and color through
 * GetGroupNumber. Under a lock it either reads one channel as BGR or sums the grayscale of every
 * selected channel into its R, G or B plane, and it pads edge tiles with white. SetChannelState
 * has to be called first, or Channels stays null and tiles come back null.
 */
using BruTile;
using OpenCvSharp;
using SMReader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace OpenSlideSharp.BruTile.QptiffSlide
{
    /// <summary>
    /// Wraps one open slide and keeps the active channel selection that every tile read uses.
    /// </summary>
    public class QptiffSlideBase : SlideSourceBase
    {
        public readonly OpenSlideImage SlideImage;
        public readonly OpenSlideSharp.BruTile.QptiffSlide.QptiffSlide QptiffSlide;
        /// <summary>
        /// Mag and ScanTime keep their default values when SMReader cannot open the file or read
        /// the header.
        /// </summary>
        public readonly long Mag;
        public readonly string ScanTime;

        /// <summary>
        /// Serializes native region reads and keeps Channels and IsFusionMode consistent with
        /// SetChannelState while a tile is assembled.
        /// </summary>
        private readonly object _tileReadLock = new object();

        public QptiffSlideBase(string source)
        {
            Source = source;

            // Both handles stay open for the object's lifetime and are released in Dispose.
            SlideImage = OpenSlideImage.Open(source);
            QptiffSlide = new(source);

            // Level-0 microns per pixel; schema units are microns, so a 10000-pixel width at 0.5
            // gives an extent width of 5000.
            MinUnitsPerPixel = QptiffSlide.Mpp;

            var extentHeight = QptiffSlide.Height * MinUnitsPerPixel;
            var extentWidth = QptiffSlide.Width * MinUnitsPerPixel;

            SMReader.SMReader reader = new();
            // A return code of 0 means success; the header is read only then, and Close runs
            // either way.
            var ret = reader.Open(Source); //传入文件
            if (ret == 0)
            {
                var headerResult = reader.Header(); //头部信息
                var code = headerResult.Item1;
                var header = headerResult.Item2;
                if (code == 0)
                {
                    Mag = header.Scale;
                    ScanTime = header.ScanTime;
                }
            }

            reader.Close();

            // ExternInfo has to be set before InitResolutions, which reads it.
            ExternInfo = GetInfo();
            // OSM axis with extent (0,-height,width,0): the origin is top-left and tile Y values
            // are negative, which is why GetTileMat negates MaxY to get a pixel row.
            Schema = new TileSchema
            {
                YAxis = YAxis.OSM,
                Format = "jpg",
                Extent = new Extent(0, -extentHeight, extentWidth, 0),
                OriginX = 0,
                OriginY = 0
            };

            InitResolutions(Schema.Resolutions, 2048, 2048);
        }

        protected IReadOnlyDictionary<string, object> GetInfo()
        {
            // Field properties go in first, then OpenSlide properties; Dictionary.Add throws if a
            // key appears in both.
            var dict = SlideImage.GetFieldsProperties().ToDictionary(b => b.Key, b => b.Value);
            var properties = SlideImage.GetProperties();
            foreach (var item in properties)
            {
                dict.Add(item.Key, item.Value);
            }

            return dict;
        }

        protected void InitResolutions(IDictionary<int, Resolution> resolutions, int tileWidth, int tileHeight)
        {
            for (int i = 0; i < SlideImage.LevelCount; i++)
            {
                var canReadTile =
                    int.TryParse(ExternInfo.TryGetValue($"openslide.level[{i}].tile-width", out var levelTileWidth)
                                 ? (string)levelTileWidth
                                 : null, out var levelTileWidthInt)
                    && levelTileWidthInt >= tileWidth &&
                    int.TryParse(
                        ExternInfo.TryGetValue($"openslide.level[{i}].tile-height", out var levelTileHeight)
                            ? (string)levelTileHeight
                            : null, out var levelTileHeightInt)
                    && levelTileHeightInt >= tileHeight;
                // The resolution id equals the OpenSlide level index, and every level uses a
                // 2048x2048 tile size; units per pixel is level-0 mpp times the downsample, for
                // example 0.5*4 = 2.0.
                resolutions.Add(i, new Resolution(i, MinUnitsPerPixel * SlideImage.GetLevelDownsample(i), 2048, 2048));
            }
        }

        /// <summary>
        /// Each SMReader result is a tuple of status (0 = success), bytes, width and height; images
        /// that fail are left out, and if Open fails an empty dictionary is returned. The caller
        /// owns the returned Mats.
        /// </summary>
        public override IReadOnlyDictionary<string, Mat> GetExternImages()
        {
            Dictionary<string, Mat> extraImages = new();
            SMReader.SMReader reader = new();
            var ret = reader.Open(Source); //传入文件
            if (ret == 0)
            {
                //获取label
                var labelResult = reader.Label();
                if (labelResult.Item1 == 0)
                {
                var labelData = labelResult.Item2;
                var w = labelResult.Item3;
                var h = labelResult.Item4;
                var mat = new Mat((int)h, (int)w, MatType.CV_8UC3);
                // Copies labelData.Length bytes into a w*h*3 buffer, which requires tightly packed
                // 3-byte pixels.
                Marshal.Copy(labelData, 0, mat.Data, labelData.Length);
                // Swaps the first and third channels in place.
                Cv2.CvtColor(mat, mat, ColorConversionCodes.BGR2RGB);
                extraImages.Add("label", mat);
                }


                //获取预览
                //macro
                var previewResult = reader.Preview();
                if (previewResult.Item1 == 0)
                {
                var previewData = previewResult.Item2;
                var previewWidth = previewResult.Item3;
                var previewHeight = previewResult.Item4;
                var previewMat = new Mat((int)previewHeight, (int)previewWidth, MatType.CV_8UC3);
                Marshal.Copy(previewData, 0, previewMat.Data, previewData.Length);
                Cv2.CvtColor(previewMat, previewMat, ColorConversionCodes.BGR2RGB);
                // SMReader's Preview image is stored under the key "macro".
                extraImages.Add("macro", previewMat);
                }


                //获取缩略图
                var thumbnailResult = reader.Thumbnail();
                if (thumbnailResult.Item1 == 0)
                {
                var thumbnailData = thumbnailResult.Item2;
                var thumbnailWidth = thumbnailResult.Item3;
                var thumbnailHeight = thumbnailResult.Item4;
                var thumbnailMat = new Mat((int)thumbnailHeight, (int)thumbnailWidth, MatType.CV_8UC3);
                Marshal.Copy(thumbnailData, 0, thumbnailMat.Data, thumbnailData.Length);
                Cv2.CvtColor(thumbnailMat, thumbnailMat, ColorConversionCodes.BGR2RGB);
                // SMReader's Thumbnail image is stored under the key "preview".
                extraImages.Add("preview", thumbnailMat);
                }
                reader.Close();
            }

            return extraImages;
        }

        /// <summary>
        /// Splits the description on CRLF and returns true if any line has the form "WxH -&gt;
        /// 1024xN", for example "4096x3072 -&gt; 1024x768".
        /// </summary>
        public static bool IsThumbnailIFD(string imageDescription)
        {
            var strList = imageDescription.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            Regex regex = new Regex(@"\d+x\d+\s*->\s*1024x\d+");

            foreach (string line in strList)
            {
                if (regex.IsMatch(line))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// byLayer is passed as true; a null Mat gives a null tile, and anything else is
        /// JPEG-encoded and then disposed.
        /// </summary>
        public override byte[] GetTile(TileInfo tileInfo)
        {
            using var mat = GetTileMat(tileInfo, true);
            if (mat == null)
                return null;
            return mat.ImEncode(".jpg");
        }

        /// <summary>
        /// Rounds input down to the first member of its group of three (1, 4, 7, …), then adds
        /// mode-1. Input 5 with mode 2 gives (4/3)*3+1 = 4, plus 1 = 5. Integer division truncates,
        /// so inputs 0 to 3 all start at group 1. Modes other than 1 to 3 throw.
        /// </summary>
        public static int GetGroupNumber(int input, int mode)
        {
            int basicGroup = ((input - 1) / 3) * 3 + 1;
            int groupNum = mode switch
            {
                1 => basicGroup,
                2 => basicGroup + 1,
                3 => basicGroup + 2,
                _ => throw new ArgumentException("模式只能是 1、2、3")
            };
            return groupNum;
        }

        /// <summary>
        /// Returns a 2048x2048 BGR Mat that the caller owns, or null when tileInfo or the channel
        /// selection is missing.
        /// </summary>
        public override Mat GetTileMat(TileInfo tileInfo, bool byLayer = false)
        {
            if (tileInfo == null)
                return null;
            var unitsPerPixel = Schema.Resolutions[tileInfo.Index.Level].UnitsPerPixel;
            int levelTileWidth = Schema.Resolutions[tileInfo.Index.Level].TileWidth;
            int levelTileHeight = Schema.Resolutions[tileInfo.Index.Level].TileHeight;
            // 坐标从微米转换到像素
            double convertedMinX = tileInfo.Extent.MinX / MinUnitsPerPixel;
            // Dividing by level-0 mpp gives level-0 pixel coordinates. At 2.0 units per pixel and
            // mpp 0.5, tile column 1 has MinX 4096, which maps to pixel 8192 (1*2048*4). MaxY is
            // at most 0, so negating it gives the top row.
            double convertedMinY = -tileInfo.Extent.MaxY / MinUnitsPerPixel;
            // On tiles that cross the right edge, the overhang is converted to level pixels and
            // removed. With width 5000, 2.0 units per pixel and MaxX 8192, that gives 2048 -
            // 3192/2 = 452 valid columns.
            int levelSizeX = (int)Math.Round(tileInfo.Extent.MaxX > Schema.Extent.Width
                ? levelTileWidth - (tileInfo.Extent.MaxX - Schema.Extent.Width) / unitsPerPixel
                : levelTileWidth);
            // Does the same vertically, using -MinY against the extent height.
            int levelSizeY = (int)Math.Round(-tileInfo.Extent.MinY > Schema.Extent.Height
                ? levelTileHeight - (-tileInfo.Extent.MinY - Schema.Extent.Height) / unitsPerPixel
                : levelTileHeight);
            Mat result;
            lock (_tileReadLock)
            {
                if (this.Channels == null || Channels.Count == 0)
                {
                    return null;
                }
                else if (IsFusionMode == false)
                {
                    var channelName = Channels[0]; //获取单通道
                    // Color indices 0 to 2 become GetGroupNumber modes 1 to 3, and the tile level
                    // chooses the group triplet.
                    int colorIndex = QptiffSlide.ChannelColorMap[channelName] + 1; //获取该通道的color
                    int groupNum = GetGroupNumber(tileInfo.Index.Level, colorIndex);
                    // Reads levelSizeX by levelSizeY pixels starting at level-0 coordinates; the
                    // bytes are treated as 4-byte BGRA pixels.
                    var bytes = SlideImage.ReadRegion(groupNum, (long)convertedMinX, (long)convertedMinY, levelSizeX,
                        levelSizeY);
                    // Full tiles are converted directly; edge tiles are pasted into the top-left
                    // of a white canvas, so every tile comes out the same size.
                    if (levelSizeX == levelTileWidth && levelSizeY == levelTileHeight)
                    {
                        using (Mat rgbaImage = Mat.FromPixelData(levelTileHeight, levelTileWidth, MatType.CV_8UC4, bytes))
                        {
                            result = new Mat();
                            Cv2.CvtColor(rgbaImage, result, ColorConversionCodes.BGRA2BGR);
                        }
                    }
                    else
                    {
                        using (Mat rgbaImage = Mat.FromPixelData(levelSizeY, levelSizeX, MatType.CV_8UC4, bytes))
                        {
                            using (Mat rgbImageTemp = new Mat())
                            {
                                Cv2.CvtColor(rgbaImage, rgbImageTemp, ColorConversionCodes.BGRA2BGR);
                                result = new Mat(levelTileHeight, levelTileWidth, MatType.CV_8UC3,
                                    new Scalar(255, 255, 255));
                                using (Mat roi = result[new Rect(0, 0, levelSizeX, levelSizeY)])
                                {
                                    rgbImageTemp.CopyTo(roi);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Zeroed accumulators, one per output color; channels mapped to the same color
                    // are summed by Cv2.Add, which saturates at 255 for 8-bit data.
                    Mat r_continuous = Mat.Zeros(levelTileHeight, levelTileWidth, MatType.CV_8UC1);
                    Mat g_continuous = Mat.Zeros(levelTileHeight, levelTileWidth, MatType.CV_8UC1);
                    Mat b_continuous = Mat.Zeros(levelTileHeight, levelTileWidth, MatType.CV_8UC1);

                    foreach (var channelName in Channels)
                    {
                        // Index 0 goes to red and 1 to green; any other value falls into blue in
                        // the switch below.
                        var colorIndex = QptiffSlide.ChannelColorMap[channelName]; // 0 red, 1 green, and 2 blue
                        int colorEnum = colorIndex + 1; // 1 red, 2 green, and 3 blue
                        int groupNum = GetGroupNumber(tileInfo.Index.Level, colorEnum);
                        var bytes = SlideImage.ReadRegion(groupNum, (long)convertedMinX, (long)convertedMinY,
                            levelSizeX, levelSizeY);

                        Mat image;
                        if (levelSizeX == levelTileWidth && levelSizeY == levelTileHeight)
                        {
                            using (Mat rgbaImage = Mat.FromPixelData(levelTileHeight, levelTileWidth, MatType.CV_8UC4, bytes))
                            {
                                image = new Mat();
                                Cv2.CvtColor(rgbaImage, image, ColorConversionCodes.BGRA2GRAY);
                            }
                        }
                        else
                        {
                            using (Mat rgbaImage = Mat.FromPixelData(levelSizeY, levelSizeX, MatType.CV_8UC4, bytes))
                            {
                                using (Mat grayImageTemp = new Mat())
                                {
                                    Cv2.CvtColor(rgbaImage, grayImageTemp, ColorConversionCodes.BGRA2GRAY);
                                    // Padding is 0 so that it adds nothing to the accumulator.
                                    image = new Mat(levelTileHeight, levelTileWidth, MatType.CV_8UC1, new Scalar(0));
                                    using (Mat roi = image[new Rect(0, 0, levelSizeX, levelSizeY)])
                                    {
                                        grayImageTemp.CopyTo(roi);
                                    }
                                }
                            }
                        }

                        Mat channelContinuous = colorIndex switch
                        {
                            0 => r_continuous,
                            1 => g_continuous,
                            _ => b_continuous,
                        };

                        // Both branches add only the valid top-left levelSizeX by levelSizeY area.
                        if (levelSizeX == levelTileWidth && levelSizeY == levelTileHeight)
                        {
                            using (Mat channelMat =
                                   channelContinuous[new Rect(0, 0, levelSizeX, levelSizeY)])
                            {
                                Cv2.Add(channelMat, image, channelMat);
                            }
                        }
                        else
                        {
                            using (Mat channelMat =
                                   channelContinuous[new Rect(0, 0, levelSizeX, levelSizeY)])
                            using (Mat imageMat =
                                   image[new Rect(0, 0, levelSizeX, levelSizeY)])
                            {
                                Cv2.Add(channelMat, imageMat, channelMat);
                            }
                        }

                        image.Dispose();
                    }

                    result = new Mat();
                    Cv2.Merge([r_continuous, g_continuous, b_continuous], result);

                    r_continuous.Dispose();
                    g_continuous.Dispose();
                    b_continuous.Dispose();

                    // The mask is 255 everywhere except the valid area, so SetTo paints only the
                    // padding white.
                    if (levelSizeX != levelTileWidth || levelSizeY != levelTileHeight)
                    {
                        using (Mat mask =
                               new Mat(levelTileHeight, levelTileWidth, MatType.CV_8UC1, new Scalar(255)))
                        using (Mat roi = mask[new Rect(0, 0, levelSizeX, levelSizeY)])
                        {
                            roi.SetTo(new Scalar(0));
                            result.SetTo(new Scalar(255, 255, 255), mask);
                        }
                    }
                }
            }

            // Post-processing runs outside the lock, on the finished result.
            if (NeedProcessImage())
            {
                int width = result.Width;
                int height = result.Height;
                // With 2048x2048 tiles, each quadrant is 1024x1024.
                int blockWidth = width / 2;
                int blockHeight = height / 2;

                Mat topLeft = null;
                // Each task clones its own quadrant, so ProcessImage works on separate Mats in
                // parallel while result is only read.
                var topLeftTask = Task.Run(() =>
                {
                    topLeft = result.Clone(new Rect(0, 0, blockWidth, blockHeight));
                    ProcessImage(ref topLeft, tileInfo.Index.Level);
                });
                Mat topRight = null;
                var topRightTask = Task.Run(() =>
                {
                    topRight = result.Clone(new Rect(blockWidth, 0, blockWidth, blockHeight));
                    ProcessImage(ref topRight, tileInfo.Index.Level);
                });
                Mat bottomLeft = null;
                var bottomLeftTask = Task.Run(() =>
                {
                    bottomLeft = result.Clone(new Rect(0, blockHeight, blockWidth, blockHeight));
                    ProcessImage(ref bottomLeft, tileInfo.Index.Level);
                });
                Mat bottomRight = null;
                var bottomRightTask = Task.Run(() =>
                {
                    bottomRight = result.Clone(new Rect(blockWidth, blockHeight, blockWidth, blockHeight));
                    ProcessImage(ref bottomRight, tileInfo.Index.Level);
                });
                // Every quadrant has to finish before concatenation; an exception from
                // ProcessImage surfaces here as an AggregateException.
                Task.WaitAll(topLeftTask, topRightTask, bottomLeftTask, bottomRightTask);

                Mat top = new Mat();
                Cv2.HConcat([topLeft, topRight], top);
                Mat bottom = new Mat();
                Cv2.HConcat([bottomLeft, bottomRight], bottom);
                Mat merged = new Mat();
                // Rebuilds the tile in the same quadrant layout it was split from.
                Cv2.VConcat([top, bottom], merged);

                result.Dispose();
                result = merged.Clone();
                merged.Dispose();
                top.Dispose();
                bottom.Dispose();
                topLeft.Dispose();
                topRight.Dispose();
                bottomLeft.Dispose();
                bottomRight.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Level is fixed at 1, so GetGroupNumber returns the mode itself and the read uses groups
        /// 1 to 3. x, y, w and h are level-0 pixels, and there is no edge padding.
        /// </summary>
        public Mat ReadRegion(long x, long y, long w, long h)
        {
            int level = 1;
            lock (_tileReadLock)
            {
                if (this.Channels == null || Channels.Count == 0)
                {
                    return null;
                }
                else if (IsFusionMode == false)
                {
                    var channelName = Channels[0]; //获取单通道
                    int colorIndex = QptiffSlide.ChannelColorMap[channelName] + 1; //获取该通道的color
                    int groupNum = GetGroupNumber(level, colorIndex);
                    var bytes = SlideImage.ReadRegion(groupNum, x, y, w, h);
                    Mat result;
                    // w and h are cast to int, and the byte buffer has to hold w*h*4 bytes.
                    using (Mat rgbaImage = Mat.FromPixelData((int)h, (int)w, MatType.CV_8UC4, bytes))
                    {
                        result = new Mat();
                        Cv2.CvtColor(rgbaImage, result, ColorConversionCodes.BGRA2BGR);
                    }

                    return result;
                }
                else
                {
                    Mat r_continuous = Mat.Zeros((int)h, (int)w, MatType.CV_8UC1);
                    Mat g_continuous = Mat.Zeros((int)h, (int)w, MatType.CV_8UC1);
                    Mat b_continuous = Mat.Zeros((int)h, (int)w, MatType.CV_8UC1);

                    foreach (var channelName in Channels)
                    {
                        var colorIndex = QptiffSlide.ChannelColorMap[channelName]; // 0 red, 1 green, and 2 blue
                        int colorEnum = colorIndex + 1; // 1 red, 2 green, and 3 blue
                        int groupNum = GetGroupNumber(level, colorEnum);
                        var bytes = SlideImage.ReadRegion(groupNum, x, y, w, h);

                        using (Mat rgbaImage = Mat.FromPixelData((int)h, (int)w, MatType.CV_8UC4, bytes))
                        {
                            Mat grayImage = new Mat();
                            Cv2.CvtColor(rgbaImage, grayImage, ColorConversionCodes.BGRA2GRAY);
                            Mat channelContinuous = colorIndex switch
                            {
                                0 => r_continuous,
                                1 => g_continuous,
                                _ => b_continuous,
                            };
                            // Accumulates in place with 8-bit saturation, as in GetTileMat.
                            Cv2.Add(channelContinuous, grayImage, channelContinuous);
                            grayImage.Dispose();
                        }
                    }

                    Mat result = new Mat();
                    Cv2.Merge([r_continuous, g_continuous, b_continuous], result);

                    r_continuous.Dispose();
                    g_continuous.Dispose();
                    b_continuous.Dispose();

                    return result;
                }
            }
        }

        public bool IsFusionMode { get; set; } = false;

        /// <summary>
        /// Stays null until it is set; while it is null or empty, tile and region reads return
        /// null.
        /// </summary>
        public List<string> Channels { get; set; }

        /// <summary>
        /// Sets both values under the tile lock so a read in progress sees a consistent pair; null
        /// channels become an empty list, and the input is copied with ToList.
        /// </summary>
        public void SetChannelState(bool isFusionMode, IEnumerable<string> channels)
        {
            lock (_tileReadLock)
            {
                IsFusionMode = isFusionMode;
                Channels = channels?.ToList() ?? new();
            }
        }

        private bool disposedValue;

        /// <summary>
        /// disposedValue stops the handles from being disposed twice, and the base Dispose runs on
        /// every call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    this.SlideImage.Dispose();
                    this.QptiffSlide.Dispose();
                }

                disposedValue = true;
            }
            base.Dispose(disposing);
        }
    }
}
