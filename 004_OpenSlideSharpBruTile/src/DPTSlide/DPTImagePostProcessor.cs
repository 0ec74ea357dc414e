/*
 * Adjusts a 3-channel BGR OpenCV image in place through up to five optional steps: a brightness
 * offset, contrast scaling about mid-gray, HSV saturation scaling, a 3x3 sharpening filter and a
 * luminance-weighted highlight boost. ApplyPostProcessing runs them in that fixed order and skips
 * any step whose parameter is zero, or not positive for sharpening and white enhancement, so each
 * step works on the output of the one before. Every helper writes its result back into the same
 * Mat passed by ref.
 */
using System;
using OpenCvSharp;

namespace OpenSlideSharp.BruTile.DPTSlide
{
    /// <summary>
    /// 图像后处理工具类
    /// </summary>
    public static class DPTImagePostProcessor
    {
        /// <summary>
        /// 应用完整的图像后处理流程
        /// </summary>
        /// <param name="image">输入图像</param>
        /// <param name="brightness">亮度 (-100 to 100)</param>
        /// <param name="contrast">对比度 (-100 to 100)</param>
        /// <param name="saturation">饱和度 (-100 to 100)</param>
        /// <param name="sharpness">锐化 (0 to 100)</param>
        /// <param name="whiteEnhancement">白色增强 (0 to 100)</param>
        public static void ApplyPostProcessing(
            ref Mat image,
            int brightness = 0,
            int contrast = 0,
            int saturation = 0,
            int sharpness = 0,
            int whiteEnhancement = 0)
        {
            // A null or empty image returns before the channel check, so it never throws; any
            // channel count other than three does throw.
            if (image == null || image.Empty())
                return;

            // 确保图像是BGR格式
            if (image.Channels() != 3)
                throw new ArgumentException("Image must be BGR format (3 channels)");


            // 亮度调整
            if (brightness != 0)
                ApplyBrightness(ref image, brightness);

            // 对比度调整
            if (contrast != 0)
                ApplyContrast(ref image, contrast);

            // 饱和度调整
            if (saturation != 0)
                ApplySaturation(ref image, saturation);

            // 锐化
            if (sharpness > 0)
                ApplySharpening(ref image, sharpness);

            // 白色增强
            if (whiteEnhancement > 0)
                ApplyWhiteEnhancement(ref image, whiteEnhancement);
        }

        /// <summary>
        /// 亮度调整
        /// </summary>
        private static void ApplyBrightness(ref Mat image, int brightness)
        {
            // 亮度值范围 -100 到 100，转换为 OpenCvSharp 的亮度偏移
            int beta = (int)(brightness * 2.55); // 转换为 0-255 范围
            // With alpha 1 this only adds beta to every channel, saturating to 0..255 for 8-bit
            // data; the int cast truncates toward zero, so the offset stays within about ±255.
            image.ConvertTo(image, -1, 1.0, beta);
        }

        /// <summary>
        /// 对比度调整
        /// </summary>
        private static void ApplyContrast(ref Mat image, int contrast)
        {
            // 对比度值范围 -100 到 100，转换为 OpenCvSharp 的 alpha 值
            // -100 -> 0.0 (最小对比度), 0 -> 1.0 (无变化), 100 -> 2.0 (最大对比度)，以中灰 128 为中心缩放
            double alpha = 1.0 + (contrast / 100.0);
            // Output is alpha*v + 128*(1-alpha), which leaves 128 fixed; for example contrast 50
            // gives alpha 1.5, so 200 becomes 300-64 = 236 and 64 becomes 96-64 = 32, while
            // contrast -100 gives alpha 0 and turns every pixel to 128.
            image.ConvertTo(image, -1, alpha, 128 * (1 - alpha));
        }

