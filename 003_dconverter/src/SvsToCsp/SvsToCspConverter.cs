/*
 * Converts a list of Aperio slides to CSP files on one background task, one file at a time. Start
 * launches ConvertFiles, which calls ConvertOne for each source/target pair and raises Finished or
 * Error for each file. ConvertOne opens the slide with OpenSlide and writes scanner info,
 * associated images, scan config and a whole-image region through a native writer on a temporary
 * path. It then reads level 0 in 256×256 regions, encodes each as a JPEG tile, flushes, and moves
 * the file into place. Pause and Stop set volatile flags that the tile loop polls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using d_converter.Logging;
using OpenCvSharp;
using OpenSlideSharp;

namespace d_converter.SvsToCsp
{
    /// <summary>
    /// Aperio .svs → .csp：按 256×256 读取 OpenSlide 第 0 层区域并编码为 JPEG 瓦片写入 CSP，
    /// 标签/预览/缩略图以 JPEG 关联图写入；预览优先 overview，其次 macro。
    /// </summary>
    public class SvsToCspConverter
    {
        /// <summary>
        /// Handlers run on the worker task's thread; value is a percentage from 0 to 100.
        /// </summary>
        public delegate void ProgressHandler(string sourceFile, int value);
        public delegate void FinishedHandler(string sourceFile);
        public delegate void ErrorHandler(string sourceFile, string message);

        public event ProgressHandler? Progress;
        public event FinishedHandler? Finished;
        public event ErrorHandler? Error;

        /// <summary>
        /// Set by Stop and read by the worker between files and tiles; cleared again by Start.
        /// </summary>
        private volatile bool _stoped;
        /// <summary>
        /// While set, the tile loop sleeps in 50 ms steps instead of ending.
        /// </summary>
        private volatile bool _paused;
        /// <summary>
        /// Guards only the assignment and read of the pair list reference.
        /// </summary>
        private readonly object _lockRoot = new();
        private List<Tuple<string, string>>? _sourceTargetFiles;
        private Task? _task;

        private const uint TileW = 256;
        private const uint TileH = 256;
        private const int DefaultParallel = 8;
        /// <summary>
        /// JPEG quality for tiles; associated images use JpegQualityAux.
        /// </summary>
        private const int JpegQualityTile = 85;
        private const int JpegQualityAux = 90;

        public void SetSourceTargetFiles(List<Tuple<string, string>> sourceTargetFiles)
        {
            lock (_lockRoot)
            {
                _sourceTargetFiles = sourceTargetFiles;
            }
        }

        public void Start()
        {
            // Resuming: the running task continues from its wait loop, so no new task is started.
            if (_paused)
            {
                _paused = false;
                return;
            }

            if (_stoped)
            {
                _stoped = false;
            }

            _task = Task.Run(ConvertFiles);
        }

        public void Pause()
        {
            _paused = true;
        }

        public void Stop()
        {
            // Pause is cleared first so a worker sleeping in the wait loop can leave it and see
            // the stop flag.
            if (_paused)
            {
                _paused = false;
            }

            _stoped = true;
            if (_task != null)
            {
                // Blocks the caller until the worker has thrown out of the current file and the
                // batch loop has returned.
                Task.WaitAll(_task);
            }
        }

        private void ConvertFiles()
        {
            List<Tuple<string, string>>? list;
            lock (_lockRoot)
            {
                // Read once, so a list set later is used only on the next Start.
                list = _sourceTargetFiles;
            }

            if (list == null || list.Count == 0)
            {
                // No pairs means no log entries and no events.
                return;
            }

            LogRun.Info(string.Format(CultureInfo.InvariantCulture, "[SVS→CSP] 批量任务开始，共 {0} 个文件", list.Count));

            foreach (var kv in list)
            {
                // Stop ends the batch; the remaining files get neither Finished nor Error.
                if (_stoped) return;
                try
                {
                    // DefaultParallel (8) is the concurrency handed to the native writer.
                    ConvertOne(kv.Item1, kv.Item2, DefaultParallel);
                    Finished?.Invoke(kv.Item1);
                }
                catch (OperationCanceledException)
                {
                    LogRun.Warning("[SVS→CSP] 已停止或取消: " + kv.Item1);
                    // Raised when the tile loop saw Stop; ConvertOne has already deleted the
                    // half-written temp file.
                    Error?.Invoke(kv.Item1, "已停止");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[SvsToCsp] {kv.Item1}: {ex}");
                    LogRun.Error(ex, "[SVS→CSP] 转换失败: " + kv.Item1 + " -> " + kv.Item2);
                    // Any other failure is reported, and the batch moves on to the next pair.
                    Error?.Invoke(kv.Item1, ex.Message);
                }
            }

            LogRun.Info("[SVS→CSP] 批量任务结束");
        }

        private void ConvertOne(string inputSvsPath, string outputCspPath, int parallelNum)
        {
            // 0 is raised before any check, so a missing input reports 0 and then Error.
            Progress?.Invoke(inputSvsPath, 0);

            if (!File.Exists(inputSvsPath))
            {
                throw new FileNotFoundException("输入文件不存在", inputSvsPath);
            }

            var totalSw = Stopwatch.StartNew();
            // Resolved against the current directory if the path is relative.
            var cspFull = Path.GetFullPath(outputCspPath);
            LogRun.Info($"[SVS→CSP] 开始: {inputSvsPath} -> {cspFull} (libcsp 并发={parallelNum})");
            var dir = Path.GetDirectoryName(cspFull);
            // The destination folder is created up front so the final move has a target.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            OpenSlideImage slide;
            try
            {
                slide = OpenSlideImage.Open(inputSvsPath);
            }
            catch (OpenSlideException ex)
            {
                // Wrapped so the caller sees an InvalidOperationException carrying OpenSlide's
                // message.
                throw new InvalidOperationException($"无法打开 SVS: {ex.Message}", ex);
            }

            using (slide)
            {
                var levelCount = slide.LevelCount;
                if (levelCount < 0)
                {
                    throw new InvalidOperationException("OpenSlide 无法读取层级信息");
                }

                if (levelCount < 1)
                {
                    throw new InvalidOperationException("OpenSlide 未报告有效层级");
                }

                var dim = slide.Dimensions;
                long width0 = dim.Width;
                long height0 = dim.Height;
                if (width0 <= 0 || height0 <= 0)
                {
                    throw new InvalidOperationException("无效的切片尺寸");
                }

                // 0 when the slide has no usable mpp-x value.
                var mpp = GetMicronsPerPixel(slide);
                LogRun.Info($"[SVS→CSP] 图像尺寸 {width0}x{height0} px, mpp={mpp:F6}");
                float scanRatio = 40f;
                if (mpp > 0)
                {
                    // Scales 40 by 0.25/mpp: mpp 0.25 gives 40 and 0.5 gives 20; an unknown mpp
                    // keeps 40.
                    scanRatio = (float)(0.25 / mpp * 40.0);
                }

                string? tmpCsp = null;
                IntPtr writer = IntPtr.Zero;
                try
                {
                    try
                    {
                        // The writer targets a temporary path; the destination is only touched by
                        // the final move.
                        tmpCsp = CspWritePathHelper.NewTempCspPath();
                        writer = CspNative.GetCspWriter(tmpCsp, (uint)parallelNum);
                        if (writer == IntPtr.Zero)
                        {
                            throw new InvalidOperationException("GetCspWriter 返回空指针。临时路径: " + tmpCsp);
                        }

                        // A missing manufacturer or model falls back to a fixed name; a missing
                        // serial number or version becomes a zero-filled field.
                        var scannerInfo = new CspNative.CspScannerInfo
                        {
                            manufacturer = ToUtf8Fixed256(TryGetProperty(slide, "aperio.Scanner Manufacturer") ?? "Aperio"),
                            modelName = ToUtf8Fixed256(TryGetProperty(slide, "aperio.Scanner Model") ?? "ScanScope"),
                            serialNumber = ToUtf8Fixed256(TryGetProperty(slide, "aperio.Scanner Serial Number")),
                            softwareVersion = ToUtf8Fixed256(TryGetProperty(slide, "aperio.Software Version")),
                        };
                        var ret = CspNative.CspWriteEquipInfo(writer, ref scannerInfo);
                        if (ret != 0)
                        {
                            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "CspWriteEquipInfo 失败，代码 {0}", ret));
                        }

                        // Label and thumbnail are attempted unconditionally; WriteAssociatedJpeg
                        // returns when the image is missing.
                        WriteAssociatedJpeg(writer, slide, "label", CspNative.CspWriteLabelImg);
                        // The preview uses overview if present, otherwise macro, otherwise
                        // nothing.
                        if (HasAssociatedImage(slide, "overview"))
                        {
                            WriteAssociatedJpeg(writer, slide, "overview", CspNative.CspWritePrevImg);
                        }
                        else if (HasAssociatedImage(slide, "macro"))
                        {
                            WriteAssociatedJpeg(writer, slide, "macro", CspNative.CspWritePrevImg);
                        }

                        WriteAssociatedJpeg(writer, slide, "thumbnail", CspNative.CspWriteThumbImg);

                        float ratio = SvsToCspOptions.DownsamplingRatio;
                        // Values up to 1 (with a small tolerance) become 4; e.g. 1.0 gives 4,
                        // while 2.0 stays 2.
                        if (ratio < 1.0001f) ratio = 4f;
                        var cspcfg = new CspNative.CspConfig
                        {
                            tileWidth = TileW,
                            tileHeight = TileH,
                            imageWidth = (uint)width0,
                            imageHeight = (uint)height0,
                            scanRatio = scanRatio,
                            downsamplingMode = SvsToCspOptions.DownsamplingMode,
                            downsamplingRatio = ratio,
                            mpp = (float)mpp,
                        };
                        ret = CspNative.CspSetScanConfig(writer, ref cspcfg);
                        if (ret != 0)
                        {
                            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "CspSetScanConfig 失败，代码 {0}", ret));
                        }

                        // A single region covering the full image, from (0,0) with size
                        // width0×height0.
                        ret = CspNative.CspAddRoiInfo(writer, 0, 0, (uint)width0, (uint)height0);
                        if (ret != 0)
                        {
                            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "CspAddRoiInfo 失败，代码 {0}", ret));
                        }

                        if (SvsToCspOptions.PyramidLayerCount != 1)
                        {
                            // Only traced; the tile grid below is written from level 0 as a single
                            // layer.
                            Trace.WriteLine($"[SvsToCsp] PyramidLayerCount={SvsToCspOptions.PyramidLayerCount} 已忽略，写 CSP 仅支持单层瓦片网格。");
                        }

                        // Ceiling division: a width of 1000 px gives (1000+255)/256 = 4 columns,
                        // the last starting at x = 768.
                        long tilesY = (height0 + TileH - 1) / TileH;
                        long tilesX = (width0 + TileW - 1) / TileW;
                        long totalTiles = tilesX * tilesY;
                        long doneTiles = 0;
                        for (long row = 0; row < tilesY; row++)
                        {
                            // Pause and stop are polled once per row and again per tile, so a stop
                            // takes effect after the tile being written.
                            while (_paused && !_stoped)
                            {
                                Thread.Sleep(50);
                            }

                            if (_stoped)
                            {
                                // Caught by the outer catch, which deletes the temp file, and then
                                // reported by ConvertFiles as stopped.
                                throw new OperationCanceledException("已停止");
                            }

                            for (long col = 0; col < tilesX; col++)
                            {
                                while (_paused && !_stoped)
                                {
                                    Thread.Sleep(50);
                                }

                                if (_stoped)
                                {
                                    throw new OperationCanceledException("已停止");
                                }

                                long x = col * TileW;
                                long y = row * TileH;
                                // Edge tiles are clipped: for a width of 1000 the last column is
                                // 1000 - 768 = 232 px wide.
                                long w = Math.Min(TileW, width0 - x);
                                long h = Math.Min(TileH, height0 - y);
                                byte[] jpg = ReadRegionJpeg(slide, x, y, (int)w, (int)h, JpegQualityTile);
                                // Pinned so the garbage collector cannot move the buffer while
                                // native code reads it; freed right after the call.
                                var handle = GCHandle.Alloc(jpg, GCHandleType.Pinned);
                                try
                                {
                                    var info = new CspNative.CspImageInfo
                                    {
                                        x = (uint)x,
                                        y = (uint)y,
                                        width = (uint)w,
                                        height = (uint)h,
                                        data = handle.AddrOfPinnedObject(),
                                        dataLen = (uint)jpg.Length,
                                    };
                                    ret = CspNative.CspWriteImageSingle(writer, ref info);
                                    if (ret != 0)
                                    {
                                        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "CspWriteImageSingle 失败 ({0},{1})，代码 {2}", col, row, ret));
                                    }
                                }
                                finally
                                {
                                    handle.Free();
                                }

                                doneTiles++;
                                if (totalTiles > 0)
                                {
                                    // Computed in long arithmetic before dividing, and truncated:
                                    // 1 of 3 tiles gives 33.
                                    var pct = (int)(100L * doneTiles / totalTiles);
                                    Progress?.Invoke(inputSvsPath, pct);
                                }
                            }
                        }

                        // Flushing completes the file; its existence is then checked before the
                        // move.
                        ret = CspNative.CspFlushFile(writer);
                        if (ret != 0)
                        {
                            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "CspFlushFile 失败，代码 {0}", ret));
                        }

                        if (!File.Exists(tmpCsp))
                        {
                            throw new InvalidOperationException("CSP 临时文件未生成");
                        }
                    }
                    finally
                    {
                        // Runs before the outer catch, so the writer is destroyed before the temp
                        // file is deleted or moved.
                        if (writer != IntPtr.Zero)
                        {
                            CspNative.DestroyCspWriter(writer);
                        }
                    }
                }
                catch
                {
                    // Any failure, including a stop, deletes the temp file and rethrows the
                    // original exception.
                    CspWritePathHelper.TryDelete(tmpCsp);
                    throw;
                }

                try
                {
                    CspWritePathHelper.MoveTempToDestination(tmpCsp, cspFull);
                }
                catch (Exception ex)
                {
                    // The temp file is not deleted here; the message names it so it can be
                    // recovered.
                    throw new InvalidOperationException("无法将 CSP 移动到目标路径: " + cspFull + "。可手动复制临时文件: " + tmpCsp, ex);
                }

                var elapsedSec = totalSw.Elapsed.TotalSeconds.ToString("F2", CultureInfo.InvariantCulture);
                LogRun.Info(string.Format(CultureInfo.InvariantCulture, "[SVS→CSP] 完成: {0}，单文件总耗时 {1} s", cspFull, elapsedSec));
                // The final 100 is raised only after the move succeeded.
                Progress?.Invoke(inputSvsPath, 100);
            }
        }

        /// <summary>
        /// Matches the signature of CspWriteLabelImg, CspWritePrevImg and CspWriteThumbImg, so one
        /// method can write each kind of associated image.
        /// </summary>
        private delegate int CspWriteAuxDelegate(IntPtr writer, uint w, uint h, uint len, IntPtr data);

        /// <summary>
        /// Converts a named associated image to JPEG and hands it to writeFn. A missing image or a
        /// zero size returns silently, and a non-zero native return code is only traced.
        /// </summary>
        private static void WriteAssociatedJpeg(IntPtr writer, OpenSlideImage slide, string name, CspWriteAuxDelegate writeFn)
        {
            if (!slide.TryGetAssociatedImage(name, out AssociatedImage ainfo))
            {
                return;
            }

            int w = (int)ainfo.Dimensions.Width;
            int h = (int)ainfo.Dimensions.Height;
            if (w <= 0 || h <= 0) return;
            var dataH = GCHandle.Alloc(ainfo.Data, GCHandleType.Pinned);
            try
            {
                // Data is read as 4-byte BGRA pixels with a row stride of w*4 bytes, e.g. 4000
                // bytes per row for a 1000 px wide image.
                using var src = Mat.FromPixelData(h, w, MatType.CV_8UC4, dataH.AddrOfPinnedObject(), w * 4L);
                using var bgr = new Mat();
                // Alpha is dropped so the JPEG encoder gets three channels.
                Cv2.CvtColor(src, bgr, ColorConversionCodes.BGRA2BGR);
                Cv2.ImEncode(".jpg", bgr, out var jpg, new[] { new ImageEncodingParam(ImwriteFlags.JpegQuality, JpegQualityAux) });
                var handle = GCHandle.Alloc(jpg, GCHandleType.Pinned);
                try
                {
                    int ret = writeFn(writer, (uint)w, (uint)h, (uint)jpg.Length, handle.AddrOfPinnedObject());
                    if (ret != 0)
                    {
                        Trace.WriteLine($"[SvsToCsp] 写入关联图 {name} 失败，代码 {ret}");
                    }
                }
                finally
                {
                    handle.Free();
                }
            }
            finally
            {
                dataH.Free();
            }
        }

        private static bool HasAssociatedImage(OpenSlideImage slide, string name)
        {
            var names = slide.GetAssociatedImageNames();
            // Matching is case-insensitive; a null name list counts as absent.
            return names != null && names.Contains(name, StringComparer.OrdinalIgnoreCase);
        }

        private static byte[] ReadRegionJpeg(OpenSlideImage slide, long x, long y, int w, int h, int quality)
        {
            // Level 0 is full resolution; the returned buffer is treated as w*h BGRA pixels.
            var pixels = slide.ReadRegion(0, x, y, w, h);
            var gch = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                using var bgra = Mat.FromPixelData(h, w, MatType.CV_8UC4, gch.AddrOfPinnedObject(), w * 4L);
                using var bgr = new Mat();
                Cv2.CvtColor(bgra, bgr, ColorConversionCodes.BGRA2BGR);
                Cv2.ImEncode(".jpg", bgr, out var enc, new[] { new ImageEncodingParam(ImwriteFlags.JpegQuality, quality) });
                return enc;
            }
            finally
            {
                gch.Free();
            }
        }

        private static string? TryGetProperty(OpenSlideImage slide, string name)
        {
            return slide.TryGetProperty(name, out string? v) ? v : null;
        }

        private static double GetMicronsPerPixel(OpenSlideImage slide)
        {
            // Only the x resolution is used; it is parsed culture-invariantly and must be
            // positive.
            if (slide.TryGetProperty("openslide.mpp-x", out string? s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double mpp) && mpp > 0)
            {
                return mpp;
            }

            return 0.0;
        }

        private static byte[] ToUtf8Fixed256(string? s)
        {
            var buf = new byte[CspNative.MaxStrLen];
            // Null or empty input yields 256 zero bytes.
            if (string.IsNullOrEmpty(s)) return buf;
            var b = Encoding.UTF8.GetBytes(s);
            // At most 255 bytes are copied, so the last byte stays zero as a terminator; longer
            // text is truncated.
            Buffer.BlockCopy(b, 0, buf, 0, Math.Min(b.Length, 255));
            return buf;
        }
    }
}
