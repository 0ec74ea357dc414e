/*
 * Precomputes 256×256×256 lookup tables that map every 8-bit RGB triple to a corrected RGB triple,
 * so later per-pixel correction becomes three array reads. Each input triple is multiplied by a
 * row-major 3×3 colour correction matrix and scaled per channel by rgbRate. InitColorCorrectTable
 * then clamps the result and passes it through a 256-entry gamma table built by GammaTableInit.
 * InitCcmColorCorrectTable validates its arguments, clamps with ClampToByte and applies no gamma.
 * Both fill one ColorTable in parallel, one red value per iteration.
 */
using System.Diagnostics;

namespace d_converter;

/// <summary>
/// For color data clipping accelerated by using a lookup table.
/// </summary>
internal class ColorCorrUtils
{
    const int MaxPixelValue = 256; ///< Brightness range.
    const int ColorStep = 1; ///< Lookup table resolution.
    const int LutSize = 32768;
    const int NUM_THREADS = 4;

    public static ColorTable? InitColorCorrectTable(float[]? rgbRate, float[]? hsvRate, float[]? ccm, float gamma)
    {
        // A null rate or matrix, or a zero gamma (which would make 1 / gamma infinite), gives null
        // instead of a table; the caller must check for it.
        if (rgbRate == null || ccm == null || gamma == 0)
        {
            return null;
        }

        var CCM = new float[3, 3];
        var GammaTable = GammaTableInit(gamma);
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                // The flat array is read row-major: ccm[0..2] forms the row for the red output,
                // ccm[3..5] the row for green and ccm[6..8] the row for blue.
                CCM[i, j] = ccm[i * 3 + j];
            }
        }

        var ct = new ColorTable();
        var stopwatch = Stopwatch.StartNew();

        // Each iteration writes only the [r, *, *] slice of the shared tables, so the parallel
        // loop needs no locking.
        Parallel.For(0, MaxPixelValue,
            r =>
        {
            for (int g = 0; g < MaxPixelValue; g++)
            {
                for (int b = 0; b < MaxPixelValue; b++)
                {
                    // Worked example with the default LUT and r = g = b = 100: (1.5359 − 0.4763 −
                    // 0.0689) × 100 = 99.07, then × 1.0325 = 102.29, which truncates to 102.
                    float newR = (CCM[0, 0] * r + CCM[0, 1] * g + CCM[0, 2] * b) * rgbRate[0];
                    byte red = (byte)(newR < 0 ? 0 : newR > 255 ? 255 : newR);

                    float newG = (CCM[1, 0] * r + CCM[1, 1] * g + CCM[1, 2] * b) * rgbRate[1];
                    byte green = (byte)(newG < 0 ? 0 : newG > 255 ? 255 : newG);

                    float newB = (CCM[2, 0] * r + CCM[2, 1] * g + CCM[2, 2] * b) * rgbRate[2];
                    byte blue = (byte)(newB < 0 ? 0 : newB > 255 ? 255 : newB);

                    // The gamma lookup runs after the clamp, so its index is always within 0..255.
                    ct.RedTable[r, g, b] = GammaTable[red];
                    ct.GreenTable[r, g, b] = GammaTable[green];
                    ct.BlueTable[r, g, b] = GammaTable[blue];
                }
            }
        });

        stopwatch.Stop();

        Trace.WriteLine($"Color correction table generation time: {stopwatch.ElapsedMilliseconds} ms");
        return ct;
    }

    public static ColorTable InitCcmColorCorrectTable(float[] rgbRate, float[] ccm)
    {
        if (rgbRate == null || rgbRate.Length != 3)
        {
            throw new ArgumentException("RGBRate must contain exactly 3 float values.");
        }
        if (ccm == null || ccm.Length != 9)
        {
            throw new ArgumentException("CCM must contain exactly 9 float values.");
        }

        var ccmMatrix = new float[3, 3];
        for (int i = 0; i < 9; i++)
        {
            ccmMatrix[i / 3, i % 3] = ccm[i];
        }

        var ct = new ColorTable();
        var stopwatch = Stopwatch.StartNew();
        Parallel.For(0, MaxPixelValue, r =>
        {
            for (int g = 0; g < MaxPixelValue; g++)
            {
                for (int b = 0; b < MaxPixelValue; b++)
                {
                    float newR = (ccmMatrix[0, 0] * r + ccmMatrix[0, 1] * g + ccmMatrix[0, 2] * b) * rgbRate[0];
                    float newG = (ccmMatrix[1, 0] * r + ccmMatrix[1, 1] * g + ccmMatrix[1, 2] * b) * rgbRate[1];
                    float newB = (ccmMatrix[2, 0] * r + ccmMatrix[2, 1] * g + ccmMatrix[2, 2] * b) * rgbRate[2];

                    // This variant has no gamma stage; the clamped linear result is stored as is.
                    ct.RedTable[r, g, b] = ClampToByte(newR);
                    ct.GreenTable[r, g, b] = ClampToByte(newG);
                    ct.BlueTable[r, g, b] = ClampToByte(newB);
                }
            }
        });

        stopwatch.Stop();
        Trace.WriteLine($"PRILAVEL CCM color table generation time: {stopwatch.ElapsedMilliseconds} ms");
        return ct;
    }

    /// <summary>
    /// Values at or below 0 become 0 and values at or above 255 become 255; anything in between is
    /// truncated, so 12.9 becomes 12.
    /// </summary>
    public static byte ClampToByte(float value) => value <= 0 ? (byte)0 : (value >= 255 ? (byte)255 : (byte)value);

    /// <summary>
    /// Precision correction 1.0 indicates no correction.
    /// A value greater than 1.0 indicates a bright correction. The larger the value, the brighter the correction
    /// A value less than 1.0 indicates a dark calibration. The smaller the value, the darker the correction
    /// </summary>
    public static byte[] GammaTableInit(float gamma)
    {
        var gammaTable = new byte[MaxPixelValue];
        // Raising to 1 / gamma means gamma 1 gives the identity, gamma above 1 brightens and gamma
        // below 1 darkens.
        float fPrecompensation = 1 / gamma;
        Parallel.For(0, MaxPixelValue,
            colorRange =>
        {
            // Each sample is taken at its bin centre. With gamma 2 and input 0: sqrt(0.5 / 256) ×
            // 256 − 0.5 ≈ 10.8, which stores 10. With gamma 1, every value maps back to itself.
            float fTemp = (colorRange + 0.5f) / MaxPixelValue;
            fTemp = (float)Math.Pow(fTemp, fPrecompensation);
            gammaTable[colorRange] = (byte)(fTemp * MaxPixelValue - 0.5f);
        });

        return gammaTable;
    }
    public class ColorTable
    {
        public byte[,,]? RedTable;

        public byte[,,]? GreenTable;

        public byte[,,]? BlueTable;

        public ColorTable()
        {
            // Each table holds 16,777,216 bytes, so one ColorTable takes 48 MiB.
            RedTable = new byte[MaxPixelValue, MaxPixelValue, MaxPixelValue];
            GreenTable = new byte[MaxPixelValue, MaxPixelValue, MaxPixelValue];
            BlueTable = new byte[MaxPixelValue, MaxPixelValue, MaxPixelValue];
        }
    }
}
