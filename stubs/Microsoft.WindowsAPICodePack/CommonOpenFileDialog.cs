// Stand-in for Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog (not served by the registry):
// folder or file picking as d-converter calls it, shown through WPF's own OpenFolderDialog / OpenFileDialog.
namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        Ok = 1,
        Cancel = 2,
    }

    public class CommonOpenFileDialog
    {
        public bool IsFolderPicker { get; set; }

        public string Title { get; set; }

        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            Microsoft.Win32.CommonItemDialog dialog = IsFolderPicker
                ? new Microsoft.Win32.OpenFolderDialog { Title = Title }
                : new Microsoft.Win32.OpenFileDialog { Title = Title };
            if (dialog.ShowDialog() != true)
            {
                return CommonFileDialogResult.Cancel;
            }

            FileName = dialog is Microsoft.Win32.OpenFolderDialog folder
                ? folder.FolderName
                : ((Microsoft.Win32.OpenFileDialog)dialog).FileName;
            return CommonFileDialogResult.Ok;
        }
    }
}
