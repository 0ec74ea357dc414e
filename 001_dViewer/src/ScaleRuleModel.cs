/*
 * Keeps six tick positions and six tick labels for a ruler split into five equal intervals.
 * Setting the width or maximum rewrites the matching collection element by element, so both
 * collections must hold at least six items.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace d_Viewer
{
    /// <summary>
    /// 标尺
    /// </summary>
    public partial class ScaleRuleModel : ObservableObject
    {
        /// <summary>
        /// 间隔 的倍数 5
        /// </summary>
        [ObservablePropertyAttribute]
        ObservableCollection<double> _scalePos = new ObservableCollection<double> { 0, 0, 0, 0, 0, 0 };
        /// <summary>
        /// Labels pair with ScalePos by index.
        /// </summary>
        [ObservablePropertyAttribute]
        ObservableCollection<double> _scaleValues = new ObservableCollection<double> { 0, 0, 0, 0, 0, 0 };
        double _scaleRuleWidth;
        public double ScaleRuleWidth
        {
            get => _scaleRuleWidth;
            set
            {
                // Equal values skip recalculation and the change notification.
                if (_scaleRuleWidth != value)
                {
                    _scaleRuleWidth = value;
                    var l = _scaleRuleWidth / 5;
                    for (int i = 0; i < 6; i++)
                    {
                        // A width of 100 gives a step of 20 and positions -2.5, 17.5, 37.5 up to
                        // 97.5.
                        ScalePos[i] = i * l - 2.5; //数值小点
                    }
                    OnPropertyChanged(nameof(ScaleRuleWidth));
                }
            }
        }
        double _maxScale;
        public double MaxScale
        {
            get => _maxScale;
            set
            {
                if (_maxScale != value)
                {
                    _maxScale = value;
                    var s = _maxScale / 5;
                    for (int i = 0; i < 6; i++)
                    {
                        // A MaxScale of 50 gives labels 0, 10, 20, 30, 40, 50.
                        ScaleValues[i] = i * s;
                    }
                    OnPropertyChanged(nameof(MaxScale));
                }
            }
        }
    }
}
