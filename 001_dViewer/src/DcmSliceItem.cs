/*
 * Recognises and describes a whole-slide DICOM slice folder. IsDcmSliceItem accepts a folder only
 * when every file in it has a known slice name and all required level and image files are present.
 * GetWsDicomSliceFolderFromFile applies that test to the folder holding a given .dcm file. The
 * constructor records the path of each kind of file it finds in the folder.
 */
using System;
using System.CodeDom;
using System.Linq;
using System.Windows.Controls;

namespace d_Viewer
{
    public class DcmSliceItem : FileSystemItem
    {
        public string L0DcmFile
        {
            get;set;
        }
        public string L1DcmFile
        {
            get; set;
        }
        public string L2DcmFile
        {
            get; set;
        }
        public string LabelDcmFile
        {
            get; set;
        }
        public string ThumbnailDcmFile
        {
            get; set;
        }
        public string MacroDcmFile
        {
            get; set;
        }

        public DcmSliceItem(string fullPath) : base(fullPath)
        {
            // The folder is flagged as not a directory, so it is treated as a single item rather
            // than as a folder.
            IsDirectory = false;
            var files = System.IO.Directory.GetFiles(fullPath);
            // Each property takes the first matching file, or null when none matches. Level files
            // match by suffix, so sliceL0.dcm counts, while label, thumbnail and macro must match
            // the whole file name; all checks ignore case.
            L0DcmFile = files.FirstOrDefault(i => i.EndsWith("L0.dcm", StringComparison.OrdinalIgnoreCase));
            L1DcmFile = files.FirstOrDefault(i => i.EndsWith("L1.dcm", StringComparison.OrdinalIgnoreCase));
            L2DcmFile = files.FirstOrDefault(i => i.EndsWith("L2.dcm", StringComparison.OrdinalIgnoreCase));
            LabelDcmFile = files.FirstOrDefault(i => System.IO.Path.GetFileName(i).Equals("label.dcm", StringComparison.OrdinalIgnoreCase));
            ThumbnailDcmFile = files.FirstOrDefault(i => System.IO.Path.GetFileName(i).Equals("thumbnail.dcm", StringComparison.OrdinalIgnoreCase));
            MacroDcmFile = files.FirstOrDefault(i => System.IO.Path.GetFileName(i).Equals("macro.dcm", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>是否为「常规 WS-DICOM 切片目录」中的文件</summary>
        private static bool IsKnownWsiDicomFile(string filePath)
        {
            // Known names are label, thumbnail and macro exactly, plus any name ending in L0.dcm,
            // L1.dcm or L2.dcm.
            var n = System.IO.Path.GetFileName(filePath);
            if (string.Equals(n, "label.dcm", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(n, "thumbnail.dcm", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(n, "macro.dcm", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (n.EndsWith("L0.dcm", StringComparison.OrdinalIgnoreCase) ||
                n.EndsWith("L1.dcm", StringComparison.OrdinalIgnoreCase) ||
                n.EndsWith("L2.dcm", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        public static bool IsDcmSliceItem(string fullPath)
        {
            if (!System.IO.Directory.Exists(fullPath))
            {
                return false;
            }
            try
            {
                var files = System.IO.Directory.GetFiles(fullPath);
                // Fewer than 5 files cannot hold the five required files checked below, so such a
                // folder is rejected early.
                if (files.Length < 5)
                {
                    return false;
                }
                // 目录里若含其它文件，不可视为可标注的 WS-DICOM 切片目录
                if (files.Any(f => !IsKnownWsiDicomFile(f)))
                {
                    return false;
                }
                // L0, L1, L2, label and thumbnail are required, while macro is allowed but
                // optional. A folder with exactly those five files passes; adding notes.txt fails
                // the unknown-file check above.
                return files.Any(i => i.EndsWith("L0.dcm", StringComparison.OrdinalIgnoreCase)) &&
                        files.Any(i => i.EndsWith("L1.dcm", StringComparison.OrdinalIgnoreCase)) &&
                        files.Any(i => i.EndsWith("L2.dcm", StringComparison.OrdinalIgnoreCase)) &&
                        files.Any(i => System.IO.Path.GetFileName(i).Equals("label.dcm", StringComparison.OrdinalIgnoreCase)) &&
                        files.Any(i => System.IO.Path.GetFileName(i).Equals("thumbnail.dcm", StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                // Any error while listing the files, such as denied access, makes the folder count
                // as not a slice.
                return false;
            }
        }

        /// <summary>从 .dcm 文件路径解析所属切片目录；无效为 null</summary>
        public static string GetWsDicomSliceFolderFromFile(string filePath)
        {
            // Returns the parent folder only if the path ends in .dcm, the file exists and its
            // folder passes IsDcmSliceItem; otherwise it returns null.
            if (string.IsNullOrEmpty(filePath) || !filePath.EndsWith(".dcm", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            if (!System.IO.File.Exists(filePath))
            {
                return null;
            }
            var dir = System.IO.Path.GetDirectoryName(filePath);
            if (string.IsNullOrEmpty(dir) || !IsDcmSliceItem(dir))
            {
                return null;
            }
            return dir;
        }
    }
}
