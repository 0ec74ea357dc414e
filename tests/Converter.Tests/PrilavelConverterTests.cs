using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using d_converter;
using d_converter.SvsToCsp;
using Library.Tests;
using OpenCvSharp;
using OpenSlideSharp.BruTile;
using OpenSlideSharp.BruTile.CSPSlide;
using Xunit;

namespace Converter.Tests
{
    internal static class SystemJpegFirst
    {
        /// <summary>OpenCvSharpExtern exports its own libjpeg; loaded first, Debian's libjpeg (used by libtiff inside
        /// OpenSlide) would bind its internal calls to those and crash on JPEG SVS. Load Debian's libjpeg on its own first.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Load()
        {
            // A failed load is ignored and the tests still run. The module initializer runs before
            // any test code, so this load comes before OpenCvSharp's.
            if (OperatingSystem.IsLinux()) NativeLibrary.TryLoad("libjpeg.so.62", out _);
        }
    }

    /// <summary>
    /// Each test gets a new instance, so each gets its own temporary folder, and Dispose deletes
    /// that folder with everything in it.
    /// </summary>
    public class PrilavelConverterTests : IDisposable
    {
        /// <summary>
        /// Neighbouring single images share Overlap pixels, so Step is the distance between their
        /// origins.
        /// </summary>
        private const int Width = 1100, Height = 300, Step = TestPrilavel.SingleImage - TestPrilavel.Overlap;
        /// <summary>
        /// Each batch must end within two minutes. Otherwise the Wait assertions fail instead of
        /// hanging.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(120);
        private readonly string _dir = Directory.CreateTempSubdirectory("dconv-prilavel-").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// The tags go inside ExtraInfo after AppMag 40. The SVS test expects that value back as
        /// aperio.AppMag.
        /// </summary>
        private static string Info(string tags) =>
            "<ExtraInfo><PRILAVEL.AppMag>40</PRILAVEL.AppMag><PRILAVEL.Version>1.2</PRILAVEL.Version>" + tags + "</ExtraInfo>";

        private string MakePrilavel(string name, string tags) =>
            TestPrilavel.Make(Path.Combine(_dir, name + ".prilavel"), Width, Height, extraInfoXml: Info(tags));

        /// <summary>
        /// The two converters are different types with the same events and methods. These overloads
        /// wire each one into the shared RunBatch.
        /// </summary>
        private static string[] RunBatch(PRILAVELToSVSConverter c, params (string Source, string Target)[] files) =>
            RunBatch(f => c.Finished += s => f(s), e => c.Error += (s, m) => e(s, m), c.SetSourceTargetFiles, c.Start, files);

        private static string[] RunBatch(PrilavelToCspConverter c, params (string Source, string Target)[] files) =>
            RunBatch(f => c.Finished += s => f(s), e => c.Error += (s, m) => e(s, m), c.SetSourceTargetFiles, c.Start, files);

        /// <summary>Runs the batch to its end the way the view model drives it; returns the files that finished.</summary>
        private static string[] RunBatch(Action<Action<string>> onFinished, Action<Action<string, string>> onError,
            Action<List<Tuple<string, string>>> setFiles, Action start, (string Source, string Target)[] files)
        {
            var finished = new ConcurrentQueue<string>();
            var errors = new ConcurrentQueue<string>();
            // Each file must signal exactly once, by Finished or by Error. A file still silent at
            // the timeout fails the Wait. A second signal from one file makes Signal throw once
            // the count reaches zero.
            using var ended = new CountdownEvent(files.Length);
            // Both handlers are attached before the files are set and Start is called, so no early
            // event is missed.
            onFinished(f => { finished.Enqueue(f); ended.Signal(); });
            onError((f, m) => { errors.Enqueue(f + ": " + m); ended.Signal(); });
            setFiles(files.Select(f => Tuple.Create(f.Source, f.Target)).ToList());
            start();
            // The timeout is checked before the errors, so a hung batch and a failed item give
            // different assertion failures.
            Assert.True(ended.Wait(Wait));
            Assert.Empty(errors);
            return finished.ToArray();
        }

