/*
 * Runs a background batch that converts each source slide into a tiled SVS file. Start launches
 * ConvertFiles on a task, which walks the source/target pairs and reports each file through
 * Progress, Finished or Error; Pause and Stop flip volatile flags that the tile loop polls.
 * ConvertOne writes one TIFF directory per pyramid layer plus the extra images, then moves the
 * finished temporary file to a free name, or deletes it on failure.
 */
using System.Diagnostics;
using System.Globalization;
using d_converter.Logging;
using OpenCvSharp;
using OpenSlideSharp.BruTile.DPTSlide;

namespace d_converter;

/// <summary>
/// PRILAVEL → SVS 转换器（默认工作流）：按层（0..2，每层 4 倍下采样）读取 DPTSlideBase 区域，
/// 颜色校正与 PRILAVEL→CSP 相同，经 TiffWriter 写入 Aperio 兼容的分块 JPEG SVS（缩略图、标签、宏图），
/// 先写临时文件，完成后移动到 &lt;target&gt;\&lt;name&gt;.svs（冲突时取不冲突的文件名）。
/// </summary>
public class PRILAVELToSVSConverter
{
    /// <summary>
    /// Progress values run from 0 to 100 per source file.
    /// </summary>
    public delegate void ProgressHandler(string sourceFile, int value);
    public delegate void FinishedHandler(string sourceFile);
    public delegate void ErrorHandler(string sourceFile, string message);

    public event ProgressHandler? Progress;
    public event FinishedHandler? Finished;
    public event ErrorHandler? Error;

    /// <summary>
    /// Set by the caller's thread and read by the worker between tiles, hence volatile.
    /// </summary>
    private volatile bool _stoped;
    private volatile bool _paused;
    private readonly object _lockRoot = new();
    /// <summary>
    /// Pairs of source path and target SVS path; the reference is swapped under _lockRoot and
    /// ConvertFiles works on the one it read.
    /// </summary>
    private List<Tuple<string, string>>? _sourceTargetFiles;
    private Task? _task;

    private const int TileSize = 256;
    private const int MaxLayerCount = 3;

    public void SetSourceTargetFiles(List<Tuple<string, string>> sourceTargetFiles)
    {
        lock (_lockRoot) { _sourceTargetFiles = sourceTargetFiles; }
    }

    public void Start()
    {
        // Start after Pause only clears the flag so the running task continues; otherwise a new
        // task is launched.
        if (_paused) { _paused = false; return; }
        if (_stoped) { _stoped = false; }
        _task = Task.Run(ConvertFiles);
    }

    public void Pause() { _paused = true; }

    public void Stop()
    {
        // Clearing the pause lets a paused worker leave its sleep loop and see the stop; the
        // caller then blocks until the task ends.
        if (_paused) _paused = false;
        _stoped = true;
        if (_task != null)
            Task.WaitAll(_task);
    }

    /// <summary>目标文件已存在时，在文件名后追加 " (n)"，返回不冲突的路径。</summary>
    public static string GetNonConflictingPath(string path)
    {
        if (!File.Exists(path))
        {
            return path;
        }

        string dir = Path.GetDirectoryName(path) ?? string.Empty;
        string name = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        // Counts up from 1 until a name is free, e.g. with a.svs and a (1).svs present it returns
        // a (2).svs.
        for (int i = 1; ; i++)
        {
            string candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }
    }

    private void ConvertFiles()
    {
        List<Tuple<string, string>>? files;
        lock (_lockRoot) { files = _sourceTargetFiles; }

        // No list or an empty list ends without logging or events.
        if (files == null || files.Count == 0) return;

        LogRun.Info($"[PRILAVEL→SVS] 批量任务开始，共 {files.Count} 个文件");

        foreach (var item in files)
        {
            // Stop is checked between files too; files not yet started get no event.
            if (_stoped) return;
            try
            {
                ConvertOne(item.Item1, item.Item2);
                Finished?.Invoke(item.Item1);
            }
            catch (OperationCanceledException)
            {
                LogRun.Warning("[PRILAVEL→SVS] 已停止或取消: " + item.Item1);
                // The per-file catch keeps one failure from ending the batch; a stop lands here as
                // a cancellation and the loop returns at its next check.
                Error?.Invoke(item.Item1, "已停止");
            }
            catch (Exception exception)
            {
                Trace.WriteLine($"[PrilavelToSvs] {item.Item1}: {exception}");
                LogRun.Error(exception, "[PRILAVEL→SVS] 转换失败: " + item.Item1 + " -> " + item.Item2);
                Error?.Invoke(item.Item1, exception.Message);
            }
        }

        LogRun.Info("[PRILAVEL→SVS] 批量任务结束");
    }

