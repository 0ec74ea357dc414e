/*
 * Edits a copy of the main window's settings and previews some of them live on the main window.
 * The constructor first snapshots the main view model's values into the `_original…` fields, then
 * copies them into the bindable properties. Those fields are the baseline that
 * `HasUnsavedChanges`, `RestoreOriginalValues` and `DiscardPreview` all read. The list preview
 * mode and the two font sizes reach the main window at once through change hooks; every other
 * setting reaches it only through `ApplyToMain`. That method writes everything back, asks the main
 * view model to persist, re-captures the baseline and marks the dialog committed, which turns
 * `DiscardPreview` into a no-op.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace d_Viewer
{
    /// <summary>
    /// 設定ダイアログの ViewModel。
    /// 起動時にメイン設定から初期値を複製し、プレビュー・復元・反映・初期化を担当する。
    /// </summary>
    public partial class SettingsDialogViewModel : ObservableObject
    {
        /// <summary>
        /// Source of the initial and baseline values, target of `ApplyToMain`, and receiver of the
        /// live preview calls.
        /// </summary>
        private readonly MainWindowViewModel _main;

        /// <summary>
        /// Baseline values. They are written only by `CaptureMainValuesAsOriginal`, at construction
        /// and after `ApplyToMain`. `ResetToFactoryDefaults` leaves them alone, so after a reset
        /// the dialog can still be restored or cancelled back to these values.
        /// </summary>
        private bool _originalRecordTrajectory;
        private bool _originalUseSuperResolution;
        private bool _originalVirtualMagnificationWarningVisible;
        private MagnificationMappingStandard _originalMagnificationMappingStandard;
        private ListPreviewImageMode _originalListPreviewImageMode;
        private double _originalUiFontSize;
        private double _originalToolbarIconFontSize;

        // ==== ショートカット元値 ====
        private ShortcutBinding _originalNavigationMapShortcutKey;
        private ShortcutBinding _originalLabelImageVisibleShortcutKey;
        private ShortcutBinding _originalFullScreenShortcutKey;
        private ShortcutBinding _originalRotateDropdownShortcutKey;
        private ShortcutBinding _originalOpenPreviousSliceShortcutKey;
        private ShortcutBinding _originalOpenNextSliceShortcutKey;
        private ShortcutBinding _originalZoomInShortcutKey;
        private ShortcutBinding _originalZoomOutShortcutKey;
        private ShortcutBinding _originalScreenshotShortcutKey;
        private ShortcutBinding _originalRotateClockwiseShortcutKey;
        private ShortcutBinding _originalRotateCounterClockwiseShortcutKey;
        // ==========================

        private bool _isCommitted;

        /// <summary>
        /// The toolkit generates a public `RecordTrajectory` property from this field; its setter
        /// raises `PropertyChanged` only when the value actually changes.
        /// </summary>
        [ObservableProperty]
        private bool _recordTrajectory;

        [ObservableProperty]
        private bool _useSuperResolution;

        [ObservableProperty]
        private bool _virtualMagnificationWarningVisible;

        [ObservableProperty]
        private MagnificationMappingStandard _magnificationMappingStandard;

        [ObservableProperty]
        private ListPreviewImageMode _listPreviewImageMode;

        /// <summary>
        /// Unlike most fields here, this one and `_listPreviewImageMode` and `_toolbarIconFontSize`
        /// have `On…Changed` hooks at the end of the class that push each new value to the main
        /// window.
        /// </summary>
        [ObservableProperty]
        private double _uiFontSize;

        [ObservableProperty]
        private double _toolbarIconFontSize;

        // ==== ショートカット変更時は表示用文字列の変更も通知する ====
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(NavigationMapShortcutKeyText))]
        private ShortcutBinding _navigationMapShortcutKey;

        /// <summary>
        /// Each shortcut property also raises a change for its matching `…Text` property, so a
        /// bound label re-reads the formatted string whenever the binding is replaced.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(LabelImageVisibleShortcutKeyText))]
        private ShortcutBinding _labelImageVisibleShortcutKey;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(FullScreenShortcutKeyText))]
        private ShortcutBinding _fullScreenShortcutKey;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(RotateDropdownShortcutKeyText))]
        private ShortcutBinding _rotateDropdownShortcutKey;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(OpenPreviousSliceShortcutKeyText))]
        private ShortcutBinding _openPreviousSliceShortcutKey;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(OpenNextSliceShortcutKeyText))]
        private ShortcutBinding _openNextSliceShortcutKey;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ZoomInShortcutKeyText))]
        private ShortcutBinding _zoomInShortcutKey;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ZoomOutShortcutKeyText))]
        private ShortcutBinding _zoomOutShortcutKey;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ScreenshotShortcutKeyText))]
        private ShortcutBinding _screenshotShortcutKey;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(RotateClockwiseShortcutKeyText))]
        private ShortcutBinding _rotateClockwiseShortcutKey;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(RotateCounterClockwiseShortcutKeyText))]
        private ShortcutBinding _rotateCounterClockwiseShortcutKey;

        // ========================================================

        /// <summary>
        /// ViewModelを初期化する。
        /// メイン画面の元値を `_originalXxx` に保存してから、その値でプロパティを初期化する。
        /// </summary>
        /// <param name="main">メイン画面の ViewModel。</param>
        public SettingsDialogViewModel(MainWindowViewModel main)
        {
            // Must be assigned first, because both calls below read or write through `_main`.
            _main = main;
            // Order matters: the baseline must exist before `RestoreOriginalValues` copies it into
            // the properties. Those assignments also fire the preview hooks whenever a value
            // differs from the field's default, which pushes the main window's own current values
            // back to it.
            CaptureMainValuesAsOriginal();
            RestoreOriginalValues();
        }

        /// <summary>
        /// メイン画面から元値を読み取り、リセット/復元で使用する `_originalXxx` フィールドへ保存する。
        /// ダイアログ初期化時と、変更保存直後の再ベースライン化に使用する。
        /// </summary>
        private void CaptureMainValuesAsOriginal()
        {
            // Values are read from the main view model's current state, not from any saved
            // settings.
            _originalRecordTrajectory = _main.RecordTrajectory;
            _originalUseSuperResolution = _main.UseSuperResolution;
            _originalVirtualMagnificationWarningVisible = _main.VirtualMagnificationWarningVisible;
            _originalMagnificationMappingStandard = _main.MagnificationMappingStandard;
            _originalListPreviewImageMode = _main.ListPreviewImageMode;
            _originalUiFontSize = _main.UiFontSize;
            _originalToolbarIconFontSize = _main.ToolbarIconFontSize;
            _originalNavigationMapShortcutKey = _main.NavigationMapShortcutKey;
            _originalLabelImageVisibleShortcutKey = _main.LabelImageVisibleShortcutKey;
            _originalFullScreenShortcutKey = _main.FullScreenShortcutKey;
            _originalRotateDropdownShortcutKey = _main.RotateDropdownShortcutKey;
            _originalOpenPreviousSliceShortcutKey = _main.OpenPreviousSliceShortcutKey;
            _originalOpenNextSliceShortcutKey = _main.OpenNextSliceShortcutKey;
            _originalZoomInShortcutKey = _main.ZoomInShortcutKey;
            _originalZoomOutShortcutKey = _main.ZoomOutShortcutKey;
            _originalScreenshotShortcutKey = _main.ScreenshotShortcutKey;
            _originalRotateClockwiseShortcutKey = _main.RotateClockwiseShortcutKey;
            _originalRotateCounterClockwiseShortcutKey = _main.RotateCounterClockwiseShortcutKey;
        }

        // ==== ショートカットの表示用文字列 ====
        public string NavigationMapShortcutKeyText => ShortcutBinding.FormatText(NavigationMapShortcutKey);
        /// <summary>
        /// Like the line above, each `…Text` property is recomputed on every read through
        /// `ShortcutBinding.FormatText`. It has no backing field and depends on the
        /// `NotifyPropertyChangedFor` attributes to refresh.
        /// </summary>
        public string LabelImageVisibleShortcutKeyText => ShortcutBinding.FormatText(LabelImageVisibleShortcutKey);
        public string FullScreenShortcutKeyText => ShortcutBinding.FormatText(FullScreenShortcutKey);
        public string RotateDropdownShortcutKeyText => ShortcutBinding.FormatText(RotateDropdownShortcutKey);
        public string OpenPreviousSliceShortcutKeyText => ShortcutBinding.FormatText(OpenPreviousSliceShortcutKey);
        public string OpenNextSliceShortcutKeyText => ShortcutBinding.FormatText(OpenNextSliceShortcutKey);
        public string ZoomInShortcutKeyText => ShortcutBinding.FormatText(ZoomInShortcutKey);
        public string ZoomOutShortcutKeyText => ShortcutBinding.FormatText(ZoomOutShortcutKey);
        public string ScreenshotShortcutKeyText => ShortcutBinding.FormatText(ScreenshotShortcutKey);
        public string RotateClockwiseShortcutKeyText => ShortcutBinding.FormatText(RotateClockwiseShortcutKey);
        public string RotateCounterClockwiseShortcutKeyText => ShortcutBinding.FormatText(RotateCounterClockwiseShortcutKey);
        // ==========================================================

        /// <summary>現在値が元値と異なるか。</summary>
        public bool HasUnsavedChanges
        {
            // Recomputed on each read and never raises its own change notification. Bools and
            // enums use `!=`, font sizes use a tolerance, and shortcuts use
            // `ShortcutBinding.Equals`. It is false right after construction and right after
            // `ApplyToMain`, because the baseline then matches the properties.
            get => RecordTrajectory    != _originalRecordTrajectory
                || UseSuperResolution  != _originalUseSuperResolution
                || VirtualMagnificationWarningVisible != _originalVirtualMagnificationWarningVisible
                || MagnificationMappingStandard != _originalMagnificationMappingStandard
                || ListPreviewImageMode != _originalListPreviewImageMode
                || IsDifferent(UiFontSize, _originalUiFontSize)
                || IsDifferent(ToolbarIconFontSize, _originalToolbarIconFontSize)
                || !NavigationMapShortcutKey.Equals(_originalNavigationMapShortcutKey)
                || !LabelImageVisibleShortcutKey.Equals(_originalLabelImageVisibleShortcutKey)
                || !FullScreenShortcutKey.Equals(_originalFullScreenShortcutKey)
                || !RotateDropdownShortcutKey.Equals(_originalRotateDropdownShortcutKey)
                || !OpenPreviousSliceShortcutKey.Equals(_originalOpenPreviousSliceShortcutKey)
                || !OpenNextSliceShortcutKey.Equals(_originalOpenNextSliceShortcutKey)
                || !ZoomInShortcutKey.Equals(_originalZoomInShortcutKey)
                || !ZoomOutShortcutKey.Equals(_originalZoomOutShortcutKey)
                || !ScreenshotShortcutKey.Equals(_originalScreenshotShortcutKey)
                || !RotateClockwiseShortcutKey.Equals(_originalRotateClockwiseShortcutKey)
                || !RotateCounterClockwiseShortcutKey.Equals(_originalRotateCounterClockwiseShortcutKey);
        }

        /// <summary>OK で保存したかどうか。キャンセル時は元値へプレビューを戻す判定に使う。</summary>
        public bool IsCommitted => _isCommitted;

        /// <summary>
        /// Treats font sizes as equal within a tolerance of 0.001. For example, 13.0 against
        /// 13.0004 counts as unchanged, while 13.0 against 13.01 counts as changed.
        /// </summary>
        private static bool IsDifferent(double left, double right)
        {
            return System.Math.Abs(left - right) > 0.001;
        }

        // ==== 設定ダイアログ上でショートカット重複不可のため重複検査できるメソッドを用意 ====
        /// <returns>衝突したアクションのリソースキー。衝突がなければ null。</returns>
        public string? TryGetShortcutConflictActionResourceKey(string excludePropertyName, ShortcutBinding candidate)
        {
            // Checks the dialog's current, unsaved shortcut values, not the main window's. The
            // property being edited is skipped by name so it cannot conflict with itself. If
            // `excludePropertyName` matches no shortcut name, all eleven are checked. The first
            // match in enumeration order wins.
            foreach (var (propertyName, binding) in EnumerateShortcutPropertyBindings())
            {
                if (propertyName == excludePropertyName)
                    continue;

                // The resource key is derived from the property name, for example
                // "ZoomInShortcutKey" becomes "ZoomInShortcut".
                if (binding.Equals(candidate))
                    return propertyName.Replace("ShortcutKey", "Shortcut");
            }

            return null;
        }

        /// <summary>
        /// Yields lazily, so each call reads the current property values. The names come from
        /// `nameof`, so callers must pass the same property names as `excludePropertyName`. A new
        /// shortcut needs an entry here as well as in the capture, restore, apply and
        /// `HasUnsavedChanges` code.
        /// </summary>
        private IEnumerable<(string PropertyName, ShortcutBinding Binding)> EnumerateShortcutPropertyBindings()
        {
            yield return (nameof(NavigationMapShortcutKey), NavigationMapShortcutKey);
            yield return (nameof(LabelImageVisibleShortcutKey), LabelImageVisibleShortcutKey);
            yield return (nameof(FullScreenShortcutKey), FullScreenShortcutKey);
            yield return (nameof(RotateDropdownShortcutKey), RotateDropdownShortcutKey);
            yield return (nameof(OpenPreviousSliceShortcutKey), OpenPreviousSliceShortcutKey);
            yield return (nameof(OpenNextSliceShortcutKey), OpenNextSliceShortcutKey);
            yield return (nameof(ZoomInShortcutKey), ZoomInShortcutKey);
            yield return (nameof(ZoomOutShortcutKey), ZoomOutShortcutKey);
            yield return (nameof(ScreenshotShortcutKey), ScreenshotShortcutKey);
            yield return (nameof(RotateClockwiseShortcutKey), RotateClockwiseShortcutKey);
            yield return (nameof(RotateCounterClockwiseShortcutKey), RotateCounterClockwiseShortcutKey);
        }
        // ==========================================================

        /// <summary>すべて起動時の値へ戻す（元値に復元）。</summary>
        public void RestoreOriginalValues()
        {
            // Assigning through the properties raises change notifications. For the three preview
            // settings it also fires the hooks, so the main window's display returns to the
            // baseline too. `_isCommitted` is not touched.
            RecordTrajectory = _originalRecordTrajectory;
            UseSuperResolution = _originalUseSuperResolution;
            VirtualMagnificationWarningVisible = _originalVirtualMagnificationWarningVisible;
            MagnificationMappingStandard = _originalMagnificationMappingStandard;
            ListPreviewImageMode = _originalListPreviewImageMode;
            UiFontSize = _originalUiFontSize;
            ToolbarIconFontSize = _originalToolbarIconFontSize;
            NavigationMapShortcutKey = _originalNavigationMapShortcutKey;
            LabelImageVisibleShortcutKey = _originalLabelImageVisibleShortcutKey;
            FullScreenShortcutKey = _originalFullScreenShortcutKey;
            RotateDropdownShortcutKey = _originalRotateDropdownShortcutKey;
            OpenPreviousSliceShortcutKey = _originalOpenPreviousSliceShortcutKey;
            OpenNextSliceShortcutKey = _originalOpenNextSliceShortcutKey;
            ZoomInShortcutKey = _originalZoomInShortcutKey;
            ZoomOutShortcutKey = _originalZoomOutShortcutKey;
            ScreenshotShortcutKey = _originalScreenshotShortcutKey;
            RotateClockwiseShortcutKey = _originalRotateClockwiseShortcutKey;
            RotateCounterClockwiseShortcutKey = _originalRotateCounterClockwiseShortcutKey;
        }

        /// <summary>出荷時の既定値へ即時に戻す（元値は変更しない）。</summary>
        public void ResetToFactoryDefaults()
        {
            // Changes only the dialog's properties. The baseline stays as it was, so
            // `HasUnsavedChanges` reports true wherever these defaults differ from it. The preview
            // hooks push the default list mode and the 13.0 and 16.0 font sizes to the main window
            // at once.
            RecordTrajectory = false;
            UseSuperResolution = false;
            VirtualMagnificationWarningVisible = false;
            MagnificationMappingStandard = MagnificationMappingStandard.DomesticGeneral;
            ListPreviewImageMode = ListPreviewImageMode.Preview;
            UiFontSize = 13.0;
            ToolbarIconFontSize = 16.0;
            NavigationMapShortcutKey = new ShortcutBinding(Key.F1, ModifierKeys.None);
            LabelImageVisibleShortcutKey = new ShortcutBinding(Key.F2, ModifierKeys.None);
            FullScreenShortcutKey = new ShortcutBinding(Key.F3, ModifierKeys.None);
            RotateDropdownShortcutKey = new ShortcutBinding(Key.F4, ModifierKeys.None);
            OpenPreviousSliceShortcutKey = new ShortcutBinding(Key.A, ModifierKeys.None);
            OpenNextSliceShortcutKey = new ShortcutBinding(Key.D, ModifierKeys.None);
            ZoomInShortcutKey = new ShortcutBinding(Key.OemPlus, ModifierKeys.Shift);
            ZoomOutShortcutKey = new ShortcutBinding(Key.OemMinus, ModifierKeys.None);
            ScreenshotShortcutKey = new ShortcutBinding(Key.F12, ModifierKeys.None);
            RotateClockwiseShortcutKey = new ShortcutBinding(Key.S, ModifierKeys.Control);
            RotateCounterClockwiseShortcutKey = new ShortcutBinding(Key.D, ModifierKeys.Control);
        }

        /// <summary>既定値へ戻すコマンド。</summary>
        [RelayCommand]
        private void Reset()
        {
            // Exposed by the toolkit as `ResetCommand` for binding.
            ResetToFactoryDefaults();
        }

        /// <summary>
        /// OK 時にメイン画面の設定値へ反映し、設定の保存もまとめて依頼する。
        /// 反映後は、このダイアログの「元値」を現在値へ更新し再度開いたときの表示と差分判定を合わせる。
        /// </summary>
        public void ApplyToMain()
        {
            // Eighteen values are copied to the main view model, one for each baseline field,
            // before persistence is requested.
            _main.RecordTrajectory = RecordTrajectory;
            _main.UseSuperResolution = UseSuperResolution;
            _main.VirtualMagnificationWarningVisible = VirtualMagnificationWarningVisible;
            _main.MagnificationMappingStandard = MagnificationMappingStandard;
            _main.ListPreviewImageMode = ListPreviewImageMode;
            _main.UiFontSize = UiFontSize;
            _main.ToolbarIconFontSize = ToolbarIconFontSize;
            _main.NavigationMapShortcutKey = NavigationMapShortcutKey;
            _main.LabelImageVisibleShortcutKey = LabelImageVisibleShortcutKey;
            _main.FullScreenShortcutKey = FullScreenShortcutKey;
            _main.RotateDropdownShortcutKey = RotateDropdownShortcutKey;
            _main.OpenPreviousSliceShortcutKey = OpenPreviousSliceShortcutKey;
            _main.OpenNextSliceShortcutKey = OpenNextSliceShortcutKey;
            _main.ZoomInShortcutKey = ZoomInShortcutKey;
            _main.ZoomOutShortcutKey = ZoomOutShortcutKey;
            _main.ScreenshotShortcutKey = ScreenshotShortcutKey;
            _main.RotateClockwiseShortcutKey = RotateClockwiseShortcutKey;
            _main.RotateCounterClockwiseShortcutKey = RotateCounterClockwiseShortcutKey;
            // Called once, after every value has been assigned, so the save sees the complete set.
            _main.PersistSettingsFromDialog();

            // The new baseline is read back from `_main`, not from the dialog, so it reflects
            // whatever the main view model's setters actually stored.
            CaptureMainValuesAsOriginal();
            // Nothing in this class resets the flag. Once applied, later edits in the same dialog
            // instance are not reverted by `DiscardPreview`.
            _isCommitted = true;
        }

        [RelayCommand]
        private void Save(Window? window)
        {
            // Exposed by the toolkit as `SaveCommand` with a `Window?` parameter. With a null
            // window the settings are applied and saved, but nothing closes.
            ApplyToMain();
            window?.Close();
        }

        /// <summary>
        /// OK 以外でウィンドウを閉じたときに、プレビュー中の表示設定を元へ戻す。
        /// </summary>
        public void DiscardPreview()
        {
            // After a commit the main window already holds the applied values, so there is nothing
            // to revert.
            if (_isCommitted)
                return;
            // Only the three live-previewed settings are reverted. The others never reached the
            // main window without `ApplyToMain`. The main view model's preview methods are called
            // directly, so the dialog's own properties keep their edited values.
            _main.PreviewListPreviewImageMode(_originalListPreviewImageMode);
            _main.PreviewUiFontSize(_originalUiFontSize);
            _main.PreviewToolbarIconFontSize(_originalToolbarIconFontSize);
        }

        /// <summary>
        /// Called by the toolkit-generated setter only when the value changes. It is the
        /// live-preview path for this setting, also used by restore and reset.
        /// </summary>
        partial void OnListPreviewImageModeChanged(ListPreviewImageMode value)
            => _main.PreviewListPreviewImageMode(value);

        /// <summary>
        /// Forwards each font size change to the main window at once, so the user sees the new size
        /// before pressing OK.
        /// </summary>
        partial void OnUiFontSizeChanged(double value)
            => _main.PreviewUiFontSize(value);

        /// <summary>
        /// Same live preview for the toolbar icon size; `DiscardPreview` undoes it from the
        /// baseline on cancel.
        /// </summary>
        partial void OnToolbarIconFontSizeChanged(double value)
            => _main.PreviewToolbarIconFontSize(value);
    }
}
