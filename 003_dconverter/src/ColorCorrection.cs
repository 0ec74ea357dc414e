/*
 * Applies colour correction to BGR OpenCV images through full 3D lookup tables and 1D gamma
 * tables. Init loads or creates the real.lut settings file next to the assembly and builds one
 * shared default table, which RgbColorCorrect uses. Tables built from a CCM with channel rates, or
 * from an embedded ICC profile, are kept in one concurrent cache keyed by their inputs, so each
 * distinct input is computed once. An ICC profile is converted to sRGB through lcms2 loaded at run
 * time. Parallel workers each hold their own native transform and fill one red plane of the table
 * at a time.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace d_converter;

public class ColorCorrection
{
    const int MaxPixelValue = 256;
    const int IccPlanePixels = MaxPixelValue * MaxPixelValue;
    const uint PtRgb = 4;
    /// <summary>
    /// This follows the lcms2 pixel-format layout: colour space RGB, the channel-swap bit for BGR
    /// order, 3 channels and 1 byte per channel. That matches OpenCV's Vec3b order.
    /// </summary>
    const uint TypeBgr8 = (PtRgb << 16) | (1 << 10) | (3 << 3) | 1;
    const uint IntentPerceptual = 0;

    /// <summary>
    /// The default table and this flag are only written by Init, which RgbColorCorrect depends on
    /// having run.
    /// </summary>
    private static bool isInit = false;
    private static ColorCorrUtils.ColorTable? colorTable;
    /// <summary>
    /// Values are wrapped in Lazy so that when GetOrAdd runs its factory more than once for a key,
    /// only the stored Lazy builds the 48 MiB table.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<ColorCorrUtils.ColorTable>> prilavelTableCache = new();

    public static void Init()
    {
        if (isInit)
        {
            return;
        }

        // The settings file is looked up in the directory of the executing assembly. An unknown
        // directory falls back to a relative path.
        string lutPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, "real.lut");
        if (!File.Exists(lutPath))
        {
            // A missing file is first written with the built-in defaults and then loaded like any
            // other file.
            LutFile.SaveLut(lutPath);
        }

        var lut = LutFile.LoadLut(lutPath);
        colorTable = ColorCorrUtils.InitColorCorrectTable(lut.rgbRate, lut.hsvRate, lut.ccm, lut.gamma);
        if (colorTable == null)
        {
            throw new Exception("Failed to initialize color correction table.");
        }

        // The flag is set only after a non-null table exists. A call that throws leaves it false,
        // so Init can be retried.
        isInit = true;
    }

    internal static ColorCorrUtils.ColorTable GetOrCreateCcmColorTable(float[,] ccm, float[] rgbRate)
    {
        var ccmFlat = new float[9];
        for (int i = 0; i < 9; i++)
        {
            ccmFlat[i] = ccm[i / 3, i % 3];
        }

        // The round-trip "R" format with the invariant culture gives a key that is the same under
        // every locale and that separates floats differing in any bit. The "CCM:" and "ICC:"
        // prefixes keep the two kinds of entry apart in the shared cache.
        string cacheKey = "CCM:" + string.Join(",", ccmFlat.Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture))) + "|RGB:" + string.Join(",", rgbRate.Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
        // With ExecutionAndPublication, concurrent callers for the same key wait for a single
        // build. As with any Lazy of this mode, an exception from the factory (for example,
        // rgbRate not having 3 values) is cached and rethrown for that key.
        return prilavelTableCache.GetOrAdd(cacheKey, _ => new Lazy<ColorCorrUtils.ColorTable>(() => ColorCorrUtils.InitCcmColorCorrectTable(rgbRate, ccmFlat), LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    internal static ColorCorrUtils.ColorTable GetOrCreateIccColorTable(byte[] iccProfileData)
    {
        if (iccProfileData == null || iccProfileData.Length == 0)
        {
            throw new ArgumentException("ICC profile data is empty.");
        }

        // The key is the SHA-256 of the profile bytes, so identical profiles from different
        // sources share one table.
        string profileHash = Convert.ToHexString(SHA256.HashData(iccProfileData));
        string cacheKey = "ICC:" + profileHash;
        return prilavelTableCache.GetOrAdd(cacheKey, _ => new Lazy<ColorCorrUtils.ColorTable>(() => InitIccColorCorrectTable(iccProfileData), LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    public static OpenCvSharp.Mat RgbColorCorrect(ref OpenCvSharp.Mat srcRgb)
    {
        // The table built by Init is used as is, so Init must have completed before this is
        // called.
        ApplyColorTable(ref srcRgb, colorTable!);
        return srcRgb;
    }

    internal static unsafe OpenCvSharp.Mat ApplyColorTable(ref OpenCvSharp.Mat srcRgb, ColorCorrUtils.ColorTable table)
    {
        if (table == null)
        {
            throw new ArgumentNullException(nameof(table));
        }

        // The pixels are read as Vec3b in B, G, R order and rewritten in place. Each pixel is
        // handled independently, so the order of visits does not matter.
        srcRgb.ForEachAsVec3b((pointPtr, positionPtr) =>
        {
            byte blue = pointPtr[0].Item0;
            byte green = pointPtr[0].Item1;
            byte red = pointPtr[0].Item2;

            byte newRed = table.RedTable[red, green, blue];
            byte newGreen = table.GreenTable[red, green, blue];
            byte newBlue = table.BlueTable[red, green, blue];

            pointPtr[0].Item0 = newBlue;
            pointPtr[0].Item1 = newGreen;
            pointPtr[0].Item2 = newRed;
        });

        return srcRgb;
    }

    public static byte[] CreateRuntimeGammaTable(double gamma)
    {
        // An empty table signals that no adjustment is needed: for a non-finite or non-positive
        // gamma, or one within 1e-6 of 1. ApplyGammaTable treats an empty table as a no-op.
        if (!double.IsFinite(gamma) || gamma <= 0 || Math.Abs(gamma - 1.0) <= 0.000001)
        {
            return Array.Empty<byte>();
        }

        var table = new byte[MaxPixelValue];
        for (int i = 0; i < MaxPixelValue; i++)
        {
            // The formula is round(255 × (i / 255)^gamma), so a gamma above 1 darkens, which is
            // the reverse of the convention in GammaTableInit. With gamma 2.2 and i = 128:
            // 0.502^2.2 ≈ 0.2195, and × 255 + 0.5 ≈ 56.5, giving 56.
            int value = (int)(Math.Pow(i / 255.0, gamma) * 255.0 + 0.5);
            table[i] = (byte)Math.Clamp(value, 0, 255);
        }

        return table;
    }

    public static unsafe OpenCvSharp.Mat ApplyGammaTable(ref OpenCvSharp.Mat srcRgb, byte[] gammaTable)
    {
        if (gammaTable == null || gammaTable.Length == 0)
        {
            return srcRgb;
        }

        // Any non-empty table must have one entry per 8-bit value, because every channel byte is
        // used directly as an index.
        if (gammaTable.Length != MaxPixelValue)
        {
            throw new ArgumentException("Gamma table must contain exactly 256 values.");
        }

        srcRgb.ForEachAsVec3b((pointPtr, positionPtr) =>
        {
            pointPtr[0].Item0 = gammaTable[pointPtr[0].Item0];
            pointPtr[0].Item1 = gammaTable[pointPtr[0].Item1];
            pointPtr[0].Item2 = gammaTable[pointPtr[0].Item2];
        });
        return srcRgb;
    }

    private static ColorCorrUtils.ColorTable InitIccColorCorrectTable(byte[] iccProfileData)
    {
        var api = LittleCmsApi.Instance;
        if (!api.Loaded)
        {
            throw new InvalidOperationException(api.ErrorMessage);
        }

        var table = new ColorCorrUtils.ColorTable();
        // Each worker allocates its own native transform and two 196,608-byte buffers, so
        // parallelism is capped at 16 and is never below 1.
        int maxDegree = Math.Max(1, Math.Min(16, Environment.ProcessorCount));
        // The thread-local overload creates one IccWorker per task and reuses it for every red
        // value that task processes. The final delegate disposes it once the task is done.
        Parallel.For(0, MaxPixelValue, new ParallelOptions { MaxDegreeOfParallelism = maxDegree },
            () => new IccWorker(api, iccProfileData),
            (r, _, worker) =>
            {
                worker.TransformRedPlane(r, table);
                return worker;
            },
            worker => worker.Dispose());

        return table;
    }

    /// <summary>
    /// Holds one lcms2 input profile, one sRGB output profile and one transform between them, plus
    /// a reusable 256×256 BGR pixel plane. An instance is used by only one parallel task at a time.
    /// </summary>
    private sealed class IccWorker : IDisposable
    {
        private readonly LittleCmsApi api;
        private readonly byte[] input;
        private readonly byte[] output;
        private readonly nint inputProfile;
        private readonly nint outputProfile;
        private readonly nint transform;

        public unsafe IccWorker(LittleCmsApi api, byte[] iccProfileData)
        {
            this.api = api;
            // The profile bytes are pinned only while lcms2 opens the profile from memory.
            fixed (byte* iccProfilePtr = iccProfileData)
            {
                inputProfile = api.OpenProfileFromMem((nint)iccProfilePtr, (uint)iccProfileData.Length);
            }

            if (inputProfile == nint.Zero)
            {
                throw new InvalidOperationException("Failed to open embedded ICC profile.");
            }

            outputProfile = api.CreateSrgbProfile();
            if (outputProfile == nint.Zero)
            {
                // Dispose skips zero handles, so calling it here releases only what has been
                // created so far.
                Dispose();
                throw new InvalidOperationException("Failed to create sRGB ICC profile.");
            }

            transform = api.CreateTransform(
                inputProfile,
                TypeBgr8,
                outputProfile,
                TypeBgr8,
                IntentPerceptual,
                0);
            if (transform == nint.Zero)
            {
                Dispose();
                throw new InvalidOperationException("Failed to create ICC color transform.");
            }

            input = new byte[IccPlanePixels * 3];
            output = new byte[IccPlanePixels * 3];
            for (int g = 0; g < MaxPixelValue; g++)
            {
                for (int b = 0; b < MaxPixelValue; b++)
                {
                    // Pixel (g, b) sits at byte offset (g × 256 + b) × 3 in BGR order; for
                    // example, g = 1 and b = 2 gives offset 774. The blue and green bytes are
                    // fixed here, and the red byte is filled on each call.
                    int p = (g * MaxPixelValue + b) * 3;
                    input[p] = (byte)b;
                    input[p + 1] = (byte)g;
                }
            }
        }

        public unsafe void TransformRedPlane(int r, ColorCorrUtils.ColorTable table)
        {
            byte redByte = (byte)r;
            // Only the red byte changes between calls, so one pass writes it into all 65,536
            // pixels before the transform.
            for (int p = 0; p < IccPlanePixels; p++)
            {
                input[p * 3 + 2] = redByte;
            }

            fixed (byte* inputPtr = input)
            fixed (byte* outputPtr = output)
            {
                // One native call converts the whole plane. Both buffers are pinned for the
                // duration of the call.
                api.DoTransform(transform, (nint)inputPtr, (nint)outputPtr, IccPlanePixels);
            }

            for (int g = 0; g < MaxPixelValue; g++)
            {
                for (int b = 0; b < MaxPixelValue; b++)
                {
                    int p = (g * MaxPixelValue + b) * 3;
                    // The output uses the same BGR layout, so each pixel's bytes land in slice r
                    // of the three tables.
                    table.RedTable[r, g, b] = output[p + 2];
                    table.GreenTable[r, g, b] = output[p + 1];
                    table.BlueTable[r, g, b] = output[p];
                }
            }
        }

        public void Dispose()
        {
            // The transform is deleted before the profiles it was created from are closed.
            if (transform != nint.Zero)
            {
                api.DeleteTransform(transform);
            }

            if (inputProfile != nint.Zero)
            {
                api.CloseProfile(inputProfile);
            }

            if (outputProfile != nint.Zero)
            {
                api.CloseProfile(outputProfile);
            }
        }
    }

    private sealed class LittleCmsApi
    {
        /// <summary>
        /// The library is loaded once per process, on the first access to Instance.
        /// </summary>
        private static readonly Lazy<LittleCmsApi> lazyInstance = new(() => new LittleCmsApi());
        private const string DllName = "lcms2.dll";

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate nint OpenProfileFromMemDelegate(nint data, uint size);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate nint CreateSrgbProfileDelegate();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CloseProfileDelegate(nint profile);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate nint CreateTransformDelegate(nint inputProfile, uint inputFormat, nint outputProfile, uint outputFormat, uint intent, uint flags);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DeleteTransformDelegate(nint transform);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DoTransformDelegate(nint transform, nint input, nint output, int size);

        public static LittleCmsApi Instance => lazyInstance.Value;
        public bool Loaded { get; }
        public string ErrorMessage { get; } = string.Empty;
        public OpenProfileFromMemDelegate OpenProfileFromMem { get; }
        public CreateSrgbProfileDelegate CreateSrgbProfile { get; }
        public CloseProfileDelegate CloseProfile { get; }
        public CreateTransformDelegate CreateTransform { get; }
        public DeleteTransformDelegate DeleteTransform { get; }
        public DoTransformDelegate DoTransform { get; }

        private LittleCmsApi()
        {
            string localPath = Path.Combine(AppContext.BaseDirectory, DllName);
            // The copy in the application directory is tried first, then the name alone, which
            // uses the system's default search paths. If both fail, Loaded stays false and the
            // delegates stay null.
            if (!NativeLibrary.TryLoad(localPath, out nint module) && !NativeLibrary.TryLoad(DllName, out module))
            {
                ErrorMessage = "lcms2.dll was not found. ICC color correction cannot be initialized.";
                return;
            }

            try
            {
                // A missing export makes Load throw. The catch below records its message and
                // leaves Loaded false.
                OpenProfileFromMem = Load<OpenProfileFromMemDelegate>(module, "cmsOpenProfileFromMem");
                CreateSrgbProfile = Load<CreateSrgbProfileDelegate>(module, "cmsCreate_sRGBProfile");
                CloseProfile = Load<CloseProfileDelegate>(module, "cmsCloseProfile");
                CreateTransform = Load<CreateTransformDelegate>(module, "cmsCreateTransform");
                DeleteTransform = Load<DeleteTransformDelegate>(module, "cmsDeleteTransform");
                DoTransform = Load<DoTransformDelegate>(module, "cmsDoTransform");
                Loaded = true;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Resolves the named export in the loaded module and wraps it as a managed delegate of
        /// type T.
        /// </summary>
        private static T Load<T>(nint module, string name) where T : Delegate
        {
            return Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(module, name));
        }
    }
}
