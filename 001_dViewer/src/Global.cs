/*
 * Holds app-wide static values and the client side of single-instance hand-off. App sets
 * NewFilePath when no running instance took the startup path. SendPathToRunningInstance writes one
 * line to the local "djyview" pipe.
 */
using System.IO;
using System.IO.Pipes;

namespace d_Viewer
{
    internal class Global
    {
        public static int MinPixelsMovedForDrag { get; set; } = 4;


        public static string? NewFilePath=null;

        /// <summary>
        /// 把路径交给已运行实例的 "djyview" 管道（MainWindowViewModel 的管道服务读取一行）
        /// </summary>
        public static bool SendPathToRunningInstance(string filePath)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", "djyview", PipeDirection.Out);
                // Waits at most 500 ms for a server. A timeout or any other exception returns
                // false, so the caller opens the file itself.
                client.Connect(500);
                using var writer = new StreamWriter(client);
                // One line per path. The receiver reads a single line, so the path must not
                // contain a newline.
                writer.WriteLine(filePath);
                writer.Flush();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
