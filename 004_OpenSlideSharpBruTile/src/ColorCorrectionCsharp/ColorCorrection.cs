/*
 * Builds and applies a full 256×256×256 color lookup table. InitColorCorrectTable runs every input
 * color through a 3×3 matrix, then per-channel gains from rgbRate, then clamping to 0 to 255, then
 * a gamma table from GammaTableInit. It stores the three output channels in a ColorTable.
 * RgbColorCorrect then replaces each pixel of a BGR Mat by looking it up in that table. ScalarRgb,
 * Rgb2Hsv and Hsv2Rgb are standalone helpers for channel scaling and for HSV conversion with
 * per-component rates.
 */
using OpenCvSharp;
using System.Diagnostics;

namespace ColorCorrectionCsharp
{
    public class ColorCorrection
    {
        // ColorTable变量初始化
        private const int MaxPixelValue = 256;
        private const int ColorStep = 1;
        private const int LutSize = 32768;
        private const int NUM_THREADS = 4;

        public enum ColorStyle
        {
            Real,
            Vivid
        }

        /// <summary>
        /// Each array is indexed by the input red, green and blue values, in that order, and holds
        /// one output channel; each array is 16,777,216 bytes.
        /// </summary>
        public class ColorTable
        {
            public byte[,,] RedTable;
            public byte[,,] GreenTable;
            public byte[,,] BlueTable;
            public ColorTable()
            {
                RedTable = new byte[MaxPixelValue, MaxPixelValue, MaxPixelValue];
                GreenTable = new byte[MaxPixelValue, MaxPixelValue, MaxPixelValue];
                BlueTable = new byte[MaxPixelValue, MaxPixelValue, MaxPixelValue];
            }
        }

        public class LutTable
        {
            public byte[] RedLutTable = new byte[LutSize];
            public byte[] GreenLutTable = new byte[LutSize];
            public byte[] BlueLutTable = new byte[LutSize];
        }

        /// <summary>
        /// Multiplies, truncates toward zero through the int cast, then clamps. For example, 200 ×
        /// 1.5 = 300 gives 255, and 100 × 0.333 = 33.3 gives 33. Math.Clamp throws if lower exceeds
        /// upper.
        /// </summary>
        public static byte ScalarRgb(byte rgb, float rgbRate, byte lower = 0, byte upper = 255)
        {
            return (byte)Math.Clamp((int)(rgb * rgbRate), lower, upper);
        }

        /// <summary>
        /// Produces hue in degrees, and saturation and value in 0 to 1, then scales each by hsvRate
        /// and clamps it. The 1e-6 tolerances stand in for exact float comparisons. A null input
        /// returns hsv as null.
        /// </summary>
        public static void Rgb2Hsv(byte[] rgb, float[] hsvRate, out float[] hsv)
        {
            if (rgb == null || hsvRate == null)
            {
                hsv = null;
                return;
            }

            float fr = rgb[0] / 255f;
            float fg = rgb[1] / 255f;
            float fb = rgb[2] / 255f;

            float fmax = Math.Max(fr, Math.Max(fg, fb));
            float fmin = Math.Min(fr, Math.Min(fg, fb));
            float delta = fmax - fmin;

            hsv = new float[3];

            if (delta <= 0.000001f) //fmax == fmin
                hsv[0] = 0.0f;
            else if (Math.Abs(fr - fmax) <= 0.000001f)
            {
                // When red is the maximum and blue exceeds green, the raw hue is negative, so 360
                // is added. For (255, 0, 128) this gives 60 × (0 − 0.502) / 1 + 360 ≈ 329.9.
                if ((fg - fb) > 0.000001f)
                    hsv[0] = 60.0f * ((fg - fb) / delta) + 0;
                else if ((fb - fg) > 0.000001f)
                    hsv[0] = 60.0f * ((fg - fb) / delta) + 360;
                else if (Math.Abs(fg - fb) <= 0.000001f)
                    hsv[0] = 0.0f;
            }
            else if (Math.Abs(fg - fmax) <= 0.000001f)
                hsv[0] = 60.0f * ((fb - fr) / delta) + 120;
            else if (Math.Abs(fb - fmax) <= 0.000001f)
                hsv[0] = 60.0f * ((fr - fg) / delta) + 240;

            if (fmax <= 0.000001f)
                hsv[1] = 0.0f;
            else
                hsv[1] = delta / fmax;

            hsv[2] = fmax;

            hsv[0] *= hsvRate[0];
            hsv[1] *= hsvRate[1];
            hsv[2] *= hsvRate[2];

            // Hue is clamped, not wrapped: 300 scaled by 1.5 becomes 360, not 90.
            if (hsv[0] - 360.0f > 0.000001f)
                hsv[0] = 360;
            else if (hsv[0] <= 0.000001f)
                hsv[0] = 0;

            if (hsv[1] - 1 > 0.000001f)
                hsv[1] = 1;
            else if (hsv[1] <= 0.000001f)
                hsv[1] = 0;

            if (hsv[2] - 1 > 0.000001f)
                hsv[2] = 1;
            else if (hsv[2] <= 0.000001f)
                hsv[2] = 0;
        }