        /// <summary>Checks the middle of every source single image (level scale 1 or 4) against expect(source colour).</summary>
        private static void AssertPixels(Func<int, int, Vec3b> at, int scale, Func<Vec3b, Vec3b> expect, int tolerance)
        {
            // Only single images whose centre lies inside the slide are sampled. Dividing by scale
            // maps that level-0 centre onto the level read, rounding down.
            for (int row = 0; row * Step + Step / 2 < Height; row++)
            {
                for (int col = 0; col * Step + Step / 2 < Width; col++)
                {
                    Vec3b want = expect(TestPrilavel.TileColor(row, col, 0));
                    Vec3b got = at((col * Step + Step / 2) / scale, (row * Step + Step / 2) / scale);
                    for (int i = 0; i < 3; i++)
                        Assert.True(Math.Abs(want[i] - got[i]) <= tolerance, $"({row},{col}) want {want} got {got}");
                }
            }
        }

        /// <summary>
        /// This assumes 4 bytes per pixel with no row padding and drops alpha. For example, x=2,
        /// y=1, width=1100 starts at byte (1100+2)*4 = 4408.
        /// </summary>
        private static Func<int, int, Vec3b> Bgra(byte[] bgra, int width) =>
            (x, y) => new Vec3b(bgra[(y * width + x) * 4], bgra[(y * width + x) * 4 + 1], bgra[(y * width + x) * 4 + 2]);

        private static byte[] ReadSvsLevel(string svs, int level, int width, int height)
        {
            using var slide = new OpenSlideBase(svs);
            return slide.ReadRegion(level, 0, 0, width, height);
        }

        // A .prilavel (no colour correction) converts to a .csp that CSPSlideBase opens with the source's pixels
        [Fact]
        public void PrilavelToCsp_WritesCspWithTheSourcePixels()
        {
            // ColorCorrectMethod None means no correction, so the expected colour is the source
            // colour itself (c => c).
            string source = MakePrilavel("a", "<PRILAVEL.ColorCorrectMethod>None</PRILAVEL.ColorCorrectMethod>");
            string target = Path.Combine(_dir, "out", "a.csp");

            Assert.Equal([source], RunBatch(new PrilavelToCspConverter(), (source, target)));

            using var slide = new CSPSlideBase(target);
            Assert.Equal(Width, slide.ExternInfo["CSP.ImageWidth"]);
            Assert.Equal(Height, slide.ExternInfo["CSP.ImageHeight"]);
            using Mat region = slide.ReadRegion(0, 0, Width, Height, 0, out int w, out int h);
            Assert.Equal((Width, Height), (w, h));
            AssertPixels((x, y) => region.At<Vec3b>(y, x), 1, c => c, 4);
        }

