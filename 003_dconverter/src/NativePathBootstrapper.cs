/*
 * Puts the application's base directory first on the process PATH so native libraries shipped
 * beside the executable are found first, then points OpenSlideSharp at that same directory.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace d_converter
{
    internal static class NativePathBootstrapper
    {
        public static void PrependLibsToPath()
        {
            var full = AppContext.BaseDirectory; // ...\AnyCPU\net8.0\
            var curPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            var newPath = $"{full}{Path.PathSeparator}{curPath}";
            Environment.SetEnvironmentVariable("PATH", newPath);

            // 让 OpenSlideSharp 直接去这里找 libopenslide-1.dll，省掉它的内置硬编码路径
            try
            {
                // Any exception here is swallowed, so startup continues with the PATH change
                // alone.
                OpenSlideSharp.OpenSlideImage.Initialize(full);
            }
            catch { /* 若版本不同可忽略 */ }
        }
    }
}
