/*
 * Writes an Aperio SVS-style TIFF into a temporary file named after the current Unix time in
 * milliseconds. The constructor opens the file through CustomTiffStream over a FileStream. For
 * each image, the caller sets the current directory's tags with one of the Update*Tags methods. It
 * then fills the pyramid levels with pre-encoded JPEG tiles via WriteImage, or fills strip images
 * (thumbnail, label, macro) row by row via WriteExternImage, which also writes the directory. Tile
 * encoding happens outside a lock, so only the raw write into the shared Tiff is serialized.
 */
using System.Formats.Asn1;
using System.Threading;
using System.Windows;
using System.Runtime.InteropServices;
using OpenCvSharp;
using System;
using System.IO;
using System.Linq.Expressions;
using Point = System.Windows.Point;
using BitMiracle.LibTiff.Classic;

namespace d_converter
{
    public class TiffWriter
    {
        private string fileName = "";
        /// <summary>
        /// Used for TILEWIDTH/TILELENGTH and to turn tile indices into pixel coordinates in
        /// WriteImage, so tiles passed in must be exactly this size.
        /// </summary>
        private int tileSize = 1024;
        private WSISaveFormat saveFormat = WSISaveFormat.TIFF;
        private Tiff tiffDocument;
        private int imageWidth;
        private int imageHeight;
        private int objLenMagni = 20;
        private double mpp;
        private string wsiType;
        /// <summary>
        /// Guards WriteRawTile on the single shared Tiff, whose internal write state is not meant
        /// for simultaneous callers.
        /// </summary>
        private readonly object lockObject = new object();
        private const int semaphoreNum = 100;
        private SemaphoreSlim semaphore = new SemaphoreSlim(semaphoreNum);
        private FileStream tiffFs;
        private long fileSize;

        public string FileName
        {
            get
            {
                return fileName;
            }
            set
            {
                fileName = value;
            }
        }

        public int TileSize { get => tileSize; set => tileSize = value; }
        public Tiff TiffDocument { get => tiffDocument; set => tiffDocument = value; }
        public WSISaveFormat SaveFormat => saveFormat;
        public int ImageWidth { get => imageWidth; set => imageWidth = value; }
        public int ImageHeight { get => imageHeight; set => imageHeight = value; }
        public double Mpp { get => mpp; set => mpp = value; }
        public int ObjLenMagni { get => objLenMagni; set => objLenMagni = value; }
        public FileStream TiffFs => tiffFs;
        public long FileSize { get => fileSize; set => fileSize = value; }
        public int TileImageNum { get; set; }
        public string WsiType { get => wsiType; set => wsiType = value; }

        /// <summary>
        /// fileDir "" falls back to LocalApplicationData\dScannerTmpSlides. The dimensions, mpp,
        /// magnification and type given here are only stored; they feed the tags and descriptions
        /// written later.
        /// </summary>
        public TiffWriter(int width, int height, double mpp, WSISaveFormat saveFormat, int objLenMagni, string wsiType, string fileDir)
        {
            // SetErrorHandler is static, so this handler applies to every Tiff in the process, not
            // just this writer.
            Tiff.SetErrorHandler(new MyErrorHandler());

            // if not provide ,create nice path dir for tmp file.
            if (fileDir == "")
            {
                fileDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dScannerTmpSlides");
            }
            if (!Directory.Exists(fileDir))
            {
                Directory.CreateDirectory(fileDir);
                Console.WriteLine($"文件夹已创建。");
            }
            else
            {
                Console.WriteLine($"文件夹已存在。");
            }

            long ms = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeMilliseconds();
            fileName = Path.Combine(fileDir, ms.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".tmp");

            tiffFs = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite);
            //LibTiff.Net strongly relies on stream properties CanSeek and CanRead
            //in many cases, especially when trying ro read or seek in to the file
            //need buffer stream to solve this problem
            tiffDocument = Tiff.ClientOpen("final", "w8", null, new CustomTiffStream(tiffFs));

