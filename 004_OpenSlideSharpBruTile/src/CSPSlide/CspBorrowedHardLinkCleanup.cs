/*
 * Names borrowed files as the csp_ prefix, a dashless GUID and a .csp suffix. On Windows it also
 * deletes leftover files of that shape from the viewer temp folder at the root of each ready fixed
 * or network drive. Naming and cleanup share the prefix constant, so changing it changes what
 * cleanup finds.
 */
using System.IO;
namespace OpenSlideSharp.BruTile.CSPSlide
{
    /// <summary>
    /// 借用硬链接文件的命名与清理（前缀 <c>csp_</c>，后缀 <c>.csp</c>）。
    /// </summary>
    public static class CspBorrowedHardLinkCleanup
    {
        /// <summary>查看器临时目录名。</summary>
        public const string ViewerTempFolderName = "D-viewer-temp";

        private const string BorrowedFilePrefix = "csp_";
        private const string BorrowedFileSuffix = ".csp";

        /// <summary>生成借用硬链接文件名（无路径）。</summary>
        public static string CreateBorrowedFileName()
        {
            // ToString("N") gives 32 hex digits with no dashes, so a name is csp_, then those 32
            // digits, then .csp, which the cleanup pattern csp_*.csp matches.
            return BorrowedFilePrefix + Guid.NewGuid().ToString("N") + BorrowedFileSuffix;
        }

        /// <summary>Windows：清理所有固定盘和网络盘根目录下查看器临时目录内的借用文件。</summary>
        public static void CleanupAllViewerTempBorrowedLinks()
        {
            if (!OperatingSystem.IsWindows()) return;

            foreach (var drive in DriveInfo.GetDrives())
            {
                if (!drive.IsReady) continue;
                // Drives that are not ready are skipped first. Removable, optical and other drive
                // types are never scanned.
                if (drive.DriveType is not (DriveType.Fixed or DriveType.Network)) continue;

                try
                {
                    var dir = Path.Combine(drive.RootDirectory.FullName, ViewerTempFolderName);
                    if (!Directory.Exists(dir)) continue;

                    // The pattern joins the prefix constant with a literal *.csp rather than the
                    // suffix constant. The search covers only the top folder, not subfolders.
                    foreach (var file in Directory.GetFiles(dir, BorrowedFilePrefix + "*.csp"))
                    {
                        try { File.Delete(file); }
                        catch { /* 仍被占用则跳过 */ }
                    }
                }
                catch
                {
                    // 忽略单盘错误，继续其余盘符
                }
            }
        }
    }
}
