// Stand-in for OpenCvSharp.WpfExtensions.BitmapSourceConverter (OpenCvSharp4.WpfExtensions, not served):
// turns an OpenCvSharp Mat or a System.Drawing.Bitmap into a WPF BitmapSource, as d-Viewer calls it.
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.WpfExtensions
{
    public static class BitmapSourceConverter
    {
        /// <summary>Copies the pixels of an 8-bit (1, 3 or 4 channel) or 16-bit (1 channel) Mat into a BitmapSource.</summary>
        public static BitmapSource ToBitmapSource(this Mat src)
        {
            if (src == null) throw new ArgumentNullException(nameof(src));
            if (src.Empty()) throw new ArgumentException("Mat is empty", nameof(src));

            PixelFormat format;
            var type = src.Type();
            if (type == MatType.CV_8UC1) format = PixelFormats.Gray8;
            else if (type == MatType.CV_8UC3) format = PixelFormats.Bgr24;
            else if (type == MatType.CV_8UC4) format = PixelFormats.Bgra32;
            else if (type == MatType.CV_16UC1) format = PixelFormats.Gray16;
            else throw new ArgumentException($"Not supported Mat type: {type}", nameof(src));

            Mat continuous = src.IsContinuous() ? src : src.Clone();
            try
            {
                int stride = (int)continuous.Step();
                int size = stride * continuous.Rows;
                return BitmapSource.Create(continuous.Cols, continuous.Rows, 96, 96, format, null, continuous.Data, size, stride);
            }
            finally
            {
                if (!ReferenceEquals(continuous, src)) continuous.Dispose();
            }
        }

        /// <summary>Copies a GDI+ bitmap into a BitmapSource (as 32-bit BGRA).</summary>
        public static BitmapSource ToBitmapSource(System.Drawing.Bitmap src)
        {
            if (src == null) throw new ArgumentNullException(nameof(src));
            var rect = new System.Drawing.Rectangle(0, 0, src.Width, src.Height);
            var data = src.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                return BitmapSource.Create(src.Width, src.Height, src.HorizontalResolution, src.VerticalResolution,
                    PixelFormats.Bgra32, null, data.Scan0, data.Stride * src.Height, data.Stride);
            }
            finally
            {
                src.UnlockBits(data);
            }
        }
    }
}