        /// <summary>
        /// Builds bytes from hue in degrees and from saturation and value in 0 to 1, then scales
        /// each channel by rgbRate with clamping. A null input returns rgb as null.
        /// </summary>
        public static void Hsv2Rgb(float[] hsv, float[] rgbRate, out byte[] rgb)
        {
            if (hsv == null || rgbRate == null)
            {
                rgb = null;
                return;
            }

            float hh = hsv[0];
            float ss = hsv[1];
            float vv = hsv[2];

            rgb = new byte[3];

            if (Math.Abs(ss) <= 0.000001)
            {
                byte vvt = ScalarRgb(255, vv, 0, 255);

                rgb[0] = ScalarRgb(vvt, rgbRate[0]);
                rgb[1] = ScalarRgb(vvt, rgbRate[1]);
                rgb[2] = ScalarRgb(vvt, rgbRate[2]);
                return;
            }

            hh /= 60;
            int iCase = (int)Math.Floor(hh);
            float ff = hh - iCase;

            float p = vv * (1 - ss);
            float q = vv * (1 - ss * ff);
            float t = vv * (1 - ss * (1 - ff));

            // Dividing by 60 picks a 60-degree sector, and ff is the position inside it. The % 6
            // sends hue 360 (sector 6) to case 0. For example, (120, 1, 1) gives sector 2, ff 0, p
            // 0 and t 0, which produces (0, 255, 0). A negative hue gives a negative remainder
            // that matches no case, leaving all channels 0.
            switch (iCase % 6)
            {
                case 0:
                    rgb[0] = ScalarRgb(255, vv, 0, 255);
                    rgb[1] = ScalarRgb(255, t, 0, 255);
                    rgb[2] = ScalarRgb(255, p, 0, 255);
                    break;
                case 1:
                    rgb[0] = ScalarRgb(255, q, 0, 255);
                    rgb[1] = ScalarRgb(255, vv, 0, 255);
                    rgb[2] = ScalarRgb(255, p, 0, 255);
                    break;
                case 2:
                    rgb[0] = ScalarRgb(255, p, 0, 255);
                    rgb[1] = ScalarRgb(255, vv, 0, 255);
                    rgb[2] = ScalarRgb(255, t, 0, 255);
                    break;
                case 3:
                    rgb[0] = ScalarRgb(255, p, 0, 255);
                    rgb[1] = ScalarRgb(255, q, 0, 255);
                    rgb[2] = ScalarRgb(255, vv, 0, 255);
                    break;
                case 4:
                    rgb[0] = ScalarRgb(255, t, 0, 255);
                    rgb[1] = ScalarRgb(255, p, 0, 255);
                    rgb[2] = ScalarRgb(255, vv, 0, 255);
                    break;
                case 5:
                    rgb[0] = ScalarRgb(255, vv, 0, 255);
                    rgb[1] = ScalarRgb(255, p, 0, 255);
                    rgb[2] = ScalarRgb(255, q, 0, 255);
                    break;
            }

            rgb[0] = ScalarRgb(rgb[0], rgbRate[0]);
            rgb[1] = ScalarRgb(rgb[1], rgbRate[1]);
            rgb[2] = ScalarRgb(rgb[2], rgbRate[2]);

            return;
        }
        /// <summary>
        /// Entry i is ((i + 0.5) / 256)^(1 / gamma) × 256 − 0.5, truncated. Gamma 1 maps each i to
        /// itself, and gamma 2.2 maps 128 to 186. Each iteration writes only its own index.
        /// </summary>
        public static byte[] GammaTableInit(float gamma)
        {
            byte[] gammaTable = new byte[256];
            float fPrecompensation = 1.0f / gamma;
            Parallel.For(0, 256, colorRange => {
                float fColorValue = (colorRange + 0.5f) / 256f;
                fColorValue = (float)Math.Pow(fColorValue, fPrecompensation);
                gammaTable[colorRange] = (byte)(fColorValue * 256f - 0.5f);
            } );
            return gammaTable;
        }