    private void ConvertOne(string inputPrilavelPath, string outputSvsPath)
    {
        // Progress 0 is sent before validation, so a missing input still shows a start before its
        // Error.
        Progress?.Invoke(inputPrilavelPath, 0);

        if (!File.Exists(inputPrilavelPath))
            throw new FileNotFoundException("输入文件不存在", inputPrilavelPath);

        var sw = Stopwatch.StartNew();
        // The free name is fixed now; output goes to the writer's temporary file until the final
        // move.
        string outputPath = Path.GetFullPath(GetNonConflictingPath(outputSvsPath));
        LogRun.Info($"[PRILAVEL→SVS] 开始: {inputPrilavelPath} -> {outputPath}");

        string? destDir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
            Directory.CreateDirectory(destDir);

        var prilavel = new DPTSlideBase(inputPrilavelPath, true);
        TiffWriter? writer = null;
        try
        {
            bool useLegacyColorCorrection = prilavel.ShouldUseLegacyColorCorrection;
            if (useLegacyColorCorrection) ColorCorrection.Init();

            int dimW = prilavel.WSIWidth;
            int dimH = prilavel.WSIHeight;
            if (dimW <= 0 || dimH <= 0)
                throw new InvalidOperationException("无效的切片尺寸");

            // Magnification falls back to 40 when the entry is absent or not an integer.
            int appMag = prilavel.ExternInfo.TryGetValue("PRILAVEL.AppMag", out object? magObj) &&
                         int.TryParse(Convert.ToString(magObj, CultureInfo.InvariantCulture), out int mag) ? mag : 40;
            string wsiType = prilavel.ExternInfo.TryGetValue("PRILAVEL.WSIType", out object? typeObj)
                ? Convert.ToString(typeObj, CultureInfo.InvariantCulture) ?? string.Empty
                : string.Empty;

            writer = new TiffWriter(dimW, dimH, prilavel.DptFile.Mpp, WSISaveFormat.SVS, appMag, wsiType, "")
            {
                TileSize = TileSize
            };

            // 层数：第 0 层之外，只要该层仍大于一个瓦片就继续（DPT 最多 3 层）
            int layerCount = 1;
            // Each layer is 4 times smaller; e.g. 100000 px gives 25000 and 6250, both at least
            // 256, so 3 layers, while 800 px gives 200 at layer 1, so one layer.
            while (layerCount < MaxLayerCount && Math.Max(dimW, dimH) / (int)Math.Pow(4, layerCount) >= TileSize)
                layerCount++;

            long totalTiles = 0;
            for (int layer = 0; layer < layerCount; layer++)
                totalTiles += TileCount(dimW, layer) * TileCount(dimH, layer);
            LogRun.Info($"[PRILAVEL→SVS] 图像 {dimW}x{dimH} px, {layerCount} 层, {TileSize} 瓦片共 {totalTiles} 块, mpp={prilavel.DptFile.Mpp:F6}");

            long completedTiles = 0;
            var externImages = prilavel.GetExternImages();
            for (int layer = 0; layer < layerCount; layer++)
            {
                writer.UpdateSvsTags(layer);
                int layerScale = (int)Math.Pow(4, layer);
                long cols = TileCount(dimW, layer);
                long rows = TileCount(dimH, layer);
                for (int row = 0; row < rows; row++)
                {
                    for (int col = 0; col < cols; col++)
                    {
                        while (_paused && !_stoped) Thread.Sleep(50);
                        // The pause loop above polls every 50 ms; a stop throws here so the
                        // finally block removes the partial file.
                        if (_stoped) throw new OperationCanceledException("已停止");

                        using Mat tile = ReadTile(prilavel, useLegacyColorCorrection, col * TileSize * layerScale,
                            row * TileSize * layerScale, layer);
                        // Tile origin is in layer-0 pixels: column 2 on layer 1 reads from x = 2 ·
                        // 256 · 4 = 2048.
                        writer.WriteImage(tile, col, row);

                        completedTiles++;
                        // Stays at 99 or below until the file is moved; e.g. 50 of 200 tiles gives
                        // 24. TileCount is at least 1, so the divisor is never zero.
                        Progress?.Invoke(inputPrilavelPath, (int)(99L * completedTiles / totalTiles));
                    }
                }

                writer.TiffDocument.WriteDirectory();

                // Aperio：第二个目录为缩略图
                if (layer == 0 && externImages.TryGetValue("preview", out Mat? thumb) && thumb != null && !thumb.Empty())
                {
                    // Only the thumbnail is color corrected; label and macro are written as
                    // stored.
                    ApplyColorCorrection(prilavel, useLegacyColorCorrection, ref thumb);
                    writer.UpdateSvsThumbnailTags(thumb.Width, thumb.Height);
                    writer.WriteExternImage(ToRgb(thumb));
                }
            }

            if (externImages.TryGetValue("label", out Mat? label) && label != null && !label.Empty())
            {
                writer.UpdateSvsLabelTags(label.Width, label.Height);
                writer.WriteExternImage(ToRgb(label));
            }

            if (externImages.TryGetValue("macro", out Mat? macro) && macro != null && !macro.Empty())
            {
                writer.UpdateSvsMacroTags(macro.Width, macro.Height);
                writer.WriteExternImage(ToRgb(macro));
            }

            // The document is closed before the move, and clearing writer marks success so the
            // finally block keeps the file.
            writer.TiffDocument.Close();
            string tempPath = writer.FileName;
            File.Move(tempPath, outputPath);
            writer = null;
        }
        finally
        {
            // A writer remains only after a failure: the partial temporary file is closed and
            // removed.
            if (writer != null)
            {
                writer.TiffDocument.Close();
                TryDelete(writer.FileName);
            }

            prilavel.DptFile.Close();
            prilavel.Dispose();
        }

        LogRun.Info($"[PRILAVEL→SVS] 完成: {outputPath}，单文件总耗时 {sw.Elapsed.TotalSeconds.ToString("F2", CultureInfo.InvariantCulture)} s");
        Progress?.Invoke(inputPrilavelPath, 100);
    }

