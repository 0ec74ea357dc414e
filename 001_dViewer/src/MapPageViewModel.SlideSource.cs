/*
 * Opens whole-slide images and keeps the page's colour settings, navigation images and map layers
 * in step with the slide currently shown. A selected item is first normalized so that a WSI DICOM
 * folder or a file inside one becomes a DcmSliceItem. The item then either goes through a native
 * OpenSlide probe or goes straight to the slide source factory. Colour changes flow from the
 * ColorParamsChanged handler into SlideSource through UpdateSlideSourceColorParams, and the tile
 * cache is then cleared. Label, preview and macro images and the file size are built on
 * thread-pool tasks. Their results are posted back to the dispatcher and dropped when
 * _openSliceVersion or SlideSource has changed meanwhile, so a slower load cannot overwrite a
 * newer slice.
 */
using BruTile;
using BruTile.Cache;
using CommunityToolkit.Mvvm.ComponentModel;
using d_Viewer.Editing;
using Mapsui;
using Mapsui.Geometries;
using Mapsui.Layers;
using Mapsui.Styles;
using Mapsui.UI.Wpf;
using NLog;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using OpenSlideSharp;
using OpenSlideSharp.BruTile;
using OpenSlideSharp.BruTile.DICOMSlide;
using OpenSlideSharp.BruTile.DPTSlide;
using OpenSlideSharp.Interop;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace d_Viewer
{
    public partial class MapPageViewModel : ColorParamsModel
    {
        /// <summary>
        /// Starts true because no slice is open yet; every change also raises a change notification
        /// for ShowNoSlidePlaceholder.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowNoSlidePlaceholder))]
        private bool _sliceNotOpened = true;

        private Mapsui.Geometries.Point _lastCenter = new Mapsui.Geometries.Point();
        private DateTime _lastNavigationTrackUpdateUtc = DateTime.MinValue;

        public ObservableCollection<MarkFeature> MarkFeatures { get; set; } = new ObservableCollection<MarkFeature>();

        [ObservableProperty]
        private bool _navigationMapVisible = true;

        [ObservableProperty]
        private bool _labelImageVisible = true;

        [ObservableProperty]
        private double _labelImageWidth = 140d;

        [ObservableProperty]
        private double _labelImageHeight = 400d;

        [ObservableProperty]
        private bool _colorModeVisible = true;

        [ObservableProperty]
        private bool _brilliantColorModeVisible = true;

        [ObservableProperty]
        private bool _superResolutionVisible = true;

        private bool _marksVisible = true;

        [ObservableProperty]
        private bool _scaleRulerVisible = true;

        [ObservableProperty]
        private bool _magnificationBarVisible = true;

        [ObservableProperty]
        private bool _previousNextBtnsVisible = true;

        [ObservableProperty]
        private double _underLensDiameterPreset = 0.1;

        [ObservableProperty]
        private double _underLensDiameter = 0.1;

        [ObservableProperty]
        private double _maxScaleBarValue = 80d;

        [ObservableProperty]
        private ScaleRuleModel _scaleRuleModel = new ScaleRuleModel();

        private double _appMag = 20d;

        [ObservableProperty]
        private double _magDisZoomRatio = 1.6;

        [ObservableProperty]
        private bool _trackRecord = true;

        private bool _isFusionMode = true;
        /// <summary>
        /// Gamma value that ResetColorParams restores when the open slide carries native gamma;
        /// ApplyPrilavelColorDefaults sets it back to 1.0 for each new source before reading the
        /// slide's own value.
        /// </summary>
        private double _prilavelNativeGammaDefaultValue = 1d;

        public MapPageViewModel()
        {
            // The colour handler re-renders the slice and saves per-slide colour settings; the
            // feature handler shows the property dialog and saves marks.
            ColorParamsChanged += MapPageViewModel_ColorParamsChanged;
            OnFeatureAdded += MapPageViewModel_OnFeatureAdded;
        }

        /// <summary>
        /// Returns without saving when MainModel is null. In continuous annotation mode no dialog
        /// is shown, so the mark is saved at once; otherwise ShowDialog blocks and SaveMarks runs
        /// only after the dialog closes.
        /// </summary>
        private void MapPageViewModel_OnFeatureAdded(MarkFeature feature)
        {
            if (MainModel == null)
                return;

            if (!ContinuouslyAnnotation)
                new GeometryPropertyWindow(MainModel, feature) { Edit = false }.ShowDialog();

            SaveMarks();
        }

        private void MapPageViewModel_ColorParamsChanged(object sender, EventArgs e)
        {
            // Rendering runs before the suppression check, so the view always reflects the new
            // colours even when saving them is switched off by _suppressColorParamsPersistence.
            UpdateColorRenders(this);

            if (_suppressColorParamsPersistence)
                return;

            SavePersonalizedColorParams();
        }

        /// <summary>
        /// 将色彩参数（全局或本页面）设置到切片源
        /// </summary>
        public void UpdateSlideSourceColorParams()
        {
            if (SlideSource == null)
                return;

            // The main window's shared settings apply only when global colour mode is on and
            // MainModel exists; otherwise this page's own settings are used. Original and
            // Brilliant map one to one, and any other ColorMode value falls back to Real.
            ColorParamsModel colorParams = IsColorModeGlobalModel && MainModel != null ? MainModel : this;
            SlideSource.Color_Mode = colorParams.ColorMode switch
            {
                ColorMode.Original => SlideSourceBase.ColorMode.Original,
                ColorMode.Brilliant => SlideSourceBase.ColorMode.Brilliant,
                _ => SlideSourceBase.ColorMode.Real,
            };
            SlideSource.GammaValue = colorParams.GammaValue;
            SlideSource.ExecGamma = colorParams.GammaEnabled;
            // The lookup table is rebuilt after both the gamma value and the enable flag are set,
            // so it reflects both.
            SlideSource.UpdateGammaLookUpTable();
        }

        /// <summary>
        /// 色彩参数变化后重新渲染切片与导航图
        /// </summary>
        public void UpdateColorRenders(MapPageViewModel model)
        {
            // Acts on the model passed in rather than on this instance, and does nothing when that
            // model has no slide source.
            if (model?.SlideSource == null)
                return;

            // Order matters: pending tile fetches are stopped, then the new parameters are
            // applied, and only then are cached tiles dropped. The refresh therefore requests
            // tiles rendered with the new colours, and the navigation preview is recoloured last.
            model.SlideTileLayer?.AbortFetch();
            model.UpdateSlideSourceColorParams();
            model.SlideTileLayer?.ClearCache();
            model.MapControl?.RefreshData(ChangeType.Continuous);
            model.ChangePreviewImageColor();
        }

        private void SavePersonalizedColorParams()
        {
            // Settings are keyed by the slice's full path; nothing is saved while no slice is
            // selected or its path is empty.
            if (SliceItem != null && !string.IsNullOrEmpty(SliceItem.FullPath))
                MainWindowViewModel.SavePersonalizedColorParams(SliceItem.FullPath, this);
        }

        private void LoadPersonalizedColorParams(string sliceFilePath)
        {
            MainWindowViewModel.LoadPersonalizedColorParams(sliceFilePath, this);
        }

        public ColorParamsModel CreateColorParamsSnapshot()
        {
            // The snapshot is a separate ColorParamsModel, so later edits on this page do not
            // change it; RestoreColorParams applies it back through ApplyColorParams.
            var snapshot = new ColorParamsModel();
            snapshot.CopyColorParamsFrom(this);

            return snapshot;
        }

        public void RestoreColorParams(ColorParamsModel colorParams)
        {
            ApplyColorParams(colorParams);
        }

        public override void ResetColorParams()
        {
            // After the base reset, a slide with native gamma gets gamma re-enabled at its own
            // native value instead of the base default.
            base.ResetColorParams();

            if (_resetGammaToPrilavelNativeDefault)
            {
                GammaEnabled = true;
                GammaValue = _prilavelNativeGammaDefaultValue;
            }
        }

        private void ApplyPrilavelColorDefaults(SlideSourceBase source)
        {
            // These flags are reset before the type check so that a native gamma from a previously
            // opened DPT slide does not carry over to a non-DPT slide.
            _resetGammaToPrilavelNativeDefault = false;
            _prilavelNativeGammaDefaultValue = 1.0;

            // Brilliant mode is hidden for DPT sources and shown for every other source.
            BrilliantColorModeVisible = source is not DPTSlideBase;

            if (source is not DPTSlideBase dpt)
                return;

            // A global Brilliant mode is switched to Real, because Brilliant is not offered for
            // DPT slides.
            if (MainModel?.ColorMode == ColorMode.Brilliant)
                MainModel.ColorMode = ColorMode.Real;

            // When the slide carries either colour or native gamma correction, the page switches
            // to its own colour settings instead of the global ones.
            var defaultOn = dpt.HasPrilavelColorCorrection || dpt.HasNativeGammaCorrection;
            if (defaultOn)
                SetColorModeGlobalModel(false);

            // Only without saved per-slide settings: the page mode becomes Real if the slide has
            // colour correction, or if it was Brilliant.
            if (NoColorSettings)
            {
                if (dpt.HasPrilavelColorCorrection)
                    ColorMode = ColorMode.Real;
                else if (ColorMode == ColorMode.Brilliant)
                    ColorMode = ColorMode.Real;
            }

            // Example: NativeGammaValue is 2.2 and there are no saved settings. Gamma is enabled
            // at 2.2, and a later ResetColorParams also returns to 2.2 instead of the base
            // default.
            if (dpt.HasNativeGammaCorrection)
            {
                _resetGammaToPrilavelNativeDefault = true;
                _prilavelNativeGammaDefaultValue = dpt.NativeGammaValue;

                if (NoColorSettings)
                {
                    GammaEnabled = true;
                    GammaValue = dpt.NativeGammaValue;
                }
            }
        }
        
        private static void OPSTryOpen(string fileName)
        {
            // A pure probe: the handle is closed straight away. A zero handle raises an exception
            // whose message is the file name followed by the "FTO" resource text.
            var handle = NativeMethods.Open(fileName);
            if (handle == IntPtr.Zero)
                throw new Exception($"{fileName}{Application.Current.FindResource("FTO")}!");
            NativeMethods.Close(handle);
        }

        /// <summary>
        /// An existing DcmSliceItem is returned unchanged. A folder recognized as a DICOM slice is
        /// used directly; otherwise the path is asked for its enclosing WSI DICOM folder. When no
        /// folder is found, the original item is returned.
        /// </summary>
        private static FileSystemItem NormalizeDcmSliceSelection(FileSystemItem selectedItem)
        {
            if (selectedItem is DcmSliceItem)
                return selectedItem;

            string wsDicomSliceFolder = null;
            if (!string.IsNullOrEmpty(selectedItem.FullPath))
            {
                if (Directory.Exists(selectedItem.FullPath) && DcmSliceItem.IsDcmSliceItem(selectedItem.FullPath))
                    wsDicomSliceFolder = selectedItem.FullPath;
                else
                    wsDicomSliceFolder = DcmSliceItem.GetWsDicomSliceFolderFromFile(selectedItem.FullPath);
            }

            if (string.IsNullOrEmpty(wsDicomSliceFolder))
                return selectedItem;

            // A selected file sits inside the DICOM folder, so the new item's parent is the file's
            // grandparent; a selected folder keeps its own parent.
            var parent = File.Exists(selectedItem.FullPath)
                ? selectedItem.ParentFileSystemItem?.ParentFileSystemItem
                : selectedItem.ParentFileSystemItem;
            return new DcmSliceItem(wsDicomSliceFolder) { ParentFileSystemItem = parent };
        }

        /// <summary>
        /// Returns false for DICOM slice items, DICOM slice folders, files inside such folders, and
        /// the .prilavel, .qptiff and .csp extensions, compared case-insensitively; every other
        /// path gets the OpenSlide probe.
        /// </summary>
        private static bool ShouldUseOpenSlidePreCheck(FileSystemItem selectedItem)
        {
            if (selectedItem is DcmSliceItem)
                return false;

            if (!string.IsNullOrEmpty(selectedItem.FullPath))
            {
                if (Directory.Exists(selectedItem.FullPath) && DcmSliceItem.IsDcmSliceItem(selectedItem.FullPath))
                    return false;

                if (DcmSliceItem.GetWsDicomSliceFolderFromFile(selectedItem.FullPath) != null)
                    return false;
            }

            return !selectedItem.FullPath.EndsWith(".prilavel", StringComparison.OrdinalIgnoreCase)
                   && !selectedItem.FullPath.EndsWith(".qptiff", StringComparison.OrdinalIgnoreCase)
                   && !selectedItem.FullPath.EndsWith(".csp", StringComparison.OrdinalIgnoreCase);
        }

        private static SlideSourceBase CreateSlideSource(FileSystemItem selectedItem)
        {
            // DICOM slices are built from their three level files; every other path goes through
            // the SlideSourceBase.Create factory, and a null result there raises the "FTO" error.
            if (selectedItem is DcmSliceItem dcmSliceItem)
                return new DICOMSlideBase(dcmSliceItem.L0DcmFile, dcmSliceItem.L1DcmFile, dcmSliceItem.L2DcmFile, useDICOMProperties: false)
                       ?? throw new Exception($"{selectedItem.FullPath}{Application.Current.FindResource("FTO")}!");

            return (SlideSourceBase)SlideSourceBase.Create(selectedItem.FullPath, useDICOMProperties: false)
                   ?? throw new Exception($"{selectedItem.FullPath}{Application.Current.FindResource("FTO")}!");
        }

        private static Mat CreateDefaultLabelImage()
        {
            // 400 rows by 600 columns, three channels, near-white background. Text is centred at
            // (300, 200): x is shifted left by half the text width, and y down by half its height,
            // because PutText places the text's bottom-left corner at the origin.
            var mat = new Mat(400, 600, MatType.CV_8UC3, new Scalar(251, 251, 251));
            var text = "No Label";
            var fontScale = 1.5;
            var fontThickness = 2;
            var fontFace = HersheyFonts.HersheySimplex;
            var textSize = Cv2.GetTextSize(text, fontFace, fontScale, fontThickness, out var baseLine);
            var textOrg = new OpenCvSharp.Point(300 - textSize.Width / 2, 200 + textSize.Height / 2);
            Cv2.PutText(mat, text, textOrg, fontFace, fontScale, Scalar.Black, fontThickness);
            return mat;
        }

        private static Mat CreateDefaultPreviewImage()
        {
            // 512 by 512 light-grey image with grey text centred at (256, 256) in the same way as
            // the default label.
            var mat = new Mat(512, 512, MatType.CV_8UC3, new Scalar(240, 240, 240));
            var text = "No Preview";
            var fontScale = 1.0;
            var fontThickness = 2;
            var fontFace = HersheyFonts.HersheySimplex;
            var textSize = Cv2.GetTextSize(text, fontFace, fontScale, fontThickness, out _);
            var textOrg = new OpenCvSharp.Point(256 - textSize.Width / 2, 256 + textSize.Height / 2);
            Cv2.PutText(mat, text, textOrg, fontFace, fontScale, Scalar.Gray, fontThickness);
            return mat;
        }

        private void LoadExternImagesAsync(SlideSourceBase source,
            FileSystemItem selectedItem,
            long openSliceVersion,
            bool createMissingImages,
            bool convertAperioPreview)
        {
            // Runs off the UI thread. Only the final assignment is posted back to the dispatcher;
            // the Mats are created and disposed along the way.
            Task.Run(() =>
            {
                try
                {
                    var externImages = source.GetExternImages();
                    bool labelWasMissing = false;
                    // A missing or empty label marks the slice as anonymous when a default label
                    // is drawn; with createMissingImages false, no label is applied.
                    if (!externImages.TryGetValue("label", out var label) || label == null || label.Empty())
                    {
                        if (createMissingImages)
                        {
                            labelWasMissing = true;
                            label = CreateDefaultLabelImage();
                        }
                        else
                        {
                            label = null;
                        }
                    }

                    // Preview cases: a missing preview becomes the default or null; a blank DICOM
                    // preview is discarded so that it can be rebuilt below; otherwise, when
                    // requested, the preview is converted from RGB to BGR channel order in place.
                    if (!externImages.TryGetValue("preview", out var preview) || preview == null || preview.Empty())
                    {
                        preview = createMissingImages ? CreateDefaultPreviewImage() : null;
                    }
                    else if (selectedItem is DcmSliceItem && IsBlankPreviewImage(preview))
                    {
                        preview.Dispose();
                        preview = null;
                    }
                    else if (convertAperioPreview)
                    {
                        Cv2.CvtColor(preview, preview, ColorConversionCodes.RGB2BGR);
                    }
                    // A DICOM slice without a usable preview tries its thumbnail file, then a
                    // render of the whole slide, and only then the default image.
                    if (selectedItem is DcmSliceItem dcmSliceItem &&
                        (preview == null || preview.Empty()))
                    {
                        preview?.Dispose();
                        preview = CreateDcmNavigationPreview(source, dcmSliceItem);

                        if ((preview == null || preview.Empty()) && createMissingImages)
                        {
                            preview?.Dispose();
                            preview = CreateDefaultPreviewImage();
                        }
                    }

                    externImages.TryGetValue("macro", out var macro);
                    // Every extern image not kept as label, preview or macro is disposed here, so
                    // only those three leave this task.
                    DisposeUnusedExternImages(externImages, label, preview, macro);

                    Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        // A newer open, or a replaced SlideSource, makes these images stale; they
                        // are disposed instead of overwriting the current slice's images.
                        if (openSliceVersion != _openSliceVersion || !ReferenceEquals(SlideSource, source))
                        {
                            label?.Dispose();
                            preview?.Dispose();
                            macro?.Dispose();
                            return;
                        }

                        if (labelWasMissing)
                            selectedItem.IsAnonymousSlice = true;

                        ApplyExternImages(label, preview, macro, selectedItem.IsAnonymousSlice, createMissingImages);
                    });
                }
                catch (Exception ex)
                {
                    // With createMissingImages, a failure still gives the page default label and
                    // preview images and marks the slice anonymous, under the same staleness
                    // check.
                    logger.Error(ex, "Failed to load external images for {Path}", selectedItem.FullPath);

                    if (!createMissingImages)
                        return;

                    Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        if (openSliceVersion != _openSliceVersion || !ReferenceEquals(SlideSource, source))
                            return;

                        selectedItem.IsAnonymousSlice = true;
                        ApplyExternImages(CreateDefaultLabelImage(), CreateDefaultPreviewImage(), null, true, createMissingImages);
                    });
                }
            });
        }

        /// <summary>
        /// Identity is compared with ReferenceEquals, so a Mat kept under any key is never
        /// disposed; null entries are skipped.
        /// </summary>
        private static void DisposeUnusedExternImages(IReadOnlyDictionary<string, Mat> images, params Mat[] usedImages)
        {
            foreach (var image in images.Values)
            {
                if (image == null || usedImages.Any(usedImage => ReferenceEquals(usedImage, image)))
                    continue;

                image.Dispose();
            }
        }

        private static Mat CreateDcmNavigationPreview(SlideSourceBase source, DcmSliceItem dcmSliceItem)
        {
            Mat preview = null;
            // The thumbnail DICOM file is preferred when it decodes to a non-blank image;
            // otherwise it is disposed and the slide itself is rendered.
            if (!string.IsNullOrEmpty(dcmSliceItem.ThumbnailDcmFile))
            {
                preview = DICOMSlideBase.ReadSingleFrameDicomImage(dcmSliceItem.ThumbnailDcmFile);
                if (preview != null && !preview.Empty() && !IsBlankPreviewImage(preview))
                    return preview;

                preview?.Dispose();
            }

            return CreatePreviewFromSlideSource(source);
        }

        private static Mat CreatePreviewFromSlideSource(SlideSourceBase source)
        {
            try
            {
                // Scales the longer side of the extent to about 512 pixels. Example: an extent of
                // 40960 by 20480 gives 80 units per pixel and a slice of roughly 512 by 256. An
                // empty extent gives 0 and returns null.
                var resolution = Math.Max(source.Schema.Extent.Height, source.Schema.Extent.Width) / 512.0;
                if (resolution <= 0 || double.IsNaN(resolution) || double.IsInfinity(resolution))
                    return null;

                var preview = source.GetSlice(new SliceInfo
                {
                    Extent = source.Schema.Extent,
                    Resolution = resolution
                });

                // Blank or empty renders are disposed and reported as null, as is any exception,
                // which is logged as a warning.
                if (preview == null || preview.Empty() || IsBlankPreviewImage(preview))
                {
                    preview?.Dispose();
                    return null;
                }

                return preview;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to create navigation preview from slide source.");
                return null;
            }
        }

        /// <summary>
        /// Null or empty counts as blank. The image is shrunk to at most 64 by 64 with area
        /// averaging, and it counts as blank when the largest per-channel standard deviation is
        /// below 1.0. Example: a uniform 240-grey image has deviation 0 and is blank.
        /// </summary>
        private static bool IsBlankPreviewImage(Mat image)
        {
            if (image == null || image.Empty())
                return true;

            using var small = new Mat();
            var scaleWidth = Math.Min(64, image.Width);
            var scaleHeight = Math.Min(64, image.Height);
            if (scaleWidth <= 0 || scaleHeight <= 0)
                return true;

            Cv2.Resize(image, small, new OpenCvSharp.Size(scaleWidth, scaleHeight), 0, 0, InterpolationFlags.Area);
            Cv2.MeanStdDev(small, out _, out var stdDev);
            return Math.Max(stdDev.Val0, Math.Max(stdDev.Val1, stdDev.Val2)) < 1.0;
        }

        /// <summary>
        /// Takes ownership of all three Mats: each is converted to a BitmapSource where usable,
        /// then disposed at the end.
        /// </summary>
        private void ApplyExternImages(Mat label,
            Mat preview,
            Mat macro,
            bool isAnonymousSlice,
            bool createMissingImages)
        {
            if (label != null && !label.Empty())
                LabelImage = label.ToBitmapSource();
            if (preview != null && !preview.Empty())
                SetPreviewImage(preview);

            // The macro is shown only for non-anonymous slides; a landscape macro is rotated 90
            // degrees to portrait. Without one, and with createMissingImages set, a copy of the
            // label stands in.
            if (macro != null && !macro.Empty() && !isAnonymousSlice)
            {
                MacroImage = macro.ToBitmapSource();
                if (macro.Width > macro.Height)
                    MacroImage = new TransformedBitmap(MacroImage, new RotateTransform(90));
            }
            else if (createMissingImages && LabelImage != null)
            {
                // if macro is null or empty, use label image as macro image
                MacroImage = LabelImage.Clone();
            }

            // RmacroImage is always MacroImage rotated a further 90 degrees.
            if (MacroImage != null)
                RmacroImage = new TransformedBitmap(MacroImage, new RotateTransform(90));

            label?.Dispose();
            preview?.Dispose();
            macro?.Dispose();
        }
        
        private static bool TryGetDimensions(SlideSourceBase source, double unitsPerPixel, out long pxW, out long pxH)
        {
            // Pixel dimensions reported by the source win. The fallback divides the extent by
            // unitsPerPixel and rounds: an extent of 10000 at 0.25 gives 40000 pixels. It returns
            // false when either side comes out zero or negative.
            if (source.ExternInfo.TryGetValue("Dimensions", out var dim) && dim is ImageDimension id)
            {
                pxW = id.Width;
                pxH = id.Height;
                return true;
            }

            // fallback：由 Schema 与 unitsPerPixel 反算
            var ext = source.Schema.Extent; // 这里通常是世界单位（与 unitsPerPixel 同单位）
            pxW = (long) Math.Round(ext.Width / unitsPerPixel);
            pxH = (long) Math.Round(ext.Height / unitsPerPixel);

            return pxW > 0 && pxH > 0;
        }
        
        private static string FormatImagePixels(long pxW, long pxH, double unitsPerPixel)
        {
            // Example: 40000 by 30000 pixels at 0.25 gives "40000 pixel × 30000 pixel (10000.00μm
            // × 7500.00μm)".
            var wUm = (pxW * unitsPerPixel).ToString("F2");
            var hUm = (pxH * unitsPerPixel).ToString("F2");
            return $"{pxW} pixel × {pxH} pixel ({wUm}μm × {hUm}μm)";
        }
        
        private static string NormalizeScanTime(string scanningTime)
        {
            if (string.IsNullOrWhiteSpace(scanningTime))
                return scanningTime;

            // The input order is two-digit year, then day, then month. For example, "24/05/03
            // 10:20:30" becomes "2024-03-05 10:20:30". Strings that do not match, and null or
            // whitespace, are returned unchanged.
            if (DateTime.TryParseExact(
                    scanningTime,
                    "yy/dd/MM HH:mm:ss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var parsed))
            {
                return parsed.ToString("yyyy-MM-dd HH:mm:ss");
            }

            return scanningTime;
        }

        private static bool TryGetDouble(IReadOnlyDictionary<string, object> externInfo, string key, out double value)
        {
            value = 0;
            // Any stored object is turned into invariant text before parsing, so boxed numbers and
            // strings both work; a missing key or unparsable text yields false with value 0.
            return externInfo.TryGetValue(key, out var obj) &&
                   double.TryParse(Convert.ToString(obj, CultureInfo.InvariantCulture), NumberStyles.Any,
                       CultureInfo.InvariantCulture, out value);
        }

        private static bool TryGetString(IReadOnlyDictionary<string, object> externInfo, string key, out string value)
        {
            // A missing key, a null value or a whitespace-only value returns false; value is never
            // left null.
            value = string.Empty;
            if (!externInfo.TryGetValue(key, out var obj))
                return false;

            value = Convert.ToString(obj, CultureInfo.InvariantCulture) ?? string.Empty;
            return !string.IsNullOrWhiteSpace(value);
        }

        private static bool TryGetLong(IReadOnlyDictionary<string, object> externInfo, string key, out long value)
        {
            value = 0;
            // NumberStyles.Any accepts invariant thousands separators, so "1,024" parses as 1024;
            // failure leaves value at 0.
            return externInfo.TryGetValue(key, out var obj) &&
                   long.TryParse(Convert.ToString(obj, CultureInfo.InvariantCulture), NumberStyles.Any,
                       CultureInfo.InvariantCulture, out value);
        }
        
        private static string TruncateScanTime(string value)
        {
            // 截前部分：取前 19 个字符（YYYY-MM-DD HH:mm:ss）
            if (string.IsNullOrEmpty(value))
                return value;

            const int len = 19; // "YYYY-MM-DD HH:mm:ss".Length
            // Longer values lose everything after the seconds field, such as a fractional part or
            // a zone suffix; shorter ones are returned whole.
            return value.Length <= len ? value : value.Substring(0, len);
        }

        private void InitializeMapLayers(SlideSourceBase source)
        {
            // The map is cleared and rebuilt with the tile layer first, so the slide draws beneath
            // the point, edit, counting-area and cell-mark layers added after it.
            SlideTileLayer = new SlideTileLayer(source);

            ControlledPointLayer = new WritableLayer
            {
                Name = "ControlledPointLayer",
                Style = null,
                IsMapInfoLayer = true
            };

            EditLayer = new WritableLayer
            {
                Name = "EditLayer",
                Style = null,
                IsMapInfoLayer = true
            };

            AreaLayer = new WritableLayer
            {
                Name = "CountingAreaEditLayer",
                Style = null,
                IsMapInfoLayer = true
            };

            // Cell marks draw as red outlined symbols with no fill at 0.6 scale; the other
            // writable layers have no layer style.
            CellMarkLayer = new WritableLayer
            {
                Name = "CellEditLayer",
                Style = new SymbolStyle()
                {
                    SymbolScale = 0.6,
                    Outline = new Mapsui.Styles.Pen()
                    {
                        Color = Mapsui.Styles.Color.Red,
                        Width = 3
                    },
                    Fill = null
                },
                IsMapInfoLayer = true
            };

            MapControl.Map.Layers.Clear();
            MapControl.Map.Layers.Add(SlideTileLayer);
            MapControl.Map.Layers.Add(ControlledPointLayer);
            MapControl.Map.Layers.Add(EditLayer);
            MapControl.Map.Layers.Add(AreaLayer);
            MapControl.Map.Layers.Add(CellMarkLayer);

            // Created after the layers are on the map, and bound to the area and cell-mark layers
            // of this slide.
            CountingAreaManager = new CountingAreaManager(AreaLayer, CellMarkLayer, MapControl);
        }

        private void LoadFileSizeAsync(FileSystemItem selectedItem, long openSliceVersion)
        {
            // The size is computed on the thread pool and shown only if no other slice has been
            // opened since.
            Task.Run(() =>
            {
                var fileSize = GetFileSystemItemSize(selectedItem.FullPath);
                var fileSizeText = FormatFileSize(fileSize);

                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (openSliceVersion == _openSliceVersion)
                        FileSize = fileSizeText;
                });
            });
        }

        private static long GetFileSystemItemSize(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return 0L;

            try
            {
                // Only top-level files of a folder are summed, so subfolders are not counted. Any
                // exception makes the whole result 0 rather than a partial sum.
                if (File.Exists(path))
                    return new FileInfo(path).Length;

                if (Directory.Exists(path))
                    return Directory.EnumerateFiles(path, "*", SearchOption.TopDirectoryOnly)
                        .Sum(static file => new FileInfo(file).Length);
            }
            catch
            {
                // Files that become unavailable while scanning are reported as size 0.
            }

            return 0L;
        }

        private static string FormatFileSize(long bytes)
        {
            string[] units = ["B", "KB", "MB", "GB", "TB"];
            double size = Math.Max(0L, bytes);
            int unitIndex = 0;

            // Divides by 1024 until the value is below 1024 or TB is reached. For example, 1536
            // gives "1.5KB", 2097152 gives "2MB", 500 gives "500B", and negative sizes are clamped
            // to "0B".
            while (size >= 1024d && unitIndex < units.Length - 1)
            {
                size /= 1024d;
                unitIndex++;
            }

            return unitIndex == 0 ? $"{size:0}{units[unitIndex]}" : $"{size:0.##}{units[unitIndex]}";
        }

        private static void AppendTrajectoryLogAsync(string trajectoryDir,
            string trajectoryLogFile,
            string selectedItemName,
            DateTime openedAt)
        {
            // Fire-and-forget on the thread pool: the directory is created on first use, and each
            // open appends one line stamped with openedAt rather than the time of writing.
            Task.Run(() =>
            {
                if (!Directory.Exists(trajectoryDir))
                    Directory.CreateDirectory(trajectoryDir);

                File.AppendAllText(trajectoryLogFile, $"#{openedAt:yyyy-MM-dd HH:mm:ss} open {selectedItemName}\n");
            });
        }
    }
}
