namespace OpenSlideSharp.BruTile
{
    /// <summary>
    /// Values are implicit, so inserting a member shifts every later value.
    /// </summary>
    public enum ImageType
    {
        /// <summary>
        /// 标签图像
        /// </summary>
        Label,

        /// <summary>
        /// 标题图像
        /// </summary>
        Title,

        /// <summary>
        /// 预览图像
        /// </summary>
        Preview
    }
}
