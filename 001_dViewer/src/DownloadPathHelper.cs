/*
 * Builds the Downloads path by joining the user profile folder with "Downloads", without checking
 * it exists.
 */
using System.IO;

namespace d_Viewer
{
    /// <summary>
    /// 用户“下载”文件夹
    /// </summary>
    public static class DownloadPathHelper
    {
        public static string GetDownloadsPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
    }
}
