/*
 * MakeLevel creates one flat-colour frame per tile in row-major order and passes the level's full
 * size to Write. That size adds the total pixel matrix and the pixel spacing. MakeImage passes a
 * clone of one image and no size. Write builds the file meta group in a separate stream first so
 * its byte length can be written as the group length, then writes the preamble, the meta group and
 * the dataset. The dataset ends with either native RGB pixel data or encapsulated JPEG fragments.
 * Tag, Item and El write each element header in explicit VR little endian, the byte order
 * BinaryWriter always uses.
 */
using System.Text;
using OpenCvSharp;

namespace Library.Tests
{
    /// <summary>
    /// Writes small DICOM Part-10 files (explicit VR little endian, baseline JPEG frames encapsulated, or native RGB frames):
    /// a VL whole-slide level in TILED_FULL order (frame i = tile i, row-major) whose tiles are flat colours
    /// TileColor(row, col), or a single-frame image (thumbnail, label, macro).
    /// </summary>
    public static class TestDicom
    {
        /// <summary>
        /// Pixel spacing in millimetres, written as the same value for rows and columns.
        /// </summary>
        public const double PixelSpacingMm = 0.00025;

        /// <summary>
        /// Returns a BGR colour. For example, row 1, column 2, level 0 gives (150, 90, 0). The byte
        /// cast wraps for rows or columns above 3, where 30 + 60 × 4 = 270 becomes 14.
        /// </summary>
        public static Vec3b TileColor(int row, int col, int level) => new((byte)(30 + 60 * col), (byte)(30 + 60 * row), (byte)(80 * level));

        public static string MakeLevel(string path, int width, int height, int tile, int level, bool native = false)
        {
            // Ceiling division, so a partial edge tile still gets a full-size frame. For example,
            // 1000 pixels with 256-pixel tiles gives 4 tiles across.
            int across = (width + tile - 1) / tile, down = (height + tile - 1) / tile;
            var frames = new List<Mat>();
            for (int r = 0; r < down; r++)
                for (int c = 0; c < across; c++)
                {
                    var color = TileColor(r, c, level);
                    frames.Add(new Mat(tile, tile, MatType.CV_8UC3, new Scalar(color.Item0, color.Item1, color.Item2)));
                }
            Write(path, frames, (width, height), native);
            return path;
        }

        public static string MakeImage(string path, Mat image, bool native = false)
        {
            // The clone is needed because the JPEG path of Write disposes each frame; this way the
            // caller's image stays valid.
            Write(path, new List<Mat> { image.Clone() }, null, native);
            return path;
        }