        /// <summary>
        /// Returns null when rgbRate or ccm is null or gamma is 0. Otherwise ccm needs at least 9
        /// entries and rgbRate at least 3, or the indexing below throws.
        /// </summary>
        public static ColorTable InitColorCorrectTable(float[] rgbRate, float[] hsvRate, float[] ccm, float gamma, bool logGenerationTime = true)
        {
            if (rgbRate == null || ccm == null || gamma == 0)
            {
                return null;
            }

 // ccm is read row-major: ccm[i × 3 + j] becomes row i, column j.
 var CCM = new float[3, 3];
            var GammaTable = GammaTableInit(gamma);
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    CCM[i, j] = ccm[i * 3 + j];
                }
            }
            var ct = new ColorTable();


            var stopwatch = Stopwatch.StartNew();
 // Each parallel iteration owns one first-index slice, so no two threads write the same cell. The
 // variables b and g fill the second and third indices, which RgbColorCorrect reads as green and
 // blue. The matrix columns therefore apply to R, G and B in that order.
 Parallel.For(0, 256, r => {
                for (int b = 0; b < 256; b++)
                {
                    for (int g = 0; g < 256; g++)
                    {
                        // 1. 颜色矩阵 (CCM) + rgbRate 增益
                        float ccR = (CCM[0, 0] * r + CCM[0, 1] * b + CCM[0, 2] * g) * rgbRate[0];
                        // Clamps the float to 0 to 255 before the byte cast truncates it. For
                        // example, row (1.536, −0.476, −0.069) with gain 1.0325 and input (200,
                        // 100, 50) gives 256.15 × 1.0325 ≈ 264.5, which is stored as 255.
                        byte clampedR = (byte)(ccR < 0 ? 0 : (ccR > 255 ? 255 : ccR));
                        
                        float ccG = (CCM[1, 0] * r + CCM[1, 1] * b + CCM[1, 2] * g) * rgbRate[1];
                        byte clampedG = (byte)(ccG < 0 ? 0 : (ccG > 255 ? 255 : ccG));
                        
                        float ccB = (CCM[2, 0] * r + CCM[2, 1] * b + CCM[2, 2] * g) * rgbRate[2];
                        byte clampedB = (byte)(ccB < 0 ? 0 : (ccB > 255 ? 255 : ccB));

                        // 2. Gamma变换
                        byte[] rgb_gamma = new byte[3] {
                            GammaTable[clampedR],
                            GammaTable[clampedG],
                            GammaTable[clampedB]
                        };

                        // 赋值给ColorTable
                        ct.RedTable[r, b, g] = rgb_gamma[0];
                        ct.GreenTable[r, b, g] = rgb_gamma[1];
                        ct.BlueTable[r, b, g] = rgb_gamma[2];
                    }
                }
            } );
            stopwatch.Stop();
            if (logGenerationTime)
            {
                Trace.WriteLine($"Color correction table generation time: {stopwatch.ElapsedMilliseconds} ms");
            }

            return ct;
        }

        /// <summary>
        /// 按颜色表校正 BGR 图像（表索引为 [R, G, B]），原地写回并返回
        /// </summary>
        public static unsafe Mat RgbColorCorrect(Mat srcRgb, ColorTable ct, ColorStyle style)
        {
            srcRgb.ForEachAsVec3b((pixel, position) =>
            {
                // All three channels are read before any is written, because the lookup needs the
                // original values while the pixel is updated in place.
                byte b = pixel[0].Item0, g = pixel[0].Item1, r = pixel[0].Item2;
                pixel[0].Item0 = ct.BlueTable[r, g, b];
                pixel[0].Item1 = ct.GreenTable[r, g, b];
                pixel[0].Item2 = ct.RedTable[r, g, b];
            });
            return srcRgb;
        }
    }
}
