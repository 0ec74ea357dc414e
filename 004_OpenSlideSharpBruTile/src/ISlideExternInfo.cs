using OpenCvSharp;

namespace OpenSlideSharp.BruTile
{
    /// <summary>
    /// Extra metadata and associated images, kept outside the tiled pyramid.
    /// </summary>
    public interface ISlideExternInfo
    {
        /// <summary>
        /// 数据来源，例如文件路径
        /// </summary>
        string Source { get; }

        /// <summary>
        /// 读取 slide 文件的元数据
        /// </summary>
        IReadOnlyDictionary<string, object> ExternInfo { get; }

        /// <summary>
        /// 获取 image 图像信息
        /// </summary>
        IReadOnlyDictionary<string, Mat> GetExternImages();
    }
}
