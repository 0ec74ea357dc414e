using System;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace d_Viewer
{
    /// <summary>
    /// FileView 구성 컨트롤 파일 이름변경 대화상자를 보여주는 역할을 수행.
    /// </summary>
    public partial class RenameDialog : Window
    {
        /// <summary>
        /// Set in the constructor together with MainViewModel; OkBtn_Click reads this field and
        /// does nothing while it is null.
        /// </summary>
        private MainWindowViewModel? model_ = null;
        public FileSystemItem? Item { get; set; }
        public MainWindowViewModel? MainViewModel { get; }
        /// <summary>
        /// DataContext is assigned before InitializeComponent so bindings see the item on first
        /// load. The text box shows the name without its extension, which OkBtn_Click adds back.
        /// </summary>
        public RenameDialog(FileSystemItem? item, MainWindowViewModel model)
        {
            this.MainViewModel = model;

            Item = item;
            DataContext = Item;
            InitializeComponent();
            RenameTextBox.Text = Path.GetFileNameWithoutExtension(Item.FullPath);

            model_ = model;
        }

        /// <summary>
        /// The mouse left button down handler.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        /// <summary>
        /// Event handler. Called by CloseBtn for click events.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Ok button을 누를 경우 파일 이름 및 폴더이름 변경 처리(FileSystemItem.Rename). 
        /// item의 경로에 오류가 발생할 경우 무시하다.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            // Without an item, a path or a view model the click is ignored and the dialog stays
            // open.
            if (Item == null || string.IsNullOrWhiteSpace(Item.FullPath) || model_ == null)
            {
                return;
            }

            string name = RenameTextBox.Text;
            string path = Item.FullPath;

            string beforeName = Path.GetFileNameWithoutExtension(path);
            // An empty name or an unchanged name does nothing. The comparison is ordinal, so a
            // change of letter case alone still counts as a rename.
            if (!string.IsNullOrEmpty(name) && beforeName != name)
            {
                string extName = Path.GetExtension(path);
                // The original extension is appended unless the user typed it, in any case. For
                // example, "scan.svs" renamed to "slide" becomes "slide.svs", while "slide.SVS" is
                // kept as typed.
                if (!string.IsNullOrEmpty(extName) && !name.EndsWith(extName, StringComparison.OrdinalIgnoreCase))
                {
                    name += extName;
                }

                // GetDirectoryName returns null for a root path; the empty fallback makes Combine
                // yield just the new name.
                string fullPath = Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, name);
                try
                {
                    model_.RenameItem(Item, fullPath);
                    // The dialog closes only after a successful rename. On failure it stays open
                    // so the name can be corrected.
                    Close();
                }
                catch (Exception ex)
                {
                    _ = HandyMessageBox.Show(Application.Current.MainWindow, GetRenameFailedMessage(ex, fullPath), FindString("Rename"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private static string GetRenameFailedMessage(Exception exception, string targetPath)
        {
            // DirectoryNotFoundException and PathTooLongException derive from IOException, so they
            // must be matched before the IOException arms. The existence check runs after the
            // failure and separates "target already exists" from other I/O errors.
            string detailKey = exception switch
            {
                UnauthorizedAccessException => "RenameFailedAccessDenied",
                DirectoryNotFoundException => "RenameFailedDirectoryNotFound",
                PathTooLongException => "RenameFailedPathTooLong",
                IOException when File.Exists(targetPath) || Directory.Exists(targetPath) => "RenameFailedTargetExists",
                IOException => "RenameFailedFileInUse",
                ArgumentException => "RenameFailedInvalidName",
                NotSupportedException => "RenameFailedInvalidName",
                _ => "RenameFailedUnknown"
            };

            return FindString("RenameFailed") + " : " + FindString(detailKey);
        }

        private static string FindString(string key)
        {
            // A missing resource shows the key itself, so the message is never empty.
            return Application.Current.TryFindResource(key)?.ToString() ?? key;
        }

        /// <summary>
        /// Event handler. Called by CBtn for click events.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void CBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