        // A .prilavel converts to an .svs that OpenSlide opens (levels, thumbnail, label, macro) with the source's
        // pixels; an existing file of that name in the target folder is kept and the new one gets a free name
        [Fact]
        public void PrilavelToSvs_WritesSvsThatOpenSlideReads_AndAvoidsANameClash()
        {
            string source = MakePrilavel("a", "<PRILAVEL.ColorCorrectMethod>None</PRILAVEL.ColorCorrectMethod>");
            string target = Path.Combine(_dir, "out", "a.svs");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // This file already holds the target name before the batch starts. The assertions
            // below check that it stays untouched.
            File.WriteAllText(target, "older file");

            Assert.Equal([source], RunBatch(new PRILAVELToSVSConverter(), (source, target)));

            Assert.Equal("older file", File.ReadAllText(target));
            // The new file takes the first free suffix, " (1)". Because that name now exists too,
            // the next free one is " (2)".
            string svs = Path.Combine(_dir, "out", "a (1).svs");
            Assert.Equal(Path.Combine(_dir, "out", "a (2).svs"), PRILAVELToSVSConverter.GetNonConflictingPath(target));
            using (var slide = new OpenSlideBase(svs))
            {
                Assert.Equal(2, slide.SlideImage.LevelCount);
                // Level 1 is a downsample by 4, so its width is 1100 / 4 = 275.
                Assert.Equal((long)Width / 4, slide.SlideImage.GetLevelDimension(1).Width);
                Assert.Equal("40", slide.ExternInfo["aperio.AppMag"]);
                Assert.Equal(TestPrilavel.Mpp, (float)slide.MinUnitsPerPixel, 4);
                var images = slide.GetExternImages();
                Assert.Equal(new Size(20, 20), images["label"].Size());
                Assert.InRange(images["label"].At<Vec3b>(10, 10)[2], 250, 255);
                Assert.Equal(new Size(60, 20), images["macro"].Size());
                Assert.Equal(new Size(40, 30), images["preview"].Size());
                Vec3b thumb = images["preview"].At<Vec3b>(15, 20);
                Assert.True(Math.Abs(thumb[0] - 200) <= 6 && Math.Abs(thumb[2] - 50) <= 6, $"thumbnail {thumb}");
            }

            var level0 = Bgra(ReadSvsLevel(svs, 0, Width, Height), Width);
            AssertPixels(level0, 1, c => c, 4);
            // Level 1 is read at 275 × 75 and sampled at the level-0 centres divided by 4, with a
            // looser per-channel tolerance of 12.
            AssertPixels(Bgra(ReadSvsLevel(svs, 1, Width / 4, Height / 4), Width / 4), 4, c => c, 12);
            // Width is not a whole number of tiles: the last column, beside the edge tile's padding, keeps its image's colour
            for (int row = 0; row * Step + Step / 2 < Height; row++)
            {
                Vec3b want = TestPrilavel.TileColor(row, (Width - 1) / Step, 0), got = level0(Width - 1, row * Step + Step / 2);
                for (int i = 0; i < 3; i++)
                    Assert.True(Math.Abs(want[i] - got[i]) <= 4, $"last column, row {row}: want {want} got {got}");
            }
        }

        // A file of the target's name that appears while converting is kept: the item fails, and its temporary file
        // (in dScannerTmpSlides) is deleted, not left behind
        [Fact]
        public void PrilavelToSvs_TargetAppearingMeanwhile_FailsAndLeavesNoTemporaryFile()
        {
            string source = MakePrilavel("a", "<PRILAVEL.ColorCorrectMethod>None</PRILAVEL.ColorCorrectMethod>");
            string target = Path.Combine(_dir, "out", "a.svs");
            // Only the before/after listing of this folder is compared, so other files already in
            // it do not matter.
            string tmpDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dScannerTmpSlides");
            string[] TempFiles() => Directory.Exists(tmpDir) ? Directory.GetFiles(tmpDir) : [];
            string[] before = TempFiles();
            var converter = new PRILAVELToSVSConverter();
            // The target is written at the first progress report above 0, after Start has already
            // chosen the name. The !File.Exists check makes it happen once.
            converter.Progress += (_, value) => { if (value > 0 && !File.Exists(target)) File.WriteAllText(target, "appeared"); };
            var errors = new ConcurrentQueue<string>();
            // There is only one file, so a single event covers both outcomes: Error and Finished
            // both set it.
            using var ended = new ManualResetEventSlim();
            converter.Error += (_, message) => { errors.Enqueue(message); ended.Set(); };
            converter.Finished += _ => ended.Set();
            converter.SetSourceTargetFiles([Tuple.Create(source, target)]);

            converter.Start();

            Assert.True(ended.Wait(Wait));
            Assert.Single(errors);
            Assert.Equal("appeared", File.ReadAllText(target));
            Assert.Equal(before, TempFiles());
        }

