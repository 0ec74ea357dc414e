/*
 * Drives SvsToCspConverter end to end on a synthetic SVS written into a per-test temp directory.
 * Each test wires the converter's Progress, Finished and Error events into a Run holder, starts
 * it, and waits on a semaphore that is released once for each item that ends. The first test
 * checks that a broken item fails without holding back the next one. It also checks that progress
 * rises from 0 to 100 and that the written CSP reads back with the right size, mpp, pixels, gamma
 * and associated images. The other two tests pause at the first non-zero progress, then check that
 * Start resumes and that Stop cancels the item, leaves no target file and allows a fresh Start.
 */
using System.Collections.Concurrent;
using d_converter.SvsToCsp;
using Library.Tests;
using OpenCvSharp;
using OpenSlideSharp.BruTile;
using OpenSlideSharp.BruTile.CSPSlide;
using Xunit;

namespace Converter.Tests
{
    public class SvsToCspConverterTests : IDisposable
    {
        /// <summary>
        /// Bounds every blocking wait, so a hung conversion fails the test instead of stalling it.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own directory, which Dispose
        /// deletes recursively.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("dconv-test-").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Collects event output in concurrent queues, since the handlers may run on threads other
        /// than the test's. Ended is released once per item, whether it finished or failed, so a
        /// test waits once for each item it queued.
        /// </summary>
        private sealed class Run
        {
            public readonly ConcurrentQueue<int> Progress = new();
            public readonly ConcurrentQueue<string> Finished = new();
            public readonly ConcurrentQueue<(string File, string Message)> Errors = new();
            public readonly SemaphoreSlim Ended = new(0);
            public readonly SvsToCspConverter Converter = new();

            public Run(string source, string target, params Tuple<string, string>[] files)
            {
                // Only progress of the given source is kept, so another item's reports never mix
                // into the sequence that is checked.
                Converter.Progress += (file, value) => { if (file == source) Progress.Enqueue(value); };
                Converter.Finished += file => { Finished.Enqueue(file); Ended.Release(); };
                Converter.Error += (file, message) => { Errors.Enqueue((file, message)); Ended.Release(); };
                // With no explicit pairs, the single source to target pair is converted; otherwise
                // the given pairs are queued in order, and source only selects which progress is
                // recorded.
                Converter.SetSourceTargetFiles(files.Length > 0 ? [.. files] : [Tuple.Create(source, target)]);
            }
        }

        /// <summary>
        /// The target lies in a "target" subfolder that the test has not created.
        /// </summary>
        private (string Svs, string Csp) MakeSource(bool withLabelAndMacro = true)
        {
            string svs = TestSlides.MakeSvs(Path.Combine(_dir, "slide.svs"), withLabelAndMacro: withLabelAndMacro);
            return (svs, Path.Combine(_dir, "target", "slide.csp"));
        }

