// Stand-in for BruTile's TileIndex, TileInfo, YAxis, Attribution and ITileSource (BruTile 4.x, synchronous GetTile).
namespace BruTile
{
    public readonly struct TileIndex : IEquatable<TileIndex>
    {
        public TileIndex(int col, int row, int level)
        {
            Col = col; Row = row; Level = level;
        }

        public int Col { get; }
        public int Row { get; }
        public int Level { get; }

        public bool Equals(TileIndex other) => Col == other.Col && Row == other.Row && Level == other.Level;
        public override bool Equals(object obj) => obj is TileIndex i && Equals(i);
        public override int GetHashCode() => HashCode.Combine(Col, Row, Level);
        public override string ToString() => $"{Level}/{Col}/{Row}";
    }

    public class TileInfo
    {
        public TileIndex Index { get; set; }
        public Extent Extent { get; set; }
    }

    /// <summary>OSM: row 0 at the top, rows grow downwards (world y decreases). TMS: row 0 at the bottom.</summary>
    public enum YAxis
    {
        TMS,
        OSM
    }

    public class Attribution
    {
    }

    public interface ITileProvider
    {
        byte[] GetTile(TileInfo tileInfo);
    }

    public interface ITileSource : ITileProvider
    {
        ITileSchema Schema { get; }
    }
}
