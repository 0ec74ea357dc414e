/*
 * Turns a raw BGR or BGRA pixel buffer into JPEG bytes, resizing with area interpolation when the
 * target size differs.
 */
using OpenCvSharp;

namespace OpenSlideSharp.BruTile
{
    public static class ImageUtil
    {
        /// <summary>
        /// 将 BGRA/BGR 像素数据编码为 JPEG，必要时缩放到目标尺寸
        /// </summary>
        public static byte[] GetJpeg(byte[] raw, int bytesPerPixel, int stride, int width, int height, int dstWidth, int dstHeight)
        {
            // Any bytesPerPixel other than 4 is read as three-channel rows of the given stride.
            using var src = Mat.FromPixelData(height, width, bytesPerPixel == 4 ? MatType.CV_8UC4 : MatType.CV_8UC3, raw, stride);
            using var bgr = new Mat();
            if (bytesPerPixel == 4)
                Cv2.CvtColor(src, bgr, ColorConversionCodes.BGRA2BGR);
            else
                src.CopyTo(bgr);
            // Resizing in place is allowed by OpenCV; area interpolation suits the usual
            // downscale.
            if (dstWidth != width || dstHeight != height)
                Cv2.Resize(bgr, bgr, new Size(dstWidth, dstHeight), 0, 0, InterpolationFlags.Area);
            return bgr.ImEncode(".jpg");
        }
    }
}
