/*
 * Converts a batch of source slide files into CSP files on a background task. Start launches
 * ConvertFiles, which runs ConvertOne for each source/target pair. ConvertOne opens the slide and
 * creates a native libcsp writer on a temporary path. It writes scanner info, the associated
 * images, the scan config and one full-image ROI, then 256×256 JPEG tiles in row-major order.
 * Finally it flushes and moves the temp file to the destination. Tiles are read, colour-corrected
 * and encoded either one by one or in parallel waves where each worker opens its own slide, but
 * native tile writes always happen on one thread in tile-index order. The volatile _paused and
 * _stoped flags are polled between tiles, and a stop surfaces as OperationCanceledException.
 */
using d_converter.Logging;
using OpenCvSharp;
using OpenSlideSharp.BruTile.DPTSlide;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace d_converter.SvsToCsp
{
    /// <summary>
    /// PRILAVEL 转 CSP 转换器：使用与 SVS→CSP 相同的 libcsp 原生写入接口；瓦片遍历在托管端，JPEG 编码使用 OpenCvSharp。
    /// </summary>
    public class PrilavelToCspConverter
    {
        /// <summary>
        /// These events are raised from the background task started by Start, not from the caller's
        /// thread.
        /// </summary>
        public delegate void ProgressHandler(string sourceFile, int value);
        public delegate void FinishedHandler(string sourceFile);
        public delegate void ErrorHandler(string sourceFile, string message);

        /// <summary>每块开始/结束各打一行（刷屏）。默认关闭。</summary>
        public static bool LogEveryCspTileTiming { get; set; } = false;

        /// <summary>非空瓦片时：每处理 N 块（按 tile 全局序号 index+1 对齐）打一条详情；首块与末块在下。≤0 则不按间隔打。</summary>
        public static int CspTileTimingLogInterval { get; set; } = 1000;

        /// <summary>
        /// Set by Stop and polled by every tile loop; volatile so the worker thread sees the change
        /// without taking a lock.
        /// </summary>
        private volatile bool _stoped;
        /// <summary>
        /// While true, each tile loop sleeps in 20–50 ms steps instead of reading or writing.
        /// </summary>
        private volatile bool _paused;
        /// <summary>
        /// ConvertFiles reads this reference once under _lockRoot at the start of a batch, so
        /// replacing the list later does not affect the batch already running.
        /// </summary>
        private List<Tuple<string, string>>? _sourceTargetFiles;
        private readonly object _lockRoot = new();
        private Task? _task;

        /// <summary>
        /// Fixed tile grid; edge tiles in the last row and column are smaller, never larger.
        /// </summary>
        private const uint TileW = 256;
        private const uint TileH = 256;

        /// <summary>libcsp 内部 worker；瓦片仍在托管线程上依次顺序入队</summary>
        private const int DefaultParallel = 8;

        /// <summary>
        /// Tiles use quality 85 while preview, macro and label images use 90.
        /// </summary>
        private const int JpegQualityTile = 85;
        private const int JpegQualityAux = 90;

        public event ProgressHandler? Progress;
        public event FinishedHandler? Finished;
        public event ErrorHandler? Error;

        public void SetSourceTargetFiles(List<Tuple<string, string>> sourceTargetFiles)
        {
            lock (_lockRoot) { _sourceTargetFiles = sourceTargetFiles; }
        }

        /// <summary>
        /// A paused run is resumed by clearing the flag, without starting a second task. Otherwise
        /// the stop flag is cleared and a new task is started.
        /// </summary>
        public void Start()
        {
            if (_paused) { _paused = false; return; }
            if (_stoped) { _stoped = false; }
            _task = Task.Run(ConvertFiles);
        }

        public void Pause() { _paused = true; }

        /// <summary>
        /// Pause is cleared first so loops spinning in their sleep-wait notice the stop. The call
        /// then blocks until the running task ends.
        /// </summary>
        public void Stop()
        {
            if (_paused) _paused = false;
            _stoped = true;
            if (_task != null)
                Task.WaitAll(_task);
        }

        /// <summary>
        /// Each file is handled independently: a failure or cancellation raises Error for that file
        /// and the loop goes on. A stop is seen before the next file and returns without the
        /// end-of-batch log line.
        /// </summary>
        private void ConvertFiles()
        {
            List<Tuple<string, string>>? files;
            lock (_lockRoot) { files = _sourceTargetFiles; }

            if (files == null || files.Count == 0) return;

            LogRun.Info($"[PRILAVEL→CSP] 批量任务开始，共 {files.Count} 个文件");

            foreach (var item in files)
            {
                if (_stoped) return;
                try
                {
                    ConvertOne(item.Item1, item.Item2, DefaultParallel);
                    Finished?.Invoke(item.Item1);
                }
                catch (OperationCanceledException)
                {
                    LogRun.Warning("[PRILAVEL→CSP] 已停止或取消: " + item.Item1);
                    Error?.Invoke(item.Item1, "已停止");
                }
                catch (Exception exception)
                {
                    Trace.WriteLine($"[PrilavelToCsp] {item.Item1}: {exception}");
                    LogRun.Error(exception, "[PRILAVEL→CSP] 转换失败: " + item.Item1 + " -> " + item.Item2);
                    Error?.Invoke(item.Item1, exception.Message);
                }
            }

            LogRun.Info("[PRILAVEL→CSP] 批量任务结束");
        }

        /// <summary>
        /// Converts one file. A nonzero return code from any native CSP call becomes an exception.
        /// On any failure the temp file is deleted and the exception reaches ConvertFiles.
        /// </summary>
        private void ConvertOne(string inputPrilavelPath, string outputCspPath, int parallelNum)
        {
            Progress?.Invoke(inputPrilavelPath, 0);

            if (!File.Exists(inputPrilavelPath))
                throw new FileNotFoundException("输入文件不存在", inputPrilavelPath);

            var sw = Stopwatch.StartNew();

            // Passes the requested target through the shared non-conflicting path helper and makes
            // it absolute before any output is produced.
            string outputPath = Path.GetFullPath(PRILAVELToSVSConverter.GetNonConflictingPath(outputCspPath));
            LogRun.Info($"[PRILAVEL→CSP] 开始: {inputPrilavelPath} -> {outputPath} (libcsp 并发={parallelNum})");

            string? destDir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                Directory.CreateDirectory(destDir);

            // The writer always targets a temp file. Only a fully flushed file is moved to
            // outputPath, and the outer catch deletes the temp file on every failure path,
            // including cancellation.
            string? cspTempPath = null;
            IntPtr writer = IntPtr.Zero;
            try
            {
                cspTempPath = CspWritePathHelper.NewTempCspPath();
                writer = CspNative.GetCspWriter(cspTempPath, (uint)parallelNum);
                if (writer == IntPtr.Zero)
                    throw new InvalidOperationException("GetCspWriter 返回空指针。临时路径: " + cspTempPath);

                try
                {
                    // Opened inside the inner try, so the slide is disposed and the writer
                    // destroyed before the temp file is deleted or moved.
                    using var prilavel = new DPTSlideBase(inputPrilavelPath, true);
                    bool useLegacyColorCorrection = prilavel.ShouldUseLegacyColorCorrection;
                    // Legacy correction tables are initialised once here, before the preview or
                    // any tile can call RgbColorCorrect.
                    if (useLegacyColorCorrection) ColorCorrection.Init();

                    long dimW = prilavel.WSIWidth;
                    long dimH = prilavel.WSIHeight;
                    if (dimW <= 0 || dimH <= 0)
                        throw new InvalidOperationException("无效的切片尺寸");

                    double mpp = prilavel.DptFile.Mpp;
                    // Defaults to 40 when mpp is unknown. Otherwise it scales from 40 at 0.25
                    // µm/px: mpp 0.5 gives 20 and mpp 0.125 gives 80.
                    float scanRatio = 40f;
                    if (mpp > 0)
                    {
                        // 与 SVS→CSP 转换器一致的换算
                        scanRatio = (float)((0.25 / mpp) * 40.0);
                    }

                    var equip = BuildEquipFromPrilavel(prilavel);
                    int rc = CspNative.CspWriteEquipInfo(writer, ref equip);
                    if (rc != 0)
                        throw new InvalidOperationException($"CspWriteEquipInfo 失败，代码 {rc}");

                    // 附属 JPEG：直接写入（不经 DownsamplingMode）。
                    WritePrilavelAssociatedImages(writer, prilavel, useLegacyColorCorrection);

                    // 与 SVS→CSP 一致：CspConfig.mpp 传幻灯片 mpp
                    float ratio = SvsToCspOptions.DownsamplingRatio;
                    // Ratios at or just above 1 are replaced with 4. For example, 1.0 becomes 4,
                    // while 2.0 is kept.
                    if (ratio < 1.0f + 1e-4f) ratio = 4f;
                    CspNative.CspConfig config = new CspNative.CspConfig
                    {
                        tileWidth = TileW,
                        tileHeight = TileH,
                        imageWidth = (uint)dimW,
                        imageHeight = (uint)dimH,
                        scanRatio = scanRatio,
                        downsamplingMode = SvsToCspOptions.DownsamplingMode,
                        downsamplingRatio = ratio,
                        mpp = (float)mpp
                    };
                    rc = CspNative.CspSetScanConfig(writer, ref config);
                    if (rc != 0)
                        throw new InvalidOperationException($"CspSetScanConfig 失败，代码 {rc}");

                    // One ROI covering the entire image from (0,0).
                    rc = CspNative.CspAddRoiInfo(writer, 0, 0, (uint)dimW, (uint)dimH);
                    if (rc != 0)
                        throw new InvalidOperationException($"CspAddRoiInfo 失败，代码 {rc}");

                    // 写 CSP 仅支持单层瓦片网格。
                    if (SvsToCspOptions.PyramidLayerCount != 1)
                        Trace.WriteLine(
                            $"[PrilavelToCsp] PyramidLayerCount={SvsToCspOptions.PyramidLayerCount} 已忽略，写 CSP 仅支持单层瓦片网格。");

                    // Ceiling division. A 1000-px width gives (1000+255)/256 = 4 columns, and the
                    // last column is 1000−768 = 232 px wide.
                    long rowCount = (dimH + TileH - 1) / TileH;
                    long colNum = (dimW + TileW - 1) / TileW;
                    long totalTiles = rowCount * colNum;

                    long completedTiles = 0;
                    LogRun.Info(
                        $"[PRILAVEL→CSP] 图像 {dimW}x{dimH} px, 256 瓦片约 {totalTiles} 块, mpp={mpp:F6}, downsamplingRatio={ratio}");
                    LogRun.Info(
                        "[PRILAVEL→CSP] 瓦片耗时日志: LogEveryCspTileTiming=" + LogEveryCspTileTiming +
                        ", 间隔每" + CspTileTimingLogInterval + "块+首块+末块；" +
                        "首条 [tile] 在某块处理完成后才出现；HEVC 首块若很慢，请见下方「开始处理第 1 块」。");

                    // The parallelism is clamped to at least 1. The wave size is never smaller
                    // than the parallelism: par 4 with a wave count of 0 gives 4, and with 64
                    // gives 64.
                    int prilavelPar = SvsToCspOptions.PrilavelEncodeParallelism;
                    if (prilavelPar < 1) prilavelPar = 1;
                    int waveCap = Math.Max(prilavelPar, Math.Max(1, SvsToCspOptions.PrilavelEncodeWaveTileCount));

                    // A parallelism of 1 reads, encodes and writes each tile on this thread in
                    // row-major order.
                    if (prilavelPar <= 1)
                    {
                        // 主线程顺序 ReadRegion + CspWrite
                        for (long i = 0; i < rowCount; i++)
                        {
                            while (_paused && !_stoped) Thread.Sleep(50);
                            if (_stoped) throw new OperationCanceledException("已停止");

                            for (long j = 0; j < colNum; j++)
                            {
                                while (_paused && !_stoped) Thread.Sleep(50);
                                if (_stoped) throw new OperationCanceledException("已停止");

                                long x = j * TileW;
                                long y = i * TileH;
                                // Clips edge tiles. With dimW 1000 and x 768, the width is 232.
                                long tw = Math.Min(TileW, dimW - x);
                                long th = Math.Min(TileH, dimH - y);

                                if (i == 0 && j == 0)
                                    LogRun.Info("[PRILAVEL→CSP] 开始处理第 1 块瓦片（ReadRegion，含磁盘读与 HEVC/JPEG 解码）…");

                                byte[] tileJpeg = ReadPrilavelRegionJpegWithStepTiming(
                                    prilavel, useLegacyColorCorrection, x, y, (int)tw, (int)th, JpegQualityTile, out var stepMs,
                                    out var rrTiming);
                                double cspWriteMs = CspWriteSingleTile(writer, j, i, x, y, tw, th, tileJpeg);
                                // Same row-major numbering as the parallel path's gIdx, so the
                                // logged indices and the interval logic match in both modes.
                                long tileIndex = i * colNum + j;
                                LogPrilavelCspTileTimingIfNeeded(totalTiles, tileIndex, j, i, x, y, stepMs, rrTiming,
                                    cspWriteMs);

                                completedTiles++;
                                if (totalTiles > 0)
                                {
                                    // Integer percentage that rounds down, e.g. 3 of 7 tiles gives
                                    // 42.
                                    int progress = (int)(100L * completedTiles / totalTiles);
                                    Progress?.Invoke(inputPrilavelPath, progress);
                                }
                            }
                        }
                    }
                    else
                    {
                        // 并行 ReadRegion(DPT/HEVC) + JPEG 编码；CspWriteImageSingle 仍单线程、行主序
                        LogRun.Info(
                            $"[PRILAVEL→CSP] 并行解码：PrilavelEncodeParallelism={prilavelPar}，每波≤{waveCap} 块（每线程独立 DPTSlideBase）；CspWriteImageSingle 仍单线程按行主序。");

                        // In this mode every read goes through per-worker DPTSlideBase instances,
                        // so the shared instance's file is closed before the waves start.
                        prilavel.DptFile.Close();

                        var po = new ParallelOptions { MaxDegreeOfParallelism = prilavelPar };
                        // Each wave decodes up to waveCap tiles in parallel, then writes them in
                        // order, so at most one wave of encoded JPEGs is held in memory. With 10
                        // tiles and waveCap 4, the waves are 0–3, 4–7 and 8–9 (n = 2).
                        for (long waveStart = 0; waveStart < totalTiles; waveStart += waveCap)
                        {
                            while (_paused && !_stoped) Thread.Sleep(50);
                            if (_stoped) throw new OperationCanceledException("已停止");

                            int n = (int)Math.Min(waveCap, totalTiles - waveStart);
                            // Slots are indexed by position within the wave, so the write order is
                            // restored whatever order the workers finish in.
                            var encoded = new EncodedWaveTile?[n];

                            try
                            {
                                // Thread-local state: each worker opens its own DPTSlideBase in
                                // the init delegate and disposes it in the finally delegate, where
                                // dispose errors are only traced.
                                Parallel.For(
                                    0,
                                    n,
                                    po,
                                    () => new DPTSlideBase(inputPrilavelPath, true),
                                    (i, loop, localPrilavel) =>
                                    {
                                        while (_paused && !_stoped) Thread.Sleep(20);
                                        // Stopping ends the loop early and leaves some slots null;
                                        // the check after Parallel.For turns that into a
                                        // cancellation.
                                        if (_stoped)
                                        {
                                            loop.Stop();
                                            return localPrilavel;
                                        }

                                        long gIdx = waveStart + i;
                                        // Converts the global index to a grid cell. With colNum 4,
                                        // gIdx 9 gives row 2 and col 1.
                                        long row = gIdx / colNum;
                                        long col = gIdx % colNum;
                                        long x = col * TileW;
                                        long y = row * TileH;
                                        long tw = Math.Min(TileW, dimW - x);
                                        long th = Math.Min(TileH, dimH - y);

                                        if (gIdx == 0)
                                            LogRun.Info(
                                                "[PRILAVEL→CSP] 开始处理第 1 块瓦片（ReadRegion，含磁盘读与 HEVC/JPEG 解码）…");

                                        byte[] jpeg = ReadPrilavelRegionJpegWithStepTiming(
                                            localPrilavel, useLegacyColorCorrection, x, y, (int)tw, (int)th,
                                            JpegQualityTile,
                                            out var stepMs, out var rrT);

                                        encoded[i] = new EncodedWaveTile
                                        {
                                            TileIndex = gIdx,
                                            Row = row,
                                            Col = col,
                                            TileX = x,
                                            TileY = y,
                                            Tw = tw,
                                            Th = th,
                                            Jpeg = jpeg,
                                            StepMs = stepMs,
                                            RrTiming = rrT,
                                        };
                                        return localPrilavel;
                                    },
                                    localPrilavel =>
                                    {
                                        try { localPrilavel.Dispose(); }
                                        catch (Exception ex)
                                        {
                                            Trace.WriteLine($"[PrilavelToCsp] DPTSlideBase.Dispose: {ex}");
                                        }
                                    });
                            }
                            catch (AggregateException ae)
                            {
                                // Throwing from the Handle predicate rethrows the first inner
                                // exception itself, so callers see, e.g.,
                                // InvalidOperationException rather than an AggregateException.
                                ae.Handle(e =>
                                {
                                    throw e;
                                });
                            }

                            // Checked before writing, because a stopped wave can contain null
                            // slots.
                            if (_stoped) throw new OperationCanceledException("已停止");

                            for (int i = 0; i < n; i++)
                            {
                                while (_paused && !_stoped) Thread.Sleep(50);
                                if (_stoped) throw new OperationCanceledException("已停止");

                                var e = encoded[i];
                                // A null slot means that tile was never produced; writing past it
                                // would break row-major order.
                                if (e == null)
                                    throw new InvalidOperationException(
                                        "[PRILAVEL→CSP] 并行解码 wave 不完整（可能已停止或内部错误）。");
                                double cspWriteMs = CspWriteSingleTile(writer, e.Col, e.Row, e.TileX, e.TileY, e.Tw,
                                    e.Th, e.Jpeg);
                                LogPrilavelCspTileTimingIfNeeded(totalTiles, e.TileIndex, e.Col, e.Row, e.TileX, e.TileY,
                                    e.StepMs, e.RrTiming, cspWriteMs);

                                completedTiles++;
                                if (totalTiles > 0)
                                {
                                    int progress = (int)(100L * completedTiles / totalTiles);
                                    Progress?.Invoke(inputPrilavelPath, progress);
                                }
                            }
                        }
                    }

                    // Flush comes after every tile and before the existence check on the temp
                    // file.
                    rc = CspNative.CspFlushFile(writer);
                    if (rc != 0)
                        throw new InvalidOperationException($"CspFlushFile 失败，代码 {rc}");

                    if (!File.Exists(cspTempPath))
                        throw new InvalidOperationException("CSP 临时文件未生成");
                }
                finally
                {
                    // Runs on success and on failure, so the native writer has released the file
                    // before it is moved or deleted.
                    if (writer != IntPtr.Zero)
                        CspNative.DestroyCspWriter(writer);
                }
            }
            catch
            {
                // The temp file is removed for any failure in the steps above, then the exception
                // is rethrown unchanged.
                CspWritePathHelper.TryDelete(cspTempPath);
                throw;
            }

            try
            {
                // A failed move keeps the temp file and reports its path so it can still be copied
                // by hand.
                CspWritePathHelper.MoveTempToDestination(cspTempPath, outputPath);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "无法将 CSP 移动到目标路径: " + outputPath + "。可手动复制临时文件: " + cspTempPath, ex);
            }

            LogRun.Info($"[PRILAVEL→CSP] 完成: {outputPath}，单文件总耗时 {sw.Elapsed.TotalSeconds.ToString("F2", CultureInfo.InvariantCulture)} s");
            Progress?.Invoke(inputPrilavelPath, 100);
        }

        /// <summary>
        /// Software version comes from the slide's "PRILAVEL.Version" extra info when present;
        /// otherwise the field is left all zero, as is the serial number.
        /// </summary>
        private static CspNative.CspScannerInfo BuildEquipFromPrilavel(DPTSlideBase prilavel)
        {
            string? ver = null;
            if (prilavel.ExternInfo.TryGetValue("PRILAVEL.Version", out object? vObj) && vObj != null)
                ver = vObj.ToString();
            return new CspNative.CspScannerInfo
            {
                manufacturer = ToUtf8Fixed256("DRABELIA"),
                modelName = ToUtf8Fixed256("PRILAVEL"),
                serialNumber = ToUtf8Fixed256(null),
                softwareVersion = ToUtf8Fixed256(ver),
            };
        }

        /// <summary>写入 preview / macro / label 附属图。</summary>
        private static void WritePrilavelAssociatedImages(IntPtr writer, DPTSlideBase prilavel, bool useLegacyColorCorrection)
        {
            // Only the preview gets colour correction: the slide's own correction if it has one,
            // else legacy correction when enabled. Macro and label are written as read. Each Mat
            // is disposed after writing.
            var externImages = prilavel.GetExternImages();

            // The preview goes to the thumbnail slot and the macro to the preview slot.
            if (externImages.TryGetValue("preview", out Mat? thumb) && thumb != null && !thumb.Empty())
            {
                if (prilavel.HasPrilavelColorCorrection || prilavel.HasPrilavelGammaCorrection)
                {
                    prilavel.ApplyPrilavelColorCorrection(thumb);
                }
                else
                {
                    if (useLegacyColorCorrection) ColorCorrection.RgbColorCorrect(ref thumb);
                }

                using (thumb)
                    WriteMatJpegAux(writer, thumb, CspNative.CspWriteThumbImg);
            }

            if (externImages.TryGetValue("macro", out Mat? macro) && macro != null && !macro.Empty())
            {
                using (macro)
                    WriteMatJpegAux(writer, macro, CspNative.CspWritePrevImg);
            }

            if (externImages.TryGetValue("label", out Mat? label) && label != null && !label.Empty())
            {
                using (label)
                    WriteMatJpegAux(writer, label, CspNative.CspWriteLabelImg);
            }
        }

        /// <summary>
        /// Encodes at quality 90 and pins the byte array so the native call gets a fixed address. A
        /// nonzero return code is only traced, unlike tile writes, which throw.
        /// </summary>
        private static void WriteMatJpegAux(
            IntPtr writer,
            Mat bgr,
            CspWriteAuxDelegate writeFn)
        {
            Cv2.ImEncode(
                ".jpg",
                bgr,
                out byte[] jpeg,
                new ImageEncodingParam(ImwriteFlags.JpegQuality, JpegQualityAux));
            var gch = System.Runtime.InteropServices.GCHandle.Alloc(jpeg, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                int rc = writeFn(writer, (uint)bgr.Width, (uint)bgr.Height, (uint)jpeg.Length, gch.AddrOfPinnedObject());
                if (rc != 0)
                    Trace.WriteLine($"[PrilavelToCsp] 写入附属图失败，代码 {rc}");
            }
            finally
            {
                gch.Free();
            }
        }

        /// <summary>写入单块（调用方已 ReadRegion + JPEG）。返回 CspWriteImageSingle 耗时（毫秒）。</summary>
        private static double CspWriteSingleTile(
            IntPtr writer,
            long col,
            long row,
            long tileX,
            long tileY,
            long tw,
            long th,
            byte[] tileJpeg)
        {
            // Pinned only for the duration of the native call, which reads the buffer through the
            // raw pointer.
            var gch = System.Runtime.InteropServices.GCHandle.Alloc(tileJpeg, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                var info = new CspNative.CspImageInfo
                {
                    x = (uint)tileX,
                    y = (uint)tileY,
                    width = (uint)tw,
                    height = (uint)th,
                    dataLen = (uint)tileJpeg.Length,
                    data = gch.AddrOfPinnedObject()
                };

                // Times only the native write, not the pinning or the struct setup.
                var swWrite = Stopwatch.StartNew();
                int rc = CspNative.CspWriteImageSingle(writer, ref info);
                double cspWriteMs = swWrite.Elapsed.TotalMilliseconds;
                if (rc != 0)
                    throw new InvalidOperationException($"CspWriteImageSingle 失败 ({col},{row})，代码 {rc}");
                return cspWriteMs;
            }
            finally
            {
                gch.Free();
            }
        }

        private void LogPrilavelCspTileTimingIfNeeded(
            long totalTiles,
            long tileIndex,
            long col,
            long row,
            long tileX,
            long tileY,
            PrilavelCspTileStepMs stepMs,
            ReadRegionTimingResult rrTiming,
            double cspWriteMs)
        {
            // Logs the first tile, the last tile and every Nth. With an interval of 1000 and 2500
            // tiles, indices 0, 999, 1999 and 2499 are logged.
            bool logThis = LogEveryCspTileTiming ||
                           tileIndex == 0 ||
                           tileIndex + 1L == totalTiles ||
                           (CspTileTimingLogInterval > 0 && (tileIndex + 1L) % CspTileTimingLogInterval == 0);

            if (!logThis)
                return;

            // Sum of the measured phases only; time spent waiting for pause or for the rest of a
            // parallel wave is not included.
            double total = stepMs.ReadRegionMs + stepMs.ColorMs + stepMs.JpegEncodeMs + cspWriteMs;
            var inv = CultureInfo.InvariantCulture;
            string extra =
                $" rrPrep={rrTiming.PrepMs.ToString("F3", inv)}" +
                $" rrRaw={rrTiming.RawLoadMs.ToString("F3", inv)}" +
                $" rrDecJpeg={rrTiming.DecodeJpegMs.ToString("F3", inv)}" +
                $" rrDecHevc={rrTiming.DecodeHevcMs.ToString("F3", inv)}" +
                $" rrFus={rrTiming.WeightFusionMs.ToString("F3", inv)}" +
                $" rrBlend={rrTiming.BlendMs.ToString("F3", inv)}" +
                $" rrFill={rrTiming.FillBlackMs.ToString("F3", inv)}" +
                $" rrSum={rrTiming.SumInsideReadRegionMs.ToString("F3", inv)}";
            LogRun.Info(
                $"[PRILAVEL→CSP][tile] idx={tileIndex}/{totalTiles} col={col} row={row} xy=({tileX},{tileY}) " +
                $"readRegion={stepMs.ReadRegionMs.ToString("F3", inv)}ms color={stepMs.ColorMs.ToString("F3", inv)}ms " +
                $"jpegEncode={stepMs.JpegEncodeMs.ToString("F3", inv)}ms cspWrite={cspWriteMs.ToString("F3", inv)}ms " +
                $"total={total.ToString("F3", inv)}ms" + extra);
        }

        /// <summary>每块：ReadRegion、颜色校正、ImEncode JPEG 三段耗时。</summary>
        private readonly struct PrilavelCspTileStepMs
        {
            public double ReadRegionMs { get; init; }

            public double ColorMs { get; init; }

            public double JpegEncodeMs { get; init; }
        }

        /// <summary>
        /// Reads one region and times three phases: read, colour correction and JPEG encode. The
        /// correction choice matches the preview's. The caller-supplied timing object is filled by
        /// ReadRegion, and the Mat is disposed once encoded.
        /// </summary>
        private static byte[] ReadPrilavelRegionJpegWithStepTiming(
            DPTSlideBase prilavel,
            bool useLegacyColorCorrection,
            long x,
            long y,
            int w,
            int h,
            int quality,
            out PrilavelCspTileStepMs stepMs,
            out ReadRegionTimingResult readRegionTiming)
        {
            readRegionTiming = new ReadRegionTimingResult();
            var sw = Stopwatch.StartNew();
            Mat bgr = prilavel.ReadRegion((int)x, (int)y, w, h, 0, out _, out _, 0, readRegionTiming);
            double readMs = sw.Elapsed.TotalMilliseconds;

            sw.Restart();
            if (prilavel.HasPrilavelColorCorrection || prilavel.HasPrilavelGammaCorrection)
            {
                prilavel.ApplyPrilavelColorCorrection(bgr);
            }
            else if (useLegacyColorCorrection)
            {
                ColorCorrection.RgbColorCorrect(ref bgr);
            }

            double colorMs = sw.Elapsed.TotalMilliseconds;

            sw.Restart();
            byte[] jpeg;
            using (bgr)
            {
                Cv2.ImEncode(
                    ".jpg",
                    bgr,
                    out jpeg,
                    new ImageEncodingParam(ImwriteFlags.JpegQuality, quality));
            }

            double encodeMs = sw.Elapsed.TotalMilliseconds;
            stepMs = new PrilavelCspTileStepMs { ReadRegionMs = readMs, ColorMs = colorMs, JpegEncodeMs = encodeMs };
            return jpeg;
        }

        private static byte[] ToUtf8Fixed256(string? s)
        {
            // Null or empty input gives a zero-filled field. At most 255 UTF-8 bytes are copied
            // and any remaining bytes stay zero.
            var field = new byte[CspNative.MaxStrLen];
            if (string.IsNullOrEmpty(s)) return field;
            var utf8 = Encoding.UTF8.GetBytes(s);
            Buffer.BlockCopy(utf8, 0, field, 0, Math.Min(utf8.Length, 255));
            return field;
        }

        /// <summary>
        /// Holds everything the ordered write and timing log need from the parallel phase. It is a
        /// class so a null slot can mark a tile that was not produced.
        /// </summary>
        private sealed class EncodedWaveTile
        {
            public long TileIndex;
            public long Row;
            public long Col;
            public long TileX;
            public long TileY;
            public long Tw;
            public long Th;
            public byte[] Jpeg = Array.Empty<byte>();
            public PrilavelCspTileStepMs StepMs;
            public ReadRegionTimingResult RrTiming;
        }

        /// <summary>
        /// Shared signature of the thumbnail, preview and label write functions, so WriteMatJpegAux
        /// can target any of them.
        /// </summary>
        private delegate int CspWriteAuxDelegate(IntPtr fp, uint w, uint h, uint len, IntPtr data);
    }
}
