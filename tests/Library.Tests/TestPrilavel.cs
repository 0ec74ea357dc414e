/*
 * Builds a small .prilavel slide on disk: a 128-byte header, then thumbnail, macro and label
 * JPEGs, optional ExtraInfo XML, flat-colour tile pixels, and a table that locates each tile. The
 * header's fixed fields are written first. Its offset table is written last, once every blob's
 * position is known, so Make seeks back to byte 32 to fill it in.
 */
using System.Text;
using OpenCvSharp;

namespace Library.Tests
{
    /// <summary>
    /// Writes small .prilavel files in the layout the Prilavel SDK stand-in reads (stubs/PrilavelSdk/prilavel_sdk.c):
    /// header, thumbnail/macro/label JPEGs, ExtraInfo XML, and raw BGR tiles of SingleImage px with Overlap px,
    /// for layers 0..2 (each 4x smaller) and each z. Every tile is one flat colour, TileColor(row, col, z index).
    /// </summary>
    public static class TestPrilavel
    {
        public const int SingleImage = 64, Overlap = 16;
        public const float Mpp = 0.25f;
        public const string DefaultExtraInfo =
            "<ExtraInfo><PRILAVEL.WSIType>Tissue</PRILAVEL.WSIType><PRILAVEL.AppMag>40</PRILAVEL.AppMag>" +
            "<PRILAVEL.Date>2026-01-02</PRILAVEL.Date><PRILAVEL.Time>10:20:30</PRILAVEL.Time><PRILAVEL.Version>1.2</PRILAVEL.Version></ExtraInfo>";

        /// <summary>BGR colour of tile (row, col) at z index zi (0 = StartZ).</summary>
        public static Vec3b TileColor(int row, int col, int zi) => new((byte)(40 + 80 * col), (byte)(40 + 80 * row), (byte)(60 + 60 * zi));

        public static string Make(string path, int width = 112, int height = 64, short startZ = 0, short endZ = 0,
            string extraInfoXml = DefaultExtraInfo)
        {
            // With 64 px tiles overlapping by 16, each tile starts 48 px after the previous one.
            // zStacks counts z planes inclusively, so startZ = endZ gives one plane.
            int step = SingleImage - Overlap, zStacks = endZ - startZ + 1;
            // Ceiling of (width - Overlap) / step, at least 1. The default 112 x 64 gives (96 +
            // 47) / 48 = 2 columns and (48 + 47) / 48 = 1 row, covering 48 + 64 = 112 px across.
            int cols = Math.Max(1, (width - Overlap + step - 1) / step), rows = Math.Max(1, (height - Overlap + step - 1) / step);
            using var fs = File.Create(path);
            using var w = new BinaryWriter(fs);
            w.Write(Encoding.ASCII.GetBytes("PRILAVEL"));
            // The fixed header after the 8-byte magic holds the mpp float, tile width, tile height
            // and overlap, then the two z shorts and the z count, ending at byte 32.
            w.Write(Mpp); w.Write(SingleImage); w.Write(SingleImage); w.Write(Overlap);
            w.Write(startZ); w.Write(endZ); w.Write(zStacks);
            // Zero-fills up to byte 128 so the blobs start after the reserved header; bytes
            // 32..127 are overwritten at the end.
            fs.SetLength(128);
            fs.Position = 128;

            (long, int) Blob(byte[] bytes)
            {
                // The offset is taken before writing, so the returned pair is the blob's start and
                // its length.
                long offset = fs.Position;
                w.Write(bytes);
                return (offset, bytes.Length);
            }
            byte[] Jpeg(int cols_, int rows_, Vec3b color)
            {
                // Mat takes rows before columns, so Jpeg's arguments are width then height.
                using var mat = new Mat(rows_, cols_, MatType.CV_8UC3, new Scalar(color.Item0, color.Item1, color.Item2));
                return mat.ImEncode(".jpg", new ImageEncodingParam(ImwriteFlags.JpegQuality, 100));
            }

            var blobs = new (long, int)[6];
            blobs[0] = Blob(Jpeg(40, 30, new Vec3b(200, 100, 50)));   // thumbnail
            blobs[1] = Blob(Jpeg(60, 20, new Vec3b(255, 0, 0)));     // macro
            blobs[2] = Blob(Jpeg(20, 20, new Vec3b(0, 0, 255)));     // label
            // Without XML, the ExtraInfo slot stays (0, 0), as slots 4 and 5 always do.
            if (extraInfoXml != null) blobs[3] = Blob(Encoding.UTF8.GetBytes(extraInfoXml));

            var tiles = new List<(long, int)>();
            // The order is layer, then z, then row, then column. The same rows and cols are used
            // at every layer; only the tile size shrinks.
            for (int layer = 0; layer < 3; layer++)
                for (int zi = 0; zi < zStacks; zi++)
                    for (int r = 0; r < rows; r++)
                        for (int c = 0; c < cols; c++)
                        {
                            // The tile side is 64 >> 2·layer, so 64, 16 and 4 px at layers 0, 1
                            // and 2.
                            int n = (SingleImage >> (2 * layer)) * (SingleImage >> (2 * layer));
                            var color = TileColor(r, c, zi);
                            // Pixels repeat the colour's three bytes in Vec3b order, so each tile
                            // is raw interleaved BGR.
                            tiles.Add(Blob(Enumerable.Range(0, n * 3).Select(i => color[i % 3]).ToArray()));
                        }
            // The tile table starts here, with one 8-byte offset and one 4-byte length per tile,
            // in loop order.
            long index = fs.Position;
            foreach (var (o, l) in tiles) { w.Write(o); w.Write(l); }

            fs.Position = 32;
            // The six 12-byte slots fill bytes 32..103, and the five fields after them end exactly
            // at byte 128.
            foreach (var (o, l) in blobs) { w.Write(o); w.Write(l); }
            w.Write(width); w.Write(height); w.Write(cols); w.Write(rows); w.Write(index);
            return path;
        }
    }
}
