using System;
using System.Threading.Tasks;
using OpenCvSharp;
using System.Collections.Concurrent;

public class Utils
{

    /* 
        * HWC2CHW: 将 OpenCV 的 BGR Mat (Height, Width, Channel) 转为 Python 的 RGB CHW float[]
    */
    public static unsafe float[] HWC2CHW(Mat img)
    {
        // The Mat must hold continuous 32-bit float data, because its raw bytes are read as
        // floats.
        int height = img.Rows;
        int width = img.Cols;
        int channel = img.Channels();

        float[] chw = new float[channel * height * width];

        // 1. 获取 BGR 数据的起始内存地址
        // OpenCvSharp 的 Data 属性直接返回指向内存块的指针
        float* ptr = (float*)img.Data;

        // 2. 使用并行循环加速
        // 注意：此时必须直接在 Parallel.For 内部使用 unsafe 指针进行写操作
        Parallel.For(0, height, h =>
        {
            // Each row writes only its own indices, so the parallel rows need no locking.
            for (int w = 0; w < width; w++)
            {
                // 3. 手动处理 BGR -> RGB
                // 对应 numpy: rgb_img = img[:, :, ::-1]

                // OpenCV 内部顺序是 [Blue, Green, Red]
                // 我们需要取出来 [Red, Green, Blue]

                // 假设 OpenCV 读入的是 BGR (默认模式)
                // 那么 R 在第 2 个位置 (索引 2)，B 在第 0 个位置 (索引 0)

                // ---- 读取并转换 (BGR -> RGB) ----

                // 目标索引 = 通道偏移 + 行偏移 + w

                for (int c = channel - 1; c > -1; c--)
                {
                    // This only works for three channels: c=0 (B) goes to plane 2 and c=2 (R) to
                    // plane 0, giving RGB planes.
                    float val = ptr[h * width * channel + w * channel + c];
                    chw[(2 - c) * height * width + h * width + w] = val;
                }
            }
        });

        return chw;
    }


    // CHW2HWC: Python 的 RGB CHW float[] 转成 OpenCV 的 BGR Mat (Height, Width, Channel)
    public static unsafe Mat CHW2HWC(float[] chw)
    {
        // The size is fixed, so chw must hold at least 3*1024*1024 = 3,145,728 values.
        int width = 1024, height = 1024, channel = 3;
        Mat hwc = new Mat(height, width, MatType.CV_8UC3);
        byte* hwcPtr = (byte*)hwc.Data;

        int channelSize = height * width;
        Parallel.For(0, height, h =>
        {
            for (int w = 0; w < width; w++)
            {
                // 当前像素在输出 HWC Mat 中的平坦位置 (0, 1, 2...)
                int hwcPixelIdx = h * width + w;

                // --- 核心逻辑：CHW (RGB) -> HWC (BGR) ---

                // 1. OpenCV 的 B 通道 (索引 0) 应该取 “最后一个通道” (Blue, index 2)
                int srcBIdx = 2 * channelSize + hwcPixelIdx;
                // Inputs are expected in 0..1; 0.5 becomes 127 after truncation, 1.2 clamps to
                // 255, negatives to 0.
                hwcPtr[hwcPixelIdx * channel + 0] = (byte)Math.Max(0, Math.Min(255, (int)(chw[srcBIdx] * 255.0f)));

                // 2. OpenCV 的 G 通道 (索引 1) 应该取 “中间通道” (Green, index 1)
                int srcGIdx = 1 * channelSize + hwcPixelIdx;
                hwcPtr[hwcPixelIdx * channel + 1] = (byte)Math.Max(0, Math.Min(255, (int)(chw[srcGIdx] * 255.0f)));

                // 3. OpenCV 的 R 通道 (索引 2) 应该取 “第一个通道” (Red, index 0)
                int srcRIdx = 0 * channelSize + hwcPixelIdx;
                hwcPtr[hwcPixelIdx * channel + 2] = (byte)Math.Max(0, Math.Min(255, (int)(chw[srcRIdx] * 255.0f)));
            }
        });
        return hwc;
    }


    /// <summary>
    /// JPEG 压缩 - 保持矩阵尺寸不变
    /// </summary>
    /// <param name="src"></param>
    /// <returns></returns>
    public static Mat JpgCompress(Mat src)
    {

        // 1. 编码为 JPG
        int quality = 85; // 85%压缩质量
        // Decoding in Color mode returns three 8-bit channels, so the result has the same size
        // plus JPEG artifacts.
        Cv2.ImEncode(".jpg", src, out byte[] jpegBytes, new ImageEncodingParam(ImwriteFlags.JpegQuality, quality));
        // 2. 解码为 Mat
        return Cv2.ImDecode(jpegBytes, ImreadModes.Color);
    }
}