        [Fact]
        public void ConvertsSvsToCspThatCspSlideBaseReadsBack()
        {
            var (svs, csp) = MakeSource();
            string broken = Path.Combine(_dir, "broken.svs");
            File.WriteAllText(broken, "not a slide");
            // The broken file is queued first, so the success of the second item shows that the
            // queue goes on after a failure.
            var run = new Run(svs, csp, Tuple.Create(broken, Path.Combine(_dir, "target", "broken.csp")), Tuple.Create(svs, csp));

            run.Converter.Start();
            // One wait per item; && short-circuits, so a timeout on the first skips the second.
            Assert.True(run.Ended.Wait(Wait) && run.Ended.Wait(Wait));

            // the broken item fails on its own, the next one still converts
            Assert.Equal(broken, Assert.Single(run.Errors).File);
            Assert.Equal(svs, Assert.Single(run.Finished));
            Assert.False(File.Exists(Path.Combine(_dir, "target", "broken.csp")));
            var progress = run.Progress.ToArray();
            Assert.Equal(0, progress[0]);
            Assert.Equal(100, progress[^1]);
            // Pairs each report with the next one, so this holds only if the sequence never
            // decreases.
            Assert.True(progress.Zip(progress.Skip(1)).All(p => p.First <= p.Second));
            // Requires reports between the first and the last, not just 0 and 100.
            Assert.True(progress.Length > 3);

            using var slide = (CSPSlideBase)SlideSourceBase.Create(csp);
            Assert.Equal(1000, slide.ExternInfo["CSP.ImageWidth"]);
            Assert.Equal(700, slide.ExternInfo["CSP.ImageHeight"]);
            Assert.Equal((float)TestSlides.Mpp, (float)slide.ExternInfo["CSP.Mpp"], 4);

            var resolution = slide.Schema.Resolutions[0];
            // Width of one level-0 tile in world units; the extent runs from (0, -size) to (size,
            // 0) because y grows downward into negative values, so it selects the top-left tile.
            double size = resolution.TileWidth * resolution.UnitsPerPixel;
            var tileInfo = new BruTile.TileInfo
            {
                Index = new BruTile.TileIndex(0, 0, 0),
                Extent = new BruTile.Extent(0, -size, size, 0)
            };
            using var tile = slide.GetTileMat(tileInfo);
            // GetTile returns encoded bytes, and decoding them must give the same size as the
            // decoded Mat.
            Assert.Equal(tile.Size(), Cv2.ImDecode(slide.GetTile(tileInfo), ImreadModes.Color).Size());
            long diff = 0;
            var indexer = tile.GetGenericIndexer<Vec3b>();
            // The loops read the full 1000 x 700 image out of this one tile.
            for (int y = 0; y < 700; y++)
            {
                for (int x = 0; x < 1000; x++)
                {
                    var (r, g, b) = TestSlides.Pixel(x, y);
                    Vec3b p = indexer[y, x];
                    // Vec3b is in BGR order: Item2 is red and Item0 is blue.
                    diff += Math.Abs(p.Item2 - r) + Math.Abs(p.Item1 - g) + Math.Abs(p.Item0 - b);
                }
            }
            // Mean absolute error per channel sample must stay under 3 levels; for example, a
            // total diff of 4,200,000 over 2,100,000 samples gives 2.
            Assert.True(diff / (1000.0 * 700 * 3) < 3, $"mean error {diff / (1000.0 * 700 * 3)}");

            // a gamma change reaches the tile already read (and cached): its pixels gamma-mapped
            slide.ExecGamma = true;
            slide.GammaValue = 2.0;
            using var gammaTile = slide.GetTileMat(tileInfo);
            var gamma = ColorCorrectionCsharp.ColorCorrection.GammaTableInit(2.0f);
            // At takes (row, column), so this compares the green channel at x = 400, y = 300.
            Assert.Equal(gamma[tile.At<Vec3b>(300, 400)[1]], gammaTile.At<Vec3b>(300, 400)[1]);

            var images = slide.GetExternImages();
            // Val2 is red and Val0 is blue in BGR, so the label is expected red and the macro
            // blue.
            Assert.Equal(new Size(200, 100), images["label"].Size());
            Assert.True(images["label"].Mean().Val2 > 240);
            Assert.Equal(new Size(300, 100), images["macro"].Size());
            Assert.True(images["macro"].Mean().Val0 > 240);
            Assert.False(images.ContainsKey("thumbnail"));
        }

        // starts the conversion and pauses it at its first progress after 0
        private static Run StartAndPauseAtFirstProgress(string svs, string csp)
        {
            var run = new Run(svs, csp);
            var paused = new ManualResetEventSlim();   // read by the handler for the rest of the run
            // Added after Run's own handler, so the value has already been queued when Pause is
            // called from inside the progress callback; IsSet makes the pause happen once.
            run.Converter.Progress += (_, value) =>
            {
                if (value > 0 && !paused.IsSet)
                {
                    run.Converter.Pause();
                    paused.Set();
                }
            };

            run.Converter.Start();
            // Returns only once Pause has run.
            Assert.True(paused.Wait(Wait));
            return run;
        }

        [Fact]
        public void PauseHoldsTheConversionUntilStartResumesIt()
        {
            var (svs, csp) = MakeSource(false);
            var run = StartAndPauseAtFirstProgress(svs, csp);
            // If no progress arrives during the 500 ms sleep, the paused conversion has not moved
            // on.
            int seen = run.Progress.Count;
            Thread.Sleep(500);
            Assert.Equal(seen, run.Progress.Count);
            Assert.Empty(run.Finished);

            // A second Start resumes the paused item rather than queuing a new one.
            run.Converter.Start();
            Assert.True(run.Ended.Wait(Wait));
            Assert.Equal(svs, Assert.Single(run.Finished));
            Assert.Equal(100, run.Progress.Last());
            Assert.True(File.Exists(csp));
        }

        [Fact]
        public void StopWhilePausedCancelsTheItemAndStartConvertsAgain()
        {
            var (svs, csp) = MakeSource(false);
            var run = StartAndPauseAtFirstProgress(svs, csp);
            // Stop on a paused item ends it through the Error event with the converter's stop
            // message, which releases Ended.
            run.Converter.Stop();
            Assert.True(run.Ended.Wait(Wait));
            Assert.Equal((svs, "已停止"), Assert.Single(run.Errors));
            Assert.False(File.Exists(csp));

            // After a stop, Start converts the same pair again from the beginning, so Errors holds
            // one entry and Finished one.
            run.Converter.Start();
            Assert.True(run.Ended.Wait(Wait));
            Assert.Equal(svs, Assert.Single(run.Finished));
            Assert.True(File.Exists(csp));
        }
    }
}
