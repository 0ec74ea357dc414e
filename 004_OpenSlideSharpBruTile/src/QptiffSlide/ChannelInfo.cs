/*
 * Holders for fluorescence channel metadata: a channel count with names, colours and a
 * name-to-index map, and a name-to-colour map with Z, T and S counts. Nothing here keeps the
 * count, lists and maps consistent.
 */
namespace OpenSlideSharp.BruTile.QptiffSlide
{
    /// <summary>
    /// QPTIFF 荧光通道信息
    /// </summary>
    public class ChannelInfo
    {
        public int ChannelCount { get; set; }
        public List<string> ChannelNames { get; set; } = new();
        public List<string> ChannelColors { get; set; } = new();
        public Dictionary<string, int> ChannelMap { get; set; } = new();
    }

    /// <summary>
    /// QPTIFF 荧光维度信息：通道名→颜色，Z/T/S 数量
    /// </summary>
    public class FluorescenceInfo
    {
        public Dictionary<string, string> C { get; set; } = new();
        public int Z { get; set; }
        public int T { get; set; }
        public int S { get; set; }
    }
}
