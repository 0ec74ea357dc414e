/*
 * Enhances an image with a TensorRT engine. Inference resizes the BGR input to 1024x1024 when
 * needed, passes it through Utils.JpgCompress, scales it to 0–1 floats in CHW order and runs the
 * engine under a per-instance lock. It then converts the output back and resizes it to the input
 * size. The caller owns the returned Mat.
 */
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
    /// 超分辨率模型（第 0 层瓦片增强）：TensorRT 引擎，输入输出均为 1024x1024 的 RGB CHW 浮点图（0~1）
    /// </summary>
    public class SuperResolutionV2
    {
        private const int ModelSize = 1024;
        private readonly TrtWrapper _trt;
        /// <summary>
        /// Serialises Run on the one shared engine; the resizing and conversion around it run
        /// outside the lock.
        /// </summary>
        private readonly object _inferLock = new();

        public string ModelPath { get; }

        public SuperResolutionV2(string modelPath)
        {
            ModelPath = modelPath;
            _trt = new TrtWrapper(modelPath);
        }

        /// <summary>
        /// 对 BGR 图像执行超分辨率，返回同尺寸结果
        /// </summary>
        public Mat Inference(Mat bgr)
        {
            // 模型输入固定为 1024x1024，其他尺寸先缩放，结果再缩放回原尺寸
            using var input = new Mat();
            if (bgr.Width == ModelSize && bgr.Height == ModelSize)
                bgr.CopyTo(input);
            else
                Cv2.Resize(bgr, input, new Size(ModelSize, ModelSize), 0, 0, InterpolationFlags.Cubic);

            using var compressed = Utils.JpgCompress(input);
            using var normalized = new Mat();
            compressed.ConvertTo(normalized, MatType.CV_32FC3, 1.0 / 255);
            float[] chw = Utils.HWC2CHW(normalized);
            // Same length as the input, e.g. 3 x 1024 x 1024 = 3,145,728 floats.
            float[] output = new float[chw.Length];
            bool ok;
            lock (_inferLock)
            {
                ok = _trt.Run(chw, output);
            }
            // A clone, so the caller can dispose the result without touching the input.
            if (!ok)
                return bgr.Clone();

            Mat result = Utils.CHW2HWC(output);
            if (result.Width == bgr.Width && result.Height == bgr.Height)
                return result;
            var resized = new Mat();
            // E.g. a 512x512 tile is scaled up to 1024x1024 with cubic interpolation and comes
            // back to 512x512 with area interpolation.
            Cv2.Resize(result, resized, bgr.Size(), 0, 0, InterpolationFlags.Area);
            result.Dispose();
            return resized;
        }
    }
}
