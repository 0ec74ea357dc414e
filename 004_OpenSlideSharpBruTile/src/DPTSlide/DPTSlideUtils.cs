/*
 * Helpers for stitching overlapping single images into a whole-slide image: how many images are
 * needed to span a length, a sigmoid blend weight for each column of an overlap band, and an
 * in-place per-pixel weighting of an 8-bit three-channel region.
 */
using OpenCvSharp;

namespace OpenSlideSharp.BruTile.DPTSlide
{
    public static class DPTSlideUtils
    {
        /// <summary>
        /// 带重叠拼接时覆盖 wsiSize 所需的单图数量（相邻单图步长 singleImageSize - overlap）。
        /// </summary>
        public static int CalculateTileCount(int wsiSize, int singleImageSize, int overlap)
        {
            // Consecutive images start step pixels apart; e.g. wsiSize 5000, singleImageSize 2048
            // and overlap 48 give step 2000 and (4952 + 1999) / 2000 = 3 images.
            int step = singleImageSize - overlap;
            // A length that fits in one image, or an overlap at least the image size, returns 1
            // rather than dividing by a zero or negative step.
            if (wsiSize <= singleImageSize || step <= 0) return 1;
            return (wsiSize - overlap + step - 1) / step;
        }

        /// <summary>
        /// 重叠区第 i 列的融合权重（Sigmoid），dir=1 上升，dir=-1 下降。
        /// </summary>
        public static float CalculateSigmoid(int i, int overlap, float reFactor, int dir)
        {
            // t is 0 at the band centre and ±2/reFactor at its edges, so with reFactor 1 and dir 1
            // weights run from about 0.12 to 0.88.
            double t = (i - overlap / 2.0) / (overlap * reFactor / 4.0);
            return (float)(1.0 / (1.0 + Math.Exp(-dir * t)));
        }

        /// <summary>
        /// roi (CV_8UC3) 逐像素乘以权重 weight (CV_32FC3)，结果写回 roi。
        /// </summary>
        public static void CalculateMatMultiply(Mat roi, Mat weight)
        {
            using Mat f = new Mat();
            // Multiplying in float avoids truncating the product; converting back to 8-bit rounds
            // and saturates to 0..255.
            roi.ConvertTo(f, MatType.CV_32FC3);
            Cv2.Multiply(f, weight, f);
            f.ConvertTo(roi, MatType.CV_8UC3);
        }
    }
}
