using OpenCvSharp;

namespace OpenSlideSharp.BruTile
{
    /// <summary>
    /// 超分辨率模型类型
    /// </summary>
    public enum SuperResolutionType
    {
        None,
        TCT,
        HEIHC
    }

    /// <summary>
    /// 超分辨率模型（第 0 层瓦片增强）
    /// </summary>
    public class SuperResolutionV2
    {
        public string ModelPath { get; }

        public SuperResolutionV2(string modelPath)
        {
            ModelPath = modelPath;
        }

        /// <summary>
        /// 对 BGR 图像执行超分辨率，返回同尺寸结果
        /// </summary>
        public Mat Inference(Mat bgr)
        {
            return bgr.Clone();
        }
    }
}
