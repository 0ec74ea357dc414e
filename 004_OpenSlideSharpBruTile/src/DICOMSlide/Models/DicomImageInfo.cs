namespace OpenSlideSharp.BruTile.DICOMSlide.Models
{
    /// <summary>
    /// DICOM图像信息
    /// </summary>
    public class DicomImageInfo
    {
        /// <summary>
        /// 图像宽度（像素）
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// 图像高度（像素）
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// 每像素位数（通常为8、16或24）
        /// </summary>
        public int BitsPerPixel { get; set; }

        /// <summary>
        /// 通道数（灰度图像为1，RGB图像为3）
        /// </summary>
        public int Channels { get; set; }

        /// <summary>
        /// 像素数据（已解码的原始数据）
        /// </summary>
        public byte[] PixelData { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// 像素间距X（毫米/像素）
        /// </summary>
        public double PixelSpacingX { get; set; }

        /// <summary>
        /// 像素间距Y（毫米/像素）
        /// </summary>
        public double PixelSpacingY { get; set; }

        /// <summary>
        /// 瓦片行位置（如果适用）
        /// </summary>
        public int? RowPosition { get; set; }

        /// <summary>
        /// 瓦片列位置（如果适用）
        /// </summary>
        public int? ColumnPosition { get; set; }

        /// <summary>
        /// 判断图像信息是否有效
        /// </summary>
        public bool IsValid()
        {
            // Checks only that each field is positive and the buffer is non-empty. PixelData
            // length is not compared with GetExpectedDataSize, so any non-empty buffer passes. The
            // null test is still needed because the setter accepts null despite the empty-array
            // default.
            return Width > 0 && 
                   Height > 0 && 
                   BitsPerPixel > 0 && 
                   Channels > 0 && 
                   PixelData != null && 
                   PixelData.Length > 0;
        }

        /// <summary>
        /// 计算预期的像素数据大小
        /// </summary>
        public int GetExpectedDataSize()
        {
            // Bytes per pixel come from integer division, so BitsPerPixel is taken as covering all
            // channels and Channels is not used. For example, 512 x 512 at 24 bits gives 512*512*3
            // = 786432. Values below 8 give 0, and 12 truncates to 1. The product is int
            // arithmetic and, in an unchecked context, wraps once it exceeds int.MaxValue, as with
            // 30000 x 30000 x 3.
            return Width * Height * (BitsPerPixel / 8);
        }
    }

    /// <summary>
    /// DICOM元数据信息
    /// </summary>
    public class DicomMetadata
    {
        /// <summary>
        /// 患者姓名
        /// </summary>
        public string PatientName { get; set; } = string.Empty;

        /// <summary>
        /// 患者ID
        /// </summary>
        public string PatientID { get; set; } = string.Empty;

        /// <summary>
        /// 患者出生日期
        /// </summary>
        public string PatientBirthDate { get; set; } = string.Empty;

        /// <summary>
        /// 患者性别
        /// </summary>
        public string PatientSex { get; set; } = string.Empty;

        /// <summary>
        /// 检查日期
        /// </summary>
        public string StudyDate { get; set; } = string.Empty;

        /// <summary>
        /// 检查时间
        /// </summary>
        public string StudyTime { get; set; } = string.Empty;

        /// <summary>
        /// 检查ID
        /// </summary>
        public string StudyID { get; set; } = string.Empty;

        /// <summary>
        /// 检查UID
        /// </summary>
        public string StudyInstanceUID { get; set; } = string.Empty;

        /// <summary>
        /// 序列UID
        /// </summary>
        public string SeriesInstanceUID { get; set; } = string.Empty;

        /// <summary>
        /// 实例UID（SOP Instance UID）
        /// </summary>
        public string SopInstanceUID { get; set; } = string.Empty;

        /// <summary>
        /// 序列号
        /// </summary>
        public string SeriesNumber { get; set; } = string.Empty;

        /// <summary>
        /// 实例号
        /// </summary>
        public string InstanceNumber { get; set; } = string.Empty;

        /// <summary>
        /// 模态类型（通常是"SM"表示显微镜图像）
        /// </summary>
        public string Modality { get; set; } = string.Empty;

        /// <summary>
        /// 厂商
        /// </summary>
        public string Manufacturer { get; set; } = string.Empty;

        /// <summary>
        /// 厂商模型名
        /// </summary>
        public string ManufacturerModelName { get; set; } = string.Empty;

        /// <summary>
        /// 设备序列号
        /// </summary>
        public string DeviceSerialNumber { get; set; } = string.Empty;

        /// <summary>
        /// 切片厚度（毫米）
        /// </summary>
        public double SliceThickness { get; set; }

        /// <summary>
        /// 窗宽
        /// </summary>
        public double WindowWidth { get; set; }

        /// <summary>
        /// 窗中心
        /// </summary>
        public double WindowCenter { get; set; }
    }
}
