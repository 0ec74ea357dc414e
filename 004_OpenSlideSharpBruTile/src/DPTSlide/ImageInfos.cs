/*
 * Plain value types for locating data inside the slide file: offset/length pairs for each
 * associated data block, a key naming one image by layer, grid position and Z plane, and an
 * interface that receives per-stage timings of a region read.
 */
namespace OpenSlideSharp.BruTile.DPTSlide
{
    // .prilavel 文件头中各附属数据块的位置（偏移、长度）
    public struct ThumbnailInfo { public long Offset; public int Length; }
    public struct MacroImageInfo { public long Offset; public int Length; }
    public struct LabelImageInfo { public long Offset; public int Length; }
    public struct ExtraInfo { public long Offset; public int Length; }
    public struct FlatFieldImageInfo { public long Offset; public int Length; }
    public struct Layer2DataInfo { public long Offset; public int Length; }

    // 单张图像在文件中的位置键与数据位置
    public record struct ImagePosInfo(sbyte Layer, uint X, uint Y, byte Z);
    /// <summary>
    /// Field order here is Length then Offset, the reverse of the header block structs above.
    /// </summary>
    public struct ImageDataInfo { public int Length; public long Offset; }

    /// <summary>
    /// DPTSlideBase.ReadRegion 的分段耗时（毫秒），由调用方的计时结果类实现。
    /// </summary>
    public interface IReadRegionTimingResult
    {
        double PrepMs { get; set; }
        double RawLoadMs { get; set; }
    }
}
