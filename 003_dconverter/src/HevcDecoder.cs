/*
 * Decodes one buffer of start-code-delimited HEVC NAL units into a BGR OpenCV Mat through FFmpeg,
 * and also offers cheap first-byte checks that tell HEVC buffers from JPEG ones. Each DecodeHevc
 * call first makes sure the FFmpeg native library folder has been chosen, which happens once per
 * process. It then builds a fresh decoder context, feeds the units, takes the first frame produced
 * and converts it with swscale. Every native object a call creates is freed in its finally block,
 * so only the root-path flag is shared between calls. Failures surface as one wrapped "HEVC decode
 * failed" exception.
 */
using FFmpeg.AutoGen;
using OpenCvSharp;
using System.Runtime.InteropServices;

namespace d_converter;

/// <summary>
/// HEVC 解码器，使用 FFmpeg 解码 HEVC 数据为图像
/// </summary>
public static class HevcDecoder
{
    /// <summary>
    /// Written only under _initLock, but read first without the lock as a fast path. It is set to
    /// true even after a failure, so the folder search never repeats.
    /// </summary>
    private static bool _rootPathSet = false;
    private static readonly object _initLock = new object();

    /// <summary>
    /// 设置 FFmpeg 库路径（线程安全）
    /// </summary>
    private static void SetFFmpegRootPath()
    {
        if (_rootPathSet)
            return;

        lock (_initLock)
        {
            // Second check inside the lock: a thread that waited while another finished setup
            // returns here instead of searching again.
            if (_rootPathSet)
                return;

            try
            {
                // 尝试多个可能的路径
                var possiblePaths = new[]
                {
                    AppDomain.CurrentDomain.BaseDirectory,
                    Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "",
                    Environment.CurrentDirectory,
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libs"),
                    Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "", "libs")
                };

                string? foundPath = null;
                // Candidates are tried in order, and the first existing folder holding a file
                // matching avcodec*.dll wins. Entries may name the same folder twice, which is
                // harmless because the loop breaks on the first match.
                foreach (var path in possiblePaths)
                {
                    if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                    {
                        // 检查是否有 ffmpeg DLL
                        var dllFiles = Directory.GetFiles(path, "avcodec*.dll");
                        if (dllFiles.Length > 0)
                        {
                            foundPath = path;
                            break;
                        }
                    }
                }

                // If no candidate matched, the base directory is used anyway and the flag is still
                // set.
                if (foundPath != null)
                {
                    ffmpeg.RootPath = foundPath;
                    System.Diagnostics.Trace.WriteLine($"[HEVC] FFmpeg RootPath set to: {foundPath}");
                }
                else
                {
                    // 如果没找到，使用默认路径
                    ffmpeg.RootPath = AppDomain.CurrentDomain.BaseDirectory;
                    System.Diagnostics.Trace.WriteLine($"[HEVC] FFmpeg RootPath set to default: {ffmpeg.RootPath}");
                }
                
                _rootPathSet = true;
            }
            catch (Exception ex)
            {
                // A failure during the search, such as a directory access error, still leaves the
                // base directory as root.
                System.Diagnostics.Trace.WriteLine($"[HEVC] Warning: Failed to set FFmpeg RootPath: {ex.Message}");
                // 设置默认路径
                ffmpeg.RootPath = AppDomain.CurrentDomain.BaseDirectory;
                _rootPathSet = true;
            }
        }
    }

    /// <summary>
    /// 解码 HEVC 数据为 OpenCV Mat
    /// </summary>
    public static unsafe Mat DecodeHevc(Span<byte> hevcData)
    {
        // Rejects empty input before any native allocation is made.
        if (hevcData == null || hevcData.Length == 0)
            throw new ArgumentException("HEVC data is null or empty");

        // 确保 FFmpeg RootPath 已设置
        SetFFmpegRootPath();

        // All pointers start null so the finally block frees only what was actually allocated.
        AVCodec* codec = null;
        AVCodecContext* codecContext = null;
        AVPacket* packet = null;
        AVFrame* frame = null;

        try
        {
            // 查找 HEVC 解码器
            codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_HEVC);
            if (codec == null)
                throw new Exception("HEVC decoder not found");

            // 分配编解码器上下文
            codecContext = ffmpeg.avcodec_alloc_context3(codec);
            if (codecContext == null)
                throw new Exception("Failed to allocate codec context");

            // 打开编解码器
            int ret = ffmpeg.avcodec_open2(codecContext, codec, null);
            if (ret < 0)
                throw new Exception($"Failed to open codec: {GetErrorString(ret)}");

            // 创建 packet 和 frame
            packet = ffmpeg.av_packet_alloc();
            frame = ffmpeg.av_frame_alloc();
            
            if (packet == null || frame == null)
                throw new Exception("Failed to allocate packet or frame");

            // 检查是否以 NAL unit 起始码开头
            if (hevcData.Length < 4 || 
                hevcData[0] != 0 || hevcData[1] != 0 || hevcData[2] != 0 || hevcData[3] != 1)
            {
                throw new Exception("HEVC data does not start with NAL unit start code (00 00 00 01)");
            }

            // PRILAVEL 可能包含多个 NAL unit（如 VPS、SPS、PPS 和视频帧）
            Mat? resultMat = null;
            
            // Pinning keeps dataPtr valid while bytes are copied into FFmpeg packets.
            fixed (byte* dataPtr = &hevcData.GetPinnableReference())
            {
                if (hevcData.Length < 4 || 
                    hevcData[0] != 0 || hevcData[1] != 0 || hevcData[2] != 0 || hevcData[3] != 1)
                {
                    throw new Exception("HEVC data does not start with NAL unit start code (00 00 00 01)");
                }

                // 查找所有 NAL unit 起始位置
                var nalStartPositions = new System.Collections.Generic.List<int>();
                // Finds every 4-byte 00 00 00 01 start code; stopping at Length-4 keeps i+3 in
                // range. Three-byte 00 00 01 codes are not detected, so such units stay inside the
                // previous slice.
                for (int i = 0; i < hevcData.Length - 3; i++)
                {
                    if (hevcData[i] == 0 && hevcData[i+1] == 0 && hevcData[i+2] == 0 && hevcData[i+3] == 1)
                    {
                        nalStartPositions.Add(i);
                    }
                }

                // 如果找到多个 NAL unit，需要逐个发送
                if (nalStartPositions.Count > 1)
                {
                    for (int i = 0; i < nalStartPositions.Count; i++)
                    {
                        int start = nalStartPositions[i];
                        // Each slice runs from its own start code up to the next one or to the
                        // end, so the start code travels with the unit. For example, positions [0,
                        // 30, 80] in 200 bytes give sizes 30, 50 and 120.
                        int end = (i < nalStartPositions.Count - 1) ? nalStartPositions[i + 1] : hevcData.Length;
                        int nalSize = end - start;
                        
                        // A failed allocation skips only this unit; the remaining units are still
                        // sent.
                        ret = ffmpeg.av_new_packet(packet, nalSize);
                        if (ret < 0)
                        {
                            System.Diagnostics.Trace.WriteLine($"[HEVC] Warning: Failed to allocate packet for NAL unit {i + 1}");
                            continue;
                        }

                        System.Buffer.MemoryCopy(dataPtr + start, packet->data, nalSize, nalSize);
                        
                        ret = ffmpeg.avcodec_send_packet(codecContext, packet);
                        // Unref right after sending releases the packet's buffer before the next
                        // iteration's av_new_packet reuses it. Send errors other than EAGAIN are
                        // only logged.
                        ffmpeg.av_packet_unref(packet);
                        if (ret < 0 && ret != ffmpeg.AVERROR(ffmpeg.EAGAIN))
                        {
                            System.Diagnostics.Trace.WriteLine($"[HEVC] Warning: Failed to send NAL unit {i + 1}: {GetErrorString(ret)}");
                        }

                        // 尝试接收帧
                        ret = ffmpeg.avcodec_receive_frame(codecContext, frame);
                        if (ret == 0)
                        {
                            // 成功接收到帧，转换为 Mat 并返回
                            resultMat = ConvertFrameToBGR(frame);
                            break;
                        }
                    }
                }
                else
                {
                    // 单个 NAL unit，直接发送
                    ret = ffmpeg.av_new_packet(packet, hevcData.Length);
                    if (ret < 0)
                        throw new Exception($"Failed to allocate packet: {GetErrorString(ret)}");

                    System.Buffer.MemoryCopy(dataPtr, packet->data, hevcData.Length, hevcData.Length);
                    
                    ret = ffmpeg.avcodec_send_packet(codecContext, packet);
                    if (ret < 0)
                    {
                        throw new Exception($"Failed to send packet: {GetErrorString(ret)}");
                    }
                }

                // 如果还没有解码出帧，尝试接收
                if (resultMat == null)
                {
                    // Reached when the loop produced no frame, or after the single-unit send. On
                    // EAGAIN, sending a null packet starts draining so buffered frames are
                    // released; a single further receive is then tried. Any other error leaves
                    // resultMat null.
                    ret = ffmpeg.avcodec_receive_frame(codecContext, frame);
                    if (ret == 0)
                    {
                        resultMat = ConvertFrameToBGR(frame);
                    }
                    else if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                    {
                        // 需要更多数据，发送空 packet 来刷新解码器
                        ret = ffmpeg.avcodec_send_packet(codecContext, null);
                        if (ret >= 0)
                        {
                            ret = ffmpeg.avcodec_receive_frame(codecContext, frame);
                            if (ret == 0)
                            {
                                resultMat = ConvertFrameToBGR(frame);
                            }
                        }
                    }
                }
            } // fixed 块结束

            // A missing or empty Mat becomes a decode failure.
            if (resultMat == null || resultMat.Empty())
            {
                throw new Exception("Failed to decode any frame from HEVC data");
            }

            return resultMat;
        }
        catch (Exception ex)
        {
            // Wraps every error, including those thrown above, with a common prefix while keeping
            // the original as InnerException.
            throw new Exception($"HEVC decode failed: {ex.Message}", ex);
        }
        finally
        {
            // 清理资源
            if (frame != null)
                ffmpeg.av_frame_free(&frame);
            // Freeing functions take the pointer's address so FFmpeg can null it after release.
            if (packet != null)
                ffmpeg.av_packet_free(&packet);
            // codec 是全局共享的，不需要释放
            if (codecContext != null)
                ffmpeg.avcodec_free_context(&codecContext);
        }
    }

    /// <summary>
    /// 将 AVFrame 转换为 OpenCV Mat (BGR格式)
    /// </summary>
    private static unsafe Mat ConvertFrameToBGR(AVFrame* frame)
    {
        // Source format comes from the decoded frame itself. Output size equals input size, so no
        // resizing happens and the bilinear flag has no visible effect.
        int width = frame->width;
        int height = frame->height;

        if (width <= 0 || height <= 0)
            throw new Exception($"Invalid frame dimensions: {width}x{height}");

        // 创建 SwsContext 用于格式转换
        SwsContext* swsCtx = ffmpeg.sws_getContext(
            width, height, (AVPixelFormat)frame->format,
            width, height, AVPixelFormat.AV_PIX_FMT_BGR24,
            ffmpeg.SWS_BILINEAR, null, null, null);

        if (swsCtx == null)
            throw new Exception("Failed to create SwsContext");

        try
        {
            // 创建输出 Mat (BGR格式，每个像素3字节)
            Mat result = new Mat(height, width, MatType.CV_8UC3);

            // 准备输出数据指针
            byte*[] dstData = new byte*[] { (byte*)result.Data };
            int[] dstLinesize = new int[] { (int)result.Step() };

            // 执行格式转换
            ffmpeg.sws_scale(swsCtx, frame->data, frame->linesize, 0, height, dstData, dstLinesize);

            return result;
        }
        finally
        {
            // Runs whether sws_scale succeeds or throws, so the context never leaks.
            ffmpeg.sws_freeContext(swsCtx);
        }
    }

    /// <summary>
    /// 获取 FFmpeg 错误字符串
    /// </summary>
    private static unsafe string? GetErrorString(int error)
    {
        // av_make_error_string writes null-terminated text into the 64-byte stack buffer, which is
        // then read as ANSI.
        byte* errorBuffer = stackalloc byte[64];
        ffmpeg.av_make_error_string(errorBuffer, 64, error);
        return Marshal.PtrToStringAnsi((IntPtr)errorBuffer);
    }

    /// <summary>
    /// 从 byte[] 解码 HEVC（方便调用）
    /// </summary>
    public static Mat DecodeHevc(byte[] hevcData)
    {
        // A null array becomes an empty span through AsSpan, so it ends in the ArgumentException
        // above.
        return DecodeHevc(hevcData.AsSpan());
    }

    /// <summary>
    /// 检查数据是否为 HEVC 格式
    /// </summary>
    public static bool IsHevcData(Span<byte> data)
    {
        // Only the 4-byte start code is checked, so any buffer beginning with 00 00 00 01 counts,
        // whatever codec produced it.
        if (data == null || data.Length < 4)
            return false;

        // 检查 HEVC NAL unit 起始码 (00 00 00 01)
        if (data[0] == 0 && data[1] == 0 && data[2] == 0 && data[3] == 1)
            return true;

        return false;
    }

    /// <summary>
    /// 检查数据是否为 HEVC 格式（byte[] 版本）
    /// </summary>
    public static bool IsHevcData(byte[] data)
    {
        // Null is handled before AsSpan, so this overload returns false instead of failing.
        if (data == null)
            return false;
        return IsHevcData(data.AsSpan());
    }

    /// <summary>
    /// 检查数据是否为 JPEG 格式
    /// </summary>
    public static bool IsJpegData(Span<byte> data)
    {
        // Only the first two bytes are inspected; the rest of the buffer is not validated.
        if (data == null || data.Length < 2)
            return false;

        // JPEG 起始标记: FF D8
        return data[0] == 0xFF && data[1] == 0xD8;
    }

    /// <summary>
    /// 检查数据是否为 JPEG 格式（byte[] 版本）
    /// </summary>
    public static bool IsJpegData(byte[] data)
    {
        // Null is rejected here, mirroring the HEVC byte[] overload.
        if (data == null)
            return false;
        return IsJpegData(data.AsSpan());
    }
}
