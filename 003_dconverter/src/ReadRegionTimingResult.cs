namespace d_converter;

/// <summary>
/// <see cref="SlideReaderBase.ReadRegion(int, int, int, RectangleF, SizeF)"/> 内部各段耗时（毫秒）。
/// 通过 <see cref="SlideReaderBase.SetReadRegionTimingCapture"/> 在一次调用前后填充一次性的结果含义。
/// </summary>
public sealed class ReadRegionTimingResult : OpenSlideSharp.BruTile.DPTSlide.IReadRegionTimingResult
{
    /// <summary>缩放参数、多级级数查找、获取 CSPImage 等准备工作。</summary>
    public double PrepMs { get; set; }

    /// <summary><see cref="SlideReaderBase.ReadRegionRawAtLevel"/> 前后的 Stopwatch 总和；其中 IO 与 Jpeg/Hevc 的界线见各字段。</summary>
    public double RawLoadMs { get; set; }

    /// <summary>
    /// Only this assembly can set it. As the DecodeHevcMs note says, it covers ExtractRawBlockData
    /// and what follows.
    /// </summary>
    public double DecodeJpegMs { get; internal set; }

    /// <summary>按短码分发到 <see cref="ImageConverter"/> 的 HEVC/SVS 解码，与 <see cref="DecodeJpegMs"/> 一样含 <c>ExtractRawBlockData</c> 及之后。</summary>
    public double DecodeHevcMs { get; internal set; }

    public double WeightFusionMs { get; internal set; }

    public double BlendMs { get; internal set; }

    /// <summary>
    /// Like the two fields above, it can be set only from inside this assembly.
    /// </summary>
    public double FillBlackMs { get; internal set; }

    /// <summary>
    /// 上面各项相加；分支与碎屑在 ReadRegion 内时可能与墙钟有出入。
    /// </summary>
    public double SumInsideReadRegionMs => PrepMs + RawLoadMs + DecodeJpegMs + DecodeHevcMs + WeightFusionMs
                + BlendMs + FillBlackMs;
}