        /// <summary>
        /// 饱和度调整
        /// </summary>
        private static void ApplySaturation(ref Mat image, int saturation)
        {
            // 转换到HSV色彩空间
            using var hsv = new Mat();
            // Saturation sits alone in channel 1 of HSV, so it can be scaled without changing hue
            // or value.
            Cv2.CvtColor(image, hsv, ColorConversionCodes.BGR2HSV);

            // 分离通道
            var channels = new Mat[3];
            // Split allocates new Mats, which are disposed at the end of the method.
            Cv2.Split(hsv, out channels);

            // 调整饱和度
            double satMultiplier = 1.0 + (saturation / 100.0);
            // The multiplier runs from 0 to 2 and ConvertTo saturates 8-bit data, so saturation
            // 100 doubles S up to a cap of 255 and -100 sets S to 0, giving gray.
            channels[1].ConvertTo(channels[1], -1, satMultiplier, 0);

            // 合并通道
            Cv2.Merge(channels, hsv);

            // 转换回BGR
            Cv2.CvtColor(hsv, image, ColorConversionCodes.HSV2BGR);

            // 释放资源
            foreach (var channel in channels)
                channel.Dispose();
        }

        /// <summary>
        /// 锐化处理
        /// </summary>
        private static void ApplySharpening(ref Mat image, int sharpness)
        {
            // 计算锐化强度 (0.0 到 1.0)
            double strength = sharpness / 100.0;

            // 创建锐化核
            float centerValue = (float)(1.0 + strength * 4.0);
            // The centre value is 1+4s and the four neighbours are -s each, so the kernel sums to
            // 1: flat areas stay unchanged while edges are boosted. For example, sharpness 50
            // gives a centre of 3 and neighbours of -0.5.
            float edgeValue = (float)(-strength);

            // 使用OpenCvSharp的Mat构造函数
            using var kernel = Mat.FromPixelData(3, 3, MatType.CV_32F, new float[]
            {
                0, edgeValue, 0,
                edgeValue, centerValue, edgeValue,
                0, edgeValue, 0
            });

            using var sharpened = new Mat();
            // ddepth -1 keeps the 8-bit type. Reflect101 fills the border by mirroring without
            // repeating the edge pixel. Filtering into a separate Mat means the neighbours read
            // are never pixels that have already been sharpened.
            Cv2.Filter2D(image, sharpened, -1, kernel, default, 0, BorderTypes.Reflect101);
            sharpened.CopyTo(image);
        }

        /// <summary>
        /// 白色增强（非线性增亮高光区域）
        /// </summary>
        private static unsafe void ApplyWhiteEnhancement(ref Mat image, int whiteEnhancement)
        {
            // strength runs from 0 to 1.
            double strength = whiteEnhancement / 100.0;  // 0-1
            
            // The lambda reads and writes only the pixel it is given and shares no state, so
            // per-pixel calls are independent.
            image.ForEachAsVec3b((Vec3b* pixel, int* _) =>
            {
                byte b = pixel->Item0;
                byte g = pixel->Item1;
                byte r = pixel->Item2;

                // 计算亮度（标准Luminance公式）
                double lum = (0.299 * r + 0.587 * g + 0.114 * b) / 255.0;

                // 非线性增强公式（核心逻辑）
                double factor = 1.0 + strength * Math.Pow(lum, 2);  // 平方凸显高光

                // 应用增强并限制范围
                int newB = (int)Math.Clamp(b * factor, 0, 255);
                // factor = 1 + strength*lum²; at strength 1 a pixel with lum 0.8 gets 1.64, so 150
                // becomes 246, while lum 0.2 gets only 1.04. Clamp caps the result at 255.
                int newG = (int)Math.Clamp(g * factor, 0, 255);
                int newR = (int)Math.Clamp(r * factor, 0, 255);

                // 写回像素（BGR顺序）
                pixel->Item0 = (byte)newB;
                // Writes back in the same B, G, R order the values were read in.
                pixel->Item1 = (byte)newG;
                pixel->Item2 = (byte)newR;
            });
        }
    }
}
