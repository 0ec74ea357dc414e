using BitMiracle.LibTiff.Classic;
using OpenCvSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace OpenSlideSharp.BruTile.QptiffSlide
{
    /// <summary>
    /// QPTIFF whole slide image reader.
    /// 
    /// QPTIFF is a multi-page TIFF format used for multiplex immunofluorescence imaging.
    /// Each page (IFD) contains one fluorescence channel image.
    /// IFD 0 is typically the brightfield RGB layer without channel information.
    /// 
    /// Channel information is stored in the ImageDescription tag of each IFD.
    /// </summary>
    public class QptiffSlide : IDisposable
    {
        #region Private Fields

        private bool _disposed = false;

        // File info
        public string Filename { get; }
        public long Width { get; private set; }
        public long Height { get; private set; }
        public int LevelCount { get; private set; }
        public int ChannelCount { get; private set; }

        // Channel properties
        public int? T { get; set; }
        public int? Z { get; set; }
        public int? S { get; set; }

        // Tiff pool for parallel access
        private readonly ConcurrentBag<Tiff> _tiffPool = new();

        // Channel info
        private readonly List<string> _channelNames = new();
        public readonly List<string> ChannelColors = new(); // Hex colors like "#FF0000"
        /// <summary>
        /// Keys are upper-cased names. When a name repeats, the later channel's index and colour
        /// win.
        /// </summary>
        public readonly Dictionary<string, int> ChannelColorMap = new();
        public readonly Dictionary<string, string> ChannelColorByName = new();

        // Level info - maps level index to actual image size and whether it's a channel layer
        private record LevelInfo(int IfdIndex, int Width, int Height);
        /// <summary>
        /// Pages in IFD order, holding channel pages and brightfield pages but never auxiliary
        /// ones. Read, GetTile and the fluorescence methods all use an index into this list as the
        /// level.
        /// </summary>
        private readonly List<LevelInfo> _levels = new();
        /// <summary>
        /// IFD index → channel index, for pages that carry a channel.
        /// </summary>
        private readonly Dictionary<int, int> _ifdToChannel = new();

        // Block size for reading
        public long BlockSize { get; private set; } = 256;

        // Microns per pixel
        public double Mpp { get; private set; } = 0.242042;

        #endregion

        #region Constructor

        public QptiffSlide(string filename)
        {
            Filename = System.IO.Path.GetFullPath(filename);

            // Open initial tiff to read headers
            var tiff = Tiff.Open(Filename, "r");
            // Tiff.Open returns null on failure instead of throwing.
            if (tiff == null)
                throw new System.IO.IOException($"Failed to open QPTIFF file: {Filename}");

            try
            {
                // We'll read all IFD headers first
                int currentIfd = 0;
                int channelIdx = 0;
                bool first = true;

                // Read main image info from IFD 0
                do
                {
                    // Every page is measured, but only the first page sets Width, Height and
                    // BlockSize.
                    int width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                    int height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                    var descField = tiff.GetField(TiffTag.IMAGEDESCRIPTION);
                    string? imageDesc = descField != null && descField.Length > 0 ? descField[0].ToString() : null;

                    if (first)
                    {
                        Width = width;
                        Height = height;
                        first = false;

                        // Get block size
                        var tileField = tiff.GetField(TiffTag.TILEWIDTH);
                        // A stripped first page has no TILEWIDTH, so BlockSize keeps 256.
                        if (tileField != null && tileField.Length > 0)
                            BlockSize = tileField[0].ToInt();
                    }

                    // Check if this is a channel layer
                    if (IsChannelLayer(imageDesc))
                    {
                        // The description is non-empty here, so exactly one name and one colour
                        // are appended, keeping _channelNames[channelIdx] aligned with this page.
                        ParseChannelFromDescription(imageDesc, channelIdx);
                        _ifdToChannel[currentIfd] = channelIdx;
                        _levels.Add(new LevelInfo(currentIfd, width, height));
                        channelIdx++;
                    }
                    else if (!IsAuxiliaryImage(imageDesc))
                    {
                        // This may be the brightfield/overview layer
                        _levels.Add(new LevelInfo(currentIfd, width, height));
                    }

                    // Counts every page, including skipped auxiliary ones, so that it matches the
                    // IFD index used by SetDirectory.
                    currentIfd++;
                } while (tiff.ReadDirectory());

                // If no channel info found, create defaults
                if (_channelNames.Count == 0 && _levels.Count > 0)
                {
                    // With no channel descriptions at all, every kept page becomes its own
                    // channel, named Channel_i and coloured white.
                    for (int i = 0; i < _levels.Count; i++)
                    {
                        _channelNames.Add($"Channel_{i}");
                        ChannelColors.Add("#FFFFFF");
                        _ifdToChannel[_levels[i].IfdIndex] = i;
                    }
                    channelIdx = _levels.Count;
                }

                // channelIdx is used only when there are no names; that happens only when no pages
                // were kept, giving 0.
                ChannelCount = _channelNames.Count > 0 ? _channelNames.Count : channelIdx;

                // Build color map
                for (int i = 0; i < _channelNames.Count; i++)
                {
                    // Upper-cased keys make name lookup in ResolveChannel case-insensitive.
                    ChannelColorMap[_channelNames[i].ToUpperInvariant()] = i;
                    ChannelColorByName[_channelNames[i].ToUpperInvariant()] = ChannelColors[i];
                }

                LevelCount = _levels.Count;

                // Initialize T, Z, S
                T = null;
                Z = null;
                S = null;

                // The header handle becomes the first pooled handle. Nulling it stops the catch
                // from closing a handle the pool now owns.
                _tiffPool.Add(tiff);
                tiff = null; // The pool owns the handle now
            }
            catch (Exception)
            {
                tiff?.Close();
                throw;
            }
        }

        #endregion

        #region Tiff Pool Management

        /// <summary>
        /// Rent a Tiff handle from the pool for thread-safe concurrent access during parallel reads.
        /// </summary>
        private Tiff RentTiff()
        {
            // ConcurrentBag allows concurrent take and add. When it is empty a new handle is
            // opened, so the pool grows to the peak number of concurrent reads.
            if (_tiffPool.TryTake(out var tiff))
                return tiff;

            // No available handle, open a new one
            tiff = Tiff.Open(Filename, "r");
            if (tiff == null)
                throw new System.IO.IOException($"Failed to open QPTIFF file: {Filename}");
            return tiff;
        }

        /// <summary>
        /// Return a Tiff handle to the pool after use.
        /// </summary>
        private void ReturnTiff(Tiff tiff)
        {
            // After Dispose has drained the pool, a handle returned by a read that was still
            // running is closed instead of pooled.
            if (_disposed || tiff == null)
            {
                tiff?.Close();
                return;
            }
            _tiffPool.Add(tiff);
        }

        #endregion

        #region Channel and Color Detection

        /// <summary>
        /// Check if an IFD is a channel/fluorescence layer
        /// </summary>
        private static bool IsChannelLayer(string? imageDesc)
        {
            if (string.IsNullOrEmpty(imageDesc))
                return false;

            // These are case-insensitive substring checks. The constructor tests this before
            // IsAuxiliaryImage, so a description matching both lists counts as a channel.
            return imageDesc.Contains("Responsivity", StringComparison.OrdinalIgnoreCase) ||
                   imageDesc.Contains("<Channel", StringComparison.OrdinalIgnoreCase) ||
                   imageDesc.Contains("channel=", StringComparison.OrdinalIgnoreCase) ||
                   imageDesc.Contains("fluor", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Check if IFD is an auxiliary image (macro, label, etc.)
        /// </summary>
        private static bool IsAuxiliaryImage(string? imageDesc)
        {
            if (string.IsNullOrEmpty(imageDesc))
                return false;

            // A page whose description contains any of these words is left out of the levels.
            return imageDesc.Contains("macro", StringComparison.OrdinalIgnoreCase) ||
                   imageDesc.Contains("label", StringComparison.OrdinalIgnoreCase) ||
                   imageDesc.Contains("thumbnail", StringComparison.OrdinalIgnoreCase) ||
                   imageDesc.Contains("overview", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parse channel name and color from the XML metadata
        /// </summary>
        private void ParseChannelFromDescription(string imageDesc, int defaultIndex)
        {
            if (string.IsNullOrEmpty(imageDesc))
                return;

            // These defaults are kept when nothing below matches.
            string channelName = $"Channel_{defaultIndex}";
            string color = "#FFFFFF";

            try
            {
                // Try parsing as XML
                var doc = XDocument.Parse(imageDesc);
                var rootEl = doc.Root;

                // Look for Name element
                var nameEl = rootEl?.Elements()
                    .FirstOrDefault(e => e.Name.LocalName.Equals("Name", StringComparison.OrdinalIgnoreCase));
                // Only direct children of the root are searched for Name, Color and MPP.
                if (nameEl != null && !string.IsNullOrEmpty(nameEl.Value))
                    channelName = nameEl.Value.Trim();

                // Look for Color element (RGB format "R, G, B")
                var colorEl = rootEl?.Elements()
                    .FirstOrDefault(e => e.Name.LocalName.Equals("Color", StringComparison.OrdinalIgnoreCase));
                if (colorEl != null && !string.IsNullOrEmpty(colorEl.Value))
                    color = NormalizeRgbColor(colorEl.Value.Trim());

                // Also check IFD 0 for MPP value
                if (defaultIndex == 0)
                {
                    // Only the first channel's description supplies MPP. A non-positive or
                    // unparsable value keeps the current Mpp.
                    var mppEl = rootEl?.Elements()
                        .FirstOrDefault(e => e.Name.LocalName.Equals("MPP", StringComparison.OrdinalIgnoreCase));
                    if (mppEl != null && double.TryParse(mppEl.Value.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double mpp) && mpp > 0)
                        Mpp = mpp;
                }

                // Also try Channel elements with attributes
                var channelEl = doc.Descendants()
                    .FirstOrDefault(e => e.Name.LocalName.Equals("Channel", StringComparison.OrdinalIgnoreCase));
                // Attributes on the first Channel element anywhere in the document override the
                // Name and Color children read above.
                if (channelEl != null)
                {
                    // Only the exact casings "Name"/"name" and "Color"/"color" are matched.
                    var nameAttr = channelEl.Attribute("Name") ?? channelEl.Attribute("name");
                    if (nameAttr != null && !string.IsNullOrEmpty(nameAttr.Value))
                        channelName = nameAttr.Value;

                    var colorAttr = channelEl.Attribute("Color") ?? channelEl.Attribute("color");
                    if (colorAttr != null && !string.IsNullOrEmpty(colorAttr.Value))
                        color = NormalizeColor(colorAttr.Value);
                }
            }
            catch (System.Xml.XmlException)
            {
                // If XML parse fails, try regex-based extraction
                var nameMatch = Regex.Match(imageDesc, @"<Name>\s*([^<]+)\s*</Name>", RegexOptions.IgnoreCase);
                // This fallback runs only when the description is not well-formed XML. Later
                // matches override earlier ones, so name="..." wins over <Name>.
                if (nameMatch.Success)
                    channelName = nameMatch.Groups[1].Value.Trim();

                var colorMatch = Regex.Match(imageDesc, @"<Color>\s*([^<]+)\s*</Color>", RegexOptions.IgnoreCase);
                if (colorMatch.Success)
                    color = NormalizeRgbColor(colorMatch.Groups[1].Value.Trim());

                var tagNameMatch = Regex.Match(imageDesc, @"name\s*=\s*""([^""]+)""", RegexOptions.IgnoreCase);
                if (tagNameMatch.Success)
                    channelName = tagNameMatch.Groups[1].Value;

                var tagColorMatch = Regex.Match(imageDesc, @"color\s*=\s*""([^""]+)""", RegexOptions.IgnoreCase);
                if (tagColorMatch.Success)
                    color = NormalizeColor(tagColorMatch.Groups[1].Value);
            }

            // Exactly one name and one colour are appended per call, so index i is the same
            // channel in both lists.
            _channelNames.Add(channelName);
            ChannelColors.Add(color);
        }

        /// <summary>
        /// Convert RGB color string (e.g., "255, 0, 0") to hex format
        /// </summary>
        private static string NormalizeRgbColor(string rgbColor)
        {
            if (string.IsNullOrEmpty(rgbColor))
                return "#FFFFFF";

            var parts = rgbColor.Split(',');
            // Example: "255, 128, 0" gives "#FF8000".
            if (parts.Length == 3)
            {
                if (int.TryParse(parts[0].Trim(), out int r) &&
                    int.TryParse(parts[1].Trim(), out int g) &&
                    int.TryParse(parts[2].Trim(), out int b))
                {
                    return $"#{r:X2}{g:X2}{b:X2}";
                }
            }

            // Anything that is not three integers goes through NormalizeColor.
            return NormalizeColor(rgbColor);
        }

        /// <summary>
        /// Normalize color string to hex format. Handles decimal and 0xRRGGBB formats.
        /// </summary>
        private static string NormalizeColor(string color)
        {
            if (string.IsNullOrEmpty(color))
                return "#FFFFFF";

            color = color.Trim();

            if (color.StartsWith("#"))
            {
                // Short forms such as "#FFF" become white.
                if (color.Length < 7)
                    return "#FFFFFF";
                return color.ToUpperInvariant();
            }

            // Decimal is tried first. Example: "16711680" gives "#FF0000". A digits-only string
            // such as "112233" is read as decimal, giving "#01B669".
            if (int.TryParse(color, out int colorInt))
            {
                return $"#{colorInt:X6}";
            }

            if (color.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(color.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out int hexInt))
            {
                return $"#{hexInt:X6}";
            }

            // Other text gets a '#' prefix with no check, e.g. "ff00aa" gives "#FF00AA".
            return "#" + color.ToUpperInvariant();
        }

        /// <summary>
        /// Convert hex color to RGB tuple
        /// </summary>
        private static (int R, int G, int B) HexToRgb(string hexColor)
        {
            hexColor = hexColor.TrimStart('#');
            // The first six characters are read as RR GG BB, and anything shorter gives white.
            // Non-hex characters make Convert.ToInt32 throw.
            if (hexColor.Length >= 6)
            {
                return (
                    Convert.ToInt32(hexColor.Substring(0, 2), 16),
                    Convert.ToInt32(hexColor.Substring(2, 2), 16),
                    Convert.ToInt32(hexColor.Substring(4, 2), 16)
                );
            }
            return (255, 255, 255);
        }

        #endregion

        #region Channel Blending

        /// <summary>
        /// Blend multiple fluorescence channel images together with their respective colors.
        /// 
        /// Each channel image is converted to grayscale, then colorized using its assigned color,
        /// and all channels are summed together to produce the final RGB image.
        /// </summary>
        private Mat BlendChannels(Mat[] channelImages, int[] channelIndices)
        {
            // Empty input gives a 1×1 black image.
            if (channelImages == null || channelImages.Length == 0)
                return new Mat(1, 1, MatType.CV_8UC3, new Scalar(0, 0, 0));

            // The output size comes from the first image. Merge and Add require every channel
            // image to have this size.
            int height = channelImages[0].Height;
            int width = channelImages[0].Width;

            // Use float for accumulation to avoid overflow
            using var result = new Mat(height, width, MatType.CV_32FC3, new Scalar(0, 0, 0));

            // Used Mats are disposed
            for (int i = 0; i < channelImages.Length; i++)
            {
                // Without an index for position i, i itself is used as the channel index.
                int chIdx = channelIndices != null && i < channelIndices.Length ? channelIndices[i] : i;

                // Get the color for this channel
                int r, g, b;
                // A channel index beyond the known colours is tinted white.
                if (chIdx < ChannelColors.Count)
                {
                    (r, g, b) = HexToRgb(ChannelColors[chIdx]);
                }
                else
                {
                    r = g = b = 255; // Default to white
                }

                // Convert channel image to grayscale if needed
                using var channelImg = channelImages[i];

                // The `using` above disposes each input Mat at the end of its iteration, so the
                // images in channelImages are consumed here.
                using var gray = new Mat();
                if (channelImg.Channels() > 1)
                {
                    Cv2.CvtColor(channelImg, gray, ColorConversionCodes.BGR2GRAY);
                }
                else
                {
                    channelImg.CopyTo(gray);
                }

                // Convert to float and normalize to 0-1
                using var grayFloat = new Mat();
                // The 1/255 scale maps 0..255 to 0..1, so a full-intensity pixel times the colour
                // gives the colour itself, e.g. 1.0 × (255, 0, 0).
                gray.ConvertTo(grayFloat, MatType.CV_32F, 1.0 / 255.0);

                // Tint by multiplying with color channels (BGR order in OpenCV)
                using var tintedB = grayFloat * b;
                using var tintedG = grayFloat * g;
                using var tintedR = grayFloat * r;

                // Merge to BGR
                using var tintedBgr = new Mat();
                // The order is B, G, R to match OpenCV's BGR layout.
                var mats = new[] { (Mat)tintedB, (Mat)tintedG, (Mat)tintedR };
                Cv2.Merge(mats, tintedBgr);
                foreach (var mat in mats)
                    mat.Dispose();

                // Add to result
                Cv2.Add(result, tintedBgr, result);
            }

            // Convert back to 8-bit
            var output = new Mat();
            // ConvertTo saturates, so a sum of 300 becomes 255.
            result.ConvertTo(output, MatType.CV_8UC3);
            return output;
        }

        #endregion

        #region Channel Resolution

        /// <summary>
        /// Resolve the C parameter (channel specification) to concrete channel indices.
        /// C can be: null (all channels), scalar or string channel identifier, or array (not yet supported).
        /// </summary>
        private List<int> ResolveChannel(object? C)
        {
            // null means all channels. With no names it means channel 0 alone.
            if (C is null)
                return Enumerable.Range(0, Math.Max(1, _channelNames.Count)).ToList();

            if (C is int channelIdx)
            {
                // Indices are clamped. Example: -3 gives 0, and 99 with 5 channels gives 4.
                int ch = Math.Max(0, Math.Min(channelIdx, Math.Max(0, _channelNames.Count - 1)));
                return new List<int> { ch };
            }

            // The name is matched case-insensitively through the upper-cased keys.
            if (C is string cStr && ChannelColorMap.TryGetValue(cStr.ToUpperInvariant(), out int idx))
                return new List<int> { idx };

            // Unknown names and any other type fall back to channel 0.
            return new List<int> { 0 };
        }

        #endregion

        #region Reading

        /// <summary>
        /// The page (IFD) holding a channel, or null when no page holds it.
        /// </summary>
        private LevelInfo? ChannelPage(int channel) =>
            _levels.FirstOrDefault(l => _ifdToChannel.TryGetValue(l.IfdIndex, out int c) && c == channel);

        /// <summary>
        /// Read a channel's page at the size of a level.
        /// </summary>
        private Mat ReadChannelAtLevel(int channel, LevelInfo levelInfo)
        {
            // A channel with no page of its own reads the level's page instead.
            var page = ChannelPage(channel) ?? levelInfo;
            var image = ReadRegionFromIFD(page.IfdIndex, 0, 0, page.Width, page.Height);
            // The whole page is read and then resized to the level's size with area interpolation.
            if (page.Width != levelInfo.Width || page.Height != levelInfo.Height)
                Cv2.Resize(image, image, new Size(levelInfo.Width, levelInfo.Height), 0, 0, InterpolationFlags.Area);
            return image;
        }

        /// <summary>
        /// Read a region from an IFD page.
        /// </summary>
        private Mat ReadRegionFromIFD(int ifdIndex, int x, int y, int w, int h)
        {
            // The handle is rented per call, so SetDirectory here is never seen by another
            // thread's read.
            var tiff = RentTiff();
            try
            {
                // The short cast limits the page index to 32767.
                tiff.SetDirectory((short)ifdIndex);

                var widthField = tiff.GetField(TiffTag.IMAGEWIDTH);
                var heightField = tiff.GetField(TiffTag.IMAGELENGTH);
                // Failure paths here return a black h×w BGR Mat instead of null or throwing, so
                // callers always get a Mat.
                if (widthField == null || widthField.Length == 0 || heightField == null || heightField.Length == 0)
                    return new Mat(h, w, MatType.CV_8UC3, new Scalar(0, 0, 0));

                int imgWidth = widthField[0].ToInt();
                int imgHeight = heightField[0].ToInt();

                // Get channel count
                int samplesPerPixel = 1;
                // When the tags are absent, the defaults are 1 sample of 8 bits.
                var sppField = tiff.GetField(TiffTag.SAMPLESPERPIXEL);
                if (sppField != null && sppField.Length > 0)
                    samplesPerPixel = sppField[0].ToInt();

                int bitsPerSample = 8;
                var bpsField = tiff.GetField(TiffTag.BITSPERSAMPLE);
                if (bpsField != null && bpsField.Length > 0)
                    bitsPerSample = bpsField[0].ToInt();

                // Check if tiled or stripped
                if (tiff.IsTiled())
                {
                    return ReadRegionTiled(tiff, x, y, w, h, imgWidth, imgHeight, samplesPerPixel, bitsPerSample);
                }
                else
                {
                    return ReadRegionStripped(tiff, x, y, w, h, imgWidth, imgHeight, samplesPerPixel, bitsPerSample);
                }
            }
            catch (Exception)
            {
                return new Mat(h, w, MatType.CV_8UC3, new Scalar(0, 0, 0));
            }
            finally
            {
                // Runs on every exit, including early returns and caught errors, so the pool gets
                // the handle back.
                ReturnTiff(tiff);
            }
        }

        /// <summary>
        /// Read region from a tiled TIFF
        /// </summary>
        private Mat ReadRegionTiled(Tiff tiff, int x, int y, int w, int h, int imgWidth, int imgHeight,
            int samplesPerPixel, int bitsPerSample)
        {
            try
            {
                // Get tile dimensions
                var tileWidthField = tiff.GetField(TiffTag.TILEWIDTH);
                var tileHeightField = tiff.GetField(TiffTag.TILELENGTH);
                if (tileWidthField == null || tileWidthField.Length == 0 || tileHeightField == null || tileHeightField.Length == 0)
                    return new Mat(h, w, MatType.CV_8UC3, new Scalar(0, 0, 0));

                int tileWidth = tileWidthField[0].ToInt();
                int tileHeight = tileHeightField[0].ToInt();

                // Calculate tile buffer size
                int tileSize = tiff.TileSize();
                // One buffer of TileSize bytes is reused for every tile.
                byte[] tileBuffer = new byte[tileSize];

                // Create output mat
                using var output = new Mat(h, w, MatType.CV_8UC3, new Scalar(0, 0, 0));

                // Calculate tile range needed
                int tileStartX = x / tileWidth;
                int tileStartY = y / tileHeight;
                // The tile range is inclusive. Example: x=500, w=100 with 256-pixel tiles gives
                // tiles 500/256 = 1 through 599/256 = 2.
                int tileEndX = (x + w - 1) / tileWidth;
                int tileEndY = (y + h - 1) / tileHeight;

                for (int ty = tileStartY; ty <= tileEndY; ty++)
                {
                    for (int tx = tileStartX; tx <= tileEndX; tx++)
                    {
                        int tileX = tx * tileWidth;
                        int tileY = ty * tileHeight;

                        int bytesRead;
                        try
                        {
                            // ReadTile takes the pixel coordinates of a point inside the tile, not
                            // tile indices.
                            bytesRead = tiff.ReadTile(tileBuffer, 0, tileX, tileY, 0, 0);
                        }
                        catch (Exception)
                        {
                            continue;
                        }

                        // An unreadable tile is skipped, leaving its area black.
                        if (bytesRead < 0)
                            continue;

                        // Decode tile data
                        using var tileMat = DecodeTileBuffer(tileBuffer, tileSize, tileWidth, tileHeight,
                            samplesPerPixel, bitsPerSample);
                        if (tileMat == null || tileMat.Empty())
                            continue;

                        // Calculate what portion of the tile to copy
                        int srcX = Math.Max(0, x - tileX);
                        int srcY = Math.Max(0, y - tileY);
                        // Example: x=500, w=100, tile 256. Tile 1 (tileX 256) gives srcX 244, srcW
                        // 12, destX 0. Tile 2 (tileX 512) gives srcX 0, srcW 88, destX 12.
                        int srcW = Math.Min(tileWidth - srcX, w - Math.Max(0, tileX - x));
                        int srcH = Math.Min(tileHeight - srcY, h - Math.Max(0, tileY - y));

                        int destX = Math.Max(0, tileX - x);
                        int destY = Math.Max(0, tileY - y);

                        if (srcW <= 0 || srcH <= 0)
                            continue;

                        // Copy the relevant portion
                        using var srcRect = new Mat(tileMat, new Rect(srcX, srcY, srcW, srcH));
                        // Mat views share data with their parent, so CopyTo writes straight into
                        // output.
                        using var dstRect = new Mat(output, new Rect(destX, destY, srcW, srcH));
                        srcRect.CopyTo(dstRect);
                    }
                }

                // output is disposed by its `using` on return, so a copy is returned.
                return output.Clone();
            }
            catch (Exception)
            {
                return new Mat(h, w, MatType.CV_8UC3, new Scalar(0, 0, 0));
            }
        }

        /// <summary>
        /// Read region from a stripped TIFF
        /// </summary>
        private Mat ReadRegionStripped(Tiff tiff, int x, int y, int w, int h, int imgWidth, int imgHeight,
            int samplesPerPixel, int bitsPerSample)
        {
            try
            {
                int stripSize = tiff.StripSize();

                // Get rows per strip
                var rpsField = tiff.GetField(TiffTag.ROWSPERSTRIP);
                int rowsPerStrip = rpsField != null && rpsField.Length > 0 ? rpsField[0].ToInt() : imgHeight;
                // A missing or non-positive RowsPerStrip means the whole image is one strip.
                if (rowsPerStrip <= 0) rowsPerStrip = imgHeight;

                using var output = new Mat(h, w, MatType.CV_8UC3, new Scalar(0, 0, 0));
                byte[] stripBuffer = new byte[stripSize];

                // Calculate strips needed
                int startStrip = y / rowsPerStrip;
                // The strip range is inclusive. Example: y=100, h=50 with 64 rows per strip gives
                // strips 1 and 2.
                int endStrip = (y + h - 1) / rowsPerStrip;

                for (int stripIdx = startStrip; stripIdx <= endStrip; stripIdx++)
                {
                    int stripBytes;
                    try
                    {
                        // Strips are read by index and decoded by LibTiff. A negative result means
                        // failure.
                        stripBytes = tiff.ReadEncodedStrip(stripIdx, stripBuffer, 0, stripSize);
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    if (stripBytes < 0)
                        continue;

                    int stripTop = stripIdx * rowsPerStrip;
                    // The last strip may be shorter. Example: imgHeight 1000 with 64 rows per
                    // strip makes strip 15 run from row 960 with 40 rows.
                    int stripHeight = Math.Min(stripTop + rowsPerStrip, imgHeight) - stripTop;

                    // Calculate what portion of strip to copy
                    int srcY = Math.Max(0, y - stripTop);
                    int destY = Math.Max(0, stripTop - y);
                    int srcH = Math.Min(stripHeight - srcY, h - destY);
                    // Width is cut at the image's right edge. The x offset is applied when
                    // cropping from the full-width strip.
                    int srcW = Math.Min(w, imgWidth - x);

                    if (srcW <= 0 || srcH <= 0)
                        continue;

                    // Decode strip
                    using var stripMat = DecodeStripBuffer(stripBuffer, stripBytes, imgWidth, stripHeight,
                        samplesPerPixel, bitsPerSample);
                    if (stripMat == null || stripMat.Empty())
                        continue;

                    // Copy the relevant portion
                    using var srcRect = new Mat(stripMat, new Rect(x, srcY, srcW, srcH));
                    using var dstRect = new Mat(output, new Rect(0, destY, srcW, srcH));
                    srcRect.CopyTo(dstRect);
                }

                // output is disposed by its `using` on return, so a copy is returned.
                return output.Clone();
            }
            catch (Exception)
            {
                return new Mat(h, w, MatType.CV_8UC3, new Scalar(0, 0, 0));
            }
        }

        #endregion

        #region Buffer Decoding

        /// <summary>
        /// Decode raw tile buffer into Mat.
        /// Tries to decode as raw pixel data first, then as a compressed image.
        /// </summary>
        private Mat DecodeTileBuffer(byte[] buffer, int tileSize, int tileWidth, int tileHeight,
            int samplesPerPixel, int bitsPerSample)
        {
            if (buffer == null || buffer.Length == 0)
                return null;

            // Try to decode raw pixel data based on known parameters
            var rawResult = DecodeAsRawPixels(buffer, tileWidth, tileHeight, samplesPerPixel, bitsPerSample);
            // Raw interpretation comes first, and ImDecode is tried only when it yields nothing.
            if (rawResult != null && !rawResult.Empty())
                return rawResult;

            // As a fallback, try decoding as a compressed image (JPEG/PNG)
            return DecodeAsCompressedImage(buffer, tileSize);
        }

        /// <summary>
        /// Decode strip buffer into Mat
        /// </summary>
        private Mat DecodeStripBuffer(byte[] buffer, int actualBytes, int width, int height,
            int samplesPerPixel, int bitsPerSample)
        {
            // actualBytes is the decoded strip length, and a non-positive value means nothing was
            // read.
            if (buffer == null || buffer.Length == 0 || actualBytes <= 0)
                return null;

            var rawResult = DecodeAsRawPixels(buffer, width, height, samplesPerPixel, bitsPerSample);
            if (rawResult != null && !rawResult.Empty())
                return rawResult;

            return DecodeAsCompressedImage(buffer, actualBytes);
        }

        /// <summary>
        /// Decode buffer as compressed image (JPEG, PNG, etc.)
        /// </summary>
        private static Mat DecodeAsCompressedImage(byte[] buffer, int length)
        {
            // Never copies past the end of the buffer.
            int safeLength = Math.Min(length, buffer.Length);
            if (safeLength <= 0)
                return null;

            using var bufMat = new Mat(1, safeLength, MatType.CV_8UC1);
            Marshal.Copy(buffer, 0, bufMat.Data, safeLength);

            // Unchanged keeps the channel count stored in the encoded data.
            var result = Cv2.ImDecode(bufMat, ImreadModes.Unchanged);
            if (result != null && !result.Empty())
            {
                // Convert to BGR if needed
                if (result.Channels() == 1)
                    Cv2.CvtColor(result, result, ColorConversionCodes.GRAY2BGR);
                else if (result.Channels() == 3)
                    Cv2.CvtColor(result, result, ColorConversionCodes.BGR2RGB);
                return result;
            }
            return null;
        }

        /// <summary>
        /// Decode raw pixel data based on sample format
        /// </summary>
        private static Mat DecodeAsRawPixels(byte[] buffer, int width, int height,
            int samplesPerPixel, int bitsPerSample)
        {
            // Only 8-bit samples are interpreted. Other depths return null, so the caller tries
            // compressed decoding.
            if (bitsPerSample != 8)
                return null;

            MatType type;
            switch (samplesPerPixel)
            {
                case 1: type = MatType.CV_8UC1; break;
                case 3: type = MatType.CV_8UC3; break;
                case 4: type = MatType.CV_8UC4; break;
                default: type = MatType.CV_8UC(samplesPerPixel); break;
            }

            // Example: a 256 × 256 tile with 3 samples needs 196608 bytes, and a shorter buffer
            // returns null.
            int expectedSize = width * height * samplesPerPixel;
            if (buffer.Length < expectedSize)
                return null;

            var result = new Mat(height, width, type);
            Marshal.Copy(buffer, 0, result.Data, Math.Min(buffer.Length, width * height * samplesPerPixel));

            // 1, 3 and 4 samples end as 3 channels. Any other sample count keeps its own channel
            // count.
            if (samplesPerPixel == 1)
            {
                Cv2.CvtColor(result, result, ColorConversionCodes.GRAY2RGB);
            }
            else if (samplesPerPixel == 3)
            {
                Cv2.CvtColor(result, result, ColorConversionCodes.BGR2RGB);
            }
            else if (samplesPerPixel == 4)
            {
                Cv2.CvtColor(result, result, ColorConversionCodes.BGRA2RGB);
            }

            return result;
        }

        #endregion

        #region Main API

        /// <summary>
        /// Main read method for the QPTIFF slide.
        /// 
        /// Args:
        ///     location: (x, y) tuple giving the top left pixel in the level 0 reference frame.
        ///     size: (width, height) tuple giving the region size.
        ///     scale: Resize factor to be applied.
        ///     greyscale: Convert the region to greyscale.
        ///     C: Channel specification (int index or string identifier).
        /// </summary>
        public Mat Read((long, long)? location = null, (long, long)? size = null, double scale = 1,
            bool greyscale = false, object? C = null)
        {
            // The defaults read the whole slide from the origin.
            var loc = location ?? (0, 0);
            long x = loc.Item1;
            long y = loc.Item2;
            var sz = size ?? (Width, Height);
            long w = sz.Item1;
            long h = sz.Item2;

            // Clamp to valid region
            x = Math.Max(0, Math.Min(x, Width - 1));
            y = Math.Max(0, Math.Min(y, Height - 1));
            w = Math.Min(w, Width - x);
            h = Math.Min(h, Height - y);

            if (w <= 0 || h <= 0)
                return new Mat(1, 1, MatType.CV_8UC3, new Scalar(0, 0, 0));

            // Resolve channel selection
            var channels = ResolveChannel(C);

            // Find the best level for the requested scale/zoom
            int level = 0;
            if (scale > 1)
            {
                // The level is round(log2(scale)). Example: scale 4 gives level 2, and scale 3
                // also gives 2 because log2 3 ≈ 1.58. A scale of 1 or less uses level 0.
                level = Math.Min(LevelCount - 1, Math.Max(0, (int)Math.Round(Math.Log2(scale))));
            }
            level = Math.Min(level, _levels.Count - 1);
            level = Math.Max(0, level);

            // This check comes before _levels is indexed. The clamps above leave level at 0 when
            // the list is empty.
            if (_levels.Count == 0)
                return new Mat((int)h, (int)w, MatType.CV_8UC3, new Scalar(0, 0, 0));

            var levelInfo = _levels[level];

            // Scale coordinates to the level's resolution
            double downsampleX = (double)Width / levelInfo.Width;
            int levelX = (int)(x / downsampleX);
            int levelY = (int)(y / downsampleX);
            // Each mapped dimension is at least 1 pixel.
            int levelW = Math.Max(1, (int)(w / downsampleX));
            int levelH = Math.Max(1, (int)(h / downsampleX));

            // Clamp to level bounds
            levelW = Math.Min(levelW, levelInfo.Width - levelX);
            levelH = Math.Min(levelH, levelInfo.Height - levelY);

            // Read image data and blend multiple channels if requested
            Mat? result = null;

            // Blending runs only when more than one channel is both requested and present.
            if (channels.Count > 1 && ChannelCount > 1)
            {
                // Multiple channels: read each and blend them
                var channelImages = new Mat[channels.Count];
                try
                {
                    for (int i = 0; i < channels.Count; i++)
                    {
                        int chIdx = channels[i];
                        // A channel with no page of its own reads the level's page.
                        int ifdIdx = (ChannelPage(chIdx) ?? levelInfo).IfdIndex;
                        channelImages[i] = ReadRegionFromIFD(ifdIdx, levelX, levelY, levelW, levelH);
                    }
                    // BlendChannels disposes each input image as it goes.
                    result = BlendChannels(channelImages, channels.ToArray());
                }
                catch (Exception ex)
                {
                    // The failure is traced, and the single-page read below runs instead.
                    System.Diagnostics.Trace.WriteLine(ex);
                    // If blending fails, fall through to single channel
                }
                finally
                {
                    foreach (var mat in channelImages)
                        mat?.Dispose();
                }
            }
            // If single channel or blending failed, read the requested channel
            if (result == null)
            {
                // Several channels without a blend result read the level's own page.
                int ifdIndex = channels.Count == 1
                                    ? (ChannelPage(channels[0]) ?? levelInfo).IfdIndex
                                    : levelInfo.IfdIndex;
                result = ReadRegionFromIFD(ifdIndex, levelX, levelY, levelW, levelH);
            }

            // Resize to requested output size
            int outW = Math.Max(1, (int)(w / scale));
            int outH = Math.Max(1, (int)(h / scale));

            if (result.Width != outW || result.Height != outH)
            {
                var resized = new Mat();
                Cv2.Resize(result, resized, new Size(outW, outH), 0, 0, InterpolationFlags.Linear);
                result.Dispose();
                result = resized;
            }

            // Convert to greyscale if requested
            if (greyscale)
            {
                var gray = new Mat();
                Cv2.CvtColor(result, gray, ColorConversionCodes.BGR2GRAY);
                result.Dispose();
                result = gray;
            }

            return result;
        }

        /// <summary>
        /// Return a single tile from the slide.
        /// </summary>
        public Mat GetTile(int x, int y, int z, object? C = null)
        {
            // scale is 4^z: z=0 gives 1, z=1 gives 4, z=2 gives 16. Each tile covers 6144 × scale
            // level-0 pixels and comes out at most 6144 pixels square.
            double scale = Math.Pow(4, z);
            int tileSize = (int)(6144 * scale);

            using var region = Read(
                location: (x * tileSize, y * tileSize),
                size: (tileSize, tileSize),
                scale: scale,
                C: C);

            // region is disposed on return, so a copy is returned.
            return region.Clone();
        }

        /// <summary>
        /// Return a single fluorescence channel at specific level.
        /// For QPTIFF, directly maps to IFD structure.
        /// </summary>
        public Mat GetFluorescenceChannel(int level, int channel)
        {
            // The channel index is bounded by the number of kept pages, not by ChannelCount. Out
            // of range gives a 1×1 black single-channel Mat.
            if (channel >= _levels.Count)
                return new Mat(1, 1, MatType.CV_8UC1, new Scalar(0));

            // A level past the end uses the last kept page.
            var levelInfo = _levels[Math.Min(level, _levels.Count - 1)];
            return ReadChannelAtLevel(channel, levelInfo);
        }

        /// <summary>
        /// Return specific channels combined as a colorized multi-channel image.
        /// </summary>
        public Mat GetFluorescenceMultiChannel(int level, int[] channels)
        {
            var channelImages = new Mat[channels.Length];
            try
            {
                for (int i = 0; i < channels.Length; i++)
                {
                    int chIdx = channels[i];
                    if (chIdx < _levels.Count)
                    {
                        var levelInfo = _levels[Math.Min(level, _levels.Count - 1)];
                        channelImages[i] = ReadChannelAtLevel(chIdx, levelInfo);
                    }
                    else
                    {
                        channelImages[i] = new Mat(1, 1, MatType.CV_8UC1, new Scalar(0));
                    }
                }

                // The returned Mat is new. The channel images are released in the finally below.
                return BlendChannels(channelImages, channels);
            }
            finally
            {
                foreach (var mat in channelImages)
                    mat?.Dispose();
            }
        }

        /// <summary>
        /// Return information about available fluorescence channels.
        /// </summary>
        public ChannelInfo GetChannelInfo()
        {
            // The lists are copies, so changes by the caller never reach the slide.
            return new ChannelInfo
            {
                ChannelCount = _channelNames.Count,
                ChannelNames = new List<string>(_channelNames),
                ChannelColors = new List<string>(ChannelColors),
                ChannelMap = new Dictionary<string, int>(ChannelColorMap)
            };
        }

        /// <summary>
        /// Return information about the fluorescence dimensions.
        /// </summary>
        public FluorescenceInfo GetFluorescenceInfo()
        {
            var colors = new Dictionary<string, string>();
            // Bounded by both lists, so a name with no colour is left out.
            for (int i = 0; i < _channelNames.Count && i < ChannelColors.Count; i++)
            {
                colors[_channelNames[i]] = ChannelColors[i];
            }
            // An unset T, Z or S is reported as 1.
            return new FluorescenceInfo
            {
                C = colors,
                Z = Z ?? 1,
                T = T ?? 1,
                S = S ?? 1
            };
        }

        /// <summary>WSI type: QPTIFF</summary>
        public string WsiType => "QPTIFF";

        #endregion

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // The flag is set before draining, so ReturnTiff from a read still in progress
                // closes its handle instead of re-adding it to the pool.
                _disposed = true;
                // The finalizer path leaves the pooled handles alone, since they are managed
                // objects that may already have been finalized.
                if (disposing)
                {
                    // Drain and dispose all pooled Tiff handles
                    while (_tiffPool.TryTake(out var tiff))
                    {
                        tiff?.Close();
                    }
                }
            }
        }

        ~QptiffSlide()
        {
            Dispose(false);
        }

        #endregion
    }
}
