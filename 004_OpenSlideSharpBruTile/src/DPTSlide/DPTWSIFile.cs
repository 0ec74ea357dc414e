/*
 * Opens a slide container read-only, reads the fixed header fields that follow the 8-byte
 * signature, and keeps the stream and reader open so other code can read the rest of the file
 * through them; Close releases both.
 */
using System.IO;

namespace OpenSlideSharp.BruTile.DPTSlide
{
    /// <summary>
    /// .prilavel 文件头：0 "PRILAVEL"，8 Mpp，12 单图宽，16 单图高，20 重叠，24 StartZ，26 EndZ，28 ZStacks；
    /// 32 起为六组附属数据 (int64 偏移, int32 长度)，由 DPTSlideBase 读取。
    /// </summary>
    public class DPTWSIFile
    {
        private readonly FileStream stream;
        private readonly BinaryReader reader;

        public float Mpp { get; }
        public int SingleImageWidth { get; }
        public int SingleImageHeight { get; }
        public int Overlap { get; }
        public short StartZ { get; }
        public short EndZ { get; }
        public int ZStacks { get; }

        public DPTWSIFile(string filePath)
        {
            stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            reader = new BinaryReader(stream);
            try
            {
                // The signature is skipped without checking it; fields are read strictly in header
                // order, so reordering these lines shifts every value.
                stream.Seek(8, SeekOrigin.Begin);
                Mpp = reader.ReadSingle();
                SingleImageWidth = reader.ReadInt32();
                SingleImageHeight = reader.ReadInt32();
                Overlap = reader.ReadInt32();
                StartZ = reader.ReadInt16();
                EndZ = reader.ReadInt16();
                ZStacks = reader.ReadInt32();
            }
            catch
            {
                // A truncated header throws from the reader; both handles are released before
                // rethrowing because the caller never receives an object to close.
                Close();
                throw;
            }
        }

        /// <summary>
        /// Returns the shared stream itself, so position changes by one caller affect all others,
        /// and it is unusable after Close.
        /// </summary>
        public Stream GetFileStream() => stream;

        public BinaryReader GetReader() => reader;

        public void Close()
        {
            reader.Dispose();
            stream.Dispose();
        }
    }
}
