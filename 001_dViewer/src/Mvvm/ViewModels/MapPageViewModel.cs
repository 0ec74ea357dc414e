using System.Windows.Media.Imaging;

using Mapsui;
using Mapsui.UI.Wpf;

using CommunityToolkit.Mvvm.ComponentModel;

using d_Viewer.Editing;
using CommunityToolkit.Mvvm.Messaging;
using d_Viewer.Messages;
using OpenCvSharp;
using System.Windows;

namespace d_Viewer
{
    public partial class MapPageViewModel : ColorParamsModel
    {
        [ObservableProperty] private double? _naviRectWidth = 0; //小区域宽度
        [ObservableProperty] private double? _naviRectHeight = 0; //小区域高度
        [ObservableProperty] private double? _naviRectLeft = 0; //小区域x坐标
        [ObservableProperty] private double? _naviRectTop = 0; //小区域y坐标
        [ObservableProperty] private double? _naviLeftLineX2 = 0; //小区域到地图左边线区域x2
        [ObservableProperty] private double? _naviLeftLineY = 0; //小区域到地图左边线区域y
        [ObservableProperty] private double? _naviTopLineX = 0; //小区域到地图上边线区域x
        [ObservableProperty] private double? _naviTopLineY2 = 0; //小区域到地图上边线区域y2
        [ObservableProperty] private double? _naviRightLineX1 = 0; //小区域到地图右边线区域x1
        [ObservableProperty] private double? _naviRightLineY = 0; //小区域到地图右边线区域y
        [ObservableProperty] private double? _naviBottomLineX = 0; //小区域到地图下边线区域x
        [ObservableProperty] private double? _naviBottomLineY1 = 0; //小区域到地图下边线区域y1
        [ObservableProperty] private double? _enlargeScale; //放大倍数
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowNoSlidePlaceholder))]
        bool _isOpeningSlice = false; // 添加属性以跟踪切片是否正在打开
        [ObservableProperty] private MarkFeature _selectedFeature;
        [ObservableProperty] private MapControl _mapControl;
        [ObservableProperty] private bool _navigationMapVisible = true; //导航视野的可见性
        [ObservableProperty] private bool _labelImageVisible = true; //标签图的可见性
        [ObservableProperty] private double _labelImageWidth = 0; //标签图的宽度
        [ObservableProperty] private double _labelImageHeight = 0; //标签图的高度
        [ObservableProperty] private bool _colorModeVisible = true; //颜色模式的可见性
        [ObservableProperty] private bool _brilliantColorModeVisible = false; //亮度颜色模式的可见性
        [ObservableProperty] private bool _superResolutionVisible = true; //超清按钮的可见性
        [ObservableProperty] private bool _scaleRulerVisible = true; //标尺的可见性
        [ObservableProperty] private bool _magnificationBarVisible = true; //放大栏的可见性
        [ObservableProperty] private bool _previousNextBtnsVisible = true; //上一层下一层按钮的可见性
        [ObservableProperty] private BitmapSource _magnifierImage; //放大镜图片
        [ObservableProperty] private bool _fieldOfViewVisible = false; //视野的可见性
        [ObservableProperty] private double _underLensDiameterPreset = 0; //视野直径预设值
        [ObservableProperty] private double _underLensDiameter = 0; //视野直径
        [ObservableProperty] private double _maxScaleBarValue; //最大比例尺值
        [ObservableProperty] private bool _canZoomTo160 = true; //是否可以缩放到160
        [ObservableProperty] private ScaleRuleModel _scaleRuleModel;
        [ObservableProperty] private double _magDisZoomRatio;
        [ObservableProperty] private bool _trackRecord = false;
        [ObservableProperty] private bool _imageAdjustmentIsOpen = false;
    }
}
