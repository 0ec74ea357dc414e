/*
 * Opens a PRILAVEL whole-slide file, reads its header table and XML extra info, and serves tiles,
 * regions and associated images through a native SDK handle, then applies optional managed colour,
 * gamma, contrast and post-processing steps. The constructor parses the metadata first, because
 * whether the legacy managed colour correction is needed decides how the native slide is opened.
 * It then takes the slide size from the SDK and builds a three-level BruTile schema. SDK reads and
 * switch changes run under one static lock, and PrepareNativeRead pushes the colour and gamma
 * switches before each read, caching what was last sent. Tiles flow GetTileMat → GetTile →
 * ReadTileFromNative → ReadRegionFromNative, and previews pass through ProcessPreviewImage, which
 * skips managed steps the SDK already applied.
 */
using BitMiracle.LibTiff.Classic;
using BruTile;
using BruTile.Cache;
using ColorCorrectionCsharp;
using OpenCvSharp;
using OpenSlideSharp.BruTile.ColorCorrection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace OpenSlideSharp.BruTile.DPTSlide
{
    /// <summary>
    /// Tile, schema and display-processing state come from SlideSourceBase; each instance owns its
    /// file and native handle and releases both in Dispose.
    /// </summary>
    public class DPTSlideBase : SlideSourceBase
    {
        /// <summary>
        /// Header and file access; its Mpp, SingleImageWidth/Height and Overlap feed the
        /// resolution, tile-count and weight calculations, and Dispose closes it.
        /// </summary>
        public DPTWSIFile DptFile;
        /// <summary>
        /// GetExtraInfos and ReadFFCImages seek this stream and then read through Reader.
        /// </summary>
        private Stream Stream;
        private BinaryReader Reader;
        /// <summary>
        /// Offset/length pairs for the six blocks of the header table read in the constructor;
        /// extraInfo locates the XML metadata and flatFieldImageInfo the flat-field image used by
        /// ReadFFCImages.
        /// </summary>
        private ThumbnailInfo thumbnailInfo;
        private MacroImageInfo macroImageInfo;
        private LabelImageInfo labelImageInfo;
        private ExtraInfo extraInfo;
        private FlatFieldImageInfo flatFieldImageInfo;
        private Layer2DataInfo layer2DataInfo;
        /// <summary>
        /// True when extra info has PRILAVEL.IsRotate equal to 1; previews are then rotated 90°
        /// counter-clockwise and the raw-data size below is the SDK size with width and height
        /// swapped.
        /// </summary>
        private bool isRotate90CCW;
        /// <summary>
        /// Dimensions in the stored image grid's orientation; tile counts and edge checks compare
        /// positions against these, not WSIWidth/WSIHeight. Example: SDK size 40000×30000 with
        /// rotation gives raw 30000×40000.
        /// </summary>
        private int rawDataWSIWidth;
        private int rawDataWSIHeight;
        public int WSIWidth;
        public int WSIHeight;
        /// <summary>
        /// 3×3 colour matrix, filled from PRILAVEL.CCM in row-major order when it has nine values,
        /// otherwise from the built-in default in the constructor.
        /// </summary>
        public float[,]? CCM;

        public string PrilavelColorCorrectMethod { get; private set; } = "None";
        /// <summary>
        /// Gamma from metadata or the SDK; also the fallback used when a requested gamma value is
        /// invalid.
        /// </summary>
        public double NativeGammaValue { get; private set; } = 1.0;
        public bool HasNativeColorCorrection { get; private set; }
        /// <summary>
        /// Set when the metadata has neither a correction method nor any CCM/RGBRate/HSVRate key;
        /// it turns native colour correction off at open and enables the global scanner lookup
        /// tables.
        /// </summary>
        public bool UseLegacyManagedColorCorrectionFallback { get; private set; }
        public bool HasNativeGammaCorrection { get; private set; }
        /// <summary>
        /// True if the SDK reports a correction table, a managed ColorTable was built, or the
        /// metadata names a method other than None or carries any CCM/RGBRate/HSVRate key.
        /// </summary>
        public bool HasPrilavelColorCorrection => HasNativeColorCorrection || ColorTable != null || HasPrilavelColorCorrectionMetadata();

        /// <summary>
        /// Native slide opened in the constructor; reads and switch changes on it go through
        /// NativeSdkLock, and it is disposed in Dispose or when construction fails.
        /// </summary>
        private PrilavelSdkSafeHandle? nativeSlide;
        /// <summary>
        /// Last switch values actually sent to the SDK; null until the first PrepareNativeRead, so
        /// that first call pushes both switches and the gamma value.
        /// </summary>
        private bool? currentNativeColorCorrectionEnabled;
        private bool? currentNativeGammaCorrectionEnabled;
        private double? currentNativeGammaValue;
        /// <summary>
        /// Pixel-order code passed to the SDK when correcting decoded images, since the OpenCV Mats
        /// here hold BGR data.
        /// </summary>
        private const int PrilavelPixelOrderBgr = 0;

        // 是否使用FFC矫正
        private bool useFFC;
        private readonly bool _enableCache;
        /// <summary>
        /// Static, so one lock serialises SDK reads, dimension queries and switch changes across
        /// every open slide in the process.
        /// </summary>
        private readonly static object NativeSdkLock = new object();
        /// <summary>
        /// Absolute paths, compared case-insensitively, for which correction-source trace lines
        /// were already written; TryAdd succeeds only the first time, so each slide logs once per
        /// process.
        /// </summary>
        private readonly static ConcurrentDictionary<string, byte> LoggedPrilavelColorCorrectionSlides =
            new(StringComparer.OrdinalIgnoreCase);
        private static SemaphoreSlim readSemaphore = new SemaphoreSlim(12);

        /// <summary>
        /// Focal plane used by GetTileMat for every tile read; changing it switches the z layer of
        /// later tiles.
        /// </summary>
        public int CurZValue = 0;
        private int tileRows;  // 行数
        private int tileCols;  // 列数
        private byte[]? layer2DataBytes;

        #region 后处理控制参数
        // 后处理参数（运行时生效）
        private int _brightness = 0;
        private int _contrast = 0;
        private int _saturation = 0;
        private int _sharpness = 0;
        private int _whiteEnhancement = 0;
        private bool _enablePostProcessing = false;
        private bool _useManualPostProcessParameters;
        /// <summary>
        /// Values taken from the file's post-process settings; the UseManualPostProcessParameters
        /// setter restores these when manual mode is turned off. Saturation 60 and white
        /// enhancement 30 stay as initial values unless the file enables post-processing, so
        /// turning manual mode off on such a slide applies those two.
        /// </summary>
        private int _fileBrightness;
        private int _fileContrast;
        private int _fileSaturation = 60;
        private int _fileSharpness;
        private int _fileWhiteEnhancement = 30;

        /// <summary>
        /// 是否使用调用方传入的后处理参数，而不是自动应用 dpt 文件里的后处理参数。
        /// </summary>
        public bool UseManualPostProcessParameters
        {
            get => _useManualPostProcessParameters;
            // Switching to manual keeps whatever values are current; switching back overwrites the
            // live values with the file ones and recomputes the enable flag.
            set
            {
                _useManualPostProcessParameters = value;
                if (!value)
                {
                    _brightness = _fileBrightness;
                    _contrast = _fileContrast;
                    _saturation = _fileSaturation;
                    _sharpness = _fileSharpness;
                    _whiteEnhancement = _fileWhiteEnhancement;
                    _enablePostProcessing = NeedPostProcessing();
                }
            }
        }

        /// <summary>
        /// 亮度调整 (-100 到 100，0为不调整)
        /// </summary>
        public int Brightness
        {
            get => _brightness;
            set
            {
                // Out-of-range input is clamped rather than rejected, e.g. -250 becomes -100;
                // every setter then recomputes whether any post-processing is needed.
                _brightness = Math.Clamp(value, -100, 100);
                _enablePostProcessing = NeedPostProcessing();
            }
        }

        /// <summary>
        /// 对比度调整 (-100 到 100，0为不调整)
        /// </summary>
        public int Contrast
        {
            get => _contrast;
            set
            {
                _contrast = Math.Clamp(value, -100, 100);
                _enablePostProcessing = NeedPostProcessing();
            }
        }

        /// <summary>
        /// 饱和度调整 (-100 到 100，0为不调整)
        /// </summary>
        public int Saturation
        {
            get => _saturation;
            set
            {
                _saturation = Math.Clamp(value, -100, 100);
                _enablePostProcessing = NeedPostProcessing();
            }
        }

        /// <summary>
        /// 锐化程度 (0 到 100，0为不锐化)
        /// </summary>
        public int Sharpness
        {
            get => _sharpness;
            set
            {
                // Sharpness has no negative side, so a value of -5 becomes 0 and turns sharpening
                // off.
                _sharpness = Math.Clamp(value, 0, 100);
                _enablePostProcessing = NeedPostProcessing();
            }
        }

        /// <summary>
        /// 白色增强程度 (0 到 100，0为不增强)
        /// </summary>
        public int WhiteEnhancement
        {
            get => _whiteEnhancement;
            set
            {
                _whiteEnhancement = Math.Clamp(value, 0, 100);
                _enablePostProcessing = NeedPostProcessing();
            }
        }

        /// <summary>
        /// 检查是否需要执行任何后处理操作
        /// </summary>
        private bool NeedPostProcessing()
        {
            // Brightness, contrast and saturation count when non-zero in either direction;
            // sharpness and white enhancement can only be zero or positive after clamping.
            return _brightness != 0 || _contrast != 0 || _saturation != 0 ||
                   _sharpness > 0 || _whiteEnhancement > 0;
        }
        #endregion

        private ConcurrentDictionary<ImagePosInfo, ImageDataInfo> ImageInfos = new ConcurrentDictionary<ImagePosInfo, ImageDataInfo>();
        /// <summary>
        /// Flat-field images at full, quarter and sixteenth scale, filled by ReadFFCImages, one per
        /// pyramid layer.
        /// </summary>
        private Mat[] FlatMats = new Mat[3];
        readonly MemoryCache<Mat?> _tileCache = new(50, 100);
        /// <summary>
        /// Number of single images per side of a fused tile; 2 when the file has a version string
        /// and 4 otherwise, used by SelectEdgeToWeightFusion.
        /// </summary>
        private int tileSplitNum = 2;

        /// <summary>
        /// Twelve blend weight maps built by InitWeightMats, four per layer at index layer*4 +
        /// 0..3.
        /// </summary>
        private List<Mat> weightMats = new List<Mat>();

        /// <summary>
        /// Version parsed from PRILAVEL.Version; weighted edge fusion is skipped below 1.2.
        /// </summary>
        private double PRILAVELVersion = 1.0;
        Scalar bgColor = new(0, 0, 0, 0);

        public DPTSlideBase(string filePath, bool enableCache = true)
        {
            // Holds the native handle while construction can still fail; it is cleared at the end
            // so a finished object keeps the handle, and the catch disposes it and closes the file
            // before rethrowing.
            PrilavelSdkSafeHandle? nativeSlideToDispose = null;
            try
            {
                DptFile = new DPTWSIFile(filePath);
                Stream = DptFile.GetFileStream();
                Reader = DptFile.GetReader();
                Source = filePath;
                // With real resolution the schema works in the file's Mpp units, otherwise in
                // pixels. A non-positive Mpp falls back to 1 so the extent and resolutions stay
                // positive.
                MinUnitsPerPixel = UseRealResolution ? DptFile.Mpp : 1;
                if (MinUnitsPerPixel <= 0) MinUnitsPerPixel = 1;

                // Positions the file stream at byte 32, where the 72-byte table read next through
                // Reader begins.
                DptFile.GetFileStream().Seek(32, SeekOrigin.Begin);

                // 读取所有信息
                var infoBytes = Reader.ReadBytes(72);
                // The table holds six 12-byte entries, each an Int64 offset followed by an Int32
                // length, in the order thumbnail, macro, label, extra info, flat field, layer-2
                // data; e.g. extra info's offset sits at byte 36 and its length at 44.
                thumbnailInfo = new ThumbnailInfo
                {
                    Offset = BitConverter.ToInt64(infoBytes, 0),
                    Length = BitConverter.ToInt32(infoBytes, 8)
                };
                macroImageInfo = new MacroImageInfo
                {
                    Offset = BitConverter.ToInt64(infoBytes, 12),
                    Length = BitConverter.ToInt32(infoBytes, 20)
                };
                labelImageInfo = new LabelImageInfo
                {
                    Offset = BitConverter.ToInt64(infoBytes, 24),
                    Length = BitConverter.ToInt32(infoBytes, 32)
                };
                extraInfo = new ExtraInfo
                {
                    Offset = BitConverter.ToInt64(infoBytes, 36),
                    Length = BitConverter.ToInt32(infoBytes, 44)
                };
                flatFieldImageInfo = new FlatFieldImageInfo
                {
                    Offset = BitConverter.ToInt64(infoBytes, 48),
                    Length = BitConverter.ToInt32(infoBytes, 56)
                };
                layer2DataInfo = new Layer2DataInfo
                {
                    Offset = BitConverter.ToInt64(infoBytes, 60),
                    Length = BitConverter.ToInt32(infoBytes, 68)
                };

                // Parses the XML metadata; everything below reads from ExternInfo, so this has to
                // come first.
                ExternInfo = GetExtraInfos();
                // The flag is set only when the parsed value is the int 1; a missing key or any
                // other number leaves the slide unrotated.
                isRotate90CCW = ExternInfo.TryGetValue("PRILAVEL.IsRotate", out object? isRotateValue) && isRotateValue is int && (int)isRotateValue == 1;
                InitializePrilavelCorrectionMetadata();

                // Opening comes after InitializePrilavelCorrectionMetadata because native colour
                // correction is enabled at open only when the managed legacy fallback is not
                // needed.
                nativeSlide = PrilavelSdkNative.OpenSlide(filePath, enableNativeColorCorrection: !UseLegacyManagedColorCorrectionFallback, enableNativeCache: true);
                nativeSlideToDispose = nativeSlide;
                // Lets the SDK's reported method, correction table and gamma override or complete
                // the metadata-derived values.
                RefreshNativeCorrectionCapabilities();
                int physicalWidth;
                int physicalHeight;
                lock (NativeSdkLock)
                {
                    physicalWidth = PrilavelSdkNative.GetWSIWidth(nativeSlide);
                    physicalHeight = PrilavelSdkNative.GetWSIHeight(nativeSlide);
                }
                // The slide size comes from the SDK, not the header; a zero or negative size
                // aborts construction through the catch below.
                if (physicalWidth <= 0 || physicalHeight <= 0)
                {
                    throw new InvalidOperationException($"Invalid PRILAVEL dimensions from native SDK: {physicalWidth}x{physicalHeight}");
                }
                WSIWidth = physicalWidth;
                WSIHeight = physicalHeight;
                rawDataWSIWidth = isRotate90CCW ? physicalHeight : physicalWidth;
                rawDataWSIHeight = isRotate90CCW ? physicalWidth : physicalHeight;
                // Tile grid counts use the raw-data orientation together with the per-image size
                // and overlap from the file.
                tileCols = DPTSlideUtils.CalculateTileCount(rawDataWSIWidth, DptFile.SingleImageWidth, DptFile.Overlap);
                tileRows = DPTSlideUtils.CalculateTileCount(rawDataWSIHeight, DptFile.SingleImageHeight, DptFile.Overlap);
                // Extent in schema units: e.g. 40000×30000 pixels at Mpp 0.25 gives 10000×7500,
                // placed from y = -7500 up to 0 so rows grow downward from the top-left origin.
                double width = WSIWidth * MinUnitsPerPixel;
                double height = WSIHeight * MinUnitsPerPixel;

                Schema = new TileSchema
                {
                    YAxis = YAxis.OSM,
                    Format = "jpg",
                    Extent = new global::BruTile.Extent(0, -height, width, 0),// 左下x，左下y，右上x，右上y
                    OriginX = 0,
                    OriginY = 0
                };
                // Three levels with 2048-pixel tiles; see InitResolutions for the per-level
                // factors.
                InitResolutions(Schema.Resolutions, 2048, 2048);

                _enableCache = false;

                layer2DataBytes = Array.Empty<byte>();

                // Load CCM from file or use default
                if (ExternInfo.TryGetValue("PRILAVEL.CCM", out object? ccmObj) && ccmObj is float[] ccmArray && ccmArray.Length == 9)
                {
                    // Row-major fill: index i goes to row i/3, column i%3, so element 5 lands at
                    // [1,2].
                    CCM = new float[3, 3];
                    for (int i = 0; i < 9; i++)
                    {
                        CCM[i / 3, i % 3] = ccmArray[i];
                    }
                }
                else
                {
                    // Default CCM if not found in file
                    CCM = new float[,] {
                        { 0.717902827f, -0.0169869550f, 0.00774866343f },
                        { -0.0285307450f, 0.653534591f, 0.0936816260f },
                        { 0.229391518f, -0.857813179f, 1.42530584f }
                    };
                }
                
                // Initialize ColorTable using CCM and RGB Rate from file (if available)
                float[]? rgbRateFromFile = null;
                float[]? hsvRateFromFile = null;
                // RGBRate and HSVRate are used only when they hold exactly three floats; any other
                // shape is treated as absent.
                if (ExternInfo.TryGetValue("PRILAVEL.RGBRate", out object? rgbRateObj))
                {
                    if (rgbRateObj is float[] rgbRateArray && rgbRateArray.Length == 3)
                    {
                        rgbRateFromFile = rgbRateArray;
                    }
                }
                if (ExternInfo.TryGetValue("PRILAVEL.HSVRate", out object? hsvRateObj))
                {
                    if (hsvRateObj is float[] hsvRateArray && hsvRateArray.Length == 3)
                    {
                        hsvRateFromFile = hsvRateArray;
                    }
                }
                
                string normalizedSlidePath = NormalizeSlidePath(filePath);
                // True only for the first instance opened at this path in the process, so the
                // trace output below is written once per slide.
                bool logColorCorrectionSource = LoggedPrilavelColorCorrectionSlides.TryAdd(normalizedSlidePath, 0);

                if (UseLegacyManagedColorCorrectionFallback && CCM != null && rgbRateFromFile != null)
                {
                    // 将CCM转换为float[9]格式 (按行优先顺序)
                    float[] ccmRowMajor = new float[9];
                    for (int i = 0; i < 3; i++)
                    {
                        for (int j = 0; j < 3; j++)
                        {
                            ccmRowMajor[i * 3 + j] = CCM[i, j];
                        }
                    }
                    // 如果没有找到HSV Rate，使用默认值 {1, 1, 1}
                    if (hsvRateFromFile == null)
                    {
                        hsvRateFromFile = new float[] { 1.0f, 1.0f, 1.0f };
                    }
                    float gamma = 1.0f;
                    if (logColorCorrectionSource)
                    {
                        Trace.WriteLine($"[PRILAVEL Color Correction] Using CCM from file:");
                        Trace.WriteLine($"  [{CCM[0, 0]:F6}, {CCM[0, 1]:F6}, {CCM[0, 2]:F6}]");
                        Trace.WriteLine($"  [{CCM[1, 0]:F6}, {CCM[1, 1]:F6}, {CCM[1, 2]:F6}]");
                        Trace.WriteLine($"  [{CCM[2, 0]:F6}, {CCM[2, 1]:F6}, {CCM[2, 2]:F6}]");
                        Trace.WriteLine($"[PRILAVEL Color Correction] Using RGBRate from file: [{rgbRateFromFile[0]:F6}, {rgbRateFromFile[1]:F6}, {rgbRateFromFile[2]:F6}]");
                        Trace.WriteLine($"[PRILAVEL Color Correction] Using HSVRate: [{hsvRateFromFile[0]:F6}, {hsvRateFromFile[1]:F6}, {hsvRateFromFile[2]:F6}]");
                        Trace.WriteLine($"[PRILAVEL Color Correction] Using Gamma: {gamma:F6}");
                    }
                    // Builds the managed lookup table from the rates, the row-major matrix and
                    // gamma; a null result leaves ColorTable unset, so Real-mode previews then
                    // fall back to the global tables.
                    ColorTable = ColorCorrectionCsharp.ColorCorrection.InitColorCorrectTable(rgbRateFromFile, hsvRateFromFile, ccmRowMajor, gamma, logColorCorrectionSource);
                    if (ColorTable != null && logColorCorrectionSource)
                    {
                        Trace.WriteLine("[PRILAVEL Color Correction] ColorTable generated successfully.");
                    }
                    else if (ColorTable == null && logColorCorrectionSource)
                    {
                        Trace.WriteLine("[PRILAVEL Color Correction] Warning: ColorTable generation failed.");
                    }
                }
                else if (logColorCorrectionSource)
                {
                    if (UseLegacyManagedColorCorrectionFallback)
                    {
                        Trace.WriteLine("[PRILAVEL Color Correction] CCM or RGBRate not found in file, using default GlobalColorTable.");
                    }
                    else
                    {
                        Trace.WriteLine("[PRILAVEL Color Correction] Using native SDK color correction.");
                    }
                }

                // Version is added to the dictionary whenever the XML has a root element, but its
                // value may be null; the null check below covers both a missing key and a null
                // value.
                ExternInfo.TryGetValue("PRILAVEL.Version", out object? prilavelVersion);

                if (prilavelVersion != null)
                {
                    // Parsed with invariant culture so "1.2" reads the same on any locale, and
                    // non-numeric text throws and fails construction; files with a version fuse 2
                    // images per side, older ones 4.
                    PRILAVELVersion = double.Parse((string)prilavelVersion, CultureInfo.InvariantCulture);
                    tileSplitNum = 2;
                }
                else
                {
                    PRILAVELVersion = 1.0;
                    tileSplitNum = 4;
                }

                // Runs last, once ExternInfo is set; manual mode is off at this point, so the
                // file's settings are applied when the file enables them.
                LoadPostProcessSettingsFromExtraInfo();

                // Construction succeeded; clearing the local keeps the catch from disposing the
                // handle now owned by nativeSlide.
                nativeSlideToDispose = null;
            }
            catch
            {
                nativeSlideToDispose?.Dispose();
                DptFile?.Close();
                throw;
            }
        }

        private void LoadPostProcessSettingsFromExtraInfo()
        {
            // Accepts an int or an invariant-culture integer string and clamps it, e.g. 150
            // becomes 100; missing keys and unparsable strings give the default.
            int ReadIntValue(string key, int defaultValue, int minValue, int maxValue)
            {
                if (ExternInfo.TryGetValue(key, out object? value))
                {
                    if (value is int intValue)
                        return Math.Clamp(intValue, minValue, maxValue);
                    if (value is string stringValue && int.TryParse(stringValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedValue))
                        return Math.Clamp(parsedValue, minValue, maxValue);
                }

                return defaultValue;
            }

            // In manual mode the live values are reset to the stored file values instead of
            // reading the metadata again.
            if (UseManualPostProcessParameters)
            {
                _brightness = _fileBrightness;
                _contrast = _fileContrast;
                _saturation = _fileSaturation;
                _sharpness = _fileSharpness;
                _whiteEnhancement = _fileWhiteEnhancement;
                _enablePostProcessing = NeedPostProcessing();
                return;
            }

            // Without the enable key nothing changes, so the live values keep their zero
            // initialisers and post-processing stays off.
            if (!ExternInfo.TryGetValue("PRILAVEL.PostProcessEnabled", out object? enabledValue))
                return;

            string? enabledText = enabledValue?.ToString()?.Trim();
            // "1" or "true" in any letter case enables; "0", "false" or other text returns with
            // the settings untouched.
            bool enabled = string.Equals(enabledText, "1", StringComparison.Ordinal) ||
                           (bool.TryParse(enabledText, out bool parsedEnabled) && parsedEnabled);
            if (!enabled)
                return;

            _brightness = ReadIntValue("PRILAVEL.PostProcessBrightness", 0, -100, 100);
            _contrast = ReadIntValue("PRILAVEL.PostProcessContrast", 0, -100, 100);
            _saturation = ReadIntValue("PRILAVEL.PostProcessSaturation", 0, -100, 100);
            _sharpness = ReadIntValue("PRILAVEL.PostProcessSharpen", 0, 0, 100);
            _whiteEnhancement = ReadIntValue("PRILAVEL.PostProcessWhiteEnhance", 0, 0, 100);
            // The clamped values are also stored as file values, so leaving manual mode later
            // restores exactly these.
            _fileBrightness = _brightness;
            _fileContrast = _contrast;
            _fileSaturation = _saturation;
            _fileSharpness = _sharpness;
            _fileWhiteEnhancement = _whiteEnhancement;

            _enablePostProcessing = NeedPostProcessing();
        }

        /// <summary>
        /// Builds the key for the per-process log dictionary: the absolute path when it can be
        /// resolved, otherwise the input as given, since GetFullPath can throw on malformed paths.
        /// </summary>
        private static string NormalizeSlidePath(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return string.Empty;

            try
            {
                return Path.GetFullPath(filePath);
            }
            catch
            {
                return filePath;
            }
        }

        /// <summary>
        /// The global scanner lookup tables are used only in legacy-fallback mode.
        /// </summary>
        protected override bool ApplyGlobalScannerLut => UseLegacyManagedColorCorrectionFallback;

        /// <summary>
        /// Managed gamma runs only when gamma is on and the SDK is not doing it, so the two paths
        /// don't both apply it.
        /// </summary>
        protected override bool UseManagedGammaCorrection => ExecGamma && !ShouldUseNativeGammaCorrection();

        /// <summary>
        /// Derives the method name and fallback mode from metadata alone, before the SDK is opened.
        /// A blank or missing method defaults to "CCM"; the legacy fallback is chosen only when
        /// there is no method and none of the CCM, RGBRate or HSVRate keys. A valid PRILAVEL.Gamma
        /// turns gamma on with that value.
        /// </summary>
        private void InitializePrilavelCorrectionMetadata()
        {
            bool hasMethod = ExternInfo.TryGetValue("PRILAVEL.ColorCorrectMethod", out object? methodObj) &&
                             !string.IsNullOrWhiteSpace(Convert.ToString(methodObj, CultureInfo.InvariantCulture));
            bool hasTableMetadata = ExternInfo.ContainsKey("PRILAVEL.CCM") ||
                                    ExternInfo.ContainsKey("PRILAVEL.RGBRate") ||
                                    ExternInfo.ContainsKey("PRILAVEL.HSVRate");

            PrilavelColorCorrectMethod = hasMethod
                ? (Convert.ToString(methodObj, CultureInfo.InvariantCulture)?.Trim() ?? "None")
                : "CCM";
            UseLegacyManagedColorCorrectionFallback = !hasMethod && !hasTableMetadata;

            if (TryGetPrilavelGammaValue(out double gamma))
            {
                NativeGammaValue = gamma;
                GammaValue = gamma;
                ExecGamma = true;
            }
        }

        /// <summary>
        /// Returns unchanged if the handle is missing or invalid. The SDK's method string replaces
        /// the metadata one, and native colour correction needs both non-legacy mode and an SDK
        /// correction table.
        /// </summary>
        private void RefreshNativeCorrectionCapabilities()
        {
            if (nativeSlide == null || nativeSlide.IsInvalid)
                return;

            PrilavelColorCorrectMethod = PrilavelSdkNative.GetColorCorrectMethod(nativeSlide);
            HasNativeColorCorrection = !UseLegacyManagedColorCorrectionFallback && PrilavelSdkNative.HasColorCorrectionTable(nativeSlide);

            bool hasMetadataGamma = TryGetPrilavelGammaValue(out double gamma);
            bool hasSdkGamma = PrilavelSdkNative.HasGammaCorrection(nativeSlide);
            HasNativeGammaCorrection = hasMetadataGamma || hasSdkGamma;

            // Metadata gamma wins over the SDK; the SDK's runtime value is used only when the
            // metadata has none, and a zero, NaN or infinite value falls back to the current
            // NativeGammaValue, which is 1.0 unless set earlier.
            if (hasMetadataGamma)
            {
                NativeGammaValue = gamma;
                GammaValue = gamma;
                ExecGamma = true;
            }
            else if (hasSdkGamma)
            {
                double runtimeGamma = PrilavelSdkNative.GetRuntimeGammaValue(nativeSlide);
                if (runtimeGamma <= 0 || double.IsNaN(runtimeGamma) || double.IsInfinity(runtimeGamma))
                    runtimeGamma = NativeGammaValue;
                NativeGammaValue = runtimeGamma > 0 ? runtimeGamma : 1.0;
                GammaValue = NativeGammaValue;
                ExecGamma = true;
            }
        }

        /// <summary>
        /// Only a positive finite number counts: "2.2" gives 2.2 and true, while "0", "-1" or text
        /// that fails to parse gives false with gamma set to 0.
        /// </summary>
        private bool TryGetPrilavelGammaValue(out double gamma)
        {
            if (ExternInfo.TryGetValue("PRILAVEL.Gamma", out object? gammaObj))
            {
                if (TryConvertDouble(gammaObj, out gamma) && gamma > 0 && !double.IsNaN(gamma) && !double.IsInfinity(gamma))
                    return true;
            }

            gamma = 0;
            return false;
        }

        /// <summary>
        /// Unlike InitializePrilavelCorrectionMetadata, a method of "None" in any letter case does
        /// not count here, though any of the three table keys still does.
        /// </summary>
        private bool HasPrilavelColorCorrectionMetadata()
        {
            if (ExternInfo.TryGetValue("PRILAVEL.ColorCorrectMethod", out object? methodObj))
            {
                string? method = Convert.ToString(methodObj, CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(method) && !string.Equals(method, "None", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return ExternInfo.ContainsKey("PRILAVEL.CCM") ||
                   ExternInfo.ContainsKey("PRILAVEL.RGBRate") ||
                   ExternInfo.ContainsKey("PRILAVEL.HSVRate");
        }

        /// <summary>
        /// Accepts the shapes GetExtraInfos stores (double, float, int) and strings, which are
        /// parsed with invariant culture and NumberStyles.Any. Anything else, including null, gives
        /// false and 0.
        /// </summary>
        private static bool TryConvertDouble(object? value, out double result)
        {
            switch (value)
            {
                case double doubleValue:
                    result = doubleValue;
                    return true;
                case float floatValue:
                    result = floatValue;
                    return true;
                case int intValue:
                    result = intValue;
                    return true;
                case string stringValue:
                    return double.TryParse(stringValue, NumberStyles.Any, CultureInfo.InvariantCulture, out result);
                default:
                    result = 0;
                    return false;
            }
        }

        /// <summary>
        /// Brilliant mode is coerced to Real for this slide type each time this runs.
        /// ColorCorrected is then true only in Real mode with the legacy fallback off.
        /// </summary>
        protected override void RefreshProcessState()
        {
            if (Color_Mode == ColorMode.Brilliant)
                Color_Mode = ColorMode.Real;

            bool managedRealMetadataFallback = Color_Mode == ColorMode.Real && UseLegacyManagedColorCorrectionFallback;
            ColorCorrected = Color_Mode == ColorMode.Real && !managedRealMetadataFallback;
        }

        /// <summary>
        /// Native colour correction is requested only in Real mode, with an SDK table, outside
        /// legacy mode.
        /// </summary>
        private bool ShouldUseNativeColorCorrection()
        {
            return Color_Mode == ColorMode.Real && HasNativeColorCorrection && !UseLegacyManagedColorCorrectionFallback;
        }

        private bool ShouldUseNativeGammaCorrection()
        {
            return ExecGamma && HasNativeGammaCorrection;
        }

        /// <summary>
        /// Recomputes the mode and asks for the switches the current settings need; callers already
        /// hold NativeSdkLock when they reach this.
        /// </summary>
        private PrilavelSdkSafeHandle PrepareNativeRead()
        {
            RefreshProcessState();
            return PrepareNativeRead(ShouldUseNativeColorCorrection(), ShouldUseNativeGammaCorrection(), GammaValue);
        }

        /// <summary>
        /// Sends only changes: the nullable caches make the first call push everything, and later
        /// calls skip the SDK when a switch already matches. If the SDK refuses to enable colour
        /// correction, it is explicitly turned off and recorded as off. Callers read the
        /// currentNative fields afterwards to learn what is really active.
        /// </summary>
        private PrilavelSdkSafeHandle PrepareNativeRead(bool colorCorrectionEnabled, bool gammaCorrectionEnabled, double gammaValue)
        {
            if (currentNativeColorCorrectionEnabled != colorCorrectionEnabled)
            {
                if (!PrilavelSdkNative.SetColorCorrectionEnabled(nativeSlide!, colorCorrectionEnabled))
                {
                    colorCorrectionEnabled = false;
                    PrilavelSdkNative.SetColorCorrectionEnabled(nativeSlide!, false);
                }
                currentNativeColorCorrectionEnabled = colorCorrectionEnabled;
            }

            if (gammaCorrectionEnabled)
            {
                // An invalid requested gamma falls back to NativeGammaValue, or to 1.0 if that is
                // not positive either.
                if (gammaValue <= 0 || double.IsNaN(gammaValue) || double.IsInfinity(gammaValue))
                    gammaValue = NativeGammaValue > 0 ? NativeGammaValue : 1.0;

                // Example: cached 2.2 and requested 2.2000001 differ by less than 1e-6, so nothing
                // is sent, while a request for 1.8 calls SetGammaValue.
                if (!currentNativeGammaValue.HasValue || Math.Abs(currentNativeGammaValue.Value - gammaValue) > 0.000001)
                {
                    if (PrilavelSdkNative.SetGammaValue(nativeSlide!, gammaValue))
                    {
                        currentNativeGammaValue = gammaValue;
                    }
                    else
                    {
                        // The cached value stays as it was, so the next call compares against it
                        // again and retries the same value.
                        gammaCorrectionEnabled = false;
                    }
                }
            }

            if (currentNativeGammaCorrectionEnabled != gammaCorrectionEnabled)
            {
                if (!PrilavelSdkNative.SetGammaCorrectionEnabled(nativeSlide!, gammaCorrectionEnabled))
                {
                    gammaCorrectionEnabled = false;
                    PrilavelSdkNative.SetGammaCorrectionEnabled(nativeSlide!, false);
                }
                currentNativeGammaCorrectionEnabled = gammaCorrectionEnabled;
            }

            return nativeSlide!;
        }

        /// <summary>
        /// Maps the SDK's negative return codes to readable messages; unknown codes keep the number
        /// in the text.
        /// </summary>
        private static Exception CreateNativeSdkException(string operation, int errorCode)
        {
            string reason = errorCode switch
            {
                -1 => "native slide handle is null",
                -2 => "native output buffer is too small",
                -3 => "native SDK rejected the image data or failed to process it",
                -4 => "requested z value is out of range",
                -10000 => "native SDK reported an internal exception",
                _ => $"native SDK returned error code {errorCode}"
            };

            return new InvalidOperationException($"{operation} failed: {reason}.");
        }

        /// <summary>
        /// Reads a region in two SDK calls under one lock: a size query with a null buffer returns
        /// the byte count, the real size (smaller at the slide edge) and the Mat type, then the
        /// data call fills a CV_8UC3 Mat of that size. Holding the lock across both keeps another
        /// thread from changing the switches in between. A zero byte count or size returns an empty
        /// Mat with both sizes 0; nativeProcessing false reads with colour and gamma off.
        /// </summary>
        private Mat ReadRegionFromNative(int x, int y, int width, int height, int layer, out int realWidth, out int realHeight, int z = 0, bool nativeProcessing = true)
        {
            if (layer < 0 || layer > 2)
                throw new ArgumentException("Layer 只能为0,1,2层");

            lock (NativeSdkLock)
            {
                PrilavelSdkSafeHandle nativeSlide = nativeProcessing ? PrepareNativeRead() : PrepareNativeRead(false, false, GammaValue);
                int queryResult = PrilavelSdkNative.ReadRegion(
                    nativeSlide,
                    buffer: IntPtr.Zero,
                    bufferByteCount: 0,
                    x: x,
                    y: y,
                    width: width,
                    height: height,
                    layer: layer,
                    z: z,
                    out realWidth,
                    out realHeight,
                    out int matType);

                if (queryResult < 0)
                    throw CreateNativeSdkException("ReadRegion(size query)", queryResult);
                if (realWidth <= 0 || realHeight <= 0 || queryResult == 0)
                {
                    realWidth = 0;
                    realHeight = 0;
                    return new Mat();
                }
                // Only 3-channel 8-bit data is accepted because the Mat is allocated with that
                // type before the data call.
                if (matType != (int)MatType.CV_8UC3)
                    throw new InvalidOperationException($"Unexpected native region MatType: {matType}");

                Mat mat = new Mat(realHeight, realWidth, MatType.CV_8UC3);
                int readResult = PrilavelSdkNative.ReadRegion(
                    nativeSlide,
                    mat.Data,
                    queryResult,
                    x: x,
                    y: y,
                    width: width,
                    height: height,
                    layer: layer,
                    z: z,
                    out int readWidth,
                    out int readHeight,
                    out matType);

                if (readResult < 0)
                {
                    mat.Dispose();
                    throw CreateNativeSdkException("ReadRegion(data read)", readResult);
                }
                // Both calls must agree on the size, otherwise the Mat would not match the data,
                // so it is released and the read fails.
                if (readWidth != realWidth || readHeight != realHeight)
                {
                    mat.Dispose();
                    throw new InvalidOperationException(
                        $"Native region dimensions changed between calls: queried {realWidth}x{realHeight}, actual {readWidth}x{readHeight}");
                }

                return mat;
            }
        }

        /// <summary>
        /// Converts a tile index to level-0 pixel coordinates: layers 0, 1 and 2 scale by 1, 4 and
        /// 16. Example: col 3, tileSize 2048, layer 1 gives x = 3 × 2048 × 4 = 24576; checked
        /// arithmetic throws instead of wrapping on huge indices.
        /// </summary>
        private Mat ReadTileFromNative(int row, int col, int z, int tileSize, int layer)
        {
            if (layer < 0 || layer > 2)
                throw new ArgumentException("Layer 只能为0,1,2层");

            int levelScale = 1 << (layer * 2);
            int x = checked(col * tileSize * levelScale);
            int y = checked(row * tileSize * levelScale);

            Mat rawMat = ReadRegionFromNative(x, y, tileSize, tileSize, layer, out int readWidth, out int readHeight, z);
            // Tiles past the slide come back as a full tile filled with 254 on every channel, so
            // callers get a tileSize×tileSize image.
            if (rawMat == null || rawMat.Empty())
                return new Mat(tileSize, tileSize, MatType.CV_8UC3, new Scalar(254, 254, 254));
            if (readWidth == tileSize && readHeight == tileSize)
                return rawMat;

            // A partial edge read, e.g. 1000×2048, is copied into the top-left of a 254-filled
            // tile; if the copy fails both Mats are released before rethrowing.
            Mat normalizedMat = new Mat(tileSize, tileSize, MatType.CV_8UC3, new Scalar(254, 254, 254));
            try
            {
                using (Mat roi = normalizedMat[new Rect(0, 0, readWidth, readHeight)])
                {
                    rawMat.CopyTo(roi);
                }
                rawMat.Dispose();
                return normalizedMat;
            }
            catch
            {
                normalizedMat.Dispose();
                rawMat.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Same query-then-read pattern as regions, but into a pinned managed array that OpenCV
        /// decodes after the lock is released. A zero size at either call returns an empty Mat; a
        /// larger second size throws and a smaller one trims the array before decoding. Decode
        /// failure throws rather than returning null.
        /// </summary>
        private Mat? ReadAssociatedImageFromNative(PrilavelAssociatedImageType imageType, bool useNativeProcessing = true)
        {
            byte[] data;
            lock (NativeSdkLock)
            {
                PrilavelSdkSafeHandle nativeSlide = useNativeProcessing ? PrepareNativeRead() : PrepareNativeRead(false, false, GammaValue);
                int queryResult = PrilavelSdkNative.GetAssociatedImageData(
                    nativeSlide,
                    imageType,
                    buffer: IntPtr.Zero,
                    bufferByteCount: 0);

                if (queryResult < 0)
                    throw CreateNativeSdkException($"GetAssociatedImageData({imageType}) size query", queryResult);
                if (queryResult == 0)
                    return new Mat();

                data = new byte[queryResult];
                // Pinning keeps the array from moving while native code writes through its
                // address; the finally frees the pin on every path, including the early returns.
                GCHandle pinnedData = GCHandle.Alloc(data, GCHandleType.Pinned);
                try
                {
                    int readSize = PrilavelSdkNative.GetAssociatedImageData(
                        nativeSlide,
                        imageType,
                        pinnedData.AddrOfPinnedObject(),
                        queryResult);

                    if (readSize < 0)
                        throw CreateNativeSdkException($"GetAssociatedImageData({imageType}) data read", readSize);
                    if (readSize == 0)
                        return new Mat();
                    if (readSize > queryResult)
                        throw new InvalidOperationException($"Native associated image size changed between calls: queried {queryResult}, actual {readSize}");

                    if (readSize != queryResult)
                        Array.Resize(ref data, readSize);
                }
                finally
                {
                    pinnedData.Free();
                }
            }

            Mat? decodedImage = Cv2.ImDecode(data, ImreadModes.Color);
            if (decodedImage == null || decodedImage.Empty())
            {
                decodedImage?.Dispose();
                throw new InvalidOperationException($"OpenCV failed to decode PRILAVEL associated image data: {imageType}");
            }

            return decodedImage;
        }

        private Mat? ReadAssociatedImage(PrilavelAssociatedImageType imageType)
        {
            return ReadAssociatedImageFromNative(imageType);
        }

        private Mat? ReadAssociatedImageWithoutNativeProcessing(PrilavelAssociatedImageType imageType)
        {
            return ReadAssociatedImageFromNative(imageType, false);
        }

        /// <summary>
        /// Runs the SDK's correction in place on an already decoded BGR image and reports which
        /// parts were applied, so callers can skip the managed equivalents. Nothing happens for
        /// empty images, types other than CV_8UC3, or when neither correction is wanted.
        /// </summary>
        private (bool nativeColorCorrectionApplied, bool nativeGammaApplied) ApplyNativeDecodedPreviewCorrections(ref Mat mat)
        {
            if (mat == null || mat.Empty())
                return (false, false);

            RefreshProcessState();
            bool shouldApplyColor = ShouldUseNativeColorCorrection();
            bool shouldApplyGamma = ShouldUseNativeGammaCorrection();
            if (!shouldApplyColor && !shouldApplyGamma)
                return (false, false);

            if (mat.Type() != MatType.CV_8UC3)
            {
                Trace.WriteLine($"[PRILAVEL Color Correction] Thumbnail native correction skipped for unsupported MatType: {mat.Type()}.");
                return (false, false);
            }

            int bytesPerRow = checked((int)mat.Step());
            // Counts bytes up to the last pixel but not the padding after it. Example: 100 rows,
            // step 3072, 1000 columns gives 99 × 3072 + 1000 × 3 = 307128.
            int bufferByteCount = checked((int)((mat.Rows - 1L) * bytesPerRow + mat.Cols * 3L));
            lock (NativeSdkLock)
            {
                PrilavelSdkSafeHandle nativeSlide = PrepareNativeRead(shouldApplyColor, shouldApplyGamma, GammaValue);
                // Reads back the cached switches, since PrepareNativeRead may have turned a
                // correction off when the SDK refused it.
                bool colorApplied = shouldApplyColor && currentNativeColorCorrectionEnabled == true;
                bool gammaApplied = shouldApplyGamma && currentNativeGammaCorrectionEnabled == true;
                if (!colorApplied && !gammaApplied)
                    return (false, false);

                int nativeResult = PrilavelSdkNative.ApplyColorCorrectionToDecodedImage(
                    nativeSlide,
                    mat.Data,
                    bufferByteCount,
                    mat.Cols,
                    mat.Rows,
                    bytesPerRow,
                    PrilavelPixelOrderBgr,
                    gammaApplied);

                if (nativeResult < 0)
                    throw CreateNativeSdkException("ApplyColorCorrectionToDecodedImage", nativeResult);

                return (colorApplied, gammaApplied);
            }
        }

        /// <summary>
        /// Public read with native colour and gamma processing chosen from the current mode.
        /// </summary>
        public Mat ReadRegion(int x, int y, int width, int height, int layer, out int realWidth, out int realHeight, int z = 0)
        {
            return ReadRegionFromNative(x, y, width, height, layer, out realWidth, out realHeight, z);
        }

        // d-converter 调用：读取未经原生校正的区域，校正由调用方通过 ApplyPrilavelColorCorrection 执行一次
        public Mat ReadRegion(int x, int y, int width, int height, int layer, out int realWidth, out int realHeight, int z, IReadRegionTimingResult? timing)
        {
            // Reads raw data with both native corrections off and records preparation and load
            // times. The C# lock is reentrant, so the nested lock in ReadRegionFromNative does not
            // block, and its second PrepareNativeRead finds the switches already off.
            var sw = Stopwatch.StartNew();
            lock (NativeSdkLock)
            {
                PrepareNativeRead(false, false, GammaValue);
                if (timing != null) timing.PrepMs = sw.Elapsed.TotalMilliseconds;
                sw.Restart();
                Mat mat = ReadRegionFromNative(x, y, width, height, layer, out realWidth, out realHeight, z, false);
                if (timing != null) timing.RawLoadMs = sw.Elapsed.TotalMilliseconds;
                return mat;
            }
        }

        public bool ShouldUseLegacyColorCorrection => UseLegacyManagedColorCorrectionFallback;

        public bool HasPrilavelGammaCorrection => HasNativeGammaCorrection;

        // 转换时按文件的 Prilavel 校正（颜色 + Gamma）处理，与显示色彩模式无关
        public void ApplyPrilavelColorCorrection(Mat mat)
        {
            // Forces Real mode so ShouldUseNativeColorCorrection can return true, and restores the
            // caller's mode in the finally even when the SDK call throws. The correction writes
            // into mat's own buffer, so the caller's Mat changes in place.
            ColorMode mode = Color_Mode;
            Color_Mode = ColorMode.Real;
            try { ApplyNativeDecodedPreviewCorrections(ref mat); }
            finally { Color_Mode = mode; }
        }

        private Mat ReadRotatedRegion(int x, int y, int width, int height, int layer, out int realWidth, out int realHeight, int z = 0)
        {
            return ReadRegionFromNative(x, y, width, height, layer, out realWidth, out realHeight, z);
        }

        private Mat ReadRegionInternal(int x, int y, int width, int height, int layer, out int realWidth, out int realHeight, int z = 0)
        {
            return ReadRegionFromNative(x, y, width, height, layer, out realWidth, out realHeight, z);
        }

        /// <summary>
        /// Returns the processed tile as JPEG bytes, matching the schema's jpg format; the Mat is
        /// disposed after encoding.
        /// </summary>
        public override byte[] GetTile(TileInfo tileInfo)
        {
            using Mat mat = GetTileMat(tileInfo, true);
            if (mat is null) return default;

            // 按 Schema 的 jpg 格式编码
            return mat.ImEncode(".jpg");
        }

        /// <summary>
        /// Reads the tile at the schema level, row and column for plane CurZValue. When processing
        /// is on, tiles of at least 2×2 are split into four quadrant views processed in parallel
        /// and joined back; ProcessImage takes each by ref, so a quadrant may come back as a new
        /// Mat, which is why the parts are concatenated into a fresh image.
        /// </summary>
        public override Mat GetTileMat(TileInfo info, bool byLayer = false)
        {
            if (info == null) return null;

            int curLevel = info.Index.Level;
            int tileWidth = Schema.Resolutions[curLevel].TileWidth;
            int tileHeight = Schema.Resolutions[curLevel].TileHeight;
            var rgbMat = GetTile(info.Index.Row, info.Index.Col, CurZValue, tileWidth, curLevel);

            if (NeedProcessImage())
            {
                int width = rgbMat.Width;
                int height = rgbMat.Height;

                if (width < 2 || height < 2)
                {
                    ProcessImage(ref rgbMat, curLevel);
                }
                else
                {
                    // For odd sizes the right and bottom quadrants take the extra pixel, e.g.
                    // width 2047 gives 1023 and 1024.
                    int blockWidth = width / 2;
                    int blockHeight = height / 2;

                    // 注意: 此处写为Mat Mat = new()，OpenCV会报内存错误
                    Mat tileLeftTop = null, tileRightTop = null, tileLeftBottom = null, tileRightBottom = null; //初始化Mat图像
                    Task task1 = Task.Run(() => { tileLeftTop = rgbMat.SubMat(new Rect(0, 0, blockWidth, blockHeight)); ProcessImage(ref tileLeftTop, curLevel); });
                    Task task2 = Task.Run(() => { tileRightTop = rgbMat.SubMat(new Rect(blockWidth, 0, width - blockWidth, blockHeight)); ProcessImage(ref tileRightTop, curLevel); });
                    Task task3 = Task.Run(() => { tileLeftBottom = rgbMat.SubMat(new Rect(0, blockHeight, blockWidth, height - blockHeight)); ProcessImage(ref tileLeftBottom, curLevel); });
                    Task task4 = Task.Run(() => { tileRightBottom = rgbMat.SubMat(new Rect(blockWidth, blockHeight, width - blockWidth, height - blockHeight)); ProcessImage(ref tileRightBottom, curLevel); });
                    Task.WaitAll(task1, task2, task3, task4);

                    Mat rowTop = new Mat();
                    Cv2.HConcat(new Mat[] { tileLeftTop, tileRightTop }, rowTop); //横向拼接第一行图片
                    Mat rowBottom = new Mat();
                    Cv2.HConcat(new Mat[] { tileLeftBottom, tileRightBottom }, rowBottom); //横向拼接第二行图片

                    Mat fullImage = new Mat();
                    Cv2.VConcat(new Mat[] { rowTop, rowBottom }, fullImage);//纵向拼接第一行和第二行图片

                    // At level 0 with super-resolution, bilateral filtering runs on five bands 32
                    // pixels wide around the quadrant seams: the centre square, the vertical strip
                    // above and below it, and the horizontal strip left and right. For 2048 rows
                    // the centre band spans rows 1008 to 1040, and the five ranges do not overlap.
                    if (SuperResolutionType_ != SuperResolutionType.None && curLevel == 0)
                    {
                        task1 = Task.Run(() => BilateralFilter(fullImage, fullImage.Rows / 2 - 16, fullImage.Rows / 2 + 16, fullImage.Cols / 2 - 16, fullImage.Cols / 2 + 16));
                        task2 = Task.Run(() => BilateralFilter(fullImage, 0, fullImage.Rows / 2 - 16, fullImage.Cols / 2 - 16, fullImage.Cols / 2 + 16));
                        task3 = Task.Run(() => BilateralFilter(fullImage, fullImage.Rows / 2 + 16, fullImage.Rows, fullImage.Cols / 2 - 16, fullImage.Cols / 2 + 16));
                        task4 = Task.Run(() => BilateralFilter(fullImage, fullImage.Rows / 2 - 16, fullImage.Rows / 2 + 16, 0, fullImage.Cols / 2 - 16));
                        Task task5 = Task.Run(() => BilateralFilter(fullImage, fullImage.Rows / 2 - 16, fullImage.Rows / 2 + 16, fullImage.Cols / 2 + 16, fullImage.Cols));
                        Task.WaitAll(task1, task2, task3, task4, task5);
                    }

                    // Once the clone holds the result, the original tile and every intermediate
                    // Mat are released.
                    rgbMat.Dispose();
                    rgbMat = fullImage.Clone();
                    fullImage.Dispose();
                    rowTop.Dispose();
                    rowBottom.Dispose();
                    tileLeftTop.Dispose();
                    tileRightTop.Dispose();
                    tileLeftBottom.Dispose();
                    tileRightBottom.Dispose();
                }
            }

            return rgbMat;
        }

        /// <summary>
        /// Delegates to ReadTileFromNative; see it for coordinate scaling and edge padding.
        /// </summary>
        public Mat GetTile(int row, int col, int z, int tileSize, int layer)
        {
            return ReadTileFromNative(row, col, z, tileSize, layer);
        }
        /// <summary>
        /// 获取当前色彩模式最接近Python Preview的DYJ内置预览图。
        /// </summary>
        /// <returns>当前色彩模式最接近Python Preview的DYJ内置预览图；不存在时返回 null。</returns>
        public Mat? GetPreviewImageForCurrentColorMode()
        {
            // The thumbnail is read without native correction because ProcessPreviewImage applies
            // correction itself after rotation and post-processing, so it is corrected once.
            Mat? mat = ReadAssociatedImageWithoutNativeProcessing(PrilavelAssociatedImageType.Thumbnail);
            // Rotated so the preview matches the displayed slide orientation; an empty result is
            // passed on unrotated.
            if (mat != null && !mat.Empty() && isRotate90CCW)
            {
                Cv2.Rotate(mat, mat, RotateFlags.Rotate90Counterclockwise);
            }
            ApplyPostProcessing(ref mat);//后处理
            ProcessPreviewImage(ref mat);

            return mat;
        }

        /// <summary>
        /// Applies the display pipeline to a decoded preview in a fixed order: per-channel lookup
        /// tables, native colour and gamma, managed gamma if native gamma did not run, a managed
        /// colour table if native colour did not run, alpha/beta, then CLAHE. RefreshProcessState
        /// runs first so every check sees the coerced mode.
        /// </summary>
        private void ProcessPreviewImage(ref Mat mat)
        {
            if (mat == null || mat.Empty())
                return;

            RefreshProcessState();

            if (ColorChange)
            {
                Mat[] channels;
                // Channels are in BGR order, so channel 0 uses the blue table and channel 2 the
                // red table.
                Cv2.Split(mat, out channels);
                Mat Blue = new Mat();
                Cv2.LUT(channels[0], BLookUpTable, Blue);
                Mat Green = new Mat();
                Cv2.LUT(channels[1], GLookUpTable, Green);
                Mat Red = new Mat();
                Cv2.LUT(channels[2], RLookUpTable, Red);
                Cv2.Merge(new Mat[] { Blue, Green, Red }, mat);
                foreach (var channel in channels)
                    channel.Dispose();

                Blue.Dispose();
                Green.Dispose();
                Red.Dispose();
            }

            (bool nativeColorCorrectionApplied, bool nativeGammaApplied) = ApplyNativeDecodedPreviewCorrections(ref mat);

            if (ExecGamma && !nativeGammaApplied)
            {
                Cv2.LUT(mat, GammaLookUpTable, mat);
            }

            if (Color_Mode != ColorMode.Brilliant && !nativeColorCorrectionApplied)
            {
                ColorCorrectionCsharp.ColorCorrection.ColorTable? ct = null;
                // The slide's own ColorTable is preferred in Real mode; otherwise the global
                // scanner tables apply only in legacy mode.
                if (Color_Mode == ColorMode.Real && ColorTable != null)
                {
                    ct = ColorTable;
                }
                else if (ApplyGlobalScannerLut && Color_Mode == ColorMode.Brilliant && GlobalColorTable.BrilliantColorTable != null)
                {
                    ct = GlobalColorTable.BrilliantColorTable;
                }
                else if (ApplyGlobalScannerLut && Color_Mode == ColorMode.Real && GlobalColorTable.RealColorTable != null)
                {
                    ct = GlobalColorTable.RealColorTable;
                }

                if (ct != null)
                {
                    mat = ColorCorrectionCsharp.ColorCorrection.RgbColorCorrect(mat, ct, ColorCorrectionCsharp.ColorCorrection.ColorStyle.Real);
                }
            }

            if (ExecAB)
            {
                // Alpha and Beta are offset-encoded: Alpha 120 and Beta 110 give gain 1.2 and
                // offset +10, while 100 and 100 leave the image unchanged.
                double alpha = Alpha / 100.0;
                int beta = Beta - 100;
                mat.ConvertTo(mat, -1, alpha, beta);
            }
            if (ExecClahe)
            {
                using Mat imgLab = new Mat();
                // CLAHE works on the lightness plane only, so contrast is equalised without
                // shifting the colour planes; the grid is TilesGridSize by TilesGridSize cells.
                Cv2.CvtColor(mat, imgLab, ColorConversionCodes.BGR2Lab);
                Mat[] labPlanes;
                Cv2.Split(imgLab, out labPlanes);
                // 执行CLAHE
                var clahe = Cv2.CreateCLAHE(ClipLimit, new OpenCvSharp.Size(TilesGridSize, TilesGridSize));
                clahe.Apply(labPlanes[0], labPlanes[0]);
                Cv2.Merge(labPlanes, imgLab);
                Cv2.CvtColor(imgLab, mat, ColorConversionCodes.Lab2BGR);
                foreach (Mat plane in labPlanes)
                    plane.Dispose();
                clahe.Dispose();
            }
        }


        /// <summary>
        /// Collects preview, macro and label images under those keys, leaving out any that are
        /// empty; macro and label go through native correction, the preview through
        /// ProcessPreviewImage. Decode failures from the reads propagate to the caller.
        /// </summary>
        public override IReadOnlyDictionary<string, Mat> GetExternImages()
        {
            var dictionary = new Dictionary<string, Mat>();

            var previewMat = GetPreviewImageForCurrentColorMode();//缩略图
            if (previewMat != null && !previewMat.Empty())
            {
                dictionary.Add("preview", previewMat);
            }

            var macroMat = ReadAssociatedImage(PrilavelAssociatedImageType.Macro);
            if (macroMat != null && !macroMat.Empty())
            {
                dictionary.Add("macro", macroMat);
            }

            var labelMat = ReadAssociatedImage(PrilavelAssociatedImageType.Label);
            if (labelMat != null && !labelMat.Empty())
            {
                dictionary.Add("label", labelMat);
            }

            return dictionary;
        }


        /// <summary>
        /// Reads the XML block named by the header and returns its values keyed by element name. A
        /// missing block (offset 0) gives an empty dictionary and malformed XML throws. WSIType,
        /// AppMag, Date, Time and Version are added whenever the root exists, possibly as null; the
        /// others only when present and parsable: IsRotate and post-process numbers as int, Gamma
        /// as double, CCM as 9 floats, the rates as 3, PostProcessEnabled as text.
        /// </summary>
        public IReadOnlyDictionary<string, object> GetExtraInfos()
        {
            // Splits on commas, skipping empty parts, so "1,2,,3" gives three values; a
            // non-numeric part throws from float.Parse and a wrong count throws, failing the whole
            // parse.
            float[] ParseInvariantFloatArray(string rawValue, int expectedLength, string fieldName)
            {
                float[] values = Array.ConvertAll(
                    rawValue.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
                    part => float.Parse(part, CultureInfo.InvariantCulture));
                if (values.Length != expectedLength)
                    throw new Exception($"{fieldName} must contain exactly {expectedLength} float values.");
                return values;
            }

            var result = new Dictionary<string, object>();
            if (extraInfo.Offset == 0) return result;

            Stream.Seek(extraInfo.Offset, SeekOrigin.Begin);
            var data = Reader.ReadBytes(extraInfo.Length);
            // Trailing NUL padding in the block is removed before parsing.
            var xmlStr = Encoding.UTF8.GetString(data).TrimEnd('\0');

            var xml = XDocument.Parse(xmlStr);
            var root = xml.Element("ExtraInfo");

            var dict = new Dictionary<string, object>();

            if (root != null)
            {
                string? wsiType = root.Element("PRILAVEL.WSIType")?.Value?.Trim();
                string? appMag = root.Element("PRILAVEL.AppMag")?.Value?.Trim();
                string? ccm = root.Element("PRILAVEL.CCM")?.Value?.Trim();
                string? date = root.Element("PRILAVEL.Date")?.Value?.Trim();
                string? time = root.Element("PRILAVEL.Time")?.Value?.Trim();
                string? version = root.Element("PRILAVEL.Version")?.Value?.Trim();
                string? isRotate = root.Element("PRILAVEL.IsRotate")?.Value?.Trim();
                string? colorCorrectMethod = root.Element("PRILAVEL.ColorCorrectMethod")?.Value?.Trim();
                // Unprefixed ColorCorrectMethod and Gamma elements are accepted when the prefixed
                // ones are absent.
                colorCorrectMethod ??= root.Element("ColorCorrectMethod")?.Value?.Trim();
                string? gammaText = root.Element("PRILAVEL.Gamma")?.Value?.Trim();
                gammaText ??= root.Element("Gamma")?.Value?.Trim();

                dict["PRILAVEL.WSIType"] = wsiType!;
                dict["PRILAVEL.AppMag"] = appMag!;
                dict["PRILAVEL.Date"] = date!;
                dict["PRILAVEL.Time"] = time!;
                dict["PRILAVEL.Version"] = version!;
                if (!string.IsNullOrEmpty(colorCorrectMethod))
                    dict["PRILAVEL.ColorCorrectMethod"] = colorCorrectMethod;
                if (!string.IsNullOrEmpty(isRotate) && int.TryParse(isRotate, out int isRotateValue))
                    dict["PRILAVEL.IsRotate"] = isRotateValue;
                if (!string.IsNullOrEmpty(gammaText) && double.TryParse(gammaText, NumberStyles.Any, CultureInfo.InvariantCulture, out double gammaValue))
                    dict["PRILAVEL.Gamma"] = gammaValue;

                // 解析 float 数组
                if (!string.IsNullOrEmpty(ccm))
                {
                    dict["PRILAVEL.CCM"] = ParseInvariantFloatArray(ccm, 9, "CCM");
                }

                // 新增的参数要在临时缓存中要以数组格式进行存储
                string? rgbRate = root.Element("PRILAVEL.RGBRate")?.Value?.Trim();
                if (!string.IsNullOrEmpty(rgbRate))
                {
                    dict["PRILAVEL.RGBRate"] = ParseInvariantFloatArray(rgbRate, 3, "RGBRate");
                }

                string? hsvRate = root.Element("PRILAVEL.HSVRate")?.Value?.Trim();
                if (!string.IsNullOrEmpty(hsvRate))
                {
                    dict["PRILAVEL.HSVRate"] = ParseInvariantFloatArray(hsvRate, 3, "HSVRate");
                }

                string? postProcessEnabled = root.Element("PRILAVEL.PostProcessEnabled")?.Value?.Trim();
                if (!string.IsNullOrEmpty(postProcessEnabled))
                    dict["PRILAVEL.PostProcessEnabled"] = postProcessEnabled;

                string? postProcessBrightness = root.Element("PRILAVEL.PostProcessBrightness")?.Value?.Trim();
                if (!string.IsNullOrEmpty(postProcessBrightness) && int.TryParse(postProcessBrightness, out int brightnessValue))
                    dict["PRILAVEL.PostProcessBrightness"] = brightnessValue;

                string? postProcessContrast = root.Element("PRILAVEL.PostProcessContrast")?.Value?.Trim();
                if (!string.IsNullOrEmpty(postProcessContrast) && int.TryParse(postProcessContrast, out int contrastValue))
                    dict["PRILAVEL.PostProcessContrast"] = contrastValue;

                string? postProcessSaturation = root.Element("PRILAVEL.PostProcessSaturation")?.Value?.Trim();
                if (!string.IsNullOrEmpty(postProcessSaturation) && int.TryParse(postProcessSaturation, out int saturationValue))
                    dict["PRILAVEL.PostProcessSaturation"] = saturationValue;

                string? postProcessSharpness = root.Element("PRILAVEL.PostProcessSharpen")?.Value?.Trim();
                if (!string.IsNullOrEmpty(postProcessSharpness) && int.TryParse(postProcessSharpness, out int sharpnessValue))
                    dict["PRILAVEL.PostProcessSharpen"] = sharpnessValue;

                string? postProcessWhiteEnhancement = root.Element("PRILAVEL.PostProcessWhiteEnhance")?.Value?.Trim();
                if (!string.IsNullOrEmpty(postProcessWhiteEnhancement) && int.TryParse(postProcessWhiteEnhancement, out int whiteEnhancementValue))
                    dict["PRILAVEL.PostProcessWhiteEnhance"] = whiteEnhancementValue;
            }

            return dict;
        }

        /// <summary>
        /// Decodes the flat-field image, mirrors it horizontally, and stores copies at scales 1,
        /// 1/4 and 1/16 in FlatMats, one per layer; a 4096-wide image gives 4096, 1024 and 256.
        /// </summary>
        private void ReadFFCImages()
        {
            Stream.Seek(flatFieldImageInfo.Offset, SeekOrigin.Begin);
            var imgs = Reader.ReadBytes(flatFieldImageInfo.Length);
            using Mat ffcMat = Mat.FromImageData(imgs, ImreadModes.Color);
            Cv2.Flip(ffcMat, ffcMat, FlipMode.Y);// 水平翻转
            for (int i = 0; i < 3; i++)
            {
                Mat resizedMat = ffcMat.Resize(new OpenCvSharp.Size(0, 0), 1.0 / Math.Pow(4, i), 1.0 / Math.Pow(4, i), InterpolationFlags.Linear);
                FlatMats[i] = resizedMat;
            }
        }
        //读取单张图片并返回
        public Mat ReadSingleImageData(ImagePosInfo posInfo, Stream readStream)
        {
            // The region size shrinks by 4 per layer, so a 2048-pixel single image becomes 512 at
            // layer 1 and 128 at layer 2.
            int scale = 1 << (posInfo.Layer * 2);
            int width = DptFile.SingleImageWidth / scale;
            int height = DptFile.SingleImageHeight / scale;
            return ReadRegionFromNative((int)posInfo.X, (int)posInfo.Y, width, height, posInfo.Layer, out _, out _, posInfo.Z);
        }

        /// <summary>
        /// Lists the sides of a single image that border another image: left and top unless the
        /// position is 0, right and bottom unless the image ends exactly at the raw-data width or
        /// height.
        /// </summary>
        public List<FusionDirection> CalculateTileFusionDirection(ImagePosInfo info)
        {
            var result = new List<FusionDirection>();
            if (info.X != 0)
            {
                result.Add(FusionDirection.Left);
            }
            if (info.Y != 0)
            {
                result.Add(FusionDirection.Top);
            }
            if (info.X + DptFile.SingleImageWidth != rawDataWSIWidth)
            {
                result.Add(FusionDirection.Right);
            }
            if (info.Y + DptFile.SingleImageHeight != rawDataWSIHeight)
            {
                result.Add(FusionDirection.Bottom);
            }
            return result;
        }

        //初始化金字塔各层图像的尺寸
        protected void InitResolutions(IDictionary<int, Resolution> resolutions, int tileWidth, int tileHeight)
        {
            // Level i has resolution MinUnitsPerPixel × 4^i, so Mpp 0.25 gives 0.25, 1 and 4 for
            // levels 0 to 2, matching the factor-4 layer scaling used for reads.
            for (var i = 0; i < 3; i++)
            {
                resolutions.Add(i,
                    new Resolution(i, MinUnitsPerPixel * Math.Pow(4, i), tileWidth, tileHeight, 0, 0, 0, 0, 0));
            }
        }

        /// <summary>
        /// 应用色彩校正矩阵(CCM)到图像上
        /// </summary>
        /// <param name="inputImage">原始图像</param>
        /// <param name="ccm">CCM 矩阵（3x3）</param>
        /// <returns>应用CCM后的图像</returns>
        public static unsafe Mat ApplyCCM(Mat inputImage, float[,] ccm)
        {
            if (inputImage == null || inputImage.Empty())
            {
                throw new ArgumentException("Input image is null or empty.");
            }
            if (inputImage.Type() != MatType.CV_8UC3)
            {
                throw new ArgumentException("Input image must be of type CV_8UC3.");
            }
            if (ccm.GetLength(0) != 3 || ccm.GetLength(1) != 3)
            {
                throw new ArgumentException("CCM must be a 3x3 matrix.");
            }

            Mat outputImage = new Mat(inputImage.Size(), inputImage.Type());

            inputImage.ForEachAsVec3b((Vec3b* pixelPtr, int* positionPtr) =>
            {
                int r = positionPtr[0]; // 当前像素行数
                int c = positionPtr[1]; // 当前像素列数

                // 取得 RGB 值
                Vec3b pixel = *pixelPtr;
                float red = pixel.Item0;
                float green = pixel.Item1;
                float blue = pixel.Item2;

                // 计算 RGB 值的变换
                float newRed = ccm[0, 0] * red + ccm[0, 1] * green + ccm[0, 2] * blue;
                float newGreen = ccm[1, 0] * red + ccm[1, 1] * green + ccm[1, 2] * blue;
                float newBlue = ccm[2, 0] * red + ccm[2, 1] * green + ccm[2, 2] * blue;

                // 限制值在 0-255 之间
                byte correctedRed = (byte)(newRed < 0 ? 0 : (newRed > 255 ? 255 : newRed));
                byte correctedGreen = (byte)(newGreen < 0 ? 0 : (newGreen > 255 ? 255 : newGreen));
                byte correctedBlue = (byte)(newBlue < 0 ? 0 : (newBlue > 255 ? 255 : newBlue));

                // 设置变换后的新 RGB 像素值
                outputImage.Set(r, c, new Vec3b(correctedRed, correctedGreen, correctedBlue));
            });

            return outputImage;
        }

        /// <summary>
        /// Returns the index of the first single image whose span can hold position, with size and
        /// overlap shrunk by 4^layer. Positions inside the first image give 0; others step by size
        /// minus overlap. Example: size 2048, overlap 256, position 5000 at layer 0 gives (5000 −
        /// 2048) / 1792 + 1 = 2.
        /// </summary>
        public static int CalculateStartIndex(int singleImgSize, int overlap, int position, int layer)
        {
            int scaledSingleImgSize = singleImgSize / (int)Math.Pow(4, layer);
            int scaledOverlap = overlap / (int)Math.Pow(4, layer);

            if (position < scaledSingleImgSize && position >= 0)
            {
                return 0;
            }
            else
            {
                return (position - scaledSingleImgSize) / (scaledSingleImgSize - scaledOverlap) + 1;
            }
        }

        /// <summary>
        /// Index of the last image covering position, stepping by size minus overlap; a position in
        /// the final overlap band before the slide edge moves back one index. Example: step 1792,
        /// slide 10000, overlap 256: position 5000 gives 2, while 9800 gives 5 and then 4 because
        /// it lies in 9744–10000.
        /// </summary>
        public static int CalculateEndIndex(int singleImgSize, int overlap, int position, int wsiSize, int layer)
        {
            int scaledSingleImgSize = singleImgSize / (int)Math.Pow(4, layer);
            int scaledOverlap = overlap / (int)Math.Pow(4, layer);
            int scaledWsiSize = wsiSize / (int)Math.Pow(4, layer);

            int index = position / (scaledSingleImgSize - scaledOverlap);
            if (position >= scaledWsiSize - scaledOverlap && position < scaledWsiSize)
            {
                index--;
            }
            return index;
        }

        /// <summary>
        /// Builds the blend maps: a 1×overlap row of CalculateSigmoid weights with sign +1 (stored
        /// in fallingColumns) and −1 (risingColumns), repeated down SingleImageHeight rows for
        /// left/right edges, and rotated then repeated across SingleImageWidth for top/bottom
        /// edges. Each set is shrunk by 4 twice for layers 1 and 2, giving twelve maps ordered
        /// layer × 4 + {horizontal falling, horizontal rising, vertical falling, vertical rising}.
        /// </summary>
        private void InitWeightMats()
        {
            int overlap = DptFile.Overlap;
            float reFactor = 0.33f;

            using Mat fallingColumns = new Mat(1, overlap, MatType.CV_32FC3);
            using Mat risingColumns = new Mat(1, overlap, MatType.CV_32FC3);
            for (int i = 0; i < overlap; i++)
            {
                float valueRising = DPTSlideUtils.CalculateSigmoid(i, overlap, reFactor, 1);
                float valueFalling = DPTSlideUtils.CalculateSigmoid(i, overlap, reFactor, -1);
                fallingColumns.Set(0, i, new Vec3f(valueRising, valueRising, valueRising));
                risingColumns.Set(0, i, new Vec3f(valueFalling, valueFalling, valueFalling));
            }

            Mat horizontalFalling = Cv2.Repeat(fallingColumns, DptFile.SingleImageHeight, 1);
            Mat horizontalRising = Cv2.Repeat(risingColumns, DptFile.SingleImageHeight, 1);

            using Mat rowFalling = new Mat(overlap, 1, MatType.CV_32FC3);
            using Mat rowRising = new Mat(overlap, 1, MatType.CV_32FC3);
            Cv2.Rotate(fallingColumns, rowFalling, RotateFlags.Rotate90Clockwise);
            Cv2.Rotate(risingColumns, rowRising, RotateFlags.Rotate90Clockwise);
            Mat verticalFalling = Cv2.Repeat(rowFalling, 1, DptFile.SingleImageWidth);
            Mat verticalRising = Cv2.Repeat(rowRising, 1, DptFile.SingleImageWidth);

            weightMats.Add(horizontalFalling);
            weightMats.Add(horizontalRising);
            weightMats.Add(verticalFalling);
            weightMats.Add(verticalRising);

            Mat horizontalFallingScale1 = horizontalFalling.Resize(new OpenCvSharp.Size(0, 0), 1.0 / 4, 1.0 / 4, InterpolationFlags.Linear);
            Mat horizontalRisingScale1 = horizontalRising.Resize(new OpenCvSharp.Size(0, 0), 1.0 / 4, 1.0 / 4, InterpolationFlags.Linear);
            Mat verticalFallingScale1 = verticalFalling.Resize(new OpenCvSharp.Size(0, 0), 1.0 / 4, 1.0 / 4, InterpolationFlags.Linear);
            Mat verticalRisingScale1 = verticalRising.Resize(new OpenCvSharp.Size(0, 0), 1.0 / 4, 1.0 / 4, InterpolationFlags.Linear);
            weightMats.Add(horizontalFallingScale1);
            weightMats.Add(horizontalRisingScale1);
            weightMats.Add(verticalFallingScale1);
            weightMats.Add(verticalRisingScale1);

            Mat horizontalFallingScale2 = horizontalFallingScale1.Resize(new OpenCvSharp.Size(0, 0), 1.0 / 4, 1.0 / 4, InterpolationFlags.Linear);
            Mat horizontalRisingScale2 = horizontalRisingScale1.Resize(new OpenCvSharp.Size(0, 0), 1.0 / 4, 1.0 / 4, InterpolationFlags.Linear);
            Mat verticalFallingScale2 = verticalFallingScale1.Resize(new OpenCvSharp.Size(0, 0), 1.0 / 4, 1.0 / 4, InterpolationFlags.Linear);
            Mat verticalRisingScale2 = verticalRisingScale1.Resize(new OpenCvSharp.Size(0, 0), 1.0 / 4, 1.0 / 4, InterpolationFlags.Linear);
            weightMats.Add(horizontalFallingScale2);
            weightMats.Add(horizontalRisingScale2);
            weightMats.Add(verticalFallingScale2);
            weightMats.Add(verticalRisingScale2);
        }

        /// <summary>
        /// Multiplies the overlap bands of a tile by the matching weight maps for the sides flagged
        /// in needProcess: [0] left columns, [1] right columns, [2] top rows, [3] bottom rows. The
        /// band width is the overlap divided by 4^layer, e.g. 256 becomes 64 at layer 1.
        /// needProcess comes from SelectEdgeToWeightFusion, which returns null under the same
        /// version check as the early return here.
        /// </summary>
        private void GenerateWeightedMats(ref Mat inputTile, int layer, int[] needProcess = null)
        {
            if (PRILAVELVersion < 1.2)
                return;

            int overlap = DptFile.Overlap / (int)Math.Pow(4, layer);
            int width = inputTile.Width;
            int height = inputTile.Height;
            using Mat CurHorizontalFalling = weightMats[layer * 4 + 0].Clone();
            using Mat CurHorizontalRising = weightMats[layer * 4 + 1].Clone();
            using Mat CurVerticalFalling = weightMats[layer * 4 + 2].Clone();
            using Mat CurVerticalRising = weightMats[layer * 4 + 3].Clone();
            if (needProcess[0] == 1)
            {
                using (Mat roi = inputTile[0, inputTile.Height, 0, overlap])
                {
                    DPTSlideUtils.CalculateMatMultiply(roi, CurHorizontalFalling);
                }
            }
            if (needProcess[1] == 1)
            {
                using (Mat roi = inputTile[0, inputTile.Height, inputTile.Width - overlap, inputTile.Width])
                {
                    DPTSlideUtils.CalculateMatMultiply(roi, CurHorizontalRising);
                }
            }
            if (needProcess[2] == 1)
            {
                using (Mat roi = inputTile[0, overlap, 0, inputTile.Width])
                {
                    DPTSlideUtils.CalculateMatMultiply(roi, CurVerticalFalling);
                }
            }
            if (needProcess[3] == 1)
            {
                using (Mat roi = inputTile[inputTile.Height - overlap, inputTile.Height, 0, inputTile.Width])
                {
                    DPTSlideUtils.CalculateMatMultiply(roi, CurVerticalRising);
                }
            }
        }


        /// <summary>
        /// Chooses which sides of a single image get blended, in GenerateWeightedMats order. The
        /// position is divided by the fused tile size minus overlap: a whole-number quotient marks
        /// the image as starting a fused tile, so its left or top side is blended, otherwise its
        /// right or bottom. Example: 2048-wide images, tileSplitNum 2, overlap 256 give 3840; X
        /// 3840 gives 1.0 (left), X 1792 gives 0.47 (right). Sides on the slide border are then
        /// cleared.
        /// </summary>
        private int[] SelectEdgeToWeightFusion(ImagePosInfo posInfo)
        {
            if (PRILAVELVersion < 1.2)
                return null;

            int[] processLocate = new int[] { 1, 1, 1, 1 };
            // 计算拼合后的大图尺寸
            int tileWidth = DptFile.SingleImageWidth * tileSplitNum;
            int tileHeight = DptFile.SingleImageHeight * tileSplitNum;
            double relativePositionWidth = (double)posInfo.X / (tileWidth - DptFile.Overlap);
            double relativePositionHeight = (double)posInfo.Y / (tileHeight - DptFile.Overlap);
            bool isIntegerWidth = Math.Floor(relativePositionWidth) == relativePositionWidth;
            bool isIntegerHeight = Math.Floor(relativePositionHeight) == relativePositionHeight;
            if (isIntegerWidth)
            {
                processLocate[0] = 1;
                processLocate[1] = 0;
            }
            else
            {
                processLocate[0] = 0;
                processLocate[1] = 1;
            }
            if (isIntegerHeight)
            {
                processLocate[2] = 1;
                processLocate[3] = 0;
            }
            else
            {
                processLocate[2] = 0;
                processLocate[3] = 1;
            }

            if (posInfo.X == 0)
            {
                processLocate[0] = 0;
            }
            if (posInfo.Y == 0)
            {
                processLocate[2] = 0;
            }
            if (posInfo.X + DptFile.SingleImageWidth >= rawDataWSIWidth)
            {
                processLocate[1] = 0;
            }

            if (posInfo.Y + DptFile.SingleImageHeight >= rawDataWSIHeight)
            {
                processLocate[3] = 0;
            }

            return processLocate;
        }



        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Releases the weight maps, the native handle and the file once; later calls skip that but
        /// still forward to the base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    foreach (var mat in weightMats)
                        mat?.Dispose();
                    weightMats.Clear();

                    nativeSlide?.Dispose();

                    DptFile.Close();
                }

                disposedValue = true;
            }

            base.Dispose(disposing);
        }
        #endregion
        //------------------------------新增切片后处理函数------------------------------//
        /// <summary>
        /// 对 Mat 图像应用后处理
        /// </summary>
        public void ApplyPostProcessing(ref Mat mat)
        {
            // Skipped when all five settings are neutral; the flag is kept current by the property
            // setters and the file loader, so the processor is called only with some active
            // setting.
            if (_enablePostProcessing)
            {
                DPTImagePostProcessor.ApplyPostProcessing(ref mat, _brightness, _contrast, _saturation, _sharpness, _whiteEnhancement);
            }
        }
        //------------------------------新增切片后处理函数结束------------------------------//
    }
}
