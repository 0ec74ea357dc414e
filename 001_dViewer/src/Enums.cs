/*
 * Declares the enumerations shared by the viewer for color modes, drawing tools, pages, interface
 * language, list previews, magnification standards, eyepiece shape, cell mark styles and
 * screenshot line, corner and resize-anchor choices.
 */
namespace d_Viewer
{
    /// <summary>色彩模式（对应 SlideSourceBase.ColorMode）</summary>
    public enum ColorMode
    {
        /// <summary>
        /// ColorParamsModel writes these by name to XML, so renaming one makes saved files keep the
        /// current mode on load.
        /// </summary>
        Original,
        Brilliant,
        Real
    }

    /// <summary>标注/计数区域的绘制模式</summary>
    public enum EditMode
    {
        None,
        DrawingPoint,
        DrawingLine,
        DrawingArrowLine,
        /// <summary>
        /// Of the drawing modes, only DrawingRectangle, DrawingEllipse and DrawingClosedCurve
        /// create a counting area in CountingArea.NewCountingArea.
        /// </summary>
        DrawingRectangle,
        DrawingCircle,
        DrawingEllipse,
        DrawingCurve,
        DrawingClosedCurve
    }

    /// <summary>主窗口显示的页面</summary>
    public enum PageType
    {
        SlicePage,
        MapPage
    }

    /// <summary>界面语言（ini 中按名称保存，与 d-converter 共用）</summary>
    public enum Language
    {
        /// <summary>
        /// Because values are stored by name, renaming a member stops saved settings from matching
        /// it.
        /// </summary>
        Chinese,
        English,
        Russo
    }

    /// <summary>浏览列表的预览图</summary>
    public enum ListPreviewImageMode
    {
        Preview,
        Label,
        Macro
    }

    /// <summary>倍率映射标准</summary>
    public enum MagnificationMappingStandard
    {
        DomesticGeneral,
        InternationalGeneral
    }

    /// <summary>目镜视野形状</summary>
    public enum UnderLensShape
    {
        Circle,
        Square
    }

    /// <summary>细胞计数标记</summary>
    public enum CellMarkType
    {
        RedOutlineCircle,
        GreenCircle,
        BlueOutlineCircle,
        BlueCircle
    }

    public enum ScreenshotLineType
    {
        Left,
        Top,
        Right,
        Bottom
    }

    public enum ScreenshotCornerType
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }

    public enum ScreenshotResizeAnchorCorner
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }
}
