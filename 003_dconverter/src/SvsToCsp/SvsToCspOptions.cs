using System;

namespace d_converter.SvsToCsp
{
    /// <summary>SVS→CSP 编码选项：调用 GetCspWriter 前设置。</summary>
    public static class SvsToCspOptions
    {
        /// <summary>保留接口参数，工具写出仅有单层瓦片网格与关联图。</summary>
        public static int PyramidLayerCount { get; set; } = 1;

        /// <summary>下采样倍率，小于等于 1 时按 4 处理。</summary>
        public static float DownsamplingRatio { get; set; } = 4f;

        /// <summary>下采样模式。</summary>
        public static byte DownsamplingMode { get; set; }

        /// <summary>编码并发度，默认取 CPU 核数与 16 中较小值。</summary>
        public static int PrilavelEncodeParallelism { get; set; } = Math.Min(16, Environment.ProcessorCount);

        /// <summary>单次同时编码的瓦片数。</summary>
        public static int PrilavelEncodeWaveTileCount { get; set; } = 256;
    }
}
