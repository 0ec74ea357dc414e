/*
 * Keeps the color mode and gamma settings as observable properties and merges their change
 * notifications into one ColorParamsChanged event. Each generated property hook calls
 * OnColorParamsChanged, which stays silent while the suppression flag is set. Reset, load-default,
 * copy and XML-load all run through ChangeColorParams, so listeners get one event after all values
 * are set, not one per property.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Globalization;
using System.Xml;

namespace d_Viewer
{
    /// <summary>
    /// 图像调节参数（色彩模式、Gamma），主窗口为全局参数，每个切片页面为个性化参数
    /// </summary>
    public partial class ColorParamsModel : ObservableObject
    {
        public const double DefaultGammaValue = 1.0;

        [ObservableProperty] private ColorMode _colorMode = ColorMode.Original;
        [ObservableProperty] private bool _gammaEnabled;
        [ObservableProperty] private double _gammaValue = DefaultGammaValue;

        /// <summary>
        /// True while a batch edit runs; every per-property notification is dropped until the batch
        /// ends.
        /// </summary>
        private bool _suppressColorParamsChanged;

        public event EventHandler ColorParamsChanged;

        partial void OnColorModeChanged(ColorMode value) => OnColorParamsChanged();

        partial void OnGammaEnabledChanged(bool value) => OnColorParamsChanged();

        partial void OnGammaValueChanged(double value) => OnColorParamsChanged();

        protected void OnColorParamsChanged()
        {
            if (!_suppressColorParamsChanged)
                ColorParamsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>批量修改参数，结束后只通知一次</summary>
        private void ChangeColorParams(Action change)
        {
            // Saving and restoring the previous flag lets batches nest: an inner batch restores
            // true, its own final notify is swallowed, and only the outermost raises the event. If
            // change throws, the flag is still restored but no event is raised.
            bool suppressed = _suppressColorParamsChanged;
            _suppressColorParamsChanged = true;
            try
            {
                change();
            }
            finally
            {
                _suppressColorParamsChanged = suppressed;
            }
            OnColorParamsChanged();
        }

        private void SetDefaultColorParams()
        {
            ColorMode = ColorMode.Original;
            GammaEnabled = false;
            GammaValue = DefaultGammaValue;
        }

        public virtual void ResetColorParams()
        {
            ChangeColorParams(SetDefaultColorParams);
        }

        public void LoadDefaultColorParams()
        {
            ChangeColorParams(SetDefaultColorParams);
        }

        public void CopyColorParamsFrom(ColorParamsModel source)
        {
            ChangeColorParams(() =>
            {
                ColorMode = source.ColorMode;
                GammaEnabled = source.GammaEnabled;
                GammaValue = source.GammaValue;
            });
        }

        public void ApplyColorParams(ColorParamsModel source)
        {
            // Applying a model to itself copies nothing, so the event is raised directly to make
            // listeners reapply the current values.
            if (ReferenceEquals(source, this))
            {
                OnColorParamsChanged();
                return;
            }

            CopyColorParamsFrom(source);
        }

        public void XmlSetColorAttributes(XmlElement element)
        {
            element.SetAttribute(nameof(ColorMode), ColorMode.ToString());
            element.SetAttribute(nameof(GammaEnabled), GammaEnabled.ToString());
            // Invariant culture writes the decimal point as '.', so XmlLoadColorAttributes parses
            // it back the same way on any locale.
            element.SetAttribute(nameof(GammaValue), GammaValue.ToString(CultureInfo.InvariantCulture));
        }

        public void XmlLoadColorAttributes(XmlElement element)
        {
            ChangeColorParams(() =>
            {
                // A missing or unparsable attribute leaves that value unchanged; the single event
                // is still raised at the end.
                if (Enum.TryParse(element.GetAttribute(nameof(ColorMode)), out ColorMode colorMode))
                    ColorMode = colorMode;
                if (bool.TryParse(element.GetAttribute(nameof(GammaEnabled)), out bool gammaEnabled))
                    GammaEnabled = gammaEnabled;
                if (double.TryParse(element.GetAttribute(nameof(GammaValue)), NumberStyles.Float, CultureInfo.InvariantCulture, out double gammaValue))
                    GammaValue = gammaValue;
            });
        }
    }
}
