// Stand-in for BruTile.Cache.MemoryCache<T> (BruTile 4.x): a tile cache that, when it holds more than
// maxTiles, drops the least recently used tiles down to minTiles (disposing them when T is IDisposable).
namespace BruTile.Cache
{
    public class MemoryCache<T> : IDisposable
    {
        private readonly Dictionary<TileIndex, T> _bitmaps = new();
        private readonly Dictionary<TileIndex, long> _touched = new();
        private readonly object _syncRoot = new();
        private readonly Func<TileIndex, bool> _keepTileInMemory;
        private long _clock;
        private bool _disposed;

        private int MinTiles { get; }
        private int MaxTiles { get; }

        public MemoryCache(int minTiles = 50, int maxTiles = 100, Func<TileIndex, bool> keepTileInMemory = null)
        {
            if (minTiles >= maxTiles) throw new ArgumentException("minTiles should be smaller than maxTiles");
            if (minTiles < 0) throw new ArgumentException("minTiles should be larger than zero");
            MinTiles = minTiles;
            MaxTiles = maxTiles;
            _keepTileInMemory = keepTileInMemory;
        }

        public void Add(TileIndex index, T item)
        {
            lock (_syncRoot)
            {
                if (_bitmaps.TryGetValue(index, out var old))
                {
                    if (!ReferenceEquals(old, item)) DisposeItem(old);
                }
                _bitmaps[index] = item;
                _touched[index] = ++_clock;
                CleanUp();
            }
        }

        public T Find(TileIndex index)
        {
            lock (_syncRoot)
            {
                if (!_bitmaps.TryGetValue(index, out var item)) return default;
                _touched[index] = ++_clock;
                return item;
            }
        }

        public void Clear()
        {
            lock (_syncRoot)
            {
                foreach (var item in _bitmaps.Values) DisposeItem(item);
                _bitmaps.Clear();
                _touched.Clear();
            }
        }

        private void CleanUp()
        {
            if (_bitmaps.Count <= MaxTiles) return;
            var candidates = _touched
                .Where(t => _keepTileInMemory == null || !_keepTileInMemory(t.Key))
                .OrderBy(t => t.Value)
                .Select(t => t.Key)
                .Take(_bitmaps.Count - MinTiles)
                .ToList();
            foreach (var index in candidates)
            {
                DisposeItem(_bitmaps[index]);
                _bitmaps.Remove(index);
                _touched.Remove(index);
            }
        }

        private static void DisposeItem(T item)
        {
            if (item is IDisposable disposable) disposable.Dispose();
        }

        public void Dispose()
        {
            if (_disposed) return;
            Clear();
            _disposed = true;
            GC.SuppressFinalize(this);
        }
    }
}
