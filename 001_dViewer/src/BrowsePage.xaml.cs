/*
 * Code-behind for the browsing view: a file tree, a paged and searchable listing of slice files,
 * an address bar with breadcrumb segments, and context actions for opening, renaming, rotating
 * label images and showing a file in Explorer. Its handlers act only when DataContext is a
 * MainWindowViewModel, and they hand navigation, selection and opening to that view model. The
 * listing is driven by the "ListingDataView" CollectionViewSource, whose filter combines the view
 * model's page window with the search box text. On load, that same view source is given to the
 * view model as SliceItemsDataView.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace d_Viewer
{
    /// <summary>
    /// BrowsePage.xaml 的交互逻辑
    /// </summary>
    public partial class BrowsePage : UserControl
    {
        /// <summary>
        /// The view source declared in the XAML resources; the filter attached to it decides which
        /// listing entries are visible.
        /// </summary>
        private readonly CollectionViewSource _listingDataView;

        public BrowsePage()
        {
            InitializeComponent();
            // This lookup must come after InitializeComponent, because the resource exists only
            // once the XAML has loaded; the cast throws if the key is missing.
            _listingDataView = (CollectionViewSource)Resources["ListingDataView"];
            _listingDataView.Filter += _listingDataView_Filter;
        }

        /// <summary>
        /// An item is accepted only when its position in vm.SliceItems falls on the current page
        /// and its Name contains the search text, ignoring case. For example, CurrentPage 2 with
        /// PageSize 20 gives start 20 and end 40, so indices 20 to 39 pass. A null SliceItems makes
        /// index null, so both comparisons are false and the item is rejected. When DataContext is
        /// not the view model, Accepted is left as it was.
        /// </summary>
        private void _listingDataView_Filter(object sender, FilterEventArgs e)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                var item = e.Item as FileSystemItem;
                int? index = vm?.SliceItems?.IndexOf(item);
                int start = (vm!.CurrentPage - 1) * vm.PageSize;
                int end = start + vm.PageSize;
                e.Accepted = index >= start && index < end &&
                    item.Name.Contains(SearchTextBox.Text, StringComparison.OrdinalIgnoreCase);
            }
        }

        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.LoadSubItems(FileTreeView.SelectedItem, null);
            }
        }

        /// <summary>
        /// The selection is set before GotoSlicePage and OpenSelectedSlice so both act on the
        /// clicked item. Handled stops the double-click from routing further, and any exception is
        /// shown to the user instead of propagating.
        /// </summary>
        private void ListBoxItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                try
                {
                    FileSystemItem item = GetListBoxItem(sender, e.OriginalSource);
                    if (item is null)
                    {
                        return;
                    }

                    vm.SelectedItem = item;
                    vm.GotoSlicePage();
                    vm.OpenSelectedSlice();
                    e.Handled = true;
                }
                catch (Exception ex)
                {
                    HandyMessageBox.Show(Application.Current.MainWindow, ex.Message);
                }
            }
        }

        /// <summary>
        /// The sender's own DataContext is preferred. Otherwise the visual tree is walked upward
        /// from the element actually hit to its nearest ListBoxItem. The result is null when
        /// neither yields a FileSystemItem, for example after a click on empty space.
        /// </summary>
        private static FileSystemItem GetListBoxItem(object sender, object originalSource)
        {
            if (sender is ListBoxItem directItem && directItem.DataContext is FileSystemItem fileItem)
            {
                return fileItem;
            }

            if (originalSource is DependencyObject source)
            {
                var container = FindAncestor<ListBoxItem>(source);
                return container?.DataContext as FileSystemItem;
            }

            return null;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                // Hands the filtered view source to the view model so it can work with the same
                // view that this page filters.
                vm.SliceItemsDataView = _listingDataView;
            }
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Refresh re-runs the filter over every item, so the search applies at once.
            _listingDataView.View?.Refresh();
        }

        private void BrowseAddressDisplay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks inside a breadcrumb Button are left to BrowseAddressSegment_Click instead of
            // switching the bar into edit mode.
            if (e.OriginalSource is DependencyObject source && FindAncestor<Button>(source) != null)
            {
                return;
            }

            if (DataContext is MainWindowViewModel vm)
            {
                vm.StartAddressBarEditing();
                // Focus and SelectAll are queued on the dispatcher, so they run after the current
                // mouse handling has finished rather than inside it.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    AddressTextBox.Focus();
                    AddressTextBox.SelectAll();
                }));
            }
        }

        private void BrowseAddressSegment_Click(object sender, RoutedEventArgs e)
        {
            // Each breadcrumb button carries its target directory path in Tag; other Tag types are
            // ignored.
            if (DataContext is MainWindowViewModel vm && sender is Button button && button.Tag is string path)
            {
                vm.NavigateToDirectory(path);
                vm.IsAddressBarEditing = false;
            }
        }

        private void AddressBackButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.BrowseBack();
            }
        }

        private void AddressForwardButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.BrowseForward();
            }
        }

        private void AddressUpButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel vm && !string.IsNullOrEmpty(vm.CurrentSlicePath))
            {
                // GetParent returns null for a root such as C:\, so nothing happens there; for
                // C:\a\b it navigates to C:\a.
                var parent = Directory.GetParent(vm.CurrentSlicePath)?.FullName;
                if (!string.IsNullOrEmpty(parent))
                {
                    vm.NavigateToDirectory(parent);
                    vm.IsAddressBarEditing = false;
                }
            }
        }

        private void AddressTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (DataContext is not MainWindowViewModel vm)
            {
                return;
            }

            if (e.Key == Key.Enter)
            {
                // NavigateBrowseAddress reports failure by returning false, and the user then sees
                // the localized "PathDoesNotExist" message.
                if (!vm.NavigateBrowseAddress())
                {
                    HandyMessageBox.Show(Application.Current.MainWindow, Application.Current.FindResource("PathDoesNotExist") as string);
                }

                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                vm.CancelAddressBarEditing();
                e.Handled = true;
            }
        }

        private void AddressTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Leaving the box while still editing discards the edit, the same as pressing Escape.
            if (DataContext is MainWindowViewModel vm && vm.IsAddressBarEditing)
            {
                vm.CancelAddressBarEditing();
            }
        }

        /// <summary>
        /// The starting element itself is tested first. The walk ends with null after the visual
        /// root.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T typed)
                {
                    return typed;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        private void RotateLabelBtn_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The button's Tag holds the item it belongs to. Marking the preview event handled
            // also marks the bubbling MouseDown handled, so list handlers that listen normally do
            // not see the press.
            FileSystemItem itemRotate = (FileSystemItem)((Button)sender).Tag;
            RotateLabelImage(itemRotate);
            e.Handled = true;
        }

        private void RotateAllLabelsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                if (vm.SliceItems is not null && vm.SliceItems.Count > 0)
                {
                    // Every item in SliceItems is rotated, including those hidden by the page or
                    // search filter.
                    foreach (var item in vm.SliceItems)
                    {
                        RotateLabelImage(item);
                    }
                }
            }
        }
        /// <summary>
        /// Each call wraps the current LabelImage in another 90-degree rotation, so four calls
        /// bring it back to its first orientation. Freeze makes the new bitmap immutable before it
        /// replaces the old one. Any exception leaves the image unchanged.
        /// </summary>
        private void RotateLabelImage(FileSystemItem item)
        {
            try
            {
                //使用变量来接受旋转角度信息
                RotateTransform rotateTransform1 = new RotateTransform(90);
                TransformedBitmap transformedBitmap = new TransformedBitmap();
                transformedBitmap.BeginInit();
                transformedBitmap.Source = item.LabelImage;
                //对图片按照设置好的旋转角度进行旋转
                transformedBitmap.Transform = rotateTransform1;
                transformedBitmap.EndInit();
                transformedBitmap.Freeze();
                item.LabelImage = transformedBitmap;
            }
            catch (Exception)
            {
            }
        }

        private void UserControl_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                // The item under the pointer becomes the selection. When there is none, the
                // previous SelectedItem is kept.
                FileSystemItem item = GetListBoxItem(sender, e.OriginalSource);
                if (item is not null)
                {
                    vm.SelectedItem = item;
                }
                foreach (MenuItem menuItem in Sv.ContextMenu.Items)
                {
                    if (menuItem.Name == "ReNameBtn")
                    {
                        // Rename is offered only while some item is selected, because
                        // ReNameBtn_Click does nothing without one.
                        menuItem.Visibility = vm.SelectedItem is null
                            ? Visibility.Collapsed
                            : Visibility.Visible;
                    }
                }

            }
        }

        private void ReNameBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                if (vm.SelectedItem is not null)
                {
                    // The dialog is modal and owned by the main window, and it receives both the
                    // item and the view model.
                    var dialog = new RenameDialog(vm.SelectedItem,vm)
                    {
                        Owner = Application.Current.MainWindow,
                    };
                    dialog.ShowDialog();
                }
            }
        }

        private void TreeViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                var item = FileTreeView.SelectedItem as FileSystemItem;
                // Directories are ignored; only files open on double-click.
                if(item is not null&&!item.IsDirectory)
                {
                    vm.SelectedItem = item;
                    // This is a reference comparison: the listing switches to the parent's
                    // SliceFiles only when another folder's list is showing, so the file appears
                    // among its siblings.
                    if (vm.SelectedItem.ParentFileSystemItem.SliceFiles != vm.SliceItems)
                    {
                        vm.SliceItems = vm.SelectedItem.ParentFileSystemItem.SliceFiles;
                    }
                    // The assignment is repeated after the list swap, so SelectedItem holds the
                    // clicked item whatever the SliceItems setter did to the selection.
                    vm.SelectedItem = item;
                    vm.OpenSelectedSlice();
                    vm.GotoSlicePage();
                }
            }
        }

        private void ShowInDirBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                if (vm.SelectedItem is not null)
                {
                    var path = vm.SelectedItem.FullPath;
                    if (!string.IsNullOrEmpty(path))
                    {
                        try
                        {
                            // Passing /select with the quoted path opens the containing folder
                            // with the file highlighted. The quotes keep paths that contain spaces
                            // intact.
                            var startInfo = new ProcessStartInfo
                            {
                                FileName = "explorer.exe",
                                Arguments = "/select,\"" + path + "\"",
                                UseShellExecute = true
                            };
                            Process.Start(startInfo);
                        }
                        catch (Exception ex)
                        {
                            HandyMessageBox.Show(Application.Current.MainWindow, ex.Message);
                        }
                    }
                }
            }
        }
    }
}
