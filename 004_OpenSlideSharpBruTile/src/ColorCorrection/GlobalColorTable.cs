/*
 * Keeps two process-wide color correction tables, one per mode, each filled in the background from
 * a LUT XML file. InitBrilliant and InitReal each start a thread-pool task. The task loads the
 * file, traces its matrix, RGB rate, HSV rate and gamma, builds a table with
 * ColorCorrection.InitColorCorrectTable and assigns it to the matching static field. Both methods
 * return before the table exists and don't return the task. Readers therefore see null until the
 * build finishes, and also when the builder rejects the LUT. CreateColorTable builds a table
 * synchronously, and RgbColorCorrect applies a given table in Real style.
 */
using OpenCvSharp;
using System.Diagnostics;
using ColorCorrectionCsharp;

namespace OpenSlideSharp.BruTile.ColorCorrection
{
    public static class GlobalColorTable
    {
        /// <summary>
        /// Null until InitBrilliant's task assigns it. A later call replaces it when its own task
        /// completes, and a LUT that the builder rejects sets it to null.
        /// </summary>
        public static ColorCorrectionCsharp.ColorCorrection.ColorTable BrilliantColorTable;
        public static ColorCorrectionCsharp.ColorCorrection.ColorTable RealColorTable;

        /// <summary>
        /// Exceptions from LoadLut, such as a missing file or malformed XML, are raised inside the
        /// task. Because the task is discarded, the caller never sees them, and the field keeps its
        /// previous value.
        /// </summary>
        public static void InitBrilliant(string path)
        {
            Task.Run(() =>
            {
                var lut = ColorCorrectionCsharp.LutFile.LoadLut(path);
                Trace.WriteLine("[SVS Color Correction] Loading ColorTable from: " + path);
                // These traces only print. The table build below receives the arrays whether or
                // not their lengths passed these checks.
                if (lut.ccm != null && lut.ccm.Length == 9)
                {
                    Trace.WriteLine($"[SVS Color Correction] Using CCM from .lut file:");
                    Trace.WriteLine($"  [{lut.ccm[0]:F6}, {lut.ccm[1]:F6}, {lut.ccm[2]:F6}]");
                    Trace.WriteLine($"  [{lut.ccm[3]:F6}, {lut.ccm[4]:F6}, {lut.ccm[5]:F6}]");
                    Trace.WriteLine($"  [{lut.ccm[6]:F6}, {lut.ccm[7]:F6}, {lut.ccm[8]:F6}]");
                }
                if (lut.rgbRate != null && lut.rgbRate.Length == 3)
                {
                    Trace.WriteLine($"[SVS Color Correction] Using RGBRate from .lut file: [{lut.rgbRate[0]:F6}, {lut.rgbRate[1]:F6}, {lut.rgbRate[2]:F6}]");
                }
                if (lut.hsvRate != null && lut.hsvRate.Length == 3)
                {
                    Trace.WriteLine($"[SVS Color Correction] Using HSVRate from .lut file: [{lut.hsvRate[0]:F6}, {lut.hsvRate[1]:F6}, {lut.hsvRate[2]:F6}]");
                }
                Trace.WriteLine($"[SVS Color Correction] Using Gamma from .lut file: {lut.gamma:F6}");
                // This yields null when rgbRate or ccm is null or gamma is 0. For example, a LUT
                // file without a gamma element deserializes gamma as 0. hsvRate is passed along
                // but the builder does not check it.
                BrilliantColorTable = ColorCorrectionCsharp.ColorCorrection.InitColorCorrectTable(lut.rgbRate, lut.hsvRate, lut.ccm, lut.gamma);
                if (BrilliantColorTable != null)
                {
                    Trace.WriteLine("[SVS Color Correction] ColorTable (Brilliant mode) generated successfully.");
                }
                else
                {
                    Trace.WriteLine("[SVS Color Correction] Warning: ColorTable (Brilliant mode) generation failed.");
                }
            });
        }

        /// <summary>
        /// Same steps as InitBrilliant, but the result goes to RealColorTable. Both tasks can run
        /// at once, since each writes only its own field.
        /// </summary>
        public static void InitReal(string path)
        {
            Task.Run(() =>
            {
                var lut = ColorCorrectionCsharp.LutFile.LoadLut(path);
                Trace.WriteLine("[SVS Color Correction] Loading ColorTable2 from: " + path);
                if (lut.ccm != null && lut.ccm.Length == 9)
                {
                    Trace.WriteLine($"[SVS Color Correction] Using CCM from .lut file:");
                    Trace.WriteLine($"  [{lut.ccm[0]:F6}, {lut.ccm[1]:F6}, {lut.ccm[2]:F6}]");
                    Trace.WriteLine($"  [{lut.ccm[3]:F6}, {lut.ccm[4]:F6}, {lut.ccm[5]:F6}]");
                    Trace.WriteLine($"  [{lut.ccm[6]:F6}, {lut.ccm[7]:F6}, {lut.ccm[8]:F6}]");
                }
                if (lut.rgbRate != null && lut.rgbRate.Length == 3)
                {
                    Trace.WriteLine($"[SVS Color Correction] Using RGBRate from .lut file: [{lut.rgbRate[0]:F6}, {lut.rgbRate[1]:F6}, {lut.rgbRate[2]:F6}]");
                }
                if (lut.hsvRate != null && lut.hsvRate.Length == 3)
                {
                    Trace.WriteLine($"[SVS Color Correction] Using HSVRate from .lut file: [{lut.hsvRate[0]:F6}, {lut.hsvRate[1]:F6}, {lut.hsvRate[2]:F6}]");
                }
                Trace.WriteLine($"[SVS Color Correction] Using Gamma from .lut file: {lut.gamma:F6}");
                RealColorTable = ColorCorrectionCsharp.ColorCorrection.InitColorCorrectTable(lut.rgbRate, lut.hsvRate, lut.ccm, lut.gamma);
                if (RealColorTable != null)
                {
                    Trace.WriteLine("[SVS Color Correction] ColorTable2 (Real mode) generated successfully.");
                }
                else
                {
                    Trace.WriteLine("[SVS Color Correction] Warning: ColorTable2 (Real mode) generation failed.");
                }
            });
        }

        /// <summary>
        /// Runs on the caller's thread and returns null under the same conditions as the background
        /// builds. Each table holds three 256×256×256 byte arrays, 48 MiB in total.
        /// </summary>
        public static ColorCorrectionCsharp.ColorCorrection.ColorTable CreateColorTable(float[] rgbRate, float[] hsvRate, float[] ccm, float gamma)
        {
            return ColorCorrectionCsharp.ColorCorrection.InitColorCorrectTable(rgbRate, hsvRate, ccm, gamma);
        }

        /// <summary>
        /// Overwrites the pixels of srcRgb in place, reading them as 3-channel bytes in B, G, R
        /// order, and returns that same Mat.
        /// </summary>
        public static Mat RgbColorCorrect(Mat srcRgb,
                                 ColorCorrectionCsharp.ColorCorrection.ColorTable ct)
        {
            return ColorCorrectionCsharp.ColorCorrection.RgbColorCorrect(srcRgb, ct, ColorCorrectionCsharp.ColorCorrection.ColorStyle.Real);
        }
    }
}