        private static void Write(string path, List<Mat> frames, (int W, int H)? total, bool native)
        {
            // The meta group goes into a memory stream so its length is known before the
            // group-length element is written.
            var meta = new MemoryStream();
            var mw = new BinaryWriter(meta);
            El(mw, 0x0002, 0x0001, "OB", new byte[] { 0, 1 });
            El(mw, 0x0002, 0x0002, "UI", "1.2.840.10008.5.1.4.1.1.77.1.6");
            El(mw, 0x0002, 0x0003, "UI", "1.2.3.4.5");
            // The transfer syntax follows native: explicit VR little endian uncompressed, or
            // baseline JPEG.
            El(mw, 0x0002, 0x0010, "UI", native ? "1.2.840.10008.1.2.1" : "1.2.840.10008.1.2.4.50");

            using var fs = File.Create(path);
            using var w = new BinaryWriter(fs);
            // Part 10 requires a 128-byte preamble followed by the "DICM" marker.
            w.Write(new byte[128]);
            w.Write(Encoding.ASCII.GetBytes("DICM"));
            // Group length of the meta group: the number of bytes that follow in that group.
            El(w, 0x0002, 0x0000, "UL", BitConverter.GetBytes((uint)meta.Length));
            w.Write(meta.ToArray());
            El(w, 0x0008, 0x0016, "UI", "1.2.840.10008.5.1.4.1.1.77.1.6");
            El(w, 0x0008, 0x0020, "DA", "20260102");
            El(w, 0x0008, 0x0030, "TM", "102030");
            El(w, 0x0008, 0x0060, "CS", "SM");
            El(w, 0x0010, 0x0010, "PN", "Test^Patient");
            El(w, 0x0020, 0x9311, "CS", "TILED_FULL");
            // Three samples per pixel. The photometric interpretation is RGB for native frames and
            // YBR_FULL_422 for JPEG frames.
            El(w, 0x0028, 0x0002, "US", BitConverter.GetBytes((ushort)3));
            El(w, 0x0028, 0x0004, "CS", native ? "RGB" : "YBR_FULL_422");
            El(w, 0x0028, 0x0008, "IS", frames.Count.ToString());
            // Rows and columns come from the first frame only. MakeLevel makes every frame the
            // same size.
            El(w, 0x0028, 0x0010, "US", BitConverter.GetBytes((ushort)frames[0].Rows));
            El(w, 0x0028, 0x0011, "US", BitConverter.GetBytes((ushort)frames[0].Cols));
            // Only a whole-slide level gets the total matrix size and the pixel spacing. Single
            // images skip both.
            if (total is var (tw, th))
            {
                El(w, 0x0048, 0x0006, "UL", BitConverter.GetBytes((uint)tw));
                El(w, 0x0048, 0x0007, "UL", BitConverter.GetBytes((uint)th));
                // shared functional groups > pixel measures > pixel spacing, as undefined-length sequences
                Tag(w, 0x5200, 0x9229, "SQ", 0xFFFFFFFF); Item(w, 0xE000, 0xFFFFFFFF);
                // The pixel measures sequence is nested inside the shared functional groups
                // sequence, and both have undefined length.
                Tag(w, 0x0028, 0x9110, "SQ", 0xFFFFFFFF); Item(w, 0xE000, 0xFFFFFFFF);
                var ps = PixelSpacingMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // DS holds the two values separated by a backslash. The invariant culture keeps
                // the decimal point regardless of locale.
                El(w, 0x0028, 0x0030, "DS", ps + "\\" + ps);
                // Closes the nesting from the inside out: item delimiter, then sequence delimiter,
                // done twice.
                Item(w, 0xE00D, 0); Item(w, 0xE0DD, 0); Item(w, 0xE00D, 0); Item(w, 0xE0DD, 0);
            }
            if (native) // the frames' pixels one after another, in RGB order
            {
                var pixels = new MemoryStream();
                foreach (var f in frames)
                {
                    using var rgb = f.CvtColor(ColorConversionCodes.BGR2RGB);
                    var bytes = new byte[rgb.Total() * 3];
                    // Copies the converted Mat's bytes straight from its data pointer, so the
                    // count is rows × columns × 3.
                    System.Runtime.InteropServices.Marshal.Copy(rgb.Data, bytes, 0, bytes.Length);
                    pixels.Write(bytes);
                }
                El(w, 0x7FE0, 0x0010, "OB", pixels.ToArray());
                return;
            }
            // Encapsulated pixel data of undefined length. The first item has length 0, which is
            // an empty offset table.
            Tag(w, 0x7FE0, 0x0010, "OB", 0xFFFFFFFF);
            Item(w, 0xE000, 0);
            foreach (var f in frames)
            {
                var jpg = f.ImEncode(".jpg", new ImageEncodingParam(ImwriteFlags.JpegQuality, 100));
                // Item lengths must be even, so an odd-length JPEG gets one padding zero byte
                // after it.
                Item(w, 0xE000, (uint)(jpg.Length + jpg.Length % 2));
                w.Write(jpg);
                if (jpg.Length % 2 == 1) w.Write((byte)0);
                f.Dispose();
            }
            // The sequence delimiter ends the encapsulated fragments.
            Item(w, 0xE0DD, 0);
        }

        /// <summary>
        /// Writes an explicit VR header. OB, SQ and UN take two reserved bytes and a 32-bit length;
        /// other VRs take a 16-bit length, which the cast truncates past 65535.
        /// </summary>
        private static void Tag(BinaryWriter w, ushort g, ushort e, string vr, uint length)
        {
            w.Write(g); w.Write(e); w.Write(Encoding.ASCII.GetBytes(vr));
            if (vr is "OB" or "SQ" or "UN") { w.Write((ushort)0); w.Write(length); }
            else w.Write((ushort)length);
        }

        /// <summary>
        /// Writes item and delimiter tags in group FFFE with a 32-bit length.
        /// </summary>
        private static void Item(BinaryWriter w, ushort e, uint length) { w.Write((ushort)0xFFFE); w.Write(e); w.Write(length); }

        /// <summary>
        /// Pads odd-length strings to even length: UI values with a NUL, others with a space. For
        /// example, "1.2.3.4.5" (9 characters) gets a NUL, while "SM" stays as is.
        /// </summary>
        private static void El(BinaryWriter w, ushort g, ushort e, string vr, string value) =>
            El(w, g, e, vr, Encoding.ASCII.GetBytes(value.Length % 2 == 0 ? value : value + (vr == "UI" ? "\0" : " ")));

        private static void El(BinaryWriter w, ushort g, ushort e, string vr, byte[] value)
        {
            Tag(w, g, e, vr, (uint)value.Length);
            w.Write(value);
        }
    }
}