    private static long TileCount(int size, int layer)
    {
        // Downsampled size by integer division, then ceiling division by the tile size, at least
        // 1; e.g. 1000 px is 4 tiles at layer 0 and 1 tile at layer 1 (250 px).
        long layerSize = size / (int)Math.Pow(4, layer);
        return Math.Max(1, (layerSize + TileSize - 1) / TileSize);
    }

    /// <summary>读取一层中的一个瓦片（x、y 为第 0 层坐标），边缘复制边缘像素补到整块大小，并做颜色校正。</summary>
    private static Mat ReadTile(DPTSlideBase prilavel, bool useLegacyColorCorrection, int x, int y, int layer)
    {
        // Starts fully white, which is what is returned when the read yields no pixels.
        var tile = new Mat(TileSize, TileSize, MatType.CV_8UC3, Scalar.All(255));
        using Mat region = prilavel.ReadRegion(x, y, TileSize, TileSize, layer, out int realWidth, out int realHeight, 0,
            new ReadRegionTimingResult());
        if (realWidth > 0 && realHeight > 0)
        {
            Mat work = region;
            ApplyColorCorrection(prilavel, useLegacyColorCorrection, ref work);
            // Pads the bottom and right with copies of the edge pixels, e.g. a real width of 100
            // gets 156 columns on the right.
            Cv2.CopyMakeBorder(work, tile, 0, TileSize - realHeight, 0, TileSize - realWidth, BorderTypes.Replicate);
        }

        return tile;
    }

    /// <summary>与 PRILAVEL→CSP 相同：文件带 Prilavel 校正（颜色/Gamma）时由 DPTSlideBase 执行，否则按 real.lut 旧校正。</summary>
    private static void ApplyColorCorrection(DPTSlideBase prilavel, bool useLegacyColorCorrection, ref Mat mat)
    {
        // Corrections stored in the file come first; the legacy correction runs only without them.
        if (prilavel.HasPrilavelColorCorrection || prilavel.HasPrilavelGammaCorrection)
        {
            prilavel.ApplyPrilavelColorCorrection(mat);
        }
        else if (useLegacyColorCorrection)
        {
            ColorCorrection.RgbColorCorrect(ref mat);
        }
    }

    /// <summary>TIFF 附属图为 RGB 顺序；WriteExternImage 写入后释放传入的 Mat。</summary>
    private static Mat ToRgb(Mat bgr)
    {
        var rgb = new Mat();
        Cv2.CvtColor(bgr, rgb, ColorConversionCodes.BGR2RGB);
        // The input is disposed here, so callers must not use it afterwards.
        bgr.Dispose();
        return rgb;
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Errors are only traced, so cleanup in a finally block never replaces the original
            // exception.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[PrilavelToSvs] 删除临时文件失败: {ex.Message}");
        }
    }
}
