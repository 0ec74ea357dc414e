/*
 * Adapts a .NET Stream to LibTiff.Net's TiffStream callbacks so that a Tiff can be opened over it
 * with Tiff.ClientOpen. Every override ignores clientData and forwards straight to the wrapped
 * stream.
 */
namespace d_converter
{
    using System;
    using System.IO;
    using BitMiracle.LibTiff.Classic;

    public class CustomTiffStream : BitMiracle.LibTiff.Classic.TiffStream
    {
        private Stream m_stream;
        private bool m_isWritable;

        public CustomTiffStream(Stream stream)
        {
            this.m_stream = stream;
            this.m_isWritable = stream.CanWrite;
        }
        public override int Read(Object clientData, byte[] buffer, int offset,int count)
        {
            return this.m_stream.Read(buffer, offset, count);
        }
        /// <summary>
        /// Flushes after every chunk, so each piece LibTiff hands over is pushed to the underlying
        /// stream before the call returns.
        /// </summary>
        public override void Write(Object clientData, byte[] buffer, int offset, int count)
        {
            this.m_stream.Write(buffer, offset, count);
            this.m_stream.Flush();
            
        }
        public override long Seek(Object clientData, long offset, SeekOrigin origin)
        {
            return this.m_stream.Seek(offset, origin);
        }
        /// <summary>
        /// Closing the Tiff that uses this adapter closes the wrapped stream too, so the caller
        /// does not dispose it separately.
        /// </summary>
        public override void Close(Object clientData)
        {
            this.m_stream.Close();
        }
        public override long Size(Object clientData)
        {
            return this.m_stream.Length;
        }
    }
}
