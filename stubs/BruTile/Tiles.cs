// Stand-in for BruTile's TileIndex, TileInfo, YAxis, Attribution and ITileSource (BruTile 4.x, synchronous GetTile).
namespace BruTile
{
    public readonly struct TileIndex : IComparable<TileIndex>, IEquatable<TileIndex>
    {
        public TileIndex(int col, int row, int level)
        {
            Col = col; Row = row; Level = level;
        }

        public int Col { get; }
        public int Row { get; }
        public int Level { get; }

        public int CompareTo(TileIndex other)
        {
            if (Level != other.Level) return Level.CompareTo(other.Level);
            if (Row != other.Row) return Row.CompareTo(other.Row);
            return Col.CompareTo(other.Col);
        }

        public bool Equals(TileIndex other) => Col == other.Col && Row == other.Row && Level == other.Level;
        public override bool Equals(object obj) => obj is TileIndex i && Equals(i);
        public override int GetHashCode() => HashCode.Combine(Col, Row, Level);
        public static bool operator ==(TileIndex a, TileIndex b) => a.Equals(b);
        public static bool operator !=(TileIndex a, TileIndex b) => !a.Equals(b);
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
        public Attribution(string text = null, string url = null)
        {
            Text = text ?? string.Empty;
            Url = url ?? string.Empty;
        }

        public string Text { get; }
        public string Url { get; }
    }

    public interface ITileProvider
    {
        byte[] GetTile(TileInfo tileInfo);
    }

    public interface ITileSource : ITileProvider
    {
        ITileSchema Schema { get; }
        string Name { get; }
        Attribution Attribution { get; }
    }
}
