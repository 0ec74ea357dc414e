namespace OpenSlideSharp.BruTile
{
    /// <summary>
    /// Values are implicit. NearestDwon is spelled as declared, and renaming it breaks callers.
    /// </summary>
    public enum SampleMode
    {
        /// <summary>
        /// 采样点的主色
        /// </summary>
        Nearest,
        /// <summary>
        /// 采样点附近最浅的颜色
        /// </summary>
        NearestUp,
        /// <summary>
        /// 采样点附近最深的颜色
        /// </summary>
        NearestDwon,
        /// <summary>
        /// 采样点上方像素的颜色
        /// </summary>
        Top,
        /// <summary>
        /// 采样点下方像素的颜色
        /// </summary>
        Bottom
    }
}