        // With colour correction on, a slide without correction metadata gets the real.lut correction (the file is
        // written beside the program when missing); a slide with its own gamma gets that gamma, once
        [Fact]
        public void PrilavelToSvs_AppliesTheLutOrTheSlidesGamma()
        {
            // No ColorCorrectMethod tag is given, so this slide takes the real.lut path.
            string lutSlide = MakePrilavel("lut", "");
            string gammaSlide = MakePrilavel("gamma", "<PRILAVEL.ColorCorrectMethod>None</PRILAVEL.ColorCorrectMethod><PRILAVEL.Gamma>2.2</PRILAVEL.Gamma>");
            string lutSvs = Path.Combine(_dir, "out", "lut.svs"), gammaSvs = Path.Combine(_dir, "out", "gamma.svs");

            RunBatch(new PRILAVELToSVSConverter(), (lutSlide, lutSvs), (gammaSlide, gammaSvs));

            // This is loaded only after the batch because the conversion writes real.lut when it
            // is missing.
            Lut lut = LutFile.LoadLut(Path.Combine(AppContext.BaseDirectory, "real.lut"));
            Vec3b ByLut(Vec3b bgr)
            {
                byte Channel(int k)
                {
                    // Vec3b is BGR, so Item2 is red. Output channel k (0 = R) is row k of the 3×3
                    // ccm applied to (R, G, B), then scaled by rgbRate[k] and clamped to 0..255.
                    float v = (lut.ccm[k * 3] * bgr.Item2 + lut.ccm[k * 3 + 1] * bgr.Item1 + lut.ccm[k * 3 + 2] * bgr.Item0) * lut.rgbRate[k];
                    return (byte)Math.Clamp(v, 0, 255);
                }
                return new Vec3b(Channel(2), Channel(1), Channel(0));
            }
            Vec3b ByGamma(Vec3b bgr)
            {
                // This is gamma encoding with exponent 1/2.2. For example, 128 gives 255 ×
                // 0.502^0.4545 ≈ 186.4, which rounds to 186.
                byte Channel(byte v) => (byte)Math.Round(255 * Math.Pow(v / 255.0, 1 / 2.2));
                return new Vec3b(Channel(bgr.Item0), Channel(bgr.Item1), Channel(bgr.Item2));
            }

            AssertPixels(Bgra(ReadSvsLevel(lutSvs, 0, Width, Height), Width), 1, ByLut, 4);
            AssertPixels(Bgra(ReadSvsLevel(gammaSvs, 0, Width, Height), Width), 1, ByGamma, 4);
        }

        [DllImport("liblcms2.so.2")] private static extern IntPtr cmsBuildGamma(IntPtr context, double gamma);
        [DllImport("liblcms2.so.2")] private static extern IntPtr cmsCreateRGBProfile(double[] whitePoint, double[] primaries, IntPtr[] curves);
        [DllImport("liblcms2.so.2")] private static extern int cmsSaveProfileToMem(IntPtr profile, byte[]? memory, ref uint bytesNeeded);
        [DllImport("liblcms2.so.2")] private static extern int cmsCloseProfile(IntPtr profile);

        // ICC: the ICC colour table is made by LittleCMS, loaded as lcms2.dll: a linear-light RGB profile with the
        // sRGB primaries goes to sRGB, so each channel gets the sRGB transfer curve
        [Fact]
        public void IccColorTable_TransformsThroughLittleCms()
        {
            // A gamma of 1.0 is a linear curve. The same curve is used for all three channels.
            IntPtr curve = cmsBuildGamma(IntPtr.Zero, 1.0);
            // The white point and the red, green and blue primaries are xyY triples: D65 and the
            // sRGB primaries.
            IntPtr profile = cmsCreateRGBProfile([0.3127, 0.3290, 1], [0.64, 0.33, 1, 0.30, 0.60, 1, 0.15, 0.06, 1], [curve, curve, curve]);
            // The first call, with null memory, only reports the size. The second fills the
            // buffer. A nonzero return means success.
            uint size = 0;
            Assert.NotEqual(0, cmsSaveProfileToMem(profile, null, ref size));
            var icc = new byte[size];
            Assert.NotEqual(0, cmsSaveProfileToMem(profile, icc, ref size));
            cmsCloseProfile(profile);

            var table = ColorCorrection.GetOrCreateIccColorTable(icc);
            using var mat = new Mat(1, 3, MatType.CV_8UC3);
            mat.Set(0, 0, new Vec3b(10, 64, 128));
            mat.Set(0, 1, new Vec3b(200, 0, 255));
            mat.Set(0, 2, new Vec3b(30, 30, 30));
            var work = mat;
            ColorCorrection.ApplyColorTable(ref work, table);

            static int Srgb(int v)
            {
                double l = v / 255.0;
                // This is the sRGB transfer curve. For example, 128 gives 255 × (1.055 ×
                // 0.502^(1/2.4) − 0.055) ≈ 187.9, which rounds to 188. In 8 bits only 0 takes the
                // linear branch, because 1/255 ≈ 0.0039 is already above 0.0031308.
                return (int)Math.Round(255 * (l <= 0.0031308 ? 12.92 * l : 1.055 * Math.Pow(l, 1 / 2.4) - 0.055));
            }
            (Vec3b In, Vec3b Out)[] pixels = [(new(10, 64, 128), mat.At<Vec3b>(0, 0)), (new(200, 0, 255), mat.At<Vec3b>(0, 1)), (new(30, 30, 30), mat.At<Vec3b>(0, 2))];
            foreach (var (input, output) in pixels)
                for (int i = 0; i < 3; i++)
                    Assert.InRange(output[i], Srgb(input[i]) - 2, Srgb(input[i]) + 2);
        }

