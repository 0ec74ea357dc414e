using BruTile;

namespace OpenSlideSharp.BruTile
{
    /// <summary>
    /// 切片数据源：既是本库的瓦片源，也是 BruTile 的 ITileSource（供 Mapsui TileLayer 使用）
    /// </summary>
    public interface ISlideSource : ITileSource, global::BruTile.ITileSource, ISliceProvider, ISlideExternInfo, IDisposable
    {
        /// <summary>
        /// `new` hides the same-named members of both base interfaces, so a call made through
        /// ISlideSource is not ambiguous.
        /// </summary>
        new ITileSchema Schema { get; }
        new string Name { get; }
        new Attribution Attribution { get; }
        new byte[] GetTile(TileInfo tileInfo);
    }

    /// <summary>
    /// 切片请求：范围（世界坐标）与每像素单位数
    /// </summary>
    public class SliceInfo
    {
        /// <summary>
        /// The requested area, in world units and not pixels.
        /// </summary>
        public Extent Extent { get; set; }

        /// <summary>
        /// 每像素对应的单位数（与 Schema.Resolutions 的 UnitsPerPixel 同单位）
        /// </summary>
        public double Resolution { get; set; }
    }
}
