/*
 * Opens a slide file in the map view model and finishes its setup in stages. OnOpenSlice saves the
 * previous slice's marks, closes its resources and bumps a version counter. It then builds the
 * slide source, sets color flags and color parameters, builds the map layers, and queues
 * CompleteOpenSlice on the WPF dispatcher. Completion, the auto-close of the opening indicator and
 * the initial fit each compare their captured version with _openSliceVersion, so work from a
 * superseded open is dropped. The rest maps viewport resolution to a scale-bar value and back, and
 * keeps the navigation preview image in step with the color settings.
 */
using BruTile;
using CommunityToolkit.Mvvm.ComponentModel;
using Mapsui;
using Mapsui.Geometries;
using Mapsui.Layers;
using Mapsui.Styles;
using Mapsui.UI;
using Mapsui.Utilities;
using NLog;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using OpenSlideSharp;
using OpenSlideSharp.BruTile;
using OpenSlideSharp.BruTile.CSPSlide;
using OpenSlideSharp.BruTile.DPTSlide;
using OpenSlideSharp.BruTile.QptiffSlide;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using Size = OpenCvSharp.Size;
using Brush = System.Windows.Media.Brush;

namespace d_Viewer
{
    public partial class MapPageViewModel : ColorParamsModel
    {
        /// <summary>
        /// Sets view state for each source type and returns the scan magnification, which defaults
        /// to 20 when no metadata key supplies one. The type checks run in order, so a source that
        /// matches an earlier branch never reaches a later one, and the final branch covers every
        /// other source using DICOM-style keys. Each branch starts LoadExternImagesAsync and passes
        /// it the open version.
        /// </summary>
        private double ConfigureOpenedSource(SlideSourceBase source, FileSystemItem? selectedItem, double unitsPerPixel, long openSliceVersion)
        {
            double mag = 20;
            // Per-slice flags are reset before branching so that values from the previous slide
            // don't carry over into a branch that never sets them.
            selectedItem.IsAnonymousSlice = false;
            IsQptiff = false;
            DPTSlide = null;
            ZLevelPanelVisible = false;

            if (source is DPTSlideBase dptSlide)
            {
                ZMinimum = dptSlide.DptFile.StartZ;
                ZMaximum = dptSlide.DptFile.EndZ;
                DPTSlide = dptSlide;
                // The Z-level panel shows only when the file holds more than one Z stack.
                ZLevelPanelVisible = dptSlide.DptFile.ZStacks > 1;
                // Only the DPT branch asks for missing images not to be created.
                LoadExternImagesAsync(source, selectedItem, openSliceVersion, createMissingImages: false, convertAperioPreview: false);

                if (TryGetDouble(dptSlide.ExternInfo, "PRILAVEL.AppMag", out double appMag))
                {
                    mag = appMag;
                }

                ImagePixels = FormatImagePixels(dptSlide.WSIWidth, dptSlide.WSIHeight, dptSlide.MinUnitsPerPixel);
                bool hasDate = TryGetString(source.ExternInfo, "PRILAVEL.Date", out var date);
                var hasTime = TryGetString(source.ExternInfo, "PRILAVEL.Time", out var time);
                // Joins whichever of date and time is non-blank with a space: a date with a blank
                // time gives just the date. If neither key is found, ScanningTime keeps its
                // earlier value.
                if (hasDate || hasTime)
                    ScanningTime = string.Join(" ", new[] { date, time }.Where(value => !string.IsNullOrWhiteSpace(value)));
            }
            else if (source is OpenSlideBase)
            {
                // Preview conversion is deferred only when the version key parses as a number of
                // at least 1.1. For example, "1.0" gives false and "1.2" gives true, and a missing
                // or non-numeric value gives false. Invariant culture makes "1.1" parse the same
                // under any system locale.
                var deferPreview = source.ExternInfo.TryGetValue("aperio.SVS.Version", out var svsVersion)
                    && double.TryParse(Convert.ToString(svsVersion, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var version)
                    && version >= 1.1;
                LoadExternImagesAsync(source, selectedItem, openSliceVersion, createMissingImages: true, convertAperioPreview: deferPreview);

                if (TryGetDouble(source.ExternInfo, "aperio.AppMag", out var appMag))
                {
                    mag = appMag;
                }

                // ImagePixels is set only when TryGetDimensions succeeds; otherwise it keeps its
                // earlier value.
                if (TryGetDimensions(source, unitsPerPixel, out var width, out var height))
                {
                    ImagePixels = FormatImagePixels(width, height, unitsPerPixel);
                }
                // Here both the date and the time keys must be present, unlike the DPT branch,
                // which accepts either one.
                if (source.ExternInfo.TryGetValue("aperio.Date", out var date) && source.ExternInfo.TryGetValue("aperio.Time", out var time))
                    ScanningTime = $"{date} {time}";
            }
            else if (source is QptiffSlideBase qptiffSlide)
            {
                // Qptiff slides hide the color mode selector and switch on fusion mode, and their
                // magnification comes straight from the slide rather than from metadata.
                ColorModeVisible = false;
                IsQptiff = true;
                IsFusionMode = true;
                LoadExternImagesAsync(source, selectedItem, openSliceVersion, createMissingImages: true, convertAperioPreview: false);
                mag = qptiffSlide.Mag;

                ImagePixels = FormatImagePixels(qptiffSlide.QptiffSlide.Width, qptiffSlide.QptiffSlide.Height, qptiffSlide.MinUnitsPerPixel);
                ScanningTime = TruncateScanTime(qptiffSlide.ScanTime);
            }
            else if (source is CSPSlideBase cspSlide)
            {
                LoadExternImagesAsync(source, selectedItem, openSliceVersion, true, false);
                if (TryResolveCspAppMag(cspSlide.ExternInfo, out var cspMag))
                {
                    mag = cspMag;
                }
                // The width and height keys are preferred. If either is missing, the code falls
                // back to TryGetDimensions with the same units per pixel.
                if (TryGetLong(cspSlide.ExternInfo, "CSP.ImageWidth", out var width) && TryGetLong(cspSlide.ExternInfo, "CSP.ImageHeight", out var height))
                {
                    ImagePixels = FormatImagePixels(width, height, unitsPerPixel);
                }
                else if (TryGetDimensions(cspSlide, unitsPerPixel, out width, out height))
                {
                    ImagePixels = FormatImagePixels(width, height, unitsPerPixel);
                }

                if (cspSlide.ExternInfo.TryGetValue("CSP.Date", out var date) && cspSlide.ExternInfo.TryGetValue("CSP.Time", out var time))
                    ScanningTime = $"{date} {time}";
            }
            else
            {
                LoadExternImagesAsync(source, selectedItem, openSliceVersion, createMissingImages: true, convertAperioPreview: false);

                // The value is cast to string and must equal "ColorCorrected" exactly. Color mode
                // controls are hidden for corrected images.
                source.ColorCorrected = source.ExternInfo.TryGetValue("DICOM.ColorCorrected", out var colorCorrected) && (string)colorCorrected == "ColorCorrected";
                ColorModeVisible = !source.ColorCorrected;

                if (TryGetDouble(source.ExternInfo, "DICOM.AppMag", out var appMag))
                {
                    mag = appMag;
                }
                else if (TryGetDouble(source.ExternInfo, "MPP", out var mpp) && mpp > 0)
                {
                    // Without a magnification key, magnification is estimated as 10 / MPP: MPP
                    // 0.25 gives 40 and MPP 0.5 gives 20. The mpp > 0 check rules out division by
                    // zero.
                    mag = 10.0 / mpp;
                }

                if (TryGetLong(source.ExternInfo, "Width", out var width) && TryGetLong(source.ExternInfo, "Height", out var height))
                {
                    ImagePixels = FormatImagePixels(width, height, unitsPerPixel);
                }
                else if (TryGetDimensions(source, unitsPerPixel, out width, out height))
                {
                    ImagePixels = FormatImagePixels(width, height, unitsPerPixel);
                }
                var hasDate = TryGetString(source.ExternInfo, "DICOM.Date", out var date);
                var hasTime = TryGetString(source.ExternInfo, "DICOM.Time", out var time);
                if (hasDate || hasTime)
                    ScanningTime = string.Join(" ", new[] { date, time }.Where(v => !string.IsNullOrWhiteSpace(v)));
            }

            return mag;
        }


        /// <summary>
        /// Returns without doing anything when there is no map control or main model. The
        /// synchronous part builds the source and the layers, and the rest runs later in
        /// CompleteOpenSlice.
        /// </summary>
        public void OnOpenSlice(FileSystemItem? selectedItem)
        {
            if (MapControl == null || MainModel == null)
                return;

            // Marks are saved before CloseCurrentSliceResources runs, so the outgoing slice's
            // marks are written while its state still exists.
            if (!SliceNotOpened && SliceItem != null)
            {
                //Save current Marks
                SaveMarks();
            }
            IsOpeningSlice = true;
            CloseCurrentSliceResources(true, true);
            // The incremented version identifies this open. Each deferred step compares it with
            // _openSliceVersion and does nothing if a newer open has started.
            var openSliceVersion = ++_openSliceVersion;

            FieldOfViewVisible = false;

            try
            {
                // When normalization returns a different item, the main model's selection and
                // address text are updated to show the item actually being opened.
                var normalizedSelectedItem = NormalizeDcmSliceSelection(selectedItem);
                if (!ReferenceEquals(normalizedSelectedItem, selectedItem))
                {
                    selectedItem = normalizedSelectedItem;
                    MainModel.SelectedItem = selectedItem;
                    MainModel.BrowseAddressText = selectedItem.FullPath;
                }

                if (ShouldUseOpenSlidePreCheck(selectedItem))
                    OPSTryOpen(selectedItem.FullPath);

                var source = CreateSlideSource(selectedItem);
                // Both color mode selectors start visible. The OpenSlide and CSP branches below
                // may hide ColorModeVisible, and ConfigureOpenedSource can change it again later.
                ColorModeVisible = true;
                BrilliantColorModeVisible = true;
                // 获取文件通道信息
                if (source is QptiffSlideBase qptiffSlide)
                {
                    // Every channel starts checked, and the checked channel names are pushed to
                    // the slide together with the current fusion mode.
                    ChannelColors = qptiffSlide.QptiffSlide.ChannelColorByName.ToDictionary(
                                        item => item.Key, item => new ChannelItem(item.Value, true));
                    qptiffSlide.SetChannelState(IsFusionMode, ChannelColors.Where(i => i.Value.IsChecked).Select(i => i.Key));
                }
                else if (source is OpenSlideBase)
                {
                    // An OpenSlide source counts as color corrected when either of its two
                    // metadata flags reads exactly "ColorCorrected".
                    source.ColorCorrected =
                        (source.ExternInfo.TryGetValue("aperio.SVS.ColorCorrected", out var colorCorrected) && (string)colorCorrected == "ColorCorrected") ||
                        (source.ExternInfo.TryGetValue("DICOM.ColorCorrected", out var DICOMcolorCorrected) && (string)DICOMcolorCorrected == "ColorCorrected");
                    ColorModeVisible = !source.ColorCorrected;
                }
                else if (source is CSPSlideBase)
                {
                    // CSP sources are always treated as color corrected, so their color mode
                    // selector is hidden.
                    source.ColorCorrected = true;
                    ColorModeVisible = false;
                }
                SlideSource = source;
                // The RGB and gamma lookup tables are built after SlideSource is assigned and
                // before the color parameters are loaded.
                source.InitRGBLUT();
                source.UpdateGammaLookUpTable();
                // The flag stays set while personalized parameters and defaults are applied, so
                // those assignments are not persisted back. The finally block clears it even if
                // loading throws.
                _suppressColorParamsPersistence = true;
                try
                {
                    LoadPersonalizedColorParams(selectedItem.FullPath);
                    ApplyPrilavelColorDefaults(source);
                }
                finally
                {
                    _suppressColorParamsPersistence = false;
                }

                UpdateSlideSourceColorParams();
                InitializeMapLayers(source);

                SliceItem = selectedItem;

                // Completion is queued rather than run here, so it happens after this call has
                // returned.
                ScheduleOpenSliceCompletion(selectedItem, source, openSliceVersion);
            }
            catch
            {
                // On failure, only the opening indicator for this version is cleared, and the
                // exception is rethrown to the caller.
                CloseOpeningSlice(openSliceVersion);
                throw;
            }
        }

        /// <summary>
        /// Clears the opening indicator after a delay that scales with magnification.
        /// CloseOpeningSlice ignores the call if another open has started in the meantime.
        /// </summary>
        private void ScheduleOpeningSliceAutoClose(long openSliceVersion, double appMag)
        {
            var delayMilliseconds = GetOpeningSliceAutoCloseDelayMilliseconds(appMag);
            Task.Run(async () =>
            {
                await Task.Delay(delayMilliseconds);
                // Marshals back to the dispatcher thread before touching IsOpeningSlice.
                await Application.Current.Dispatcher.InvokeAsync(() => CloseOpeningSlice(openSliceVersion), DispatcherPriority.Render);
            });
        }

        private static int GetOpeningSliceAutoCloseDelayMilliseconds(double appMag)
        {
            // NaN, infinite or non-positive magnifications fall back to the base magnification,
            // which yields exactly the base delay.
            if (double.IsNaN(appMag) || double.IsInfinity(appMag) || appMag <= 0)
            {
                appMag = OpeningSliceAutoCloseBaseAppMag;
            }

            // The delay grows linearly with magnification and is then clamped and rounded. For
            // example, twice the base magnification gives twice the base delay before clamping.
            var delay = OpeningSliceAutoCloseBaseMilliseconds * appMag / OpeningSliceAutoCloseBaseAppMag;
            return (int)Math.Round(Math.Clamp(delay, OpeningSliceAutoCloseMinMilliseconds, OpeningSliceAutoCloseMaxMilliseconds));
        }

        private void ScheduleOpenSliceCompletion(FileSystemItem selectedItem, SlideSourceBase source, long openSliceVersion)
        {
            // InvokeAsync posts the completion to the dispatcher queue, so it runs only after the
            // current dispatcher work returns.
            Task.Run(async () =>
            {
                await Application.Current.Dispatcher.InvokeAsync(() => CompleteOpenSlice(selectedItem, source, openSliceVersion), DispatcherPriority.Render);
            });
        }

        private bool ShouldEnableSuperResolution(SlideSourceBase? source, double mag)
        {
            // Super resolution is offered only when it is enabled in the main model (or there is
            // no main model), magnification is above 20, and the source is not Qptiff. For
            // example, mag 20 gives false and mag 40 gives true.
            return (MainModel?.UseSuperResolution ?? true) && mag > 20 && source != null && source is not QptiffSlideBase;
        }

        public void UpdateSuperResolutionAvailability()
        {
            var enabled = ShouldEnableSuperResolution(SlideSource, AppMag);
            SuperResolutionVisible = enabled;
            if (SlideSource != null)
            {
                SlideSource.SuperResolutionEnabled = enabled;
            }
        }

        public void UpdateMagnificationMappingStandard()
        {
            if (SlideSource == null)
            {
                return;
            }

            // The scale is captured before the resolutions are recomputed, so after a change of
            // standard the view zooms back to the same scale-bar value.
            var currentScale = GetCurrentScaleBarValue();
            UpdateMagnificationResolutions(AppMag);

            if (currentScale != null)
            {
                ZoomToScaleBarValue(currentScale.Value);
            }
            else
            {
                RefreshScaleBarValue();
            }
        }

        private int GetMagnificationBaseResolution()
        {
            // The international general standard gives a base of 10 and any other standard gives
            // 15. This base is added into _x1Resolution.
            return MainModel?.MagnificationMappingStandard == MagnificationMappingStandard.InternationalGeneral ? 10 : 15;
        }

        private void UpdateMagnificationResolutions(double mag)
        {
            if (mag <= 0)
            {
                return;
            }

            // Takes the primary screen width from Windows Forms and falls back to the WPF system
            // parameter.
            double screenWidth = System.Windows.Forms.Screen.PrimaryScreen?.Bounds.Width ?? SystemParameters.PrimaryScreenWidth;
            double bearingDistance = screenWidth / 10000;
            var magnificationBaseResolution = GetMagnificationBaseResolution();

            // _x1Resolution is the map resolution at scale 1, and each other level divides it by
            // its factor. For example, a 1920-wide screen gives a bearingDistance of 0.192. With
            // mag 40 and base 10, that gives 0.192 / 40 + 10 = 10.0048, and the 2x level is
            // 5.0024.
            _x1Resolution = 1d / mag * bearingDistance + magnificationBaseResolution;
            _x2Resolution = _x1Resolution / 2;
            _x4Resolution = _x1Resolution / 4;
            _x10Resolution = _x1Resolution / 10;
            _x20Resolution = _x1Resolution / 20;
            _x40Resolution = _x1Resolution / 40;

            UpdateZoomLimits();
        }

        private static double ResolveMaxScaleBarValue(double appMag)
        {
            // Only a magnification within tolerance of 80 gets the high maximum scale-bar value.
            return Math.Abs(appMag - 80) <= ScaleBarComparisonTolerance
                ? HighMagnificationMaxScaleBarValue
                : DefaultMaxScaleBarValue;
        }

        private void UpdateMaxScaleBarValue(double appMag)
        {
            var maxScaleBarValue = ResolveMaxScaleBarValue(appMag);
            // CanZoomTo160 is updated before the early return, and the 159.999 threshold absorbs
            // floating-point error.
            CanZoomTo160 = maxScaleBarValue >= 159.999;
            if (Math.Abs(MaxScaleBarValue - maxScaleBarValue) <= ScaleBarComparisonTolerance)
            {
                return;
            }

            MaxScaleBarValue = maxScaleBarValue;
            UpdateZoomLimits();

            // Writes the backing field instead of the property to compare, and lowers the current
            // value when it exceeds the new maximum.
            if (_scaleBarValue > maxScaleBarValue)
            {
                ScaleBarValue = maxScaleBarValue;
            }
        }

        private void UpdateZoomLimits()
        {
            if (MapControl?.Map?.Limiter == null || _x1Resolution <= 0)
            {
                return;
            }

            // Zoom spans resolutions from 128 down to _x1Resolution / MaxScaleBarValue. For
            // example, _x1Resolution 10 with a maximum of 80 gives a finest resolution of 0.125.
            MapControl.Map.Limiter.ZoomLimits = new MinMax(128, _x1Resolution / MaxScaleBarValue);
        }

        private double GetLimitedResolutionForScale(double scale)
        {
            // A scale s maps to the resolution _x1Resolution / s; for example, scale 20 with
            // _x1Resolution 10 gives 0.5. The result then passes through the map limiter so it
            // respects the zoom limits and the map extent.
            var resolution = _x1Resolution / scale;
            if (MapControl?.Map?.Limiter == null || MapControl.Viewport == null)
            {
                return resolution;
            }

            return MapControl.Map.Limiter.LimitResolution(
                resolution,
                MapControl.Viewport.Width,
                MapControl.Viewport.Height,
                MapControl.Map.Resolutions,
                MapControl.Map.Envelope);
        }

        private void RefreshScaleBarValue()
        {
            var scaleBarValue = GetCurrentScaleBarValue();
            if (scaleBarValue == null)
            {
                return;
            }

            EnlargeScale = scaleBarValue.Value;
            // Sets the backing field rather than the ScaleBarValue property, then raises change
            // notifications for it and the two virtual-magnification properties.
            _scaleBarValue = scaleBarValue.Value;
            NotifyScaleBarValueChanged();
        }

        private void NotifyScaleBarValueChanged()
        {
            OnPropertyChanged(nameof(ScaleBarValue));
            OnPropertyChanged(nameof(IsVirtualMagnification));
            OnPropertyChanged(nameof(ShowVirtualMagnificationWarning));
        }

        private double? GetCurrentScaleBarValue()
        {
            if (MapControl?.Viewport == null || MapControl.Viewport.Resolution <= 0 || _x1Resolution <= 0)
            {
                return null;
            }

            // Does the inverse of GetLimitedResolutionForScale: scale = _x1Resolution / viewport
            // resolution, clamped to the range 0.1 to MaxScaleBarValue. For example, 10 / 0.25
            // gives 40. Returns null while the viewport or the base resolution is unknown.
            return Math.Clamp(_x1Resolution / MapControl.Viewport.Resolution, 0.1, MaxScaleBarValue);
        }

        private void ZoomToScaleBarValue(double scale, int duration = 0)
        {
            if (MapControl?.Viewport == null || _x1Resolution <= 0)
            {
                return;
            }

            // Clamps the scale to the same range as GetCurrentScaleBarValue. Afterwards, the scale
            // bar is read back from the viewport, which may differ from the request if the limiter
            // adjusted it.
            scale = Math.Clamp(scale, 0.1, MaxScaleBarValue);
            var resolution = GetLimitedResolutionForScale(scale);
            MapControl.Navigator.ZoomTo(resolution, duration);
            RefreshScaleBarValue();
        }

        private void CompleteOpenSlice(FileSystemItem selectedItem, SlideSourceBase source, long openSliceVersion)
        {
            // A completion from a superseded open is ignored entirely, and the newer open handles
            // the indicator.
            if (openSliceVersion != _openSliceVersion)
            {
                return;
            }

            // If the source was replaced or the map or model is gone, the only action taken is
            // clearing the indicator.
            if (!ReferenceEquals(SlideSource, source) || MapControl == null || MainModel == null)
            {
                CloseOpeningSlice(openSliceVersion);
                return;
            }

            try
            {
                // 清除缓存
                ScanningTime = null;
                // The previous slice's images, size and scan time are cleared before
                // ConfigureOpenedSource and the async loaders fill them in again.
                LabelImage = null;
                PreviewImage = null;
                DisposePreviewMats();
                MacroImage = null;
                RmacroImage = null;
                FileSize = null;

                // A WSI type found under either key selects the super-resolution type, but only
                // for non-Qptiff sources and only when the type is not None. Values other than
                // "TCT" and "Tissue" leave it unchanged.
                if (source is not QptiffSlideBase && (source.ExternInfo.TryGetValue("aperio.WSIType", out var value) ||
                                                      source.ExternInfo.TryGetValue("PRILAVEL.WSIType", out value)))
                {
                    if (MainModel.SuperResolutionType != SuperResolutionType.None)
                    {
                        if (value?.ToString() == "TCT")
                        {
                            MainModel.SetSuperResolutionType(SuperResolutionType.TCT);
                        }
                        else if (value?.ToString() == "Tissue")
                        {
                            MainModel.SetSuperResolutionType(SuperResolutionType.HEIHC);
                        }
                    }
                }
                BoundingBox = source.Schema.Extent.ToBoundingBox();

                // 适配标尺比与系统参数
                var unitsPerPixel = source.Schema.Resolutions[0].UnitsPerPixel;
                // Uses the units per pixel of the first schema resolution for the pixel-size text.
                var mag = ConfigureOpenedSource(source, selectedItem, unitsPerPixel, openSliceVersion);

                // Clearing SliceNotOpened means a later OnOpenSlice will save this slice's marks.
                SliceNotOpened = false;

                ScanningTime = NormalizeScanTime(ScanningTime);

                var superResolutionVisible = ShouldEnableSuperResolution(source, mag);
                SuperResolutionVisible = superResolutionVisible;
                source.SuperResolutionEnabled = superResolutionVisible;

                // The zoom resolutions for this magnification are computed before AppMag is set
                // and before the auto-close is scheduled.
                UpdateMagnificationResolutions(mag);

                AppMag = mag;
                ScheduleOpeningSliceAutoClose(openSliceVersion, mag);

                //清除旧的标记
                MarkFeatures.Clear();

                //加载切片的标记
                LoadMarks(selectedItem.FullPath);
                // The counting area manager is optional. When present, it loads marks from the
                // same slide path.
                this.CountingAreaManager?.LoadMarks(selectedItem.FullPath);

                // Any open cell-count dialog is closed and released once a new slice completes
                // opening.
                if (_cellCountDialog != null)
                {
                    _cellCountDialog.Close();
                    _cellCountDialog = null;
                }

                //加载当前相关的视图参数
                InitVisibleParams();
                // The initial fit is requested rather than run, because the map may not have a
                // usable size yet.
                RequestInitialFit(openSliceVersion);


                //获取文件大小
                LoadFileSizeAsync(selectedItem, openSliceVersion);

                //记录日志
                var nDatetime = DateTime.Now;
                // The log name combines the open time and the item's file name. The path is set
                // even when recording is off, but the log is written only when recording is
                // enabled.
                TrajectoryLogFile = System.IO.Path.Combine(MainModel.Trajectorydir, $@"{nDatetime:yyyy_MM_dd__HH_mm_ss}-{System.IO.Path.GetFileName(selectedItem.Name)}.log");
                if (MainModel.RecordTrajectory)
                {
                    AppendTrajectoryLogAsync(MainModel.Trajectorydir, TrajectoryLogFile, selectedItem.Name, nDatetime);
                }
            }
            catch
            {
                CloseOpeningSlice(openSliceVersion);
                throw;
            }
        }

        /// <summary>
        /// 请求打开切片后的首次适应窗口（地图尺寸有效后执行）
        /// </summary>
        public void RequestInitialFit(long openSliceVersion)
        {
            // Stores the version that is waiting for a fit. ApplyPendingInitialFitIfReady runs the
            // fit now, or on a later call once the map is large enough.
            _pendingInitialFitOpenSliceVersion = openSliceVersion;
            ApplyPendingInitialFitIfReady();
        }

        /// <summary>
        /// 地图已有有效尺寸时执行待处理的首次适应窗口
        /// </summary>
        public void ApplyPendingInitialFitIfReady()
        {
            if (_pendingInitialFitOpenSliceVersion == null || MapControl == null)
            {
                return;
            }

            // A pending fit belonging to a superseded open, or arriving with no source, is
            // discarded rather than kept.
            if (_pendingInitialFitOpenSliceVersion != _openSliceVersion || SlideSource == null)
            {
                _pendingInitialFitOpenSliceVersion = null;
                return;
            }

            // The fit stays pending while either side is below the minimum, so a later call can
            // retry it.
            if (MapControl.ActualWidth < MinMapSizeForInitialFit || MapControl.ActualHeight < MinMapSizeForInitialFit)
            {
                return;
            }

            _pendingInitialFitOpenSliceVersion = null;
            Fit();
            // The viewport resolution right after Fit is recorded as InitialResolution.
            InitialResolution = MapControl.Viewport.Resolution;
        }

        private void CloseOpeningSlice(long openSliceVersion)
        {
            // Only the newest open may clear the indicator.
            if (openSliceVersion != _openSliceVersion)
            {
                return;
            }

            IsOpeningSlice = false;
        }

        public void UpdateChannelColors()
        {
            if (SlideSource is QptiffSlideBase qptiffSlide && ChannelColors != null)
            {
                // Fetching is aborted before the channel state changes and the cache is cleared
                // afterwards, so tiles rendered with the old channel set are not reused. A data
                // refresh follows.
                SlideTileLayer?.AbortFetch();
                qptiffSlide.SetChannelState(IsFusionMode, ChannelColors.Where(i => i.Value.IsChecked).Select(i => i.Key));
                SlideTileLayer?.ClearCache();
                MapControl?.RefreshData(ChangeType.Continuous);
            }
        }

        private void SetPreviewImage(Mat previewImageMat)
        {
            // PreviewImage shows the full-size mat, while the stored mats are a BGR copy resized
            // to the navigation map size. Four-channel input is converted from BGRA; any other
            // input is cloned, so the caller's mat is left unchanged.
            PreviewImage = previewImageMat.ToBitmapSource();
            Mat tempMat = new Mat();

            if (previewImageMat.Channels() == 4)
                Cv2.CvtColor(previewImageMat, tempMat, ColorConversionCodes.BGRA2BGR);
            else
                tempMat = previewImageMat.Clone();

            // Without a valid navigation size, the copy is disposed and the stored mats are left
            // as they were.
            if (!TryGetNavigationMapSize(out var navigationMapSize))
            {
                tempMat.Dispose();
                return;
            }

            Cv2.Resize(tempMat, tempMat, navigationMapSize, 0, 0, InterpolationFlags.Linear);
            // PreviewImageMatSource keeps the unadjusted base image. ChangePreviewImageColor
            // re-derives PreviewImageMat from it each time, so repeated adjustments don't stack.
            PreviewImageMat = tempMat;
            PreviewImageMatSource = tempMat.Clone();
            ChangePreviewImageColor();
        }

        private bool TryGetNavigationMapSize(out Size navigationMapSize)
        {
            navigationMapSize = default;
            // Returns false when either dimension is missing or truncates to zero or less; for
            // example, a width of 0.9 becomes 0.
            if (!NavigationMapWidth.HasValue || !NavigationMapHeight.HasValue)
            {
                return false;
            }

            var width = (int)NavigationMapWidth.Value;
            var height = (int)NavigationMapHeight.Value;
            if (width <= 0 || height <= 0)
            {
                return false;
            }

            navigationMapSize = new Size(width, height);
            return true;
        }

        /// <summary>
        /// 处理预览图亮度、对比度调整
        /// </summary>
        private void ChangePreviewImageColor()
        {
            // DPT slides rebuild the preview from the slide for the current color mode and reset
            // both stored mats. Other sources reapply ProcessImage to a fresh clone of the stored
            // source mat.
            if (SlideSource is DPTSlideBase dptSlide)
            {
                if (!TryGetNavigationMapSize(out var navigationMapSize))
                {
                    return;
                }

                // The using declaration disposes the slide's preview once it has been resized into
                // PreviewImageMat.
                using var previewImage = dptSlide.GetPreviewImageForCurrentColorMode();
                if (previewImage == null || previewImage.Empty())
                {
                    return;
                }

                PreviewImageMat = new Mat();
                Cv2.Resize(previewImage, PreviewImageMat, navigationMapSize, 0, 0, InterpolationFlags.Linear);
                PreviewImageMatSource = PreviewImageMat.Clone();
                PreviewImage = PreviewImageMat.ToBitmapSource();
            }
            else if (PreviewImageMatSource != null)
            {
                PreviewImageMat = PreviewImageMatSource.Clone();

                // Copies PreviewImageMat into a local so it can be passed by ref.
                Mat previewMat = Enumerable.Range(0, 1) // start, count
                .Select(i => PreviewImageMat)
                .FirstOrDefault();
                // ProcessImage may replace the mat through ref, so the result is written back
                // before the bitmap is built.
                SlideSource?.ProcessImage(ref previewMat, 2);
                PreviewImageMat = previewMat;
                PreviewImage = PreviewImageMat?.ToBitmapSource();
            }
        }
    }
}