        /// <summary>Runs where FFmpeg 7 (the version FFmpeg.AutoGen 7.1 binds) sits beside the program, which is where
        /// HevcDecoder looks, and an ffmpeg command with an HEVC encoder makes the test stream.</summary>
        public sealed class Ffmpeg7FactAttribute : FactAttribute
        {
            public Ffmpeg7FactAttribute()
            {
                // libavcodec major version 61 is the one FFmpeg 7 ships. Either the Linux or the
                // Windows file name is accepted.
                bool libs = File.Exists(Path.Combine(AppContext.BaseDirectory, "libavcodec.so.61")) ||
                            File.Exists(Path.Combine(AppContext.BaseDirectory, "avcodec-61.dll"));
                // This looks for an ffmpeg executable in each PATH folder, without running it.
                bool command = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
                    .Any(d => File.Exists(Path.Combine(d, "ffmpeg")) || File.Exists(Path.Combine(d, "ffmpeg.exe")));
                // Setting Skip reports the test as skipped, not failed, when either requirement is
                // missing.
                if (!libs || !command)
                    Skip = "needs FFmpeg 7 (libavcodec 61) beside the test binaries and an ffmpeg command with libx265";
            }
        }

        // IsHevcData takes what DecodeHevc takes: data starting with the four-byte start code (an access unit's first
        // NAL unit has it), not data starting with the three-byte one, which DecodeHevc rejects
        [Fact]
        public void HevcDecoder_DetectsTheStartCodeThatDecodeHevcTakes()
        {
            Assert.True(HevcDecoder.IsHevcData(new byte[] { 0, 0, 0, 1, 0x40, 0x01 }));
            Assert.False(HevcDecoder.IsHevcData(new byte[] { 0, 0, 1, 0x40, 0x01, 0x0C }));
        }

        // An HEVC tile (Annex-B stream) decodes to BGR pixels
        [Ffmpeg7Fact]
        public void HevcDecoder_DecodesAnHevcTile()
        {
            string hevc = Path.Combine(_dir, "tile.hevc");
            // This makes one 64×64 frame of RGB 0x3050C8 as a raw Annex-B stream. yuv444p keeps
            // chroma at full resolution. WaitForExit makes sure the file is complete before it is
            // read.
            using (var ffmpeg = Process.Start("ffmpeg", $"-loglevel error -f lavfi -i color=c=0x3050C8:s=64x64 -frames:v 1 -c:v libx265 -pix_fmt yuv444p -f hevc \"{hevc}\""))
                ffmpeg.WaitForExit();
            byte[] data = File.ReadAllBytes(hevc);
            Assert.True(HevcDecoder.IsHevcData(data));
            Assert.False(HevcDecoder.IsJpegData(data));

            using Mat tile = HevcDecoder.DecodeHevc(data);

            Assert.Equal(new Size(64, 64), tile.Size());
            Vec3b p = tile.At<Vec3b>(32, 32);
            // The Mat is BGR, so Item0 is compared with blue 0xC8 and Item2 with red 0x30, each
            // within ±6.
            Assert.InRange(p.Item0, 0xC8 - 6, 0xC8 + 6);
            Assert.InRange(p.Item1, 0x50 - 6, 0x50 + 6);
            Assert.InRange(p.Item2, 0x30 - 6, 0x30 + 6);
        }
    }
}
