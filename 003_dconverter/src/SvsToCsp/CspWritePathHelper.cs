/*
 * Builds unique temp .csp paths in the system temp folder, moves a finished temp file to its
 * destination (creating missing folders and replacing an existing file), and deletes leftovers
 * without throwing.
 */
using System;
using System.IO;

namespace d_converter.SvsToCsp;

internal static class CspWritePathHelper
{
    public static string NewTempCspPath() =>
        Path.Combine(Path.GetTempPath(), "dconv_csp_" + Guid.NewGuid().ToString("N") + ".csp");

    public static void MoveTempToDestination(string tempPath, string destinationPath)
    {
        if (string.IsNullOrEmpty(tempPath) || !File.Exists(tempPath))
            throw new IOException("CSP 临时文件不存在: " + tempPath);

        var dir = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        // The two-argument File.Move throws if the destination exists, so an old file is removed
        // first; delete and move are separate steps.
        if (File.Exists(destinationPath))
            File.Delete(destinationPath);
        File.Move(tempPath, destinationPath);
    }

    public static void TryDelete(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch { /* 清理失败不影响已完成转换 */ }
    }
}
