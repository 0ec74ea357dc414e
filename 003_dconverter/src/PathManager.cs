/*
 * Sets up the per-user roaming AppData folder for the application with a Log folder inside it.
 * Init must run before either path is read, since both start as empty strings.
 */
namespace d_converter;
using System;
using System.IO;

public static class PathManager
{
    public static string AppDataRoot { get; private set; } = string.Empty;

    public static string AppLogPath { get; private set; } = string.Empty;

    public static void Init()
    {
        AppDataRoot = Path.Combine(Environment.ExpandEnvironmentVariables("%AppData%"), "DrabeliaConverter");
        _ = Directory.CreateDirectory(AppDataRoot);

        AppLogPath = Path.Combine(AppDataRoot, "Log");
        _ = Directory.CreateDirectory(AppLogPath);
    }
}
