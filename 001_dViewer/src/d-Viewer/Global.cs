using d_Viewer.ViewModels.ToolBox;
using d_Viewer.ViewModels;

namespace d_Viewer
{
    internal class Global
    {
        public static int MinPixelsMovedForDrag { get; set; } = 4;


        public static string? NewFilePath=null;
    }
}