            // The FileStream is disposed before throwing so its handle is released; the created
            // .tmp file stays on disk.
            if (tiffDocument == null)
            {
                tiffFs.Dispose();
                throw new Exception("创建tiffDocument失败，tiff文件位置:" + fileName);
            }
            imageWidth = width;
            imageHeight = height;
            this.objLenMagni = objLenMagni;
            this.saveFormat = saveFormat;
            this.mpp = mpp;
            this.wsiType = wsiType;
        }

        /// <summary>
        /// x and y are tile column and row, not pixels. UpdateSvsTags must have run for the current
        /// directory so ComputeTile knows the width and tile size. Example: width 5000, tileSize
        /// 1024 gives 5 tiles per row, and x=2, y=1 maps to pixel (2048,1024) and tile number
        /// 1*5+2=7. Returns WriteRawTile's result, the byte count, or -1 on failure.
        /// </summary>
        public long WriteImage(Mat tile, int x, int y)
        {
            if (tile == null || tile.Empty())
                throw new ArgumentNullException(nameof(tile), "Tile cannot be null or empty.");
            if (tiffDocument == null)
                throw new InvalidOperationException("Tiff document is not initialized.");

            ImageEncodingParam[] p = new ImageEncodingParam[1];
            // Each tile becomes a complete JPEG stream here and is written raw, so LibTiff does no
            // compression of its own on these tiles.
            p[0] = new ImageEncodingParam(ImwriteFlags.JpegQuality, 85);
            byte[] bTile = tile.ImEncode(".jpg", p);
            int tileNum = tiffDocument.ComputeTile(x * TileSize, y * TileSize, 0, 0);
            int rt;
            lock (lockObject)
            {
                rt = tiffDocument.WriteRawTile(tileNum, bTile, bTile.Length);
            }
            return rt;
        }

