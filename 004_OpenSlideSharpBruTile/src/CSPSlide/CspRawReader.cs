/*
 * Reads a binary slide file whose 128-byte header starts with "MEDIC", then walks a tree of tagged
 * entries to collect equipment strings, scan settings, one frame per pyramid level with its tile
 * records, and associated images. It then returns the stored bytes of a tile or associated image
 * by file offset. TryOpen builds the reader and runs Parse. Parse reads top-level entries from the
 * stream, expands nested sequences with BuildChildren and dispatches known entries. BuildConfig
 * then fills missing settings and BuildDisplayTileSpans recomputes the tile extents used for
 * intersection queries. Every stored offset is relative to the start of the pixel-data entry's
 * value, which Parse records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OpenSlideSharp.BruTile.CSPSlide {
    internal sealed class CspRawReader : IDisposable {
        /// <summary>
        /// Each uid joins a 16-bit group (high half) and a 16-bit id (low half), the same way
        /// ReadEntryHeader builds Entry.Uid; 0x00020001 is group 2, id 1.
        /// </summary>
        private const uint UID_EQUIPMENT = 0x00010001;
        private const uint UID_MANUFACTURER = 0x00010002;
        private const uint UID_MODEL_NAME = 0x00010003;
        private const uint UID_ASSOCIATED_IMAGE = 0x00020001;
        private const uint UID_IMAGE_TYPE = 0x00020002;
        private const uint UID_IMAGE_WIDTH = 0x00020003;
        private const uint UID_IMAGE_HEIGHT = 0x00020004;
        private const uint UID_IMAGE_DATA_OFFSET = 0x00020005;
        private const uint UID_IMAGE_DATA_LENGTH = 0x00020006;
        private const uint UID_MULTI_IMAGE_INFO = 0x00020009;
        private const uint UID_IMAGE_INFO = 0x0002000A;
        private const uint UID_IMAGE_ID = 0x0002000B;
        private const uint UID_MULTI_FRAME_INFO = 0x0002001E;
        private const uint UID_FRAME_INFO = 0x0002001F;
        private const uint UID_FRAME_ID = 0x00020020;
        private const uint UID_FRAME_RATIO = 0x00020021;
        private const uint UID_FRAME_WIDTH = 0x00020022;
        private const uint UID_FRAME_HEIGHT = 0x00020023;
        private const uint UID_MULTI_TILE_INFO = 0x00020024;
        private const uint UID_TILE_INFO = 0x00020025;
        private const uint UID_PIXEL_DATA = 0x00030001;
        private const uint UID_SCAN_CONFIGURATION = 0x00040001;
        private const uint UID_SCAN_TIME = 0x00040003;
        private const uint UID_SLICE_BASIC_WIDTH = 0x00040007;
        private const uint UID_SLICE_BASIC_HEIGHT = 0x00040008;
        private const uint UID_SCAN_RATIO = 0x00040009;
        private const uint UID_SCAN_MPP = 0x0004000A;
        private const uint UID_MULTI_SCAN_RESULT = 0x00050001;
        private const uint UID_SCAN_RESULT = 0x00050002;
        private const uint UID_DOWNSAMPLING_RATIO = 0x00060002;
        /// <summary>
        /// An entry with this data type holds ValueNum nested header-plus-value records inside its
        /// value, which BuildChildren expands recursively.
        /// </summary>
        private const ushort DT_SEQUENCE = 0x000E;

        /// <summary>
        /// The file is opened read-only, and other handles may read, write or delete it. The reader
        /// owns the stream and closes it in Dispose.
        /// </summary>
        private readonly FileStream _stream;
        /// <summary>
        /// Serializes each seek-then-read pair, because Position is state shared by all readers of
        /// _stream.
        /// </summary>
        private readonly object _ioLock = new();
        /// <summary>
        /// Bit width of the count and length fields in every entry header (16, 32 or 64). Parse
        /// sets it from header bytes 12-13, and HeaderSize and ReadEntryHeader branch on it.
        /// </summary>
        private ushort _offsetType = 64;
        /// <summary>
        /// Absolute file position where the pixel-data value starts. If it is still zero after the
        /// scan, Parse fails.
        /// </summary>
        private ulong _pixelDataOffset;

        /// <summary>
        /// Keyed by the associated image type byte. Only types 0-2 are stored, and a later entry
        /// with the same type replaces an earlier one.
        /// </summary>
        private readonly Dictionary<byte, AssociatedImageInfo> _associated = [];
        /// <summary>
        /// The list index is the level number accepted by the public methods, in the order the
        /// frames appear in the file.
        /// </summary>
        private readonly List<FrameInfo> _frames = [];

        public CspSdkNative.CspConfig Config { get; private set; }
        public string Manufacturer { get; private set; } = string.Empty;
        public string ModelName { get; private set; } = string.Empty;
        public string ScanTime { get; private set; } = string.Empty;
        /// <summary>
        /// Reports at least 1 even with an empty list, although a successful Parse leaves at least
        /// one frame.
        /// </summary>
        public uint LayerCount => (uint)Math.Max(1, _frames.Count);
        public ulong PixelDataOffset => _pixelDataOffset;

        /// <summary>
        /// Private, so a usable instance only comes from TryOpen after a successful Parse.
        /// </summary>
        private CspRawReader(string path) {
            _stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                     FileShare.ReadWrite | FileShare.Delete);
        }

        /// <summary>
        /// Any exception, including I/O errors and the checked overflow in Parse, becomes a false
        /// result. The partly built reader is disposed so the file handle is not leaked.
        /// </summary>
        public static bool TryOpen(string path, out CspRawReader reader) {
            reader = null;
            CspRawReader candidate = null;
            try {
                candidate = new CspRawReader(path);
                if (!candidate.Parse()) {
                    candidate.Dispose();
                    return false;
                }
                reader = candidate;
                return true;
            } catch {
                candidate?.Dispose();
                reader = null;
                return false;
            }
        }

        /// <summary>
        /// Returns tiles whose display rectangle overlaps the half-open query rectangle. Sums are
        /// done in ulong so x + width cannot wrap. Example: x=500, width=100 gives x2=600. A tile
        /// at X=512 with DisplayWidth 256 matches (512&lt;600, 768&gt;500). A tile at X=256 with
        /// DisplayWidth 244 ends at 500 and is excluded.
        /// </summary>
        public IReadOnlyList<TileInfo> GetTilesIntersecting(int level,
            uint x, uint y, uint width, uint height) {

            if (level < 0 || level >= _frames.Count || width == 0 || height == 0)
                return Array.Empty<TileInfo>();

            ulong x2 = (ulong)x + width;
            ulong y2 = (ulong)y + height;
            return _frames[level].Tiles.Where(t =>
                t.X < x2 && t.Y < y2 &&
                (ulong)t.X + t.DisplayWidth > x &&
                (ulong)t.Y + t.DisplayHeight > y).ToArray();
        }

        /// <summary>
        /// An out-of-range level yields 0 instead of throwing.
        /// </summary>
        public int GetTileCount(int level) {
            if (level < 0 || level >= _frames.Count)
                return 0;
            return _frames[level].Tiles.Count;
        }

        /// <summary>
        /// Builds a one-line text of every level, e.g. "L0:id=3,size=1000x800,tiles=12", with the
        /// list index as level.
        /// </summary>
        public string GetLayerSummary() {
            return string.Join(",", _frames.Select((frame, index) =>
                $"L{index}:id={frame.Id},size={frame.Width}x{frame.Height},tiles={frame.Tiles.Count}"));
        }

        /// <summary>
        /// "First" means the first tile record in file order for that level, not the tile at the
        /// origin.
        /// </summary>
        public bool TryReadFirstTileJpeg(int level, out byte[] jpeg) {
            jpeg = null;
            if (level < 0 || level >= _frames.Count || _frames[level].Tiles.Count == 0)
                return false;
            return TryReadTileJpeg(_frames[level].Tiles[0], out jpeg);
        }

        /// <summary>
        /// Length must be nonzero and fit in one array. The offset &gt; end test catches ulong
        /// wraparound of offset + Length. The array is assigned before reading, so only the return
        /// value tells whether it was fully filled.
        /// </summary>
        public bool TryReadTileJpeg(TileInfo tile, out byte[] jpeg) {
            jpeg = null;
            if (tile.Length == 0 || tile.Length > int.MaxValue)
                return false;

            ulong offset = _pixelDataOffset + tile.Offset;
            ulong end = offset + tile.Length;
            lock (_ioLock) {
                if (end > (ulong)_stream.Length || offset > end)
                    return false;

                jpeg = new byte[(int)tile.Length];
                _stream.Position = (long)offset;
                int total = 0;
                // Read may return fewer bytes than asked, so it loops. A 0 means the file ended
                // before the tile did.
                while (total < jpeg.Length) {
                    int read = _stream.Read(jpeg, total, jpeg.Length - total);
                    if (read == 0)
                        return false;
                    total += read;
                }
                return true;
            }
        }

        /// <summary>
        /// Same bounded read as TryReadTileJpeg, using the offset and length stored for this
        /// associated type. It returns false when the type was never recorded.
        /// </summary>
        public bool TryReadAssociated(byte type, out byte[] jpeg) {
            jpeg = null;
            if (!_associated.TryGetValue(type, out var info) ||
                info.Length == 0 || info.Length > int.MaxValue)
                return false;

            ulong offset = _pixelDataOffset + info.Offset;
            ulong end = offset + info.Length;
            lock (_ioLock) {
                if (end > (ulong)_stream.Length || offset > end)
                    return false;

                jpeg = new byte[(int)info.Length];
                _stream.Position = (long)offset;
                int total = 0;
                while (total < jpeg.Length) {
                    int read = _stream.Read(jpeg, total, jpeg.Length - total);
                    if (read == 0)
                        return false;
                    total += read;
                }
                return true;
            }
        }

        private bool Parse() {
            // Fixed 128-byte header: magic in bytes 0-4 and the little-endian offset type in bytes
            // 12-13. A short file fails at once.
            Span<byte> header = stackalloc byte[128];
            if (_stream.Read(header) != header.Length)
                return false;
            if (header[0] != 'M' || header[1] != 'E' || header[2] != 'D' ||
                header[3] != 'I' || header[4] != 'C')
                return false;
            _offsetType = ReadU16(header[12..14]);
            if (_offsetType != 16 && _offsetType != 32 && _offsetType != 64)
                return false;

            // Each top-level record is a header of HeaderSize bytes followed immediately by
            // ValueLength bytes of value.
            while (_stream.Position < _stream.Length) {
                if (!TryReadEntryHeaderFromStream(out var entry))
                    return false;
                long valueStart = _stream.Position;
                // The pixel-data value is never loaded. Only its start is recorded and it is
                // skipped; checked turns a length overflow into an exception, which TryOpen
                // reports as false.
                if (entry.Uid == UID_PIXEL_DATA) {
                    _pixelDataOffset = (ulong)valueStart;
                    _stream.Position = checked(valueStart + (long)entry.ValueLength);
                    continue;
                }

                // Every other value is read fully into memory. A single Read must return all of
                // it, or parsing fails.
                if (entry.ValueLength > int.MaxValue)
                    return false;
                entry.Value = new byte[(int)entry.ValueLength];
                if (entry.Value.Length > 0 &&
                    _stream.Read(entry.Value, 0, entry.Value.Length) != entry.Value.Length)
                    return false;

                // Children are expanded before dispatch, because the Parse* handlers only look at
                // entry.Children.
                if (entry.Dt == DT_SEQUENCE && !BuildChildren(entry))
                    return false;
                ParseTopLevel(entry);
            }

            // Success needs pixel data, at least one frame, and nonzero tile and image sizes after
            // defaults are applied.
            if (_pixelDataOffset == 0 || _frames.Count == 0)
                return false;
            BuildConfig();
            BuildDisplayTileSpans();
            return Config.tileWidth > 0 && Config.tileHeight > 0 &&
                   Config.imageWidth > 0 && Config.imageHeight != 0;
        }

        /// <summary>
        /// A clean end of file (0 bytes) and a partial header both return false. The loop only
        /// calls this while bytes remain, so a trailing fragment fails the whole parse.
        /// </summary>
        private bool TryReadEntryHeaderFromStream(out Entry entry) {
            entry = null;
            int length = HeaderSize;
            byte[] buffer = new byte[length];
            int first = _stream.Read(buffer, 0, length);
            if (first == 0)
                return false;
            if (first != length)
                return false;
            entry = ReadEntryHeader(buffer, 0, out _);
            return true;
        }

        /// <summary>
        /// Reads ValueNum child records packed in the parent's value and copies each child's value
        /// out. The children must consume the value exactly, and leftover bytes fail. Example with
        /// offset type 32 (14-byte headers): two children with 4- and 8-byte values need a parent
        /// value of 14+4+14+8 = 40 bytes.
        /// </summary>
        private bool BuildChildren(Entry entry) {
            int offset = 0;
            for (ulong i = 0; i < entry.ValueNum; i++) {
                if (offset + HeaderSize > entry.Value.Length)
                    return false;
                var child = ReadEntryHeader(entry.Value, offset, out int consumed);
                offset += consumed;
                if (child.ValueLength > int.MaxValue ||
                    offset + (long)child.ValueLength > entry.Value.Length)
                    return false;
                child.Value = new byte[(int)child.ValueLength];
                if (child.Value.Length > 0)
                    Buffer.BlockCopy(entry.Value, offset, child.Value, 0, child.Value.Length);
                offset += child.Value.Length;

                if (child.Dt == DT_SEQUENCE && !BuildChildren(child))
                    return false;
                entry.Children.Add(child);
            }
            return offset == entry.Value.Length;
        }

        /// <summary>
        /// The 6 bytes of uid halves and data type, plus two fields of 2, 4 or 8 bytes: 10, 14 or
        /// 22.
        /// </summary>
        private int HeaderSize => _offsetType == 16 ? 10 : _offsetType == 32 ? 14 : 22;

        /// <summary>
        /// All fields are little-endian, with the high uid half first. Bounds are checked by the
        /// callers; here only array indexing guards them.
        /// </summary>
        private Entry ReadEntryHeader(byte[] buffer, int offset, out int consumed) {
            var uidHigh = ReadU16(buffer, offset);
            var uidLow = ReadU16(buffer, offset + 2);
            var dt = ReadU16(buffer, offset + 4);
            int p = offset + 6;
            ulong count;
            ulong length;
            if (_offsetType == 16) {
                count = ReadU16(buffer, p);
                length = ReadU16(buffer, p + 2);
                p += 4;
            } else if (_offsetType == 32) {
                count = ReadU32(buffer, p);
                length = ReadU32(buffer, p + 4);
                p += 8;
            } else {
                count = ReadU64(buffer, p);
                length = ReadU64(buffer, p + 8);
                p += 16;
            }

            consumed = p - offset;
            return new Entry {
                Uid = ((uint)uidHigh << 16) | uidLow,
                Dt = dt,
                ValueNum = count,
                ValueLength = length
            };
        }

        /// <summary>
        /// Only these three top-level uids matter, and other entries are skipped after being read.
        /// </summary>
        private void ParseTopLevel(Entry entry) {
            switch (entry.Uid) {
                case UID_EQUIPMENT: ParseEquipment(entry); break;
                case UID_ASSOCIATED_IMAGE: ParseAssociated(entry); break;
                case UID_MULTI_SCAN_RESULT: ParseMultiScanResult(entry); break;
            }
        }

        /// <summary>
        /// If a uid repeats, the last one wins. The strings go through ReadString, so they stop at
        /// the first zero byte.
        /// </summary>
        private void ParseEquipment(Entry entry) {
            foreach (var child in entry.Children) {
                if (child.Uid == UID_MANUFACTURER)
                    Manufacturer = ReadString(child.Value);
                else if (child.Uid == UID_MODEL_NAME)
                    ModelName = ReadString(child.Value);
            }
        }

        /// <summary>
        /// Builds one record per associated-image entry. Fields too short to decode stay zero, and
        /// a zero Length later makes TryReadAssociated return false.
        /// </summary>
        private void ParseAssociated(Entry entry) {
            var info = new AssociatedImageInfo();
            bool hasType = false;
            foreach (var child in entry.Children) {
                switch (child.Uid) {
                    case UID_IMAGE_TYPE:
                        if (child.Value.Length >= 1) {
                            info.Type = child.Value[0];
                            hasType = true;
                        }
                        break;
                    case UID_IMAGE_WIDTH:
                        if (child.Value.Length >= 4)
                            info.Width = ReadU32(child.Value, 0);
                        break;
                    case UID_IMAGE_HEIGHT:
                        if (child.Value.Length >= 4)
                            info.Height = ReadU32(child.Value, 0);
                        break;
                    case UID_IMAGE_DATA_OFFSET:
                        if (child.Value.Length >= 8)
                            info.Offset = ReadU64(child.Value, 0);
                        break;
                    case UID_IMAGE_DATA_LENGTH:
                        if (child.Value.Length >= 8)
                            info.Length = ReadU64(child.Value, 0);
                        break;
                }
            }
            if (hasType && info.Type <= 2)
                _associated[info.Type] = info;
        }

        /// <summary>
        /// Children with other uids are ignored. Several scan results are processed in order and
        /// can overwrite each other's settings and frames.
        /// </summary>
        private void ParseMultiScanResult(Entry entry) {
            foreach (var child in entry.Children.Where(c => c.Uid == UID_SCAN_RESULT))
                ParseScanResult(child);
        }

        private void ParseScanResult(Entry entry) {
            foreach (var child in entry.Children) {
                if (child.Uid == UID_SCAN_CONFIGURATION)
                    ParseScanConfig(child);
                else if (child.Uid == UID_MULTI_IMAGE_INFO)
                    ParseMultiImage(child);
            }
        }

        /// <summary>
        /// Works on a local copy and assigns it back at the end. Settings absent here keep earlier
        /// values, and zeros are later filled by BuildConfig.
        /// </summary>
        private void ParseScanConfig(Entry entry) {
            var config = Config;
            foreach (var child in entry.Children) {
                switch (child.Uid) {
                    case UID_SCAN_TIME: ScanTime = ReadString(child.Value); break;
                    case UID_SLICE_BASIC_WIDTH:
                        if (child.Value.Length >= 4)
                            config.tileWidth = ReadU32(child.Value, 0);
                        break;
                    case UID_SLICE_BASIC_HEIGHT:
                        if (child.Value.Length >= 4)
                            config.tileHeight = ReadU32(child.Value, 0);
                        break;
                    case UID_SCAN_RATIO:
                        if (child.Value.Length >= 4)
                            config.scanRatio = ReadF32(child.Value, 0);
                        break;
                    case UID_SCAN_MPP:
                        if (child.Value.Length >= 4)
                            config.mpp = ReadF32(child.Value, 0);
                        break;
                    case UID_DOWNSAMPLING_RATIO:
                        if (child.Value.Length >= 4)
                            config.downsamplingRatio = ReadF32(child.Value, 0);
                        break;
                }
            }
            Config = config;
        }

        /// <summary>
        /// Stops after the first image entry that yields frames. Within that image, each
        /// multi-frame entry clears and refills _frames, so the last one wins.
        /// </summary>
        private void ParseMultiImage(Entry entry) {
            foreach (var image in entry.Children.Where(c => c.Uid == UID_IMAGE_INFO)) {
                foreach (var child in image.Children) {
                    if (child.Uid == UID_MULTI_FRAME_INFO)
                        ParseMultiFrame(child);
                }
                if (_frames.Count > 0)
                    return;
            }
        }

        /// <summary>
        /// Clears any earlier levels. Every frame-info child becomes the next level, even if none
        /// of its fields decode.
        /// </summary>
        private void ParseMultiFrame(Entry entry) {
            _frames.Clear();
            foreach (var frame in entry.Children.Where(c => c.Uid == UID_FRAME_INFO)) {
                var info = new FrameInfo();
                foreach (var child in frame.Children) {
                    switch (child.Uid) {
                        case UID_FRAME_ID:
                            if (child.Value.Length >= 4)
                                info.Id = ReadU32(child.Value, 0);
                            break;
                        case UID_FRAME_WIDTH:
                            if (child.Value.Length >= 4)
                                info.Width = ReadU32(child.Value, 0);
                            break;
                        case UID_FRAME_HEIGHT:
                            if (child.Value.Length >= 4)
                                info.Height = ReadU32(child.Value, 0);
                            break;
                        case UID_FRAME_RATIO:
                            if (child.Value.Length >= 4)
                                info.Ratio = ReadF32(child.Value, 0);
                            break;
                        case UID_MULTI_TILE_INFO:
                            ParseTiles(child, info);
                            break;
                    }
                }
                _frames.Add(info);
            }
        }

        /// <summary>
        /// A tile record needs at least 36 bytes: width@0, height@4, offset@8, length@16, X@24,
        /// Y@28. Bytes from 32 on are not read. Display size starts as the stored size;
        /// BuildDisplayTileSpans may replace it.
        /// </summary>
        private static void ParseTiles(Entry entry, FrameInfo frame) {
            foreach (var child in entry.Children) {
                if (child.Uid != UID_TILE_INFO || child.Value.Length < 36)
                    continue;
                frame.Tiles.Add(new TileInfo {
                    Width = ReadU32(child.Value, 0),
                    Height = ReadU32(child.Value, 4),
                    Offset = ReadU64(child.Value, 8),
                    Length = ReadU64(child.Value, 16),
                    X = ReadU32(child.Value, 24),
                    Y = ReadU32(child.Value, 28),
                    DisplayWidth = ReadU32(child.Value, 0),
                    DisplayHeight = ReadU32(child.Value, 4)
                });
            }
        }

        /// <summary>
        /// The main image size comes from the frame with the lowest Id. OrderBy is stable, so ties
        /// keep file order. Values at or near zero count as missing: downsampling is inferred, scan
        /// ratio falls back to the frame ratio or 40, and mpp to 0.25.
        /// </summary>
        private void BuildConfig() {
            var config = Config;
            var main = _frames.OrderBy(f => f.Id).FirstOrDefault() ?? _frames[0];
            config.imageWidth = main.Width;
            config.imageHeight = main.Height;
            if (config.downsamplingRatio <= 0.0001f)
                config.downsamplingRatio = InferDownsamplingRatio();
            if (config.scanRatio <= 0.0001f)
                config.scanRatio = main.Ratio > 0.0001f ? main.Ratio : 40.0f;
            if (config.mpp <= 0.000001f)
                config.mpp = 0.25f;
            Config = config;
        }

        /// <summary>
        /// Level 0 width divided by level 1 width, never below 1. Example: 40000 / 10000 gives 4.
        /// With fewer than two levels, or a zero width, it returns 1.
        /// </summary>
        private float InferDownsamplingRatio() {
            if (_frames.Count < 2 || _frames[1].Width == 0)
                return 1.0f;
            return Math.Max(1.0f, (float)_frames[0].Width / _frames[1].Width);
        }

        /// <summary>
        /// A tile's display width is the gap from its X to the next distinct X in its level, or to
        /// the frame edge for the last column. Heights are computed the same way from Y. This lets
        /// tiles cover the level without gaps or overlaps in GetTilesIntersecting.
        /// </summary>
        private void BuildDisplayTileSpans() {
            foreach (var frame in _frames) {
                if (frame.Tiles.Count == 0)
                    continue;
                var xs = frame.Tiles.Select(t => t.X).Distinct().OrderBy(x => x).ToArray();
                var ys = frame.Tiles.Select(t => t.Y).Distinct().OrderBy(y => y).ToArray();
                var xSpans = BuildSpanMap(xs, frame.Width);
                var ySpans = BuildSpanMap(ys, frame.Height);
                foreach (var tile in frame.Tiles) {
                    if (xSpans.TryGetValue(tile.X, out var width) && width > 0)
                        tile.DisplayWidth = width;
                    if (ySpans.TryGetValue(tile.Y, out var height) && height > 0)
                        tile.DisplayHeight = height;
                }
            }
        }

        /// <summary>
        /// Positions must be sorted and distinct. Example: positions [0,256,512] with frameSize 700
        /// map to 0→256, 256→256, 512→188. Positions at or past the frame edge get no entry, so
        /// those tiles keep their stored size.
        /// </summary>
        private static Dictionary<uint, uint> BuildSpanMap(uint[] positions, uint frameSize) {
            var map = new Dictionary<uint, uint>();
            for (int i = 0; i < positions.Length; i++) {
                var position = positions[i];
                if (position >= frameSize)
                    continue;
                uint next = i + 1 < positions.Length ? positions[i + 1] : frameSize;
                if (next > position)
                    map[position] = next - position;
            }
            return map;
        }

        /// <summary>
        /// Little-endian decoders matching the file layout.
        /// </summary>
        private static ushort ReadU16(ReadOnlySpan<byte> p) => (ushort)(p[0] | p[1] << 8);
        private static ushort ReadU16(byte[] p, int i) => (ushort)(p[i] | p[i + 1] << 8);
        private static uint ReadU32(byte[] p, int i) => p[i] | (uint)p[i + 1] << 8 | (uint)p[i + 2] << 16 | (uint)p[i + 3] << 24;
        private static ulong ReadU64(byte[] p, int i) => ReadU32(p, i) | ((ulong)ReadU32(p, i + 4) << 32);
        /// <summary>
        /// Reinterprets the 32 bits as an IEEE 754 single rather than converting the integer value.
        /// </summary>
        private static float ReadF32(byte[] p, int i) => BitConverter.Int32BitsToSingle((int)ReadU32(p, i));
        /// <summary>
        /// Decodes UTF-8 up to the first zero byte, or the whole value when there is none.
        /// </summary>
        private static string ReadString(byte[] value) {
            int end = Array.IndexOf<byte>(value, 0);
            if (end < 0)
                end = value.Length;
            return System.Text.Encoding.UTF8.GetString(value, 0, end);
        }

        public void Dispose() => _stream.Dispose();

        /// <summary>
        /// One parsed record: Value holds the raw bytes, and Children is filled only for sequence
        /// entries.
        /// </summary>
        private sealed class Entry {
            public uint Uid;
            public ushort Dt;
            public ulong ValueNum;
            public ulong ValueLength;
            public byte[] Value = Array.Empty<byte>();
            public List<Entry> Children { get; } = [];
        }

        private sealed class FrameInfo {
            public uint Id;
            public uint Width;
            public uint Height;
            public float Ratio;
            public List<TileInfo> Tiles { get; } = [];
        }

        private sealed class AssociatedImageInfo {
            public byte Type;
            public uint Width;
            public uint Height;
            public ulong Offset;
            public ulong Length;
        }

        /// <summary>
        /// X and Y are pixel positions within the level, and Offset is relative to PixelDataOffset.
        /// GetTilesIntersecting uses the Display sizes, which may differ from Width and Height.
        /// </summary>
        internal sealed class TileInfo {
            public uint X;
            public uint Y;
            public uint Width;
            public uint Height;
            public uint DisplayWidth;
            public uint DisplayHeight;
            public ulong Offset;
            public ulong Length;
        }
    }
}
