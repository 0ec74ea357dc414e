/*
 * Opens a DICOM whole-slide file through a native decoder handle and checks that it has several
 * frames. It then exposes the total size, tile size and microns per pixel, and serves frames as
 * raw bytes or OpenCV images. The constructor opens the handle and calls ReadWSIInfo, which reads
 * frame 0 and the JSON metadata and finishes with ReadMPP; any failure closes the handle and ends
 * as InvalidDataException. The (layer, x, y) to frame maps are built lazily on the first lookup.
 * Native frame reads share one lock, and Close or Dispose releases the handle.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using OpenSlideSharp.BruTile.DICOMSlide.Native;
using OpenCvSharp;

namespace OpenSlideSharp.BruTile.DICOMSlide
{
    /// <summary>
    /// DICOM WSI文件读取器
    /// </summary>
    public class DICOMWSIFile : IDisposable
    {
        /// <summary>
        /// Capacity of every error StringBuilder, also passed to the native calls as the limit for
        /// the error text they write.
        /// </summary>
        private const int ErrorBufferSize = 1024;
        /// <summary>
        /// Capacity of the metadata JSON buffer, passed by ref as bufferSize. A result counts only
        /// when the call returns 0 and the returned size is positive.
        /// </summary>
        private const int MetadataBufferSize = 8192;
        
        /// <summary>
        /// Negative means no file is open. Close and the constructor's catch blocks test for a
        /// value of 0 or more before calling CloseDicomFile and then reset it to -1.
        /// </summary>
        private long _handle = -1; // 使用long类型匹配C接口
        /// <summary>
        /// Serialises the two-call ReadDicomFrame sequence in ReadTileData, so concurrent callers
        /// cannot interleave a size query and a read on the shared handle.
        /// </summary>
        private readonly object _nativeReadLock = new object();

        /// <summary>
        /// 文件路径
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// WSI宽度（总宽度）
        /// </summary>
        public uint Width { get; private set; }

        /// <summary>
        /// WSI高度（总高度）
        /// </summary>
        public uint Height { get; private set; }

        /// <summary>
        /// 像素间距（µm/pixel）
        /// </summary>
        public float Mpp { get; private set; }

        /// <summary>
        /// 瓦片宽度
        /// </summary>
        public int TileWidth { get; private set; }

        /// <summary>
        /// 瓦片高度
        /// </summary>
        public int TileHeight { get; private set; }

        /// <summary>
        /// 层级数
        /// </summary>
        public int LayerCount { get; private set; }

        /// <summary>
        /// 总帧数
        /// </summary>
        public int NumberOfFrames { get; private set; }

        /// <summary>
        /// Guards the lazy build in EnsureIndexInitialized. It is separate from the native read
        /// lock, so building the index and reading frames do not block each other through the same
        /// object.
        /// </summary>
        private readonly object _indexLock = new object();
        /// <summary>
        /// 瓦片索引映射：(layer, x, y) -> frameIndex
        /// </summary>
        private Dictionary<(int layer, int x, int y), int> TileIndexMap;

        /// <summary>
        /// 帧索引到瓦片位置的映射：frameIndex -> (layer, x, y, width, height)
        /// </summary>
        private Dictionary<int, (int layer, int x, int y, int width, int height)> FrameToTileMap;

        /// <summary>
        /// Becomes true only after ParseTileIndex has filled both maps.
        /// </summary>
        private bool _indexInitialized = false;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="filePath">DICOM文件路径</param>
        public DICOMWSIFile(string filePath)
        {
            // Null and empty paths are rejected before any file or native call, so _handle is
            // still -1 if this throws.
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException("文件路径不能为空", nameof(filePath));
            }

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException($"文件不存在: {filePath}");
            }

            FileName = filePath;

            try
            {
                // 打开 DICOM 文件
                var errorBuffer = new StringBuilder(ErrorBufferSize);
                // A negative return means the open failed, and the decoder's reason is written
                // into errorBuffer for the message below.
                _handle = DicomDecoderInterop.OpenDicomFile(filePath, errorBuffer, ErrorBufferSize);
                if (_handle < 0)
                {
                    var errorMessage = errorBuffer.ToString();
                    throw new InvalidDataException(
                        $"无法打开 DICOM 文件。\n" +
                        $"文件路径: {filePath}\n" +
                        $"错误详情: {errorMessage}\n" +
                        $"提示: 请确认文件是否为有效的 DICOM WSI 格式文件，且 DICOME.dll 及其依赖库已正确配置。");
                }

                // 读取元数据
                ReadWSIInfo();
            }
            catch (InvalidDataException)
            {
                // 如果已经打开，确保关闭
                if (_handle >= 0)
                {
                    // ReadWSIInfo throws InvalidDataException after the handle is open, so this
                    // path closes the handle before rethrowing the exception unchanged.
                    DicomDecoderInterop.CloseDicomFile(_handle);
                    _handle = -1;
                }
                throw; // 重新抛出原始异常
            }
            catch (Exception ex)
            {
                // 如果已经打开，确保关闭
                if (_handle >= 0)
                {
                    // Any other exception type gets the same cleanup, then is wrapped as
                    // InvalidDataException with the original kept as the inner exception.
                    DicomDecoderInterop.CloseDicomFile(_handle);
                    _handle = -1;
                }
                throw new InvalidDataException(
                    $"无法打开 DICOM WSI 文件。\n" +
                    $"文件路径: {filePath}\n" +
                    $"错误详情: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 读取WSI信息
        /// </summary>
        private void ReadWSIInfo()
        {
            // 获取帧数
            NumberOfFrames = DicomDecoderInterop.GetDicomNumberOfFrames(_handle);
            // A frame count of zero or less aborts construction, and the constructor's catch then
            // closes the handle.
            if (NumberOfFrames <= 0)
            {
                throw new InvalidDataException(
                    $"无法获取帧数或文件为空。文件路径: {FileName}");
            }

            // 尝试读取第一帧的信息来获取瓦片尺寸
            // DICOM WSI和普通DCM文件的tile大小信息在每个frame中
            TileWidth = 1024;  // 默认初始值
            // 1024 is kept only when frame 0 reports a non-positive width or height; otherwise
            // frame 0's size replaces it.
            TileHeight = 1024;
            
            var errorBuffer = new StringBuilder(ErrorBufferSize);
            // A non-zero return is a failure. The error text is searched case-insensitively for
            // "single frame" to tell a single-image file apart from other read errors.
            if (DicomDecoderInterop.ReadDicomTileInfo(_handle, 0, out int currRows, out int currCols,
                out int currLevel, out int currTileX, out int currTileY,
                out double currPositionX, out double currPositionY,
                out int currWidth, out int currHeight, errorBuffer, ErrorBufferSize) != 0)
            {
                var errorMessage = errorBuffer.ToString();
                // 检查是否是单帧文件
                if (errorMessage.Contains("single frame file", StringComparison.OrdinalIgnoreCase) ||
                    errorMessage.Contains("single frame", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        $"该 DICOM 文件是单帧图像文件，不是 WSI（全场图）格式。\n" +
                        $"WSI 格式需要包含多个帧（tiles）数据。\n" +
                        $"文件路径: {FileName}\n" +
                        $"错误详情: {errorMessage}");
                }
                else
                {
                    throw new InvalidDataException(
                        $"无法读取第一帧的 tile 信息。\n" +
                        $"文件路径: {FileName}\n" +
                        $"错误详情: {errorMessage}");
                }
            }
            
            // 使用第一帧的尺寸作为瓦片尺寸（如果可用）
            if (currWidth > 0 && currHeight > 0)
            {
                TileWidth = currWidth;
                TileHeight = currHeight;
            }

            // 从元数据中读取WSI尺寸和层级信息
            try
            {
                var metadataBuffer = new StringBuilder(MetadataBufferSize);
                int bufferSize = MetadataBufferSize;
                var metadataErrorBuffer = new StringBuilder(ErrorBufferSize);
                // Width and Height have no fallback: if this call fails or reports a size of 0,
                // construction fails with the decoder's error text.
                if (DicomDecoderInterop.ReadDicomMetadata(_handle, metadataBuffer, ref bufferSize, metadataErrorBuffer, ErrorBufferSize) == 0 && bufferSize > 0)
                {
                    try
                    {
                        var metadataJson = metadataBuffer.ToString();
                        using var jsonDoc = JsonDocument.Parse(metadataJson);
                        var root = jsonDoc.RootElement;
                        
                        // 优先使用 totalPixelMatrixRows 和 totalPixelMatrixColumns（总尺寸）
                        // 这些是整个 WSI 图像的总尺寸，而不是单个 tile 的尺寸
                        if (root.TryGetProperty("totalPixelMatrixRows", out var rowsElem) && 
                            root.TryGetProperty("totalPixelMatrixColumns", out var colsElem))
                        {
                            // GetInt32 throws when a value is not an integral JSON number. The
                            // catch just below turns that into the "cannot parse" error.
                            int totalRows = rowsElem.GetInt32();
                            int totalCols = colsElem.GetInt32();
                            if (totalRows > 0 && totalCols > 0)
                            {
                                // DICOM rows are height and columns are width. For example, rows
                                // 40000 and columns 60000 give Width 60000 and Height 40000.
                                Width = (uint)totalCols;
                                Height = (uint)totalRows;
                                System.Diagnostics.Trace.WriteLine($"[DICOMSlide] 从 JSON 读取尺寸: Width={Width}, Height={Height} (totalPixelMatrixColumns={totalCols}, totalPixelMatrixRows={totalRows})");
                            }
                            else
                            {
                                throw new InvalidDataException(
                                    $"DICOM 文件中的尺寸信息无效（totalPixelMatrixRows={totalRows}, totalPixelMatrixColumns={totalCols}）。\n" +
                                    $"文件路径: {FileName}");
                            }
                        }
                        else
                        {
                            throw new InvalidDataException(
                                $"DICOM 文件缺少必需的尺寸信息（totalPixelMatrixRows 和 totalPixelMatrixColumns）。\n" +
                                $"文件路径: {FileName}\n" +
                                $"请确保文件符合 DICOM WSI 标准。");
                        }
                    }
                    catch (Exception ex)
                    {
                        // This also catches the InvalidDataException thrown above for missing or
                        // non-positive sizes. Those messages therefore reach the caller nested in
                        // the "cannot parse" message's details.
                        throw new InvalidDataException(
                            $"无法解析 DICOM JSON 元数据。\n" +
                            $"文件路径: {FileName}\n" +
                            $"错误详情: {ex.Message}");
                    }
                }
                else
                {
                    throw new InvalidDataException(
                        $"无法读取 DICOM 元数据。\n" +
                        $"文件路径: {FileName}\n" +
                        $"错误详情: {metadataErrorBuffer.ToString()}");
                }
            }
            catch (InvalidDataException)
            {
                // Already formatted errors pass through untouched. Only unexpected exception types
                // are wrapped below.
                throw; // 重新抛出已包含详细信息的异常
            }
            catch (Exception ex)
            {
                throw new InvalidDataException(
                    $"无法读取 DICOM 元数据。\n" +
                    $"文件路径: {FileName}\n" +
                    $"错误详情: {ex.Message}");
            }

            // 层级数
            LayerCount = 1; // 当前文件只代表一个层级

            // 读取MPP（像素间距）
            ReadMPP();
        }

        /// <summary>
        /// 读取MPP（像素间距）
        /// </summary>
        private void ReadMPP()
        {
            // 从元数据中读取PixelSpacing
            try
            {
                // Metadata is fetched again rather than reused. ReadMPP runs after Width and
                // Height are set, which the volume-based fallback needs for its division.
                var metadataBuffer = new StringBuilder(MetadataBufferSize);
                int bufferSize = MetadataBufferSize;
                var errorBuffer = new StringBuilder(ErrorBufferSize);
                if (DicomDecoderInterop.ReadDicomMetadata(_handle, metadataBuffer, ref bufferSize, errorBuffer, ErrorBufferSize) == 0 && bufferSize > 0)
                {
                    try
                    {
                        var metadataJson = metadataBuffer.ToString();
                        using var jsonDoc = JsonDocument.Parse(metadataJson);
                        var root = jsonDoc.RootElement;
                        
                        // 优先使用 PixelSpacing 数组（格式: [行间距, 列间距]，单位: mm）
                        if (root.TryGetProperty("PixelSpacing", out var pixelSpacingElem) && 
                            pixelSpacingElem.ValueKind == JsonValueKind.Array &&
                            pixelSpacingElem.GetArrayLength() > 0)
                        {
                            // Only the first element is used, read as millimetres. For example,
                            // 0.00025 mm times 1000 gives Mpp 0.25 µm/pixel; this branch returns
                            // even if the value is not positive.
                            double pixelSpacing = pixelSpacingElem[0].GetDouble();
                            Mpp = (float)(pixelSpacing * 1000); // 转换为 µm/pixel
                            return;
                        }
                        
                        // 尝试从 pixelSpacingX/Y 获取（单位可能是 mm）
                        if (root.TryGetProperty("pixelSpacingX", out var spacingXElem) && 
                            root.TryGetProperty("pixelSpacingY", out var spacingYElem))
                        {
                            // Both axes are averaged and scaled: X 0.0005 and Y 0.0003 mm give
                            // (0.0008 / 2) * 1000 = 0.4 µm/pixel. If either value is not positive,
                            // the volume source is tried next.
                            double spacingX = spacingXElem.GetDouble();
                            double spacingY = spacingYElem.GetDouble();
                            if (spacingX > 0 && spacingY > 0)
                            {
                                // 使用平均值作为 MPP，转换为 µm/pixel
                                Mpp = (float)((spacingX + spacingY) / 2.0 * 1000);
                                return;
                            }
                        }
                        
                        // 尝试从 imagedVolumeWidth/Height 计算（如果存在）
                        if (root.TryGetProperty("ImagedVolumeWidth", out var volumeWidthElem) ||
                            root.TryGetProperty("imagedVolumeWidth", out volumeWidthElem))
                        {
                            // Either capitalisation of each property name is accepted,
                            // independently for width and height.
                            if (root.TryGetProperty("ImagedVolumeHeight", out var volumeHeightElem) ||
                                root.TryGetProperty("imagedVolumeHeight", out volumeHeightElem))
                            {
                                double volumeWidth = volumeWidthElem.GetDouble();
                                double volumeHeight = volumeHeightElem.GetDouble();
                                // Each axis is physical size divided by pixel count, times 1000 to
                                // turn mm into µm, and the two axes are then averaged. For
                                // example, 15 mm over 60000 pixels gives 0.25 µm/pixel.
                                if (volumeWidth > 0 && volumeHeight > 0 && Width > 0 && Height > 0)
                                {
                                    // 从图像体积和像素数计算 MPP，转换为 µm/pixel
                                    float mppX = (float)(volumeWidth / Width * 1000);
                                    float mppY = (float)(volumeHeight / Height * 1000);
                                    Mpp = (mppX + mppY) / 2.0f;
                                    return;
                                }
                            }
                        }
                    }
                    catch
                    {
                        // 解析 JSON 失败，使用默认值
                    }
                }
            }
            catch
            {
                // 读取元数据失败，使用默认值
            }
            
            // 如果无法从元数据读取，使用默认值
            if (Mpp <= 0)
            {
                // Reached only when no branch above returned. Mpp is then still its initial 0, so
                // the 0.5 fallback always applies here.
                Mpp = 0.5f; // 默认值 0.5 µm/pixel
            }
        }

        /// <summary>
        /// 从文件名推断层级（L0, L1, L2）
        /// </summary>
        private int GetLevelFromFileName()
        {
            // Upper-casing makes matching case-insensitive: slide_l1.dcm contains "_L1." and gives
            // 1. Only levels 0 to 2 are recognised, and any other name gives -1.
            string fileName = Path.GetFileName(FileName).ToUpperInvariant();
            if (fileName.Contains("_L0.") || fileName.StartsWith("L0."))
            {
                return 0;
            }
            if (fileName.Contains("_L1.") || fileName.StartsWith("L1."))
            {
                return 1;
            }
            if (fileName.Contains("_L2.") || fileName.StartsWith("L2."))
            {
                return 2;
            }
            return -1; // 无法确定
        }

        /// <summary>
        /// 解析瓦片索引，建立(layer, x, y) -> frameIndex的映射
        /// </summary>
        private void ParseTileIndex()
        {
            // Both maps are created fresh. This runs once, under _indexLock, from
            // EnsureIndexInitialized.
            TileIndexMap = new Dictionary<(int, int, int), int>();
            FrameToTileMap = new Dictionary<int, (int, int, int, int, int)>();

            // 从文件名推断层级
            int level = GetLevelFromFileName();
            if (level >= 0)
            {
                System.Diagnostics.Trace.WriteLine($"[DICOMSlide] 从文件名推断层级: {level} (文件: {Path.GetFileName(FileName)})");
            }

            // 从实际文件读取每帧的信息（不使用默认值）
            // 使用统一接口 DicomDecoderInterop
            var errorBuffer = new StringBuilder(ErrorBufferSize);
            
            // 遍历所有帧，从文件读取信息
            for (int frameIndex = 0; frameIndex < NumberOfFrames; frameIndex++)
            {
                // These presets are overwritten by the out parameters. A frame whose read returns
                // non-zero is left out of both maps, so later lookups for it throw or return -1.
                int currRows = -1;
                int currCols = -1;
                int currLevel = -1;
                int currTileX = -1;
                int currTileY = -1;
                double currPositionX = 0;
                double currPositionY = 0;
                int currWidth = -1;
                int currHeight = -1;
                
                // 从文件读取当前帧的 tile 信息
                int ret = DicomDecoderInterop.ReadDicomTileInfo(_handle, frameIndex, out currRows, out currCols,
                    out currLevel, out currTileX, out currTileY,
                    out currPositionX, out currPositionY,
                    out currWidth, out currHeight, errorBuffer, ErrorBufferSize);
                
                if (ret == 0)
                {
                    // 确定层级：优先从文件名推断，否则从 DICOM 读取
                    int tileLevel = level >= 0 ? level : currLevel;
                    
                    // 计算 (x, y) 坐标
                    // 如果 currTileX/currTileY 有效，使用它们；否则使用 currCols/currRows * TileWidth
                    int tileX = (currTileX >= 0) ? currTileX : (currCols * TileWidth);
                    // A negative offset falls back to grid index times tile size, in pixels. For
                    // example, row 3 with TileHeight 512 gives y 1536, and tileX is derived the
                    // same way from columns, so keys stay pixel offsets either way.
                    int tileY = (currTileY >= 0) ? currTileY : (currRows * TileHeight);
                    
                    var tileKey = (tileLevel, tileX, tileY);
                    
                    // 如果已经存在相同的键，保留第一个（避免重复覆盖）
                    if (!TileIndexMap.ContainsKey(tileKey))
                    {
                        // For a repeated key the lower frame index stays in TileIndexMap.
                        // FrameToTileMap still records every frame read, and that is what the
                        // duplicate report below groups.
                        TileIndexMap[tileKey] = frameIndex;
                    }
                    
                    // 保存帧信息（位置与尺寸）
                    FrameToTileMap[frameIndex] = (tileLevel, tileX, tileY, currWidth, currHeight);
                }
            }
            
            System.Diagnostics.Trace.WriteLine($"[DICOMSlide] 从文件读取帧信息: {FileName}");

            // 输出第一帧的详细信息用于调试
            var errorBufferDebug = new StringBuilder(ErrorBufferSize);
            // Frame 0 is read again only for tracing, and its key is recomputed the same way as in
            // the loop above.
            if (NumberOfFrames > 0 && DicomDecoderInterop.ReadDicomTileInfo(_handle, 0, out int debugRows, out int debugCols,
                out int debugLevel, out int debugTileX, out int debugTileY,
                out double debugPosX, out double debugPosY,
                out int debugWidth, out int debugHeight, errorBufferDebug, ErrorBufferSize) == 0)
            {
                int debugTileLevel = level >= 0 ? level : debugLevel;
                int debugTileX2 = (debugTileX >= 0) ? debugTileX : (debugCols * TileWidth);
                int debugTileY2 = (debugTileY >= 0) ? debugTileY : (debugRows * TileHeight);
                System.Diagnostics.Trace.WriteLine($"[DICOMSlide] 帧 0: row={debugRows}, col={debugCols}, level={debugLevel}->{debugTileLevel}, offsetX={debugTileX}, offsetY={debugTileY}, positionX={debugPosX}mm, positionY={debugPosY}mm, width={debugWidth}, height={debugHeight}, tileX={debugTileX2}, tileY={debugTileY2}");
            }

            System.Diagnostics.Trace.WriteLine($"[DICOMSlide] 该层总帧数: {NumberOfFrames}");
            
            // 检查是否有重复的坐标映射
            var duplicateKeys = FrameToTileMap.GroupBy(kvp => (kvp.Value.layer, kvp.Value.x, kvp.Value.y))
                                             .Where(g => g.Count() > 1)
                                             .ToList();
            // Each group with more than one frame is a position where TileIndexMap kept only the
            // lowest frame index. At most five such groups are written to the trace.
            if (duplicateKeys.Any())
            {
                System.Diagnostics.Trace.WriteLine($"[DICOMSlide] 警告: 发现 {duplicateKeys.Count} 个位置有多个帧映射");
                foreach (var grp in duplicateKeys.Take(5))
                {
                    System.Diagnostics.Trace.WriteLine($"[DICOMSlide] 位置 {grp.Key} 有 {grp.Count()} 个帧: {string.Join(", ", grp.Select(g => g.Key))}");
                }
            }
        }

        /// <summary>
        /// 确保索引已初始化（线程安全的懒加载）
        /// </summary>
        private void EnsureIndexInitialized()
        {
            // The outer test skips the lock once the index is built. The inner test stops two
            // waiting threads from both running ParseTileIndex.
            if (!_indexInitialized)
            {
                lock (_indexLock)
                {
                    if (!_indexInitialized)
                    {
                        ParseTileIndex();
                        // If ParseTileIndex throws, this flag stays false and the next lookup
                        // tries the build again.
                        _indexInitialized = true;
                    }
                }
            }
        }

        /// <summary>
        /// 读取瓦片图像数据
        /// </summary>
        /// <param name="layer">图层</param>
        /// <param name="x">X坐标</param>
        /// <param name="y">Y坐标</param>
        /// <returns>瓦片数据</returns>
        public byte[] ReadTileData(int layer, int x, int y)
        {
            EnsureIndexInitialized();

            // Callers must pass the same keys ParseTileIndex built: the level plus pixel offsets.
            // A grid position such as (0, 1, 1) will not match unless the file stores offsets that
            // small.
            if (!TileIndexMap.TryGetValue((layer, x, y), out int frameIndex))
            {
                System.Diagnostics.Trace.WriteLine($"[DICOMSlide] Tile not found: layer={layer}, x={x}, y={y}");
                throw new ArgumentException($"Tile not found (layer={layer}, x={x}, y={y})");
            }

            int bufferSize = 0;
            int width, height, pixelDataLength;
            var errorBuffer = new StringBuilder(ErrorBufferSize);

            lock (_nativeReadLock)
            {
                // The first call passes a null buffer and size 0 so the decoder reports the needed
                // byte count in bufferSize. Its return code is ignored; only the size is checked.
                DicomDecoderInterop.ReadDicomFrame(_handle, frameIndex, IntPtr.Zero, ref bufferSize,
                    out width, out height, out pixelDataLength, errorBuffer, ErrorBufferSize);

                if (bufferSize <= 0)
                {
                    throw new InvalidDataException($"Unable to get image data size: {errorBuffer}");
                }

                // 分配并读取数据
                IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
                try
                {
                    // The second call may report fewer bytes than were allocated. Only actualSize
                    // bytes are copied into the result array.
                    int actualSize = bufferSize;
                    if (DicomDecoderInterop.ReadDicomFrame(_handle, frameIndex, buffer, ref actualSize,
                        out width, out height, out pixelDataLength, errorBuffer, ErrorBufferSize) != 0)
                    {
                        throw new InvalidDataException($"Failed to read image data: {errorBuffer}");
                    }

                    // 复制数据到托管数组
                    byte[] result = new byte[actualSize];
                    Marshal.Copy(buffer, result, 0, actualSize);
                    return result;
                }
                finally
                {
                    // Runs on success and on failure, so the unmanaged block never outlives the
                    // call. The caller receives only the managed copy.
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }

        /// <summary>
        /// 读取瓦片图像
        /// </summary>
        /// <param name="layer">图层</param>
        /// <param name="x">X坐标</param>
        /// <param name="y">Y坐标</param>
        /// <returns>解码后的图像</returns>
        public OpenCvSharp.Mat ReadTileImage(int layer, int x, int y)
        {
            byte[] imageData = ReadTileData(layer, x, y);
            
            if (imageData == null || imageData.Length == 0)
            {
                throw new InvalidDataException($"瓦片数据为空 (layer={layer}, x={x}, y={y})");
            }

            // 检查是否为 JPEG 格式（JPEG 通常以 0xFF 0xD8 开头）
            // 如果是 JPEG 格式，直接使用 imdecode 解码
            if (imageData.Length >= 2 && imageData[0] == 0xFF && imageData[1] == 0xD8)
            {
                // JPEG 格式，使用 imdecode 解码
                var decodedImage = OpenCvSharp.Cv2.ImDecode(imageData, OpenCvSharp.ImreadModes.Color);
                if (decodedImage == null || decodedImage.Empty())
                {
                    throw new InvalidDataException($"无法解码瓦片图像 (layer={layer}, x={x}, y={y})");
                }
                return decodedImage;
            }

            // 如果不是 JPEG，尝试使用原始数据（可能是原始 RGB 数据）
            // 需要先获取图像元数据来确定尺寸
            int tileIndex;
            // The lookup is repeated to get the frame's recorded width and height. ReadTileData
            // has already built the index, so the maps exist here.
            if (!TileIndexMap.TryGetValue((layer, x, y), out tileIndex) ||
                !FrameToTileMap.TryGetValue(tileIndex, out var tileInfo))
            {
                throw new InvalidDataException($"无法获取瓦片信息 (layer={layer}, x={x}, y={y})");
            }

            // 尝试从原始数据创建 Mat（假设是 24 位三通道格式）
            long expectedSize = (long)tileInfo.width * tileInfo.height * 3;
            // Raw data is accepted only when it is exactly width * height * 3 bytes; for example,
            // a 256 x 256 tile needs 196608. Any other length throws, including data with one
            // channel or 16 bits per sample.
            if (imageData.Length == expectedSize)
            {
                // 原始三通道数据，直接复制到 Mat
                var mat = new OpenCvSharp.Mat(tileInfo.height, tileInfo.width, OpenCvSharp.MatType.CV_8UC3);
                // Bytes go into the Mat's own buffer as they are, with no channel reordering.
                // OpenCV treats CV_8UC3 as BGR.
                Marshal.Copy(imageData, 0, mat.Data, imageData.Length);
                return mat;
            }
            else
            {
                throw new InvalidDataException($"瓦片数据格式不支持 (layer={layer}, x={x}, y={y}, size={imageData.Length})");
            }
        }

        /// <summary>
        /// 读取瓦片位置信息
        /// </summary>
        /// <param name="frameIndex">帧索引</param>
        /// <returns>瓦片位置信息 (layer, x, y, width, height)</returns>
        public (int layer, int x, int y, int width, int height) GetTilePosition(int frameIndex)
        {
            EnsureIndexInitialized();
            // Only frames whose tile info read succeeded during indexing are present.
            if (FrameToTileMap.TryGetValue(frameIndex, out var pos))
            {
                return pos;
            }
            throw new ArgumentException($"找不到帧 {frameIndex} 对应的瓦片位置");
        }

        /// <summary>
        /// 通过坐标（layer, x, y）获取帧索引
        /// </summary>
        /// <param name="layer">层级</param>
        /// <param name="x">X坐标</param>
        /// <param name="y">Y坐标</param>
        /// <returns>帧索引，如果未找到返回-1</returns>
        public int GetFrameIndex(int layer, int x, int y)
        {
            EnsureIndexInitialized();
            if (TileIndexMap.TryGetValue((layer, x, y), out int frameIndex))
            {
                return frameIndex;
            }
            // -1 signals absence here, while ReadTileData and GetTilePosition throw instead.
            return -1;
        }

        /// <summary>
        /// 读取元数据（JSON格式）
        /// </summary>
        public string ReadMetadata()
        {
            var metadataBuffer = new StringBuilder(MetadataBufferSize);
            int bufferSize = MetadataBufferSize;
            var errorBuffer = new StringBuilder(ErrorBufferSize);
            
            // Unlike ReadWSIInfo, a successful call that reports size 0 is not rejected. The
            // buffer text is returned as it is.
            if (DicomDecoderInterop.ReadDicomMetadata(_handle, metadataBuffer, ref bufferSize, errorBuffer, ErrorBufferSize) != 0)
            {
                throw new InvalidDataException($"读取元数据失败: {errorBuffer}");
            }
            
            return metadataBuffer.ToString();
        }

        /// <summary>
        /// 关闭文件
        /// </summary>
        public void Close()
        {
            // Resetting to -1 means a second Close, or Dispose after Close, skips the native call.
            if (_handle >= 0)
            {
                DicomDecoderInterop.CloseDicomFile(_handle);
                _handle = -1;
            }
        }

        #region IDisposable

        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Close runs only on the disposing path. When disposing is false, the method
                    // only sets the flag.
                    Close();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // 不要更改此代码。请将清理代码放入“Dispose(bool disposing)”方法中
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