        /// <summary>
        /// Configures the current directory as pyramid level layerId, each level a quarter the size
        /// of the previous one per side. Example: 100000x80000 at layerId 2 divides by 16 to give
        /// 6250x5000 (integer division drops remainders). Empty date/time default to the local
        /// clock.
        /// </summary>
        public void UpdateSvsTags(int layerId, string date = "", string time = "")
        {

            DateTime now = DateTime.Now;
            if (date == "")
            {
                date = now.ToString("MM/dd/yy", System.Globalization.CultureInfo.InvariantCulture);
            }
            if (time == "")
            {
                time = now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }

            // 更新描述信息
            // 高分辨率原始TIFF(SVS)图像
            int w = imageWidth / (int)Math.Pow(4, layerId);
            int h = imageHeight / (int)Math.Pow(4, layerId);

            int jpegQuality = 65;
            string description = "";

            tiffDocument.SetField(TiffTag.SUBFILETYPE, new object[] { 0 });
            tiffDocument.SetField(TiffTag.SAMPLEFORMAT, new object[] { SampleFormat.UINT });
            tiffDocument.SetField(TiffTag.IMAGEWIDTH, new object[] { w });
            tiffDocument.SetField(TiffTag.IMAGELENGTH, new object[] { h });

            tiffDocument.SetField(TiffTag.TILEWIDTH, new object[] { tileSize });
            tiffDocument.SetField(TiffTag.TILELENGTH, new object[] { tileSize });

            tiffDocument.SetField(TiffTag.SAMPLESPERPIXEL, new object[] { 3 });
            tiffDocument.SetField(TiffTag.BITSPERSAMPLE, new object[] { 8 });
            tiffDocument.SetField(TiffTag.PLANARCONFIG, new object[] { PlanarConfig.CONTIG });

            tiffDocument.SetField(TiffTag.ORIENTATION, new object[] { Orientation.TOPLEFT });
            tiffDocument.SetField(TiffTag.PHOTOMETRIC, new object[] { Photometric.YCBCR });
            tiffDocument.SetField(TiffTag.RESOLUTIONUNIT, new object[] { ResUnit.CENTIMETER });

            // Centimetre units with 10000/mpp pixels per cm, since 1 cm is 10000 µm; mpp 0.25
            // gives 40000 px/cm.
            tiffDocument.SetField(TiffTag.YRESOLUTION, new object[] { (10000 / mpp) });
            tiffDocument.SetField(TiffTag.XRESOLUTION, new object[] { (10000 / mpp) });


            tiffDocument.SetField(TiffTag.COMPRESSION, new object[] { Compression.JPEG });
            // RAW keeps LibTiff from converting colour itself, matching tiles that arrive already
            // JPEG-encoded from WriteImage.
            tiffDocument.SetField(TiffTag.JPEGCOLORMODE, new object[] { JpegColorMode.RAW });
            // Only the base level carries the full key=value metadata. Lower levels record just
            // the base size, tile size and their own reduced size after "->".
            if (layerId == 0)
            {
                description = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Aperio Image Library v10.0.51\r\n{0}x{1} [0,100 {0}x{1}] ({2}x{2}) JPEG/YCbCr Q={3}|AppMag = {4}|Filename = {5}|Date = {6}|Time = {7}|User = Drabelia|MPP = {8}|OriginalWidth = {9}|Originalheight = {10} | WSIType = {11} | SVS.ColorCorrected = ColorCorrected| SVS.Version = 1.1",
                    imageWidth, imageHeight, tileSize, jpegQuality, objLenMagni, System.IO.Path.GetFileNameWithoutExtension(fileName), date, time, mpp, w, h, wsiType);
            }
            else
            {
                description = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Aperio Image Library v10.0.51\r\n{0}x{1} [0,100 {0}x{1}] ({2}x{2}) -> {3}x{4} JPEG/YCbCr Q = {5}",
                    imageWidth, imageHeight, tileSize, w, h, jpegQuality);
            }
            tiffDocument.SetField(TiffTag.IMAGEDESCRIPTION, new object[] { description });
        }

        // 3. THUMBNAIL 低分辨率TIFF图像（缩略图）
        public void UpdateSvsThumbnailTags(int width,int height, string date="", string time="")
        {            
            // Strip layout with one strip covering all rows (ROWSPERSTRIP = height), so
            // WriteExternImage's scanlines fill a single strip. LibTiff itself JPEG-compresses
            // that strip as rows arrive.
            tiffDocument.SetField(TiffTag.SUBFILETYPE, new object[] { 0 });
            tiffDocument.SetField(TiffTag.SAMPLEFORMAT, new object[] { SampleFormat.UINT });
            tiffDocument.SetField(TiffTag.IMAGEWIDTH, new object[] { width });
            tiffDocument.SetField(TiffTag.IMAGELENGTH, new object[] { height });
            tiffDocument.SetField(TiffTag.ROWSPERSTRIP, new object[] { height });

            tiffDocument.SetField(TiffTag.BITSPERSAMPLE, new object[] { 8 });
            tiffDocument.SetField(TiffTag.PLANARCONFIG, new object[] { PlanarConfig.CONTIG });
            tiffDocument.SetField(TiffTag.COMPRESSION, new object[] { Compression.JPEG });
            tiffDocument.SetField(TiffTag.PHOTOMETRIC, new object[] { Photometric.RGB });

            DateTime now = DateTime.Now;
            if (date == "")
            {
                date = now.ToString("MM/dd/yy", System.Globalization.CultureInfo.InvariantCulture);
            }
            if (time == "")
            {
                time = now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }

            // OriginalWidth/Originalheight reuse placeholders {2} and {3}, so they hold the
            // thumbnail size, not the base size.
            string desc = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Aperio Image Library v10.0.51\r\n{0}x{1} -> {2}x{3} - |AppMag = {4}|Filename = {5}|Date = {6}|Time = {7}|User = Drabelia|MPP = {8}|OriginalWidth = {2}|Originalheight = {3}",
                    imageWidth, imageHeight, width, height, objLenMagni, System.IO.Path.GetFileNameWithoutExtension(fileName), date, time, mpp);

            tiffDocument.SetField(TiffTag.IMAGEDESCRIPTION, new object[] { desc });
        }

        // 4. LABEL
        public void UpdateSvsLabelTags(int width, int height)
        {
            // Same single-strip layout as the thumbnail, but LZW-compressed and marked as a
            // reduced image. Its description uses a bare \n, unlike the \r\n in the level
            // descriptions.
            tiffDocument.SetField(TiffTag.SUBFILETYPE, new object[] { FileType.REDUCEDIMAGE });
            tiffDocument.SetField(TiffTag.SAMPLEFORMAT, new object[] { SampleFormat.UINT });
            tiffDocument.SetField(TiffTag.IMAGEWIDTH, new object[] { width });
            tiffDocument.SetField(TiffTag.IMAGELENGTH, new object[] { height });
            tiffDocument.SetField(TiffTag.ROWSPERSTRIP, new object[] { height });

            tiffDocument.SetField(TiffTag.BITSPERSAMPLE, new object[] { 8 });
            tiffDocument.SetField(TiffTag.PLANARCONFIG, new object[] { PlanarConfig.CONTIG });
            tiffDocument.SetField(TiffTag.COMPRESSION, new object[] { Compression.LZW });
            tiffDocument.SetField(TiffTag.PHOTOMETRIC, new object[] { Photometric.RGB });

            string description = $"Aperio Image Library v10.0.51\nlabel {width}x{height}";
            tiffDocument.SetField(TiffTag.IMAGEDESCRIPTION, new object[] { description });
        }

        // 5. MACRO
        public void UpdateSvsMacroTags(int width, int height)
        {

            // Same strip layout and JPEG compression as the thumbnail, with its own SUBFILETYPE
            // value and a short description naming the macro size.
            tiffDocument.SetField(TiffTag.SUBFILETYPE, new object[] { 9 });
            tiffDocument.SetField(TiffTag.SAMPLEFORMAT, new object[] { SampleFormat.UINT });
            tiffDocument.SetField(TiffTag.IMAGEWIDTH, new object[] { width });
            tiffDocument.SetField(TiffTag.IMAGELENGTH, new object[] { height });
            tiffDocument.SetField(TiffTag.ROWSPERSTRIP, new object[] { height });

            tiffDocument.SetField(TiffTag.BITSPERSAMPLE, new object[] { 8 });
            tiffDocument.SetField(TiffTag.PLANARCONFIG, new object[] { PlanarConfig.CONTIG });
            tiffDocument.SetField(TiffTag.COMPRESSION, new object[] { Compression.JPEG });
            tiffDocument.SetField(TiffTag.PHOTOMETRIC, new object[] { Photometric.RGB });

            // 更新描述信息
            string description = $"Aperio Image Library v10.0.51\nmacro {width}x{height}";
            tiffDocument.SetField(TiffTag.IMAGEDESCRIPTION, new object[] { description });
        }

        /// <summary>
        /// Call after one of the strip-image Update*Tags methods. SAMPLESPERPIXEL is set here from
        /// the Mat because those methods leave it unset. When colorCorr is true, the colour
        /// correction runs on img before its pixels are copied out.
        /// </summary>
        public void WriteExternImage(Mat img,bool colorCorr=false)
        {
            // 读取图像的通道数
            int num_channels = img.Channels();

            tiffDocument.SetField(TiffTag.SAMPLESPERPIXEL, new object[] { num_channels });

            if (colorCorr)
            {
                ColorCorrection.RgbColorCorrect(ref img);
            }

            // 将图像数据复制到字节数组中
            byte[] data = new byte[img.Width * img.Height * img.Channels()];
            Marshal.Copy(img.Data, data, 0, data.Length);

            // 计算行宽
            int stride = img.Width * num_channels;
            byte[] row = new byte[stride];

            // 逐行写入扫描线
            int k = 0;
            // k advances one stride per row. Example: width 400 with 3 channels gives stride 1200,
            // so row i starts at byte i*1200.
            for (int i = 0; i < img.Height; i++)
            {
                // 获取当前行的字节数组
                Array.Copy(data, k, row, 0, stride);

                // 写入扫描线
                tiffDocument.WriteScanline(row, i);

                k += stride;
            }
            // 最后刷新文件
            tiffDocument.WriteDirectory();
            // 释放资源
            img.Dispose();
        }
    }
}
