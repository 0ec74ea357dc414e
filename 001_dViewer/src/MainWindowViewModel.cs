/*
 * Drives the main window of a slide viewer. It keeps a cached tree of folders and slide files and
 * lists the slides of the current folder with paging and sorting. It loads label, preview and
 * macro thumbnails on background tasks and owns a grid of MapPageViewModel pages that display
 * opened slides. Settings are read from an INI file in the temp folder by the constructor and
 * written back key by key when they change, while colour parameters go to XML files. A named pipe
 * listener receives a path from another process and opens it on the UI thread. Keyboard shortcuts
 * and synchronised zoom, pan and rotation are routed from here to the pages, and the shared path
 * dictionary lets the tree, the list and the pages use one object per path.
 */
using Mapsui.UI.Wpf;
using Mapsui.Utilities;
using OpenCvSharp;
using OpenSlideSharp.BruTile;
using OpenSlideSharp.BruTile.ColorCorrection;
using OpenSlideSharp.BruTile.CSPSlide;
using OpenSlideSharp.BruTile.DICOMSlide;
using OpenSlideSharp.BruTile.DPTSlide;
using OpenSlideSharp.BruTile.QptiffSlide;
using SoftCircuits.IniFileParser;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Mapsui;
using Mapsui.Geometries;
using Mapsui.UI;
using NLog;
using OpenCvSharp.WpfExtensions;
using System.Xml;
using ListView = System.Windows.Controls.ListView;
using Point = System.Windows.Point;
using Size = OpenCvSharp.Size;
using Application = System.Windows.Application;
using Trace = System.Diagnostics.Trace;
using System.Windows;
using d_Viewer.Editing;
using System.Windows.Media;

namespace d_Viewer
{
    public partial class MainWindowViewModel : ColorParamsModel
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Chooses between the slice list page and the map page. OnWindowPageTypeChanged pushes
        /// each change to every grid page, and TryHandleShortcutKeyDown handles nothing while this
        /// is MapPage.
        /// </summary>
        [ObservableProperty] private PageType _windowPageType = PageType.SlicePage;
        /// <summary>
        /// Invisible root node of the folder tree. Its Dirs collection holds the default user
        /// folders and the drives, and LoadInitialFileSystemItems fills it only once.
        /// </summary>
        [ObservableProperty] private FileSystemItem _fileSystemRootItem;
        private ObservableCollection<FileSystemItem> _sliceItems;
        /// <summary>
        /// Replacing the list recomputes the Opened flags, the item count and the page count, and
        /// resets paging to page 1. Sorting and the view refresh are queued on the dispatcher
        /// rather than run inline, so they happen after the current property change has been
        /// handled.
        /// </summary>
        public ObservableCollection<FileSystemItem> SliceItems
        {
            get => _sliceItems;
            set
            {
                _sliceItems = value;
                if (_sliceItems is not null)
                {
                    // Opened flags are rewritten only while the selected grid page shows a slice.
                    // They are then set by a case-sensitive string compare of full paths; with no
                    // slice shown, the flags are left as they were.
                    bool inMarkMode = SelectedPageViewModelItem is not null && SelectedPageViewModelItem.SliceItem is not null;
                    foreach (FileSystemItem item in _sliceItems)
                    {
                        if (inMarkMode)
                        {
                            item.Opened = item.FullPath == SelectedPageViewModelItem!.SliceItem!.FullPath;
                        }
                    }
                    // Goes through the TotalItems setter, so the page count is recomputed only
                    // when the count actually changes.
                    TotalItems = _sliceItems.Count;
                }
                else
                {
                    TotalItems = 0;
                }

                // Written to the field rather than through CurrentPage, because that setter
                // rejects any value above TotalPages and an empty list has TotalPages 0. A new
                // list therefore starts on page 1 even when it is empty.
                _currentPage = 1;
                OnPropertyChanged(nameof(CurrentPage));
                OnPropertyChanged(nameof(SliceItems));
                // Uses Application.Current without a null check, so this setter expects to run
                // inside a live WPF application.
                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    this.SortSliceItemsDataView();
                    this.SliceItemsDataView?.View?.Refresh();
                });
            }
        }

        /// <summary>
        /// Path-to-item cache shared by the tree, the slice list and the open logic, with
        /// case-insensitive keys. Keys are compared as plain strings, so "C:\a" and "C:\a\" are two
        /// different keys, and callers normalise paths before looking them up.
        /// </summary>
        public Dictionary<string, FileSystemItem> _commonItemByFullPath = new (StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Accepts only values from 1 to TotalPages that differ from the current page; anything
        /// else is silently ignored. With TotalPages 0 no value is accepted at all.
        /// </summary>
        public int CurrentPage
        {
            get => _currentPage;
            set
            {
                if (_currentPage != value && value >= 1 && value <= TotalPages)
                {
                    _currentPage = value;
                    OnPropertyChanged(nameof(CurrentPage));
                    // The collection view is refreshed on the dispatcher so that it re-reads its
                    // items for the new page after the notification has gone out.
                    Application.Current.Dispatcher.BeginInvoke(() => { this.SliceItemsDataView?.View?.Refresh(); });
                }
            }
        }
        private int _currentPage = 1;

        private int _totalItems;
        /// <summary>
        /// The setter is the only place that recomputes TotalPages. Changing PageSize alone leaves
        /// TotalPages as it was until the item count changes.
        /// </summary>
        public int TotalItems
        {
            get => _totalItems;
            set
            {
                if (_totalItems != value)
                {
                    _totalItems = value;
                    OnPropertyChanged(nameof(TotalItems));
                    CalculateTotalPages();
                }
            }
        }
        [ObservableProperty] private int _totalPages;
        [ObservableProperty] private int _pageSize = 54; // 每页显示项数
        /// <summary>
        /// View source bound by the slice list. It is refreshed after every sort, page change and
        /// list replacement.
        /// </summary>
        [ObservableProperty] private CollectionViewSource _sliceItemsDataView;

        private int _sortingType;
        /// <summary>
        /// 1 sorts by file size, 2 sorts by last write time, and any other value sorts by name. A
        /// change re-sorts the list on the dispatcher.
        /// </summary>
        public int SortingType
        {
            get => _sortingType;
            set
            {
                if (_sortingType != value)
                {
                    _sortingType = value;
                    OnPropertyChanged(nameof(SortingType));
                    Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        this.SortSliceItemsDataView();
                    });
                }
            }
        }

        /// <summary>
        /// Rounds up so a partial last page still counts as a page. For example, 109 items at 54
        /// per page gives ceil(2.02) = 3 pages, and 0 items gives 0 pages.
        /// </summary>
        private void CalculateTotalPages()
        {
            if (TotalItems == 0)
            {
                TotalPages = 0;
            }
            else
            {
                TotalPages = (int)Math.Ceiling((double)TotalItems / PageSize);
            }
        }

        private int _sortDirection;
        /// <summary>
        /// 0 means ascending, and any other value means descending. As with SortingType, a change
        /// triggers a re-sort on the dispatcher.
        /// </summary>
        public int SortDirection
        {
            get => _sortDirection;
            set
            {
                if (_sortDirection != value)
                {
                    _sortDirection = value;
                    OnPropertyChanged(nameof(SortDirection));
                    Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        this.SortSliceItemsDataView();
                    });

                }
            }
        }

        /// <summary>
        /// Reorders SliceItems in place with Move instead of assigning a new collection. The same
        /// ObservableCollection instance is also a folder's SliceFiles in the tree, so replacing it
        /// would split the list from the tree and re-run the SliceItems setter.
        /// </summary>
        private void SortSliceItemsDataView()
        {
            if (this.SliceItems is null)
            {
                return;
            }

            IEnumerable<FileSystemItem> sortedItems;
            var nameComparer = new FileSystemItemNameComparer(true);
            if (this.SortingType == 1)
            {
                // Items with no size get long.MaxValue when ascending and long.MinValue when
                // descending, so they land last either way. Ties are broken by name ascending in
                // both directions.
                sortedItems = this.SortDirection == 0
                    ? this.SliceItems.OrderBy(i => i.Length ?? long.MaxValue).ThenBy(i => i, nameComparer)
                    : this.SliceItems.OrderByDescending(i => i.Length ?? long.MinValue).ThenBy(i => i, nameComparer);
            }
            else if (this.SortingType == 2)
            {
                // Items with no last write time go last in both directions for the same reason.
                // Equal times fall back to ascending name order.
                sortedItems = this.SortDirection == 0
                    ? this.SliceItems.OrderBy(i => i.LastWriteTime ?? DateTime.MaxValue).ThenBy(i => i, nameComparer)
                    : this.SliceItems.OrderByDescending(i => i.LastWriteTime ?? DateTime.MinValue).ThenBy(i => i, nameComparer);
            }
            else
            {
                bool ascending = this.SortDirection == 0;
                // Name sorting passes the direction to the comparer itself, so there is no
                // secondary key here.
                sortedItems = this.SliceItems.OrderBy(i => i, new FileSystemItemNameComparer(ascending));
            }

            // The query is made into a list first. A lazy LINQ query over SliceItems would
            // otherwise be re-run against the very collection the loop below is moving items in.
            var sortedList = sortedItems.ToList();
            // Each pass puts the item that belongs at position index into place. Positions before
            // index are already final, so later moves cannot disturb them. Example: [C,A,B] sorted
            // to [A,B,C]; A is at 1 so it moves to 0 giving [A,C,B], then B is at 2 so it moves to
            // 1 giving [A,B,C].
            for (int index = 0; index < sortedList.Count; index++)
            {
                var sortedItem = sortedList[index];
                int oldIndex = this.SliceItems.IndexOf(sortedItem);
                if (oldIndex >= 0 && oldIndex != index)
                {
                    this.SliceItems.Move(oldIndex, index);
                }
            }

            this.SliceItemsDataView?.View?.Refresh();
        }

        /// <summary>
        /// Recently opened slices, newest first. OpenSelectedSlice removes an item and reinserts it
        /// at index 0, so each item appears at most once.
        /// </summary>
        [ObservableProperty] private ObservableCollection<FileSystemItem> _openedSliceItems = new ();

        [ObservableProperty] private FileSystemItem _selectedItem;
        /// <summary>
        /// Output slot of BuildDirItemParentTree, which stores the node for the path it was first
        /// called with. Callers set this to null before the call and read it right after.
        /// </summary>
        private FileSystemItem _buildedTreeLeafItem;

        /// <summary>
        /// Item picked in the opened-slices list. ReOpenSelectedSlice opens it in the selected grid
        /// page.
        /// </summary>
        [ObservableProperty] private FileSystemItem _openedListSelectedItem;
        [ObservableProperty] private ObservableCollection<MapPageViewModel> _mapPageViewModelItems = new ();

        /// <summary>
        /// Grid page that commands and shortcuts act on. Many commands assign the first page here
        /// when it is null, so invoking them also changes the selection.
        /// </summary>
        [ObservableProperty] private MapPageViewModel _selectedPageViewModelItem;
        /// <summary>
        /// Page whose image adjustment panel is active. Commands that take no page argument fall
        /// back to it.
        /// </summary>
        [ObservableProperty] private MapPageViewModel _imageAdjustmentSourcePageViewModelItem;
        /// <summary>
        /// Page being edited in the current image adjustment session, paired with the snapshot
        /// below. Both are null when no session is running.
        /// </summary>
        private MapPageViewModel _imageAdjustmentEditPageViewModelItem;
        /// <summary>
        /// Colour parameters captured when the session began, or at the last commit.
        /// EndImageAdjustmentEdit restores them, so anything not committed is reverted.
        /// </summary>
        private ColorParamsModel _imageAdjustmentEditOriginalParams;
        /// <summary>
        /// Grid dimensions. UpdateMapList keeps MapPageViewModelItems at exactly one page per cell.
        /// </summary>
        [ObservableProperty] private int _mapRowCount = 1;
        [ObservableProperty] private int _mapColumnCount = 1;

        /// <summary>
        /// Folder whose slices are listed. SetCurrentSlicePath is the path that records browse
        /// history and saves it to the INI file; direct assignment skips both.
        /// </summary>
        [ObservableProperty] private string _currentSlicePath;
        /// <summary>
        /// Text shown in the address bar. It can hold a slice file path after a slice is opened,
        /// not only the folder path.
        /// </summary>
        [ObservableProperty] private string _browseAddressText;
        [ObservableProperty] private ObservableCollection<BrowseAddressSegment> _browseAddressSegments = new();
        [ObservableProperty] private bool _isAddressBarEditing;
        /// <summary>
        /// Back and forward stacks of normalised paths. An entry is dropped when it is popped and
        /// no longer exists.
        /// </summary>
        private readonly Stack<string> _browseBackHistory = new();
        private readonly Stack<string> _browseForwardHistory = new();
        /// <summary>
        /// Address text captured when editing starts, put back on cancel or after a path that
        /// cannot be navigated.
        /// </summary>
        private string _browseAddressTextBeforeEdit;
        /// <summary>
        /// True while a history step is running, so SetCurrentSlicePath neither pushes a back entry
        /// nor clears the forward stack.
        /// </summary>
        private bool _isNavigatingBrowseHistory;
        /// <summary>
        /// Raw text of the INI key LabelTransform. It is written back through SaveTransform and is
        /// not parsed here.
        /// </summary>
        public string LabelImageTransform;
        /// <summary>
        /// INI file in the user's temp folder. Every SetSetting call loads, edits and rewrites this
        /// file.
        /// </summary>
        private readonly string _iniFile = Path.GetTempPath() + "prilavel.ini";

        /// <summary>
        /// XML holding the main model's colour parameters. It is loaded once at start-up and
        /// rewritten on each ColorParamsChanged.
        /// </summary>
        private readonly string _globalColorParamsFile = Path.GetTempPath() + "d-Viewer.settings.xml";

        /// <summary>
        /// INI beside the executable. It is read once by the constructor for the super-resolution
        /// model paths.
        /// </summary>
        private readonly string _modelConfigFile = System.Windows.Forms.Application.StartupPath + @"\modeconfig.ini";

        private Language _language;
        [ObservableProperty] private bool _isForeignLanguage;
        /// <summary>
        /// Lets the first Language assignment, made by the constructor from the stored value, skip
        /// writing the same value back.
        /// </summary>
        private bool _firstTimeSetLanguage = true;

        /// <summary>
        /// Logo resource path. The Language setter swaps it per language.
        /// </summary>
        [ObservableProperty] private string _logoImage = "/Images/cdp.png";

        /// <summary>
        /// Whether grid pages mirror each other's navigation. SyncBtnVisible is set by
        /// UpdateMapList when the grid has more than one page.
        /// </summary>
        [ObservableProperty] private bool _syncMap;
        [ObservableProperty] private bool _syncBtnVisible;
        private bool _recordTrajectory;
        private bool _useSuperResolution;
        private bool _virtualMagnificationWarningVisible;
        private MagnificationMappingStandard _magnificationMappingStandard;
        private ListPreviewImageMode _listPreviewImageMode;
        private double _uiFontSize = 13;
        private double _toolbarIconFontSize = 16;
        /// <summary>
        /// Default shortcuts. They match the fallbacks in LoadShortcutSettings, so a missing or
        /// unreadable INI entry gives the same bindings.
        /// </summary>
        private ShortcutBinding _navigationMapShortcutKey = new(Key.F1, ModifierKeys.None);
        private ShortcutBinding _labelImageVisibleShortcutKey = new(Key.F2, ModifierKeys.None);
        private ShortcutBinding _fullScreenShortcutKey = new(Key.F3, ModifierKeys.None);
        private ShortcutBinding _rotateDropdownShortcutKey = new(Key.F4, ModifierKeys.None);
        private ShortcutBinding _openPreviousSliceShortcutKey = new(Key.A, ModifierKeys.None);
        private ShortcutBinding _openNextSliceShortcutKey = new(Key.D, ModifierKeys.None);
        private ShortcutBinding _zoomInShortcutKey = new(Key.OemPlus, ModifierKeys.Shift);
        private ShortcutBinding _zoomOutShortcutKey = new(Key.OemMinus, ModifierKeys.None);
        private ShortcutBinding _screenshotShortcutKey = new(Key.F12, ModifierKeys.None);
        private ShortcutBinding _rotateClockwiseShortcutKey = new(Key.S, ModifierKeys.Control);
        private ShortcutBinding _rotateCounterClockwiseShortcutKey = new(Key.D, ModifierKeys.Control);

        /// <summary>
        /// Pipe instance now waiting for a client. CreatePipeServer replaces it after each
        /// connection and after each error.
        /// </summary>
        private NamedPipeServerStream PipeServer;

        [ObservableProperty] private SuperResolutionType _superResolutionType = SuperResolutionType.TCT;

        /// <summary>
        /// Sets the type on this model and on the static SlideSourceBase field. The static field is
        /// shared by all slide sources, not just those of the selected page.
        /// </summary>
        public void SetSuperResolutionType(SuperResolutionType superResolutionType)
        {
            this.SuperResolutionType = superResolutionType;
            SlideSourceBase.SuperResolutionType_ = superResolutionType;
        }

        /// <summary>
        /// Folder named trajectorys on the user's desktop.
        /// </summary>
        public readonly string Trajectorydir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "trajectorys");

        /// <summary>
        /// Computed from the stack sizes. Nothing raises change notifications for these
        /// automatically, so every stack change must be followed by NotifyBrowseHistoryChanged.
        /// </summary>
        public bool CanBrowseBack => this._browseBackHistory.Count > 0;

        public bool CanBrowseForward => this._browseForwardHistory.Count > 0;

        /// <summary>
        /// Every assignment reloads the language resources, even if the value has not changed.
        /// Chinese clears IsForeignLanguage and uses the cdp logo. English and every other value
        /// set IsForeignLanguage and use the dp logo, and any value other than Chinese or English
        /// loads the Russo resource file.
        /// </summary>
        public Language Language
        {
            get => this._language;
            set
            {
                this._language = value;
                this.IsForeignLanguage = true;
                Uri resourceUri;
                if (this._language == d_Viewer.Language.Chinese)
                {
                    this.IsForeignLanguage = false;
                    this.LogoImage = "/Images/cdp.png";
                    resourceUri = new Uri("Lan/Resources.zh-Hans.xaml", UriKind.Relative);
                }
                else if (this._language == d_Viewer.Language.English)
                {
                    this.LogoImage = "/Images/dp.png";
                    resourceUri = new Uri("Lan/Resources.en-US.xaml", UriKind.Relative);
                }
                else
                {
                    this.LogoImage = "/Images/dp.png";
                    resourceUri = new Uri("Lan/Resources.Russo.xaml", UriKind.Relative);
                }

                // A new ResourceDictionary is built on every assignment and handed to
                // LanguageManager, which applies it.
                LanguageManager.CurrentLanguage = new ResourceDictionary { Source = resourceUri };
                this.OnPropertyChanged(nameof(this.Language));
                // Skipped only on the very first assignment, because that one comes from the
                // stored value.
                if (!this._firstTimeSetLanguage)
                {
                    this.SaveLan(this._language.ToString());
                }

                if (this._firstTimeSetLanguage)
                {
                    this._firstTimeSetLanguage = false;
                }

                // Only marks on the selected grid page get their text rebuilt in the new language;
                // other pages are not touched here.
                if (this.SelectedPageViewModelItem is not null)
                {
                    foreach (MarkFeature feature in this.SelectedPageViewModelItem.MarkFeatures)
                    {
                        feature.UpdateText();
                    }
                    this.SelectedPageViewModelItem?.EditLayer?.DataHasChanged();
                }
            }
        }

        /// <summary>
        /// A real change updates the field, notifies and then writes RecordTrajectory to the INI
        /// file at once.
        /// </summary>
        public bool RecordTrajectory
        {
            get => this._recordTrajectory;
            set
            {
                if (this._recordTrajectory != value)
                {
                    this._recordTrajectory = value;
                    this.OnPropertyChanged(nameof(this.RecordTrajectory));
                    this.SaveRecordTrajectory(value);
                }
            }
        }

        /// <summary>
        /// The flag is stored before the pages are asked to update, so each page reads the new
        /// value during UpdateSuperResolutionAvailability.
        /// </summary>
        public bool UseSuperResolution
        {
            get => this._useSuperResolution;
            set
            {
                if (this._useSuperResolution != value)
                {
                    this._useSuperResolution = value;
                    this.OnPropertyChanged(nameof(this.UseSuperResolution));
                    this.UpdateSuperResolutionAvailability();
                    this.SaveUseSuperResolution(value);
                }
            }
        }

        /// <summary>
        /// The field is set first so each page's RefreshVirtualMagnificationWarning sees the new
        /// value, and then the setting is persisted.
        /// </summary>
        public bool VirtualMagnificationWarningVisible
        {
            get => this._virtualMagnificationWarningVisible;
            set
            {
                if (this._virtualMagnificationWarningVisible != value)
                {
                    this._virtualMagnificationWarningVisible = value;
                    this.OnPropertyChanged(nameof(this.VirtualMagnificationWarningVisible));
                    this.RefreshVirtualMagnificationWarnings();
                    this.SaveVirtualMagnificationWarningVisible(value);
                }
            }
        }

        private void RefreshVirtualMagnificationWarnings()
        {
            foreach (MapPageViewModel page in this.MapPageViewModelItems)
            {
                page.RefreshVirtualMagnificationWarning();
            }
        }

        private void UpdateSuperResolutionAvailability()
        {
            foreach (MapPageViewModel page in this.MapPageViewModelItems)
            {
                page.UpdateSuperResolutionAvailability();
            }
        }

        /// <summary>
        /// The public setter persists the value. The private method allows the same update without
        /// saving.
        /// </summary>
        public MagnificationMappingStandard MagnificationMappingStandard
        {
            get => this._magnificationMappingStandard;
            set => this.SetMagnificationMappingStandard(value, true);
        }

        /// <summary>
        /// Returns early when the value is unchanged, so pages are not refreshed and the INI file
        /// is not rewritten. Otherwise it stores the value, notifies, and has every page re-read
        /// the standard.
        /// </summary>
        private void SetMagnificationMappingStandard(MagnificationMappingStandard value, bool save)
        {
            if (this._magnificationMappingStandard == value)
            {
                return;
            }

            this._magnificationMappingStandard = value;
            this.OnPropertyChanged(nameof(this.MagnificationMappingStandard));
            foreach (MapPageViewModel page in this.MapPageViewModelItems)
            {
                page.UpdateMagnificationMappingStandard();
            }

            if (save)
            {
                this.SaveMagnificationMappingStandard(value);
            }
        }

        public ListPreviewImageMode ListPreviewImageMode
        {
            get => this._listPreviewImageMode;
            set => this.SetListPreviewImageMode(value, true);
        }

        /// <summary>
        /// Applies a mode without saving it. PersistSettingsFromDialog writes the value later.
        /// </summary>
        public void PreviewListPreviewImageMode(ListPreviewImageMode value)
        {
            this.SetListPreviewImageMode(value, false);
        }

        /// <summary>
        /// A value equal to the current one does nothing, neither notifying nor saving.
        /// </summary>
        private void SetListPreviewImageMode(ListPreviewImageMode value, bool save)
        {
            if (this._listPreviewImageMode == value)
            {
                return;
            }

            this._listPreviewImageMode = value;
            this.OnPropertyChanged(nameof(this.ListPreviewImageMode));
            if (save)
            {
                this.SaveListPreviewImageMode(value);
            }
        }

        public double UiFontSize
        {
            get => this._uiFontSize;
            set => this.SetUiFontSize(value, true);
        }

        /// <summary>
        /// Live preview of a font size; the value is saved later by PersistSettingsFromDialog.
        /// </summary>
        public void PreviewUiFontSize(double value)
        {
            this.SetUiFontSize(value, false);
        }

        /// <summary>
        /// Clamps to 9..72 before comparing, so 100 becomes 72 and 8 becomes 9. Differences up to
        /// 0.001 count as no change. A real change updates the app-wide resource and each page's
        /// mark labels before it is optionally saved.
        /// </summary>
        private void SetUiFontSize(double value, bool save)
        {
            double size = Math.Clamp(value, 9, 72);
            if (Math.Abs(this._uiFontSize - size) <= 0.001)
            {
                return;
            }

            this._uiFontSize = size;
            this.OnPropertyChanged(nameof(this.UiFontSize));
            ApplyHandyGlobalFontSize(size);
            this.SyncAllMarkFeatureLabelFonts(size);
            if (save)
            {
                this.SaveUiFontSize(size);
            }
        }

        /// <summary>
        /// Walks every grid page, not just the selected one, so labels stay consistent across the
        /// grid.
        /// </summary>
        private void SyncAllMarkFeatureLabelFonts(double uiFontSize)
        {
            foreach (MapPageViewModel page in this.MapPageViewModelItems)
            {
                foreach (MarkFeature feature in page.MarkFeatures)
                {
                    feature.SyncLabelFontFromUiSize(uiFontSize);
                }
            }
        }

        /// <summary>
        /// Updates the UiFontSize application resource, wherever it is defined, for controls that
        /// reference it.
        /// </summary>
        private static void ApplyHandyGlobalFontSize(double size)
        {
            SetApplicationResource("UiFontSize", size);
        }

        public double ToolbarIconFontSize
        {
            get => this._toolbarIconFontSize;
            set => this.SetToolbarIconFontSize(value, true);
        }

        public void PreviewToolbarIconFontSize(double value)
        {
            this.SetToolbarIconFontSize(value, false);
        }

        /// <summary>
        /// Clamps to 16..36 and uses the same 0.001 tolerance as the UI font size.
        /// </summary>
        private void SetToolbarIconFontSize(double value, bool save)
        {
            double size = Math.Clamp(value, 16, 36);
            if (Math.Abs(this._toolbarIconFontSize - size) <= 0.001)
            {
                return;
            }

            this._toolbarIconFontSize = size;
            this.OnPropertyChanged(nameof(this.ToolbarIconFontSize));
            ApplyHandyGlobalIconFontSize(size);
            if (save)
            {
                this.SaveToolbarIconFontSize(size);
            }
        }

        /// <summary>
        /// Box size is the icon size plus 14, rounded and clamped to 28..56. For example 16 gives
        /// 30 and 36 gives 50, so over the 16..36 input range the clamp bounds are not reached.
        /// </summary>
        private static void ApplyHandyGlobalIconFontSize(double size)
        {
            double boxSize = Math.Clamp(Math.Round(size + 14), 28, 56);
            SetApplicationResource("BorderIconBoxSize", boxSize);
            SetApplicationResource("ContextMenuIconFontSize", size);
        }

        /// <summary>
        /// When the key already exists in the top-level dictionary or any merged dictionary, the
        /// value is replaced where it was found, so the entry other resources resolve is the one
        /// that changes. Otherwise the key is added at the top level. Does nothing when no
        /// Application exists.
        /// </summary>
        private static void SetApplicationResource(object key, object value)
        {
            var application = Application.Current;
            if (application is null)
            {
                return;
            }

            if (!TrySetResource(application.Resources, key, value))
            {
                application.Resources[key] = value;
            }
        }

        /// <summary>
        /// Checks this dictionary's own keys first, then each merged dictionary depth-first in
        /// order, and stops at the first hit. Returns false when the key is not found anywhere.
        /// </summary>
        private static bool TrySetResource(ResourceDictionary resources, object key, object value)
        {
            if (resources.Contains(key))
            {
                resources[key] = value;
                return true;
            }

            foreach (ResourceDictionary mergedDictionary in resources.MergedDictionaries)
            {
                if (TrySetResource(mergedDictionary, key, value))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Each shortcut setter goes through SetShortcut, and the INI key is the same as the
        /// property name.
        /// </summary>
        public ShortcutBinding NavigationMapShortcutKey
        {
            get => this._navigationMapShortcutKey;
            set => this.SetShortcut(ref this._navigationMapShortcutKey, value, nameof(this.NavigationMapShortcutKey), "NavigationMapShortcutKey");
        }

        /// <summary>
        /// Read-only display text. SetShortcut raises its change notice by appending "Text" to the
        /// property name, so renaming one of these Text properties would silently stop its updates.
        /// </summary>
        public string NavigationMapShortcutKeyText => ShortcutBinding.FormatText(this.NavigationMapShortcutKey);

        public ShortcutBinding LabelImageVisibleShortcutKey
        {
            get => this._labelImageVisibleShortcutKey;
            set => this.SetShortcut(ref this._labelImageVisibleShortcutKey, value, nameof(this.LabelImageVisibleShortcutKey), "LabelImageVisibleShortcutKey");
        }

        public string LabelImageVisibleShortcutKeyText => ShortcutBinding.FormatText(this.LabelImageVisibleShortcutKey);

        public ShortcutBinding FullScreenShortcutKey
        {
            get => this._fullScreenShortcutKey;
            set => this.SetShortcut(ref this._fullScreenShortcutKey, value, nameof(this.FullScreenShortcutKey), "FullScreenShortcutKey");
        }

        public string FullScreenShortcutKeyText => ShortcutBinding.FormatText(this.FullScreenShortcutKey);

        public ShortcutBinding RotateDropdownShortcutKey
        {
            get => this._rotateDropdownShortcutKey;
            set => this.SetShortcut(ref this._rotateDropdownShortcutKey, value, nameof(this.RotateDropdownShortcutKey), "RotateDropdownShortcutKey");
        }

        public string RotateDropdownShortcutKeyText => ShortcutBinding.FormatText(this.RotateDropdownShortcutKey);

        public ShortcutBinding OpenPreviousSliceShortcutKey
        {
            get => this._openPreviousSliceShortcutKey;
            set => this.SetShortcut(ref this._openPreviousSliceShortcutKey, value, nameof(this.OpenPreviousSliceShortcutKey), "OpenPreviousSliceShortcutKey");
        }

        public string OpenPreviousSliceShortcutKeyText => ShortcutBinding.FormatText(this.OpenPreviousSliceShortcutKey);

        public ShortcutBinding OpenNextSliceShortcutKey
        {
            get => this._openNextSliceShortcutKey;
            set => this.SetShortcut(ref this._openNextSliceShortcutKey, value, nameof(this.OpenNextSliceShortcutKey), "OpenNextSliceShortcutKey");
        }

        public string OpenNextSliceShortcutKeyText => ShortcutBinding.FormatText(this.OpenNextSliceShortcutKey);

        public ShortcutBinding ZoomInShortcutKey
        {
            get => this._zoomInShortcutKey;
            set => this.SetShortcut(ref this._zoomInShortcutKey, value, nameof(this.ZoomInShortcutKey), "ZoomInShortcutKey");
        }

        public string ZoomInShortcutKeyText => ShortcutBinding.FormatText(this.ZoomInShortcutKey);

        public ShortcutBinding ZoomOutShortcutKey
        {
            get => this._zoomOutShortcutKey;
            set => this.SetShortcut(ref this._zoomOutShortcutKey, value, nameof(this.ZoomOutShortcutKey), "ZoomOutShortcutKey");
        }

        public string ZoomOutShortcutKeyText => ShortcutBinding.FormatText(this.ZoomOutShortcutKey);

        public ShortcutBinding ScreenshotShortcutKey
        {
            get => this._screenshotShortcutKey;
            set => this.SetShortcut(ref this._screenshotShortcutKey, value, nameof(this.ScreenshotShortcutKey), "ScreenshotShortcutKey");
        }

        public string ScreenshotShortcutKeyText => ShortcutBinding.FormatText(this.ScreenshotShortcutKey);

        public ShortcutBinding RotateClockwiseShortcutKey
        {
            get => this._rotateClockwiseShortcutKey;
            set => this.SetShortcut(ref this._rotateClockwiseShortcutKey, value, nameof(this.RotateClockwiseShortcutKey), "RotateClockwiseShortcutKey");
        }

        public string RotateClockwiseShortcutKeyText => ShortcutBinding.FormatText(this.RotateClockwiseShortcutKey);

        public ShortcutBinding RotateCounterClockwiseShortcutKey
        {
            get => this._rotateCounterClockwiseShortcutKey;
            set => this.SetShortcut(ref this._rotateCounterClockwiseShortcutKey, value, nameof(this.RotateCounterClockwiseShortcutKey), "RotateCounterClockwiseShortcutKey");
        }

        public string RotateCounterClockwiseShortcutKeyText => ShortcutBinding.FormatText(this.RotateCounterClockwiseShortcutKey);

        /// <summary>
        /// Rejects None, editing keys such as Back, Tab, Enter, Escape and Delete, the Windows and
        /// lone modifier keys, and the IME, system and dead-key placeholders. Every other key is
        /// allowed.
        /// </summary>
        public static bool IsAssignableShortcutKey(Key key)
        {
            bool reserved = key switch
            {
                Key.None or Key.Back or Key.Tab or Key.Enter or Key.Escape or Key.Delete
                    or Key.LWin or Key.RWin
                    or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
                    or Key.ImeProcessed or Key.System or Key.DeadCharProcessed => true,
                _ => false,
            };
            return !reserved;
        }

        private static ShortcutBinding ParseShortcutKey(string value, ShortcutBinding fallback)
        {
            return ShortcutBinding.Parse(value, fallback);
        }

        /// <summary>
        /// A binding with a reserved key is ignored without notice, and an equal binding is a
        /// no-op. Otherwise the field is replaced, both the binding and its Text companion are
        /// notified, and the INI file is rewritten at once.
        /// </summary>
        private void SetShortcut(ref ShortcutBinding shortcutField, ShortcutBinding value, string propertyName, string settingName)
        {
            if (!IsAssignableShortcutKey(value.Key))
            {
                return;
            }

            if (shortcutField.Equals(value))
            {
                return;
            }

            shortcutField = value;
            this.OnPropertyChanged(propertyName);
            this.OnPropertyChanged(propertyName + "Text");
            this.SetSetting(settingName, ShortcutBinding.ToStorageString(value));
        }

        /// <summary>
        /// Writes the backing fields directly instead of using the setters. This avoids
        /// SetShortcut's key check and its INI write-back while loading, and whatever
        /// ShortcutBinding.Parse returns is stored. The fallback binding is used when the stored
        /// text cannot be parsed.
        /// </summary>
        private void LoadShortcutSettings(IniFile initFile)
        {
            this._navigationMapShortcutKey = ParseShortcutKey(initFile.GetSetting("Default", "NavigationMapShortcutKey", Key.F1.ToString()), new ShortcutBinding(Key.F1, ModifierKeys.None));
            this.OnPropertyChanged(nameof(this.NavigationMapShortcutKey));
            this.OnPropertyChanged(nameof(this.NavigationMapShortcutKeyText));
            this._labelImageVisibleShortcutKey = ParseShortcutKey(initFile.GetSetting("Default", "LabelImageVisibleShortcutKey", "F2"), new ShortcutBinding(Key.F2, ModifierKeys.None));
            this.OnPropertyChanged(nameof(this.LabelImageVisibleShortcutKey));
            this.OnPropertyChanged(nameof(this.LabelImageVisibleShortcutKeyText));
            this._fullScreenShortcutKey = ParseShortcutKey(initFile.GetSetting("Default", "FullScreenShortcutKey", "F3"), new ShortcutBinding(Key.F3, ModifierKeys.None));
            this.OnPropertyChanged(nameof(this.FullScreenShortcutKey));
            this.OnPropertyChanged(nameof(this.FullScreenShortcutKeyText));
            this._rotateDropdownShortcutKey = ParseShortcutKey(initFile.GetSetting("Default", "RotateDropdownShortcutKey", "F4"), new ShortcutBinding(Key.F4, ModifierKeys.None));
            this.OnPropertyChanged(nameof(this.RotateDropdownShortcutKey));
            this.OnPropertyChanged(nameof(this.RotateDropdownShortcutKeyText));
            this._openPreviousSliceShortcutKey = ParseShortcutKey(initFile.GetSetting("Default", "OpenPreviousSliceShortcutKey", "A"), new ShortcutBinding(Key.A, ModifierKeys.None));
            this.OnPropertyChanged(nameof(this.OpenPreviousSliceShortcutKey));
            this.OnPropertyChanged(nameof(this.OpenPreviousSliceShortcutKeyText));
            this._openNextSliceShortcutKey = ParseShortcutKey(initFile.GetSetting("Default", "OpenNextSliceShortcutKey", "D"), new ShortcutBinding(Key.D, ModifierKeys.None));
            this.OnPropertyChanged(nameof(this.OpenNextSliceShortcutKey));
            this.OnPropertyChanged(nameof(this.OpenNextSliceShortcutKeyText));
            this._zoomInShortcutKey = ParseShortcutKey(initFile.GetSetting("Default", "ZoomInShortcutKey", "+"), new ShortcutBinding(Key.OemPlus, ModifierKeys.Shift));
            this.OnPropertyChanged(nameof(this.ZoomInShortcutKey));
            this.OnPropertyChanged(nameof(this.ZoomInShortcutKeyText));
            this._zoomOutShortcutKey = ParseShortcutKey(initFile.GetSetting("Default", "ZoomOutShortcutKey", "-"), new ShortcutBinding(Key.OemMinus, ModifierKeys.None));
            this.OnPropertyChanged(nameof(this.ZoomOutShortcutKey));
            this.OnPropertyChanged(nameof(this.ZoomOutShortcutKeyText));
            this._screenshotShortcutKey = ParseShortcutKey(initFile.GetSetting("Default", "ScreenshotShortcutKey", "F12"), new ShortcutBinding(Key.F12, ModifierKeys.None));
            this.OnPropertyChanged(nameof(this.ScreenshotShortcutKey));
            this.OnPropertyChanged(nameof(this.ScreenshotShortcutKeyText));
            this._rotateClockwiseShortcutKey = ParseShortcutKey(initFile.GetSetting("Default", "RotateClockwiseShortcutKey", "Ctrl+S"), new ShortcutBinding(Key.S, ModifierKeys.Control));
            this.OnPropertyChanged(nameof(this.RotateClockwiseShortcutKey));
            this.OnPropertyChanged(nameof(this.RotateClockwiseShortcutKeyText));
            this._rotateCounterClockwiseShortcutKey = ParseShortcutKey(initFile.GetSetting("Default", "RotateCounterClockwiseShortcutKey", "Ctrl+D"), new ShortcutBinding(Key.D, ModifierKeys.Control));
            this.OnPropertyChanged(nameof(this.RotateCounterClockwiseShortcutKey));
            this.OnPropertyChanged(nameof(this.RotateCounterClockwiseShortcutKeyText));
        }

        /// <summary>
        /// Writes every dialog-backed setting, changed or not, because the Preview methods change
        /// values without saving them. Each call reloads and rewrites the INI file, so this makes
        /// 18 separate load-and-save rounds.
        /// </summary>
        public void PersistSettingsFromDialog()
        {
            this.SaveRecordTrajectory(this.RecordTrajectory);
            this.SaveUseSuperResolution(this.UseSuperResolution);
            this.SaveVirtualMagnificationWarningVisible(this.VirtualMagnificationWarningVisible);
            this.SaveMagnificationMappingStandard(this.MagnificationMappingStandard);
            this.SaveListPreviewImageMode(this.ListPreviewImageMode);
            this.SaveUiFontSize(this.UiFontSize);
            this.SaveToolbarIconFontSize(this.ToolbarIconFontSize);
            this.SetSetting("NavigationMapShortcutKey", ShortcutBinding.ToStorageString(this.NavigationMapShortcutKey));
            this.SetSetting("LabelImageVisibleShortcutKey", ShortcutBinding.ToStorageString(this.LabelImageVisibleShortcutKey));
            this.SetSetting("FullScreenShortcutKey", ShortcutBinding.ToStorageString(this.FullScreenShortcutKey));
            this.SetSetting("RotateDropdownShortcutKey", ShortcutBinding.ToStorageString(this.RotateDropdownShortcutKey));
            this.SetSetting("OpenPreviousSliceShortcutKey", ShortcutBinding.ToStorageString(this.OpenPreviousSliceShortcutKey));
            this.SetSetting("OpenNextSliceShortcutKey", ShortcutBinding.ToStorageString(this.OpenNextSliceShortcutKey));
            this.SetSetting("ZoomInShortcutKey", ShortcutBinding.ToStorageString(this.ZoomInShortcutKey));
            this.SetSetting("ZoomOutShortcutKey", ShortcutBinding.ToStorageString(this.ZoomOutShortcutKey));
            this.SetSetting("ScreenshotShortcutKey", ShortcutBinding.ToStorageString(this.ScreenshotShortcutKey));
            this.SetSetting("RotateClockwiseShortcutKey", ShortcutBinding.ToStorageString(this.RotateClockwiseShortcutKey));
            this.SetSetting("RotateCounterClockwiseShortcutKey", ShortcutBinding.ToStorageString(this.RotateCounterClockwiseShortcutKey));
        }

        /// <summary>
        /// Accepts the configured binding, and also a bare numpad Add whenever the configured key
        /// is a plus key. With the default Shift+OemPlus, both Shift+= on the main keyboard and
        /// numpad + with no modifiers zoom in.
        /// </summary>
        private static bool MatchesZoomInShortcut(ShortcutBinding shortcut, Key key, ModifierKeys modifiers)
        {
            if (shortcut.Matches(key, modifiers))
            {
                return true;
            }

            bool isPlusKey = shortcut.Key == Key.Add || shortcut.Key == Key.OemPlus;
            return isPlusKey && key == Key.Add && modifiers == ModifierKeys.None;
        }

        /// <summary>
        /// Same idea for zooming out: a bare numpad Subtract also matches whenever the configured
        /// key is a minus key.
        /// </summary>
        private static bool MatchesZoomOutShortcut(ShortcutBinding shortcut, Key key, ModifierKeys modifiers)
        {
            if (shortcut.Matches(key, modifiers))
            {
                return true;
            }

            bool isMinusKey = shortcut.Key == Key.Subtract || shortcut.Key == Key.OemMinus;
            return isMinusKey && key == Key.Subtract && modifiers == ModifierKeys.None;
        }

        /// <summary>
        /// Steps 5 degrees and wraps once, so 357 becomes 362 and then 2. A single subtraction is
        /// enough only if the angle is already in 0..360.
        /// </summary>
        private static void RotateClockwise(MapPageViewModel page)
        {
            double angle = page.MapRotateAngle + 5;
            if (angle >= 360)
            {
                angle -= 360;
            }
            page.MapRotateAngle = angle;
        }

        /// <summary>
        /// Steps back 5 degrees and wraps once, so 3 becomes -2 and then 358.
        /// </summary>
        private static void RotateCounterClockwise(MapPageViewModel page)
        {
            double angle = page.MapRotateAngle - 5;
            if (angle < 0)
            {
                angle += 360;
            }
            page.MapRotateAngle = angle;
        }

        /// <summary>
        /// Order matters here: a 1x1 grid page is created first, so commands and LoadSubItems have
        /// a selected page. Then the folder tree root is built, stored settings and language are
        /// read, the last folder is restored, colour tables and global colour parameters are
        /// loaded, the models are loaded, and the pipe listener starts last.
        /// </summary>
        public MainWindowViewModel()
        {
            var mapPageViewModel = new MapPageViewModel { Row = 0, Column = 0, MainModel = this };
            MapPageViewModelItems.Add(mapPageViewModel);
            SelectedPageViewModelItem = mapPageViewModel;

            this.LoadInitialFileSystemItems();

            // Subscribed before LoadGlobalColorParams, so each later colour change of the main
            // model rewrites the global XML file.
            this.ColorParamsChanged += this.MainWindowViewModel_ColorParamsChanged;

            // Defaults used when the INI file cannot be read. A readable file with an empty Lan
            // entry also ends up as Chinese further down.
            string lanStr = "Chinese";
            string path = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // One try block covers every stored setting. If loading or any read throws, the
            // remaining reads are skipped, values read before the failure are kept, and the rest
            // keep their field defaults.
            try
            {
                var initFile = new IniFile();
                initFile.Load(this._iniFile);
                lanStr = initFile.GetSetting("Default", "Lan", string.Empty);
                path = initFile.GetSetting("Default", "Path", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                this.LabelImageTransform = initFile.GetSetting("Default", "LabelTransform", string.Empty);
                this._recordTrajectory = initFile.GetSetting("Default", "RecordTrajectory", false);
                this.OnPropertyChanged(nameof(this.RecordTrajectory));
                this._useSuperResolution = initFile.GetSetting("Default", "UseSuperResolution", false);
                this.OnPropertyChanged(nameof(this.UseSuperResolution));
                this._virtualMagnificationWarningVisible = initFile.GetSetting("Default", "VirtualMagnificationWarningVisible", false);
                this.OnPropertyChanged(nameof(this.VirtualMagnificationWarningVisible));
                string magnificationMappingStandardStr = initFile.GetSetting("Default", "MagnificationMappingStandard", nameof(MagnificationMappingStandard.DomesticGeneral));
                // Parsing ignores case, and any unknown text falls back to DomesticGeneral.
                // Enum.TryParse also accepts numeric strings, which map to the matching underlying
                // value.
                this._magnificationMappingStandard = Enum.TryParse(magnificationMappingStandardStr, true, out MagnificationMappingStandard standard)
                    ? standard
                    : MagnificationMappingStandard.DomesticGeneral;
                this.OnPropertyChanged(nameof(this.MagnificationMappingStandard));
                string listPreviewImageModeStr = initFile.GetSetting("Default", "ListPreviewImageMode", nameof(ListPreviewImageMode.Preview));
                this._listPreviewImageMode = Enum.TryParse(listPreviewImageModeStr, true, out ListPreviewImageMode listPreviewImageMode)
                    ? listPreviewImageMode
                    : ListPreviewImageMode.Preview;
                this.OnPropertyChanged(nameof(this.ListPreviewImageMode));
                string uiFontSizeStr = initFile.GetSetting("Default", "UiFontSize", "13");
                // Invariant culture matches SaveUiFontSize, so a value such as 13.5 round-trips on
                // any system locale. Unparsable text keeps the default of 13, and loaded values
                // are clamped just as the setter clamps them.
                if (double.TryParse(uiFontSizeStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double uiFontSize))
                {
                    this._uiFontSize = Math.Clamp(uiFontSize, 9, 72);
                }

                // Applied even when parsing failed, so the resource always reflects the field once
                // this line is reached.
                ApplyHandyGlobalFontSize(this._uiFontSize);
                this.OnPropertyChanged(nameof(this.UiFontSize));
                string toolbarIconFontSizeStr = initFile.GetSetting("Default", "ToolbarIconFontSize", "16");
                if (double.TryParse(toolbarIconFontSizeStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double toolbarIconFontSize))
                {
                    this._toolbarIconFontSize = Math.Clamp(toolbarIconFontSize, 16, 36);
                }

                ApplyHandyGlobalIconFontSize(this._toolbarIconFontSize);
                this.OnPropertyChanged(nameof(this.ToolbarIconFontSize));
                this.LoadShortcutSettings(initFile);
            }
            catch (Exception e)
            {
                Trace.WriteLine($"{e}");
            }

            if (string.IsNullOrEmpty(lanStr))
            {
                lanStr = "Chinese";
            }

            // Assigned through the property so the resource dictionary gets loaded. Since this is
            // the first assignment, nothing is written back. A name that is not a Language value
            // leaves the property unassigned here.
            if (Enum.TryParse(lanStr, true, out Language language))
            {
                Language = language;
            }

            // The stored folder is restored only when Global.NewFilePath is null; otherwise this
            // whole block is skipped.
            if (Global.NewFilePath == null)
            {
                // Falls back to the desktop when the saved folder no longer exists.
                if (!Directory.Exists(path))
                {
                    this.CurrentSlicePath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                }
                else
                {
                    this.CurrentSlicePath = path;
                }
                // Set directly instead of through SetCurrentSlicePath, so restoring the start
                // folder does not create a back-history entry. LoadSubItems then calls
                // SetCurrentSlicePath with the same path, which records nothing.
                this.BrowseAddressText = CurrentSlicePath;
                UpdateBrowseAddressSegments(CurrentSlicePath);
                // Cleared so that a leaf left from an earlier build cannot be mistaken for this
                // one.
                _buildedTreeLeafItem = null;
                BuildDirItemParentTree(CurrentSlicePath);
                SelectedItem = _buildedTreeLeafItem;
                if (SelectedItem != null)
                {
                    // LoadSubItems starts the background listing, and SelectDirectoryItem expands
                    // the chain from the drive down to this folder.
                    this.LoadSubItems(SelectedItem);
                    SelectDirectoryItem(SelectedItem);
                }
            }

            // Both colour lookup tables are read from files in the startup folder.
            GlobalColorTable.InitBrilliant(System.Windows.Forms.Application.StartupPath + @"\real.lut");
            GlobalColorTable.InitReal(System.Windows.Forms.Application.StartupPath + @"\real2.lut");
            this.LoadGlobalColorParams();

            // Each model path is read and logged before its model is built. If the first model
            // fails, the second is not attempted, and the exception is only logged.
            try
            {
                var modelIniFile = new IniFile();
                modelIniFile.Load(this._modelConfigFile);
                string tctModelPath = modelIniFile.GetSetting("Default", "TCTPath", string.Empty);
                logger.Info("加载模型" + tctModelPath);
                SlideSourceBase.TCTSuperResolutionV2 = new OpenSlideSharp.BruTile.SuperResolutionV2(tctModelPath);
                tctModelPath = modelIniFile.GetSetting("Default", "IHCHETPath", string.Empty);
                logger.Info("加载模型" + tctModelPath);
                SlideSourceBase.IHCHESuperResolutionV2 = new OpenSlideSharp.BruTile.SuperResolutionV2(tctModelPath);
            }
            catch (Exception e)
            {
                logger.Error($"加载模型失败{e}");
            }

            this.CreatePipeServer();

            
        }

        /// <summary>
        /// Disposes any earlier instance and creates an inbound message-mode pipe. Its access rule
        /// grants the local Users group read and write. It then starts an asynchronous wait whose
        /// callback gets the stream as its state. Failures are only logged, so after an error
        /// nothing listens until this is called again.
        /// </summary>
        private void CreatePipeServer()
        {
            try
            {
                PipeServer?.Dispose();
                PipeSecurity ps = new PipeSecurity();
                ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                // Allowing two instances lets the callback create the next listener while the
                // stream it just accepted is still open.
                PipeServer = NamedPipeServerStreamAcl.Create("djyview", PipeDirection.In, 2, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 0, 0, ps, HandleInheritability.None);
                PipeServer.BeginWaitForConnection(new AsyncCallback(this.WaitForConnectionCallBack), this.PipeServer);
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error($"Create pipe server error: {e}");
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when a client connects. It reads one line, starts a fresh
        /// listener, and hands the path to the UI thread at Input priority because OpenSlice
        /// touches bound collections.
        /// </summary>
        private void WaitForConnectionCallBack(IAsyncResult ar)
        {
            NamedPipeServerStream pipeServer = null;

            try
            {
                pipeServer = ar.AsyncState as NamedPipeServerStream;
                pipeServer.EndWaitForConnection(ar);

                using (StreamReader sr = new StreamReader(pipeServer))
                {
                    // Once the reader owns the stream, the local is cleared so the finally block
                    // does not dispose it a second time.
                    pipeServer = null;
                    // Only the first line counts; anything the client sends after it is ignored. A
                    // null or empty line is dropped on the UI side.
                    string filePath = sr.ReadLine();

                    // Starts the next listener before the open is dispatched, so a second request
                    // can connect while this one is still being handled.
                    CreatePipeServer();
                    Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                    {
                        if (!string.IsNullOrEmpty(filePath))
                        {
                            OpenSlice(filePath);
                        }
                    }));
                }
            }
            catch (Exception e)
            {
                // Any failure in connecting or reading restarts the listener, so a single bad
                // client does not end pipe handling.
                Trace.WriteLine($"Pipe connection error: {e}");
                CreatePipeServer();
            }
            finally
            {
                pipeServer?.Dispose();
            }
        }

        /// <summary>
        /// Exact lookup only, ignoring case. No path normalisation or tree building happens here.
        /// </summary>
        private FileSystemItem FindItem(string filePath)
        {
            if (this._commonItemByFullPath.TryGetValue(filePath, out FileSystemItem item))
            {
                return item;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The factory runs only on a cache miss. The new item is stored under its own FullPath,
        /// which is filled from the lookup path only when the factory left it empty.
        /// </summary>
        private FileSystemItem GetOrAddCommonItem(string fullPath, Func<FileSystemItem> createItem)
        {
            if (this._commonItemByFullPath.TryGetValue(fullPath, out FileSystemItem item))
            {
                return item;
            }
            else
            {
                var newItem = createItem();
                if (string.IsNullOrEmpty(newItem.FullPath))
                {
                    newItem.FullPath = fullPath;
                }
                this._commonItemByFullPath[newItem.FullPath] = newItem;
                return newItem;
            }
        }

        /// <summary>
        /// Items without a path are returned unregistered. An existing cached item wins, except
        /// that a DcmSliceItem replaces a plain cached item for the same path, taking over its
        /// parent link and Opened flag. This covers a DICOM slice folder first cached as an
        /// ordinary directory node.
        /// </summary>
        private FileSystemItem GetOrAddCommonItem(FileSystemItem item)
        {
            if (string.IsNullOrEmpty(item.FullPath))
            {
                return item;
            }

            if (this._commonItemByFullPath.TryGetValue(item.FullPath, out FileSystemItem existing))
            {
                if (item is DcmSliceItem && existing is not DcmSliceItem)
                {
                    item.ParentFileSystemItem = existing.ParentFileSystemItem;
                    item.Opened = existing.Opened;
                    this._commonItemByFullPath[item.FullPath] = item;
                    return item;
                }

                return existing;
            }
            this._commonItemByFullPath[item.FullPath] = item;

            return item;
        }

        /// <summary>
        /// Keeps the text on display, which may be a slice file path, and swaps in the folder path
        /// for editing.
        /// </summary>
        public void StartAddressBarEditing()
        {
            this._browseAddressTextBeforeEdit = this.BrowseAddressText;
            this.BrowseAddressText = this.CurrentSlicePath;
            this.IsAddressBarEditing = true;
        }

        /// <summary>
        /// Restores the saved text, or the folder path when editing never started through
        /// StartAddressBarEditing.
        /// </summary>
        public void CancelAddressBarEditing()
        {
            this.BrowseAddressText = this._browseAddressTextBeforeEdit ?? this.CurrentSlicePath;
            this._browseAddressTextBeforeEdit = null;
            this.IsAddressBarEditing = false;
        }

        /// <summary>
        /// Returns true when the typed path was handled and false when it was reverted. A DICOM
        /// slice folder or a file is opened as a slice, and any other folder is listed. On failure,
        /// editing mode is left as it was and only the text is reset.
        /// </summary>
        public bool NavigateBrowseAddress()
        {
            var pathText = NormalizeDirectoryPath(this.BrowseAddressText);
            if (pathText is null)
            {
                this.BrowseAddressText = this._browseAddressTextBeforeEdit ?? this.CurrentSlicePath;
                this._browseAddressTextBeforeEdit = null;
                return false;
            }

            if (Directory.Exists(pathText))
            {
                if (DcmSliceItem.IsDcmSliceItem(pathText))
                {
                    OpenSlice(pathText);
                    this.BrowseAddressText = pathText;
                }
                else
                {
                    this.NavigateToDirectory(pathText);
                }
                this.IsAddressBarEditing = false;
                return true;
            }
            if (File.Exists(pathText))
            {
                OpenSlice(pathText);
                this.BrowseAddressText = pathText;
                this.IsAddressBarEditing = false;
                this._browseAddressTextBeforeEdit = null;
                return true;
            }

            this.BrowseAddressText = this._browseAddressTextBeforeEdit ?? this.CurrentSlicePath;
            this._browseAddressTextBeforeEdit = null;
            return false;
        }

        /// <summary>
        /// A file path is turned into its folder, and DICOM slice folders are refused because they
        /// are opened as slices, not listed. A cached node is reused; otherwise the ancestor chain
        /// is built. The node is selected before LoadSubItems runs, and LoadSubItems records the
        /// history step and saves the path.
        /// </summary>
        public void NavigateToDirectory(string path)
        {
            path = NormalizeDirectoryPath(path);
            if (path is null)
            {
                return;
            }
            if (File.Exists(path))
            {
                // Path.GetDirectoryName returns null for a root path, which the next check
                // rejects.
                path = Path.GetDirectoryName(path);
            }

            if (path is null || !Directory.Exists(path) || DcmSliceItem.IsDcmSliceItem(path))
            {
                return;
            }

            // Normalised paths keep the separator only at a root, which matches how drive nodes
            // are keyed, for example "C:\".
            var item = FindItem(path);
            if (item is null)
            {
                _buildedTreeLeafItem = null;
                BuildDirItemParentTree(path);
                item = _buildedTreeLeafItem;
            }
            if (item is null)
            {
                return;
            }

            SelectDirectoryItem(item);
            this.LoadSubItems(item);
            this.IsAddressBarEditing = false;
            this._browseAddressTextBeforeEdit = null;
        }

        /// <summary>
        /// Pops from the back stack and pushes the current folder onto the forward stack.
        /// </summary>
        public bool BrowseBack()
        {
            return NavigateBrowseHistory(this._browseBackHistory, this._browseForwardHistory);
        }

        /// <summary>
        /// Mirror of BrowseBack, with the stacks swapped.
        /// </summary>
        public bool BrowseForward()
        {
            return NavigateBrowseHistory(this._browseForwardHistory, this._browseBackHistory);
        }
        /// <summary>
        /// Pops until it finds a usable entry. Entries that cannot be normalised, that equal the
        /// current path, or that no longer exist are discarded. An empty stack returns false.
        /// Example: back [A, B], current C; B is popped and exists, C goes onto forward, and B is
        /// shown, leaving back [A] and forward [C].
        /// </summary>
        private bool NavigateBrowseHistory(Stack<string> sourceHistory, Stack<string> targetHistory)
        {
            string targetPath;
            while (true)
            {
                if (!sourceHistory.TryPop(out targetPath))
                {
                    this.NotifyBrowseHistoryChanged();
                    return false;
                }
                targetPath = NormalizeDirectoryPath(targetPath);
                if (targetPath is null)
                {
                    continue;
                }
                string currentPath = NormalizeDirectoryPath(this.CurrentSlicePath);
                if (PathsEqual(currentPath, targetPath))
                {
                    continue;
                }
                if (Directory.Exists(targetPath) || File.Exists(targetPath))
                {
                    break;
                }
            }

            string historyCurrentPath = NormalizeDirectoryPath(this.CurrentSlicePath);
            // The current path goes onto the other stack only if it is valid and differs from the
            // target.
            if (historyCurrentPath is not null && !PathsEqual(historyCurrentPath, targetPath))
            {
                targetHistory.Push(historyCurrentPath);
            }

            // Suppresses SetCurrentSlicePath's own history push and forward-stack clearing. The
            // finally block clears the flag even if navigation throws, so later folder changes are
            // recorded again.
            this._isNavigatingBrowseHistory = true;
            try
            {
                this.NavigateToPath(targetPath);
            }
            finally
            {
                this._isNavigatingBrowseHistory = false;
                this.NotifyBrowseHistoryChanged();
            }
            return true;
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the test reads as (DICOM slice folder) or
        /// (existing file). Either one opens as a slice, and everything else goes to
        /// NavigateToDirectory.
        /// </summary>
        public void NavigateToPath(string path)
        {
            path = NormalizeDirectoryPath(path);
            if (path is null)
            {
                return;
            }

            if (Directory.Exists(path) && DcmSliceItem.IsDcmSliceItem(path) || File.Exists(path))
            {
                this.OpenSlice(path);
                this.BrowseAddressText = path;
                return;
            }

            this.NavigateToDirectory(path);
        }

        /// <summary>
        /// Deselects the previous node only when it differs, then selects and expands this node and
        /// every ancestor so the tree scrolls to a visible path.
        /// </summary>
        private void SelectDirectoryItem(FileSystemItem item)
        {
            if (SelectedItem is not null && SelectedItem != item)
            {
                SelectedItem.IsSelected = false;
            }

            SelectedItem = item;
            item.IsSelected = true;
            item.IsExpanded = true;

            FileSystemItem parentItem = item.ParentFileSystemItem;
            while (parentItem is not null)
            {
                parentItem.IsExpanded = true;
                parentItem = parentItem.ParentFileSystemItem;
            }
        }

        private void MainWindowViewModel_ColorParamsChanged(object sender, EventArgs e)
        {
            this.SaveGlobalColorParams();
        }

        /// <summary>
        /// Lazily yields pages that have a slice open and a slide source, in grid order.
        /// </summary>
        private IEnumerable<MapPageViewModel> GetOpenedImageAdjustmentPages()
        {
            foreach (MapPageViewModel page in this.MapPageViewModelItems)
            {
                if (!page.SliceNotOpened && page.SlideSource is not null)
                {
                    yield return page;
                }
            }
        }

        /// <summary>
        /// Calling again for the page already being edited only re-exposes it and keeps the first
        /// snapshot, so a later revert goes back to the state before editing began. Starting on a
        /// different page drops the previous snapshot without restoring it.
        /// </summary>
        public void BeginImageAdjustmentEdit(MapPageViewModel pageModel)
        {
            if (this._imageAdjustmentEditPageViewModelItem == pageModel && this._imageAdjustmentEditOriginalParams is not null)
            {
                this.ImageAdjustmentSourcePageViewModelItem = pageModel;
                return;
            }

            this._imageAdjustmentEditPageViewModelItem = pageModel;
            this._imageAdjustmentEditOriginalParams = pageModel.CreateColorParamsSnapshot();
            this.ImageAdjustmentSourcePageViewModelItem = pageModel;
        }

        /// <summary>
        /// State is cleared before the restore, so the panel is closed even when nothing is
        /// restored. The snapshot is restored when pageModel is null or is the edited page. A
        /// mismatched page ends the session without reverting anything.
        /// </summary>
        public void EndImageAdjustmentEdit(MapPageViewModel pageModel)
        {
            var editPageModel = this._imageAdjustmentEditPageViewModelItem;
            var originalParams = this._imageAdjustmentEditOriginalParams;

            this._imageAdjustmentEditPageViewModelItem = null;
            this._imageAdjustmentEditOriginalParams = null;
            this.ImageAdjustmentSourcePageViewModelItem = null;

            if (editPageModel is null || originalParams is null)
            {
                return;
            }

            if (pageModel is not null && editPageModel != pageModel)
            {
                return;
            }

            editPageModel.RestoreColorParams(originalParams);
        }

        /// <summary>
        /// Used before switching slices with a shortcut. Uncommitted adjustments are reverted
        /// through EndImageAdjustmentEdit, and the popup of the page that was being edited is
        /// closed.
        /// </summary>
        private void CloseImageAdjustmentForShortcut()
        {
            var editPageModel = this._imageAdjustmentEditPageViewModelItem;
            this.EndImageAdjustmentEdit(editPageModel);
            if (editPageModel?.ImageAdjustmentIsOpen == true)
            {
                editPageModel.ImageAdjustmentIsOpen = false;
            }
        }

        /// <summary>
        /// Makes the current parameters the new baseline, so ending the session later keeps what
        /// was applied. Has no effect if source is not the page under edit.
        /// </summary>
        private void CommitImageAdjustmentEdit(MapPageViewModel source)
        {
            if (this._imageAdjustmentEditPageViewModelItem == source)
            {
                this._imageAdjustmentEditOriginalParams = source.CreateColorParamsSnapshot();
            }
        }

        [RelayCommand]
        public void ColorModeReset(MapPageViewModel targetPage)
        {
            targetPage ??= this.ImageAdjustmentSourcePageViewModelItem ?? this.SelectedPageViewModelItem ?? this.MapPageViewModelItems.FirstOrDefault();
            targetPage?.ResetColorParams();
        }

        [RelayCommand]
        public void ApplyImageAdjustmentToAllOpenImages(MapPageViewModel source)
        {
            source ??= this.ImageAdjustmentSourcePageViewModelItem ?? this.SelectedPageViewModelItem ?? this.MapPageViewModelItems.FirstOrDefault();
            if (source?.SlideSource is null)
            {
                return;
            }

            var directorySlicePaths = GetImageAdjustmentDirectorySlicePaths(source).ToList();
            if (directorySlicePaths.Count == 0)
            {
                // A page applies its own parameters, which pushes the edited values to its slide.
                source.ApplyColorParams(source);
                this.CommitImageAdjustmentEdit(source);
                return;
            }

            // Open pages keyed by normalised slice path. When one slice is open in several grid
            // pages, only the first in grid order is kept, so ToDictionary never sees a duplicate
            // key.
            var openedPagesByPath = this.GetOpenedImageAdjustmentPages()
                .Select(page => new
                {
                    Page = page,
                    SlicePathKey = GetImageAdjustmentSlicePathKey(page.SliceItem?.FullPath)
                })
                .Where(item => !string.IsNullOrWhiteSpace(item.SlicePathKey))
                .GroupBy(item => item.SlicePathKey!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.First(),
                    StringComparer.OrdinalIgnoreCase);

            foreach (var slicePath in directorySlicePaths)
            {
                var slicePathKey = GetImageAdjustmentSlicePathKey(slicePath);
                if (slicePathKey is not null && openedPagesByPath.TryGetValue(slicePathKey, out var openedPage))
                {
                    // Each target gets its own copy, so a Brilliant-to-Real downgrade for one
                    // slice does not affect the others.
                    openedPage.Page.ApplyColorParams(CreateImageAdjustmentParamsForTarget(source, slicePath, openedPage.Page));
                    continue;
                }

                SavePersonalizedColorParams(slicePath, CreateImageAdjustmentParamsForTarget(source, slicePath, null));
            }

            this.CommitImageAdjustmentEdit(source);
        }

        /// <summary>
        /// Copies every colour parameter from source. Brilliant is changed to Real when the target
        /// cannot show it, and other modes are kept.
        /// </summary>
        private static ColorParamsModel CreateImageAdjustmentParamsForTarget(ColorParamsModel source, string slicePath, MapPageViewModel openedPage)
        {
            var targetParams = new ColorParamsModel();
            targetParams.CopyColorParamsFrom(source);

            if (targetParams.ColorMode == d_Viewer.ColorMode.Brilliant &&
                !TargetSupportsBrilliantColor(slicePath, openedPage))
            {
                targetParams.ColorMode = d_Viewer.ColorMode.Real;
            }

            return targetParams;
        }

        /// <summary>
        /// An open page answers from its own visibility flags. For an unopened slice the answer is
        /// based on its path alone.
        /// </summary>
        private static bool TargetSupportsBrilliantColor(string slicePath, MapPageViewModel openedPage)
        {
            if (openedPage is not null)
            {
                return openedPage.ColorModeVisible && openedPage.BrilliantColorModeVisible;
            }

            return !IsBrilliantColorUnsupportedSlicePath(slicePath);
        }

        /// <summary>
        /// .prilavel files and DICOM slice folders are treated as lacking Brilliant; every other
        /// path is assumed to support it.
        /// </summary>
        private static bool IsBrilliantColorUnsupportedSlicePath(string slicePath)
        {
            if (string.Equals(Path.GetExtension(slicePath), ".prilavel", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return Directory.Exists(slicePath) && DcmSliceItem.IsDcmSliceItem(slicePath);
        }

        [RelayCommand]
        public void ApplyImageAdjustmentToCurrentSelectedImage(MapPageViewModel source)
        {
            // Falls back only to the adjustment source page, not to the selected page, so with no
            // session open and no argument it does nothing.
            source ??= this.ImageAdjustmentSourcePageViewModelItem;
            if (source?.SlideSource is null)
            {
                return;
            }

            source.ApplyColorParams(source);
            this.CommitImageAdjustmentEdit(source);
        }

        /// <summary>
        /// Lazily lists the slice files in the folder that holds the source slice, pattern by
        /// pattern, followed by the DICOM slice subfolders. A pattern that fails to enumerate is
        /// logged and skipped. The set ensures a path matched more than once is yielded only once.
        /// </summary>
        private static IEnumerable<string> GetImageAdjustmentDirectorySlicePaths(MapPageViewModel source)
        {
            var slicePath = source.SliceItem?.FullPath;
            if (string.IsNullOrWhiteSpace(slicePath))
            {
                yield break;
            }

            string directoryPath = Directory.Exists(slicePath)
                ? Path.GetDirectoryName(slicePath)
                : Path.GetDirectoryName(slicePath);
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                yield break;
            }
            if (!Directory.Exists(directoryPath))
            {
                yield break;
            }

            string[] sliceFilePatterns = { "*.svs", "*.tif", "*.prilavel", "*.qptiff", "*.csp" };
            HashSet<string> seenPaths = new(StringComparer.OrdinalIgnoreCase);
            foreach (var pattern in sliceFilePatterns)
            {
                IEnumerable<string> files;
                try
                {
                    files = Directory.GetFiles(directoryPath, pattern);
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e);
                    continue;
                }

                foreach (var path in files)
                {
                    if (seenPaths.Add(path))
                    {
                        yield return path;
                    }
                }
            }

            foreach (var path in GetDcmSliceDirectories(directoryPath))
            {
                if (seenPaths.Add(path))
                {
                    yield return path;
                }
            }
        }

        /// <summary>
        /// An unreadable folder yields nothing. Otherwise it yields only subfolders that
        /// DcmSliceItem.IsDcmSliceItem accepts.
        /// </summary>
        private static IEnumerable<string> GetDcmSliceDirectories(string directoryPath)
        {
            string[] directories;
            try
            {
                directories = Directory.GetDirectories(directoryPath);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                yield break;
            }

            foreach (var directory in directories)
            {
                if (DcmSliceItem.IsDcmSliceItem(directory))
                {
                    yield return directory;
                }
            }
        }

        /// <summary>
        /// Maps a file inside a DICOM slice folder to that folder, so a page opened from a
        /// component file and the folder path give the same key. If mapping or normalising throws,
        /// the raw path is trimmed and returned without normalisation.
        /// </summary>
        private static string GetImageAdjustmentSlicePathKey(string slicePath)
        {
            if (string.IsNullOrWhiteSpace(slicePath))
            {
                return null;
            }

            try
            {
                return NormalizeImageAdjustmentSlicePathKey(DcmSliceItem.GetWsDicomSliceFolderFromFile(slicePath) ?? slicePath);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return slicePath.Trim();
            }
        }

        /// <summary>
        /// Resolves to a full path with native separators and drops one trailing separator unless
        /// the path is only a root. For example "C:/data/s1/" becomes "C:\data\s1", while "C:\"
        /// stays as it is.
        /// </summary>
        private static string NormalizeImageAdjustmentSlicePathKey(string slicePath)
        {
            var fullPath = Path.GetFullPath(slicePath)
                .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
                .Trim();

            var root = Path.GetPathRoot(fullPath);
            if (fullPath.Length > (root?.Length ?? 0))
            {
                fullPath = fullPath.TrimEnd(Path.DirectorySeparatorChar);
            }

            return fullPath;
        }

        [RelayCommand]
        private void TogglePage()
        {
            // Switches between the two page types; OnWindowPageTypeChanged then notifies the grid
            // pages.
            this.WindowPageType = this.WindowPageType == PageType.SlicePage ? PageType.MapPage : PageType.SlicePage;
        }

        [RelayCommand]
        private void Fit()
        {
            // First() throws on an empty grid; the constructor and UpdateMapList keep at least one
            // page in the usual flow.
            this.SelectedPageViewModelItem ??= this.MapPageViewModelItems.First();
            this.SelectedPageViewModelItem.Fit();
        }

        [RelayCommand]
        private void ZoomTo(string level)
        {
            this.SelectedPageViewModelItem ??= this.MapPageViewModelItems.First();
            // The command parameter has to be an integer string, otherwise int.Parse throws
            // FormatException.
            this.SelectedPageViewModelItem.ZoomTo(int.Parse(level));
        }

        [RelayCommand]
        private void ZoomTo1V1()
        {
            this.SelectedPageViewModelItem ??= this.MapPageViewModelItems.First();
            this.SelectedPageViewModelItem.ZoomTo1V1();
        }

        [RelayCommand]
        private void ClearTrace()
        {
            this.SelectedPageViewModelItem ??= this.MapPageViewModelItems.First();
            this.SelectedPageViewModelItem.ClearTrace();
        }

        [RelayCommand]
        private void AutoPlay()
        {
            this.SelectedPageViewModelItem ??= this.MapPageViewModelItems.First();
            this.SelectedPageViewModelItem.AutoPlay();
        }

        [RelayCommand]
        private void FormatConversion()
        {
            // Starts the converter from a fixed subfolder of the startup folder. Process.Start
            // throws if it is missing.
            Process.Start(@$"{System.Windows.Forms.Application.StartupPath}\d-converter\d-converter.exe");
        }

        [RelayCommand]
        private void About()
        {
            // Modal, owned by the main window, and bound to this view model.
            new AboutDialog() { DataContext = this, Owner = Application.Current.MainWindow }.ShowDialog();
        }

        [RelayCommand]
        private void Settings()
        {
            // The dialog's view model wraps this instance and uses its properties and Preview
            // methods.
            new SettingsDialog(new SettingsDialogViewModel(this)) { Owner = Application.Current.MainWindow }.ShowDialog();
        }

        [RelayCommand]
        private void CellCounting()
        {
            this.SelectedPageViewModelItem ??= this.MapPageViewModelItems.First();
            this.SelectedPageViewModelItem.CellCounting();
        }

        public void GotoSlicePage()
        {
            this.WindowPageType = PageType.SlicePage;
        }

        /// <summary>
        /// Links a folder into the cached tree by walking up its parents until it reaches a cached
        /// ancestor or the root. Example with only "C:\" cached and target "C:\a\b": b is created
        /// and becomes the leaf, a is created and takes b, and "C:\" is found, expanded, and takes
        /// a. Because Desktop and other default folders are cached, paths below them attach under
        /// those shortcut nodes instead of under the drive.
        /// </summary>
        private void BuildDirItemParentTree(string childItemParentPath, FileSystemItem childItem = null)
        {
            if (this._commonItemByFullPath.TryGetValue(childItemParentPath, out var parentItem))
            {
                if (childItem is null)
                {
                    // 符合添加新节点的情况
                    _buildedTreeLeafItem = parentItem;
                    return;
                }
                else
                {
                    // A cached ancestor is expanded and given a Dirs collection if needed, and the
                    // chain is attached to it.
                    parentItem.IsExpanded = true;
                    parentItem.Dirs ??= new FileSystemItemCollection();
                    parentItem.AddOrGetDir(childItem);
                    return;
                }
            }
            else
            {
                // Uncached ancestors are created expanded, with an empty Dirs collection, so the
                // chain shows open in the tree.
                parentItem = this.GetOrAddCommonItem(childItemParentPath, () =>
                    new FileSystemItem(childItemParentPath)
                    {
                        Dirs = new FileSystemItemCollection(),
                        IsExpanded = true,
                    });
                if (childItem is not null)
                {
                    parentItem.AddOrGetDir(childItem);
                }
                else
                {
                    _buildedTreeLeafItem = parentItem;
                }

                // Path.GetDirectoryName returns null at a root, which ends the recursion.
                var parentDirPath = Path.GetDirectoryName(childItemParentPath);
                if (parentDirPath is not null)
                {
                    this.BuildDirItemParentTree(parentDirPath, parentItem);
                }
            }
        }

        /// <summary>
        /// Runs only while the root is null. The default user folders are added first, then every
        /// drive, and each is registered in the path cache so later tree building can attach to
        /// them.
        /// </summary>
        public void LoadInitialFileSystemItems()
        {
            if (FileSystemRootItem is null)
            {
                this.FileSystemRootItem = new FileSystemItem()
                {
                    Dirs = new(),
                };
                string[] defaultFolderPaths = new[]
                {
                        Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        DownloadPathHelper.GetDownloadsPath(),
                    };
                foreach (var folderPath in defaultFolderPaths)
                {
                    var item = this.GetOrAddCommonItem(folderPath, () => new FileSystemItem(folderPath));
                    FileSystemRootItem.AddOrGetDir(item);
                }

                var drives = DriveInfo.GetDrives();
                foreach (var drive in drives)
                {
                    // Drive names such as "C:\" are shown without the trailing separator but keyed
                    // with it, which matches normalised root paths.
                    var item = this.GetOrAddCommonItem(drive.Name, () => new FileSystemItem()
                    {
                        Name = TrimTrailingSlash(drive.Name),
                        FullPath = drive.Name,
                        IsDirectory = true,
                    });
                    FileSystemRootItem.AddOrGetDir(item);
                }
            }
        }

        /// <summary>
        /// Called on background tasks. The label, preview and macro images are read per format,
        /// each is halved with PyrDown, the preview may get colour-table correction, and the Mats
        /// are handed to the UI thread for conversion. Any exception disposes what was read and
        /// queues the default images instead.
        /// </summary>
        public void LoadImages(FileSystemItem item)
        {
            Mat? image = null;
            Mat previewImage = null;
            Mat macroImage = null;
            try
            {
                bool needNoConvert = false;
                // The .prilavel flag both picks that branch and rules out colour-table correction
                // of the preview further down.
                bool needKeepNoColorCorrection = item.FullPath.EndsWith(".prilavel", StringComparison.OrdinalIgnoreCase);
                bool needKeepCorrectedBgr = false;

                if (item.FullPath.EndsWith(".svs", StringComparison.OrdinalIgnoreCase) || item.FullPath.EndsWith(".tif", StringComparison.OrdinalIgnoreCase))
                {
                    using var openSlide = new OpenSlideBase(item.FullPath, false);
                    // A slide whose metadata marks it as already colour corrected skips the
                    // colour-table step later.
                    needNoConvert = openSlide.ExternInfo.TryGetValue("aperio.SVS.ColorCorrected", out var colorCorrected) && ((string)colorCorrected) == "ColorCorrected";
                    //判断Level数量
                    if (openSlide.ExternInfo.TryGetValue("LevelCount", out var levelCount) && (int)levelCount < 3)
                    {
                        // Slides with fewer than 3 levels show only default images. Returning here
                        // inside the try means nothing has been allocated that needs disposing.
                        QueueDefaultListPreviewImages(item);
                        return;
                    }
                    var externImages = openSlide.GetExternImages();
                    item.IsAnonymousSlice = false;
                    //读取图片
                    if (!externImages.ContainsKey("label"))
                    {
                        item.IsAnonymousSlice = true;

                        // Placeholder for a slide without a label: a 600x400 light grey image with
                        // "No Label" centred at x = 300 - w/2. PutText places the baseline at y =
                        // 200 + h/2, so the text sits in the vertical middle.
                        image = new Mat(400, 600, MatType.CV_8UC3, new Scalar(251, 251, 251));
                        var textSize = Cv2.GetTextSize("No Label", HersheyFonts.HersheySimplex, 1.5, 3, out int baseline);
                        var pos = new OpenCvSharp.Point(300 - (textSize.Width / 2), 200 + (textSize.Height / 2));
                        Cv2.PutText(image, "No Label", pos, HersheyFonts.HersheySimplex, 1.5, Scalar.Black, 2);
                    }
                    else
                    {
                        image = externImages["label"];
                    }
                    // The indexer throws if no preview exists, and the catch then shows the
                    // default images.
                    previewImage = externImages["preview"];
                    // Files reporting version 1.1 or later get red and blue swapped in the
                    // preview. The version is parsed with the current culture.
                    if (openSlide.ExternInfo.TryGetValue("aperio.SVS.Version", out var svsVersion) && double.TryParse((string)svsVersion, out var version) && version >= 1.1)
                    {
                        Cv2.CvtColor(previewImage, previewImage, ColorConversionCodes.BGR2RGB);
                    }
                    // Anonymous slides never expose a macro image, even when one is present.
                    if (externImages.ContainsKey("macro") && !item.IsAnonymousSlice)
                    {
                        macroImage = externImages["macro"];
                    }
                }
                else if (needKeepNoColorCorrection)
                {
                    using var prilavelSlide = new DPTSlideBase(item.FullPath, false);
                    // The slide is set up with the main model's colour settings before its images
                    // are extracted, so the preview matches what the viewer shows.
                    this.ConfigurePrilavelListPreviewProcessing(prilavelSlide);
                    var externImages = prilavelSlide.GetExternImages();
                    externImages.TryGetValue("label", out image);
                    externImages.TryGetValue("preview", out previewImage);
                    externImages.TryGetValue("macro", out macroImage);
                }
                else if (item.FullPath.EndsWith(".qptiff", StringComparison.OrdinalIgnoreCase))
                {
                    using var qptiffSlide = new QptiffSlideBase(item.FullPath);
                    var externImages = qptiffSlide.GetExternImages();
                    // Indexers are used here, so a missing image throws and the defaults are shown
                    // instead.
                    image = externImages["label"];
                    previewImage = externImages["preview"];
                    macroImage = externImages["macro"];
                }
                else if (item is DcmSliceItem slideItem)
                {
                    // DICOM images skip the colour-table step. The label falls back to the same
                    // "No Label" placeholder, and the preview falls back to a blank image.
                    needNoConvert = true;

                    Mat labelMat = DICOMSlideBase.ReadSingleFrameDicomImage(slideItem.LabelDcmFile);
                    if (labelMat is not null && !labelMat.Empty())
                        image = labelMat;
                    else
                    {
                        // 创建一个"No Label"文本图像
                        image = new Mat(400, 600, MatType.CV_8UC3, new Scalar(251, 251, 251));
                        var textSize = Cv2.GetTextSize("No Label", HersheyFonts.HersheySimplex, 1.5, 3, out int baseline);
                        var pos = new OpenCvSharp.Point(300 - (textSize.Width / 2), 200 + (textSize.Height / 2));
                        Cv2.PutText(image, "No Label", pos, HersheyFonts.HersheySimplex, 1.5, Scalar.Black, 2);
                    }

                    // 可选：读取缩略图 (Thumbnail)，用于列表预览 (PreviewImage)
                    Mat thumbnailMat = DICOMSlideBase.ReadSingleFrameDicomImage(slideItem.ThumbnailDcmFile);
                    if (thumbnailMat is not null && !thumbnailMat.Empty())
                        previewImage = thumbnailMat;
                    else
                        previewImage = new Mat(400, 600, MatType.CV_8UC3, new Scalar(251, 251, 251));

                    // 读取宏观图 (Macro) 文件（如果存在）
                    if (!string.IsNullOrEmpty(slideItem.MacroDcmFile))
                    {
                        Mat macroMat = DICOMSlideBase.ReadSingleFrameDicomImage(slideItem.MacroDcmFile);
                        if (macroMat is not null && !macroMat.Empty())
                            macroImage = macroMat;
                        else
                            macroMat?.Dispose();
                    }
                }
                else if (item.FullPath.EndsWith(".csp", StringComparison.OrdinalIgnoreCase))
                {
                    using var cspSlide = new CSPSlideBase(item.FullPath, false);
                    var externImages = cspSlide.GetExternImages();
                    // CSP previews skip the colour-table step. Missing images stay null and become
                    // defaults in the UI step.
                    needKeepCorrectedBgr = true;
                    if (externImages.TryGetValue("label", out var label))
                    {
                        image = label;
                    }
                    if (externImages.TryGetValue("preview", out var preview))
                    {
                        previewImage = preview;
                    }
                    if (externImages.TryGetValue("macro", out var macro))
                    {
                        macroImage = macro;
                    }
                }
                if (image is not null && !image.Empty())
                {
                    // PyrDown blurs and halves each dimension in place, so for example 1200x800
                    // becomes 600x400.
                    Cv2.PyrDown(image, image);
                }
                if (previewImage is not null && !previewImage.Empty())
                {
                    Cv2.PyrDown(previewImage, previewImage);
                    // Colour-table correction applies only when the real table is loaded and the
                    // file is not .prilavel, not already colour corrected, not DICOM and not CSP.
                    // That leaves the .svs/.tif and .qptiff branches. Alpha is dropped to three
                    // channels before the lookup.
                    if (!needKeepNoColorCorrection && GlobalColorTable.RealColorTable is not null && !needNoConvert && !needKeepCorrectedBgr)
                    {
                        Cv2.CvtColor(previewImage, previewImage, ColorConversionCodes.BGRA2BGR);
                        previewImage = GlobalColorTable.RgbColorCorrect(previewImage, GlobalColorTable.RealColorTable);
                    }
                }

                if (macroImage is not null && !macroImage.Empty())
                {
                    Cv2.PyrDown(macroImage, macroImage);
                }
                // Ownership of all three Mats passes to the UI callback, which disposes them after
                // conversion.
                QueueListPreviewImages(item, image, previewImage, macroImage);
            }
            catch (Exception ee)
            {
                logger.Error(ee, "Failed to load list preview images for {Path}", item.FullPath);
                Trace.WriteLine(ee);
                image?.Dispose();
                previewImage?.Dispose();
                macroImage?.Dispose();
                QueueDefaultListPreviewImages(item);
            }
        }

        /// <summary>
        /// Brilliant is not used for list previews, and a file carrying its own colour correction
        /// is shown in Real. Gamma comes from the main model unless the file has native gamma, in
        /// which case that value is always applied.
        /// </summary>
        private void ConfigurePrilavelListPreviewProcessing(DPTSlideBase dptSlide)
        {
            var targetColorMode = this.ColorMode;
            if (targetColorMode == d_Viewer.ColorMode.Brilliant || dptSlide.HasPrilavelColorCorrection)
            {
                targetColorMode = d_Viewer.ColorMode.Real;
            }

            dptSlide.Color_Mode = ToSlideSourceColorMode(targetColorMode);
            dptSlide.GammaValue = this.GammaValue;
            dptSlide.ExecGamma = this.GammaEnabled;

            if (dptSlide.HasNativeGammaCorrection)
            {
                dptSlide.GammaValue = dptSlide.NativeGammaValue;
                dptSlide.ExecGamma = true;
            }
        }

        /// <summary>
        /// Original and Brilliant map one to one, and every other value becomes Real.
        /// </summary>
        private static SlideSourceBase.ColorMode ToSlideSourceColorMode(ColorMode colorMode)
        {
            return colorMode switch
            {
                d_Viewer.ColorMode.Original => SlideSourceBase.ColorMode.Original,
                d_Viewer.ColorMode.Brilliant => SlideSourceBase.ColorMode.Brilliant,
                _ => SlideSourceBase.ColorMode.Real,
            };
        }

        /// <summary>
        /// Built once on first use, frozen and shared by every item. Lazy's default mode runs the
        /// factory on only one thread, and a frozen bitmap can be read from any thread.
        /// </summary>
        private static readonly Lazy<BitmapSource> DefaultListPreviewImage = new(() =>
        {
            using var defaultImage = CreateDefaultListPreviewImage();
            var bitmapSource = BitmapSourceConverter.ToBitmapSource(defaultImage);
            if (bitmapSource.CanFreeze)
            {
                bitmapSource.Freeze();
            }

            return bitmapSource;
        });

        /// <summary>
        /// Conversion to WPF bitmaps happens on the UI thread at SystemIdle, so thumbnail work
        /// waits behind input and rendering. If any conversion fails, all three images become
        /// defaults, overwriting those already converted. The Mats are disposed in every case.
        /// </summary>
        private static void QueueListPreviewImages(FileSystemItem item, Mat? labelImage, Mat? previewImage, Mat? macroImage)
        {
            QueueOnUi(() =>
            {
                try
                {
                    item.LabelImage = ToListBitmapSourceOrDefault(labelImage);
                    item.PreviewImage = ToListBitmapSourceOrDefault(previewImage);
                    // Only the macro is turned upright: a landscape macro is rotated 90 degrees,
                    // and a portrait one is kept as it is.
                    item.MacroImage = ToListBitmapSourceOrDefault(macroImage, rotateLandscape90: true);
                }
                catch (Exception ui)
                {
                    Trace.WriteLine(ui);
                    SetDefaultListPreviewImages(item);
                }
                finally
                {
                    labelImage?.Dispose();
                    previewImage?.Dispose();
                    macroImage?.Dispose();
                }
            });
        }

        private static void QueueDefaultListPreviewImages(FileSystemItem item)
        {
            QueueOnUi(() => SetDefaultListPreviewImages(item));
        }

        private static void SetDefaultListPreviewImages(FileSystemItem item)
        {
            item.LabelImage = DefaultListPreviewImage.Value;
            item.PreviewImage = DefaultListPreviewImage.Value;
            item.MacroImage = DefaultListPreviewImage.Value;
        }

        /// <summary>
        /// Without an Application, such as during shutdown, the action runs at once on the calling
        /// thread. Otherwise it is queued at the lowest dispatcher priority.
        /// </summary>
        private static void QueueOnUi(Action action)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                action();
                return;
            }

            dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, action);
        }

        /// <summary>
        /// Null or empty input gives the shared default bitmap. The result is frozen where possible
        /// so it can be shared with bindings.
        /// </summary>
        private static BitmapSource ToListBitmapSourceOrDefault(Mat? image, bool rotateLandscape90 = false)
        {
            if (image is null || image.Empty())
            {
                return DefaultListPreviewImage.Value;
            }

            var bitmapSource = image.ToBitmapSource();
            if (rotateLandscape90 && image.Width > image.Height)
            {
                bitmapSource = new TransformedBitmap(bitmapSource, new RotateTransform(90));
            }

            if (bitmapSource.CanFreeze)
            {
                bitmapSource.Freeze();
            }

            return bitmapSource;
        }

        /// <summary>
        /// Makes a 320x240 light background and centres the icon file on it. If the icon is
        /// missing, unreadable or throws, the drawn fallback symbol is used instead.
        /// </summary>
        private static Mat CreateDefaultListPreviewImage()
        {
            var image = new Mat(240, 320, MatType.CV_8UC3, new Scalar(248, 247, 246));
            try
            {
                using var icon = LoadDefaultListPreviewIcon();
                if (icon is not null && !icon.Empty())
                {
                    DrawDefaultListPreviewIcon(image, icon);
                    return image;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }

            DrawFallbackListPreviewIcon(image);
            return image;
        }

        private static Mat? LoadDefaultListPreviewIcon()
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Images", "default-list-preview-icon.png");
            if (!File.Exists(iconPath))
            {
                return null;
            }

            // Unchanged mode keeps the alpha channel, which the blend step needs. An unreadable
            // file yields an empty Mat, which the caller checks.
            return Cv2.ImRead(iconPath, ImreadModes.Unchanged);
        }

        /// <summary>
        /// Scales the icon to 56x56 and brings it to four channels so alpha can be read the same
        /// way for 4, 3 and 1 channel sources. It is then centred, giving an offset of (132, 92) on
        /// the 320x240 canvas.
        /// </summary>
        private static void DrawDefaultListPreviewIcon(Mat image, Mat icon)
        {
            const int targetIconSize = 56;
            using var resizedIcon = new Mat();
            Cv2.Resize(icon, resizedIcon, new Size(targetIconSize, targetIconSize), 0, 0, InterpolationFlags.Lanczos4);

            using var bgraIcon = new Mat();
            switch (resizedIcon.Channels())
            {
                case 4:
                    resizedIcon.CopyTo(bgraIcon);
                    break;
                case 3:
                    Cv2.CvtColor(resizedIcon, bgraIcon, ColorConversionCodes.BGR2BGRA);
                    break;
                case 1:
                    Cv2.CvtColor(resizedIcon, bgraIcon, ColorConversionCodes.GRAY2BGRA);
                    break;
                default:
                    DrawFallbackListPreviewIcon(image);
                    return;
            }

            var left = (image.Width - bgraIcon.Width) / 2;
            var top = (image.Height - bgraIcon.Height) / 2;
            BlendIconWithAlpha(image, bgraIcon, left, top, new Vec3b(185, 185, 185));
        }

        /// <summary>
        /// Only the icon's alpha is used; its colours are ignored and a solid tint is blended in.
        /// With alpha 128 (0.502) over background 248: 185×0.502 + 248×0.498 ≈ 216. No bounds
        /// checks are made, so the icon must fit inside the image at the given offset.
        /// </summary>
        private static void BlendIconWithAlpha(Mat image, Mat icon, int left, int top, Vec3b color)
        {
            for (var row = 0; row < icon.Height; row++)
            {
                for (var col = 0; col < icon.Width; col++)
                {
                    var alpha = icon.At<Vec4b>(row, col).Item3 / 255.0;
                    if (alpha <= 0)
                    {
                        continue;
                    }

                    var targetRow = top + row;
                    var targetCol = left + col;
                    var background = image.At<Vec3b>(targetRow, targetCol);
                    image.At<Vec3b>(targetRow, targetCol) = new Vec3b(
                        (byte)Math.Round((color.Item0 * alpha) + (background.Item0 * (1 - alpha))),
                        (byte)Math.Round((color.Item1 * alpha) + (background.Item1 * (1 - alpha))),
                        (byte)Math.Round((color.Item2 * alpha) + (background.Item2 * (1 - alpha))));
                }
            }
        }

        /// <summary>
        /// Draws a white disc of radius 40, a grey ring of radius 30 and a diagonal stroke across
        /// the centre.
        /// </summary>
        private static void DrawFallbackListPreviewIcon(Mat image)
        {
            var center = new OpenCvSharp.Point(image.Width / 2, image.Height / 2);
            var accentColor = new Scalar(185, 185, 185);
            Cv2.Circle(image, center, 40, Scalar.White, -1, LineTypes.AntiAlias);
            Cv2.Circle(image, center, 30, accentColor, 7, LineTypes.AntiAlias);
            Cv2.Line(image, center.X - 20, center.Y - 20, center.X + 20, center.Y + 20, accentColor, 7, LineTypes.AntiAlias);
        }

        /// <summary>
        /// Lists a folder without blocking the UI. The current path is set and the existing child
        /// collections are copied to plain lists on the UI thread, and the disk is read on a
        /// worker. The differences are applied back on the UI thread, and thumbnails are then
        /// loaded for newly added slices only. Parents that are not directory items are ignored.
        /// </summary>
        public void LoadSubItems(object parent, FileSystemItem childItem = null)
        {
            if (parent is FileSystemItem parentItem)
            {
                if (parentItem.IsDirectory)
                {
                    // Setting the path here records browse history and saves the folder to the INI
                    // file before any disk access happens.
                    this.SetCurrentSlicePath(parentItem.FullPath);
                    var dirs = parentItem.Dirs?.ToList() ?? new List<FileSystemItem>();
                    var sliceFiles = parentItem.SliceFiles?.ToList() ?? new List<FileSystemItem>();
                    Task.Run(() =>
                    {
                        try
                        {
                            // Subfolders are split into DICOM slice folders, which are listed as
                            // slices, and ordinary folders, which are listed as tree children.
                            var allSubDirs = Directory.GetDirectories(parentItem.FullPath).Order().ToList();
                            var dcmSliceDirs = allSubDirs.Where(DcmSliceItem.IsDcmSliceItem).ToList();
                            var normalDirs = allSubDirs.Where(dir => !DcmSliceItem.IsDcmSliceItem(dir)).ToList();
                            // The slice list is made of files matching five extensions plus the
                            // DICOM slice folders, sorted together by path.
                            var normalSliceFilePaths = Directory.GetFiles(parentItem.FullPath, "*.svs")
                                .Concat(Directory.GetFiles(parentItem.FullPath, "*.tif"))
                                .Concat(Directory.GetFiles(parentItem.FullPath, "*.prilavel"))
                                .Concat(Directory.GetFiles(parentItem.FullPath, "*.qptiff"))
                                .Concat(Directory.GetFiles(parentItem.FullPath, "*.csp"))
                                .Concat(dcmSliceDirs)
                                .Order().ToList();

                            parentItem.Dirs ??= new FileSystemItemCollection(); // 避免界面闪烁
                            parentItem.SliceFiles ??= new FileSystemItemCollection(); // 避免界面闪烁

                            var dirItemsNeedAdd = new List<string>();
                            var dirItemsNeedRemove = new List<FileSystemItem>();
                            var sliceItemsNeedAdd = new List<string>();
                            var sliceItemsNeedRemove = new List<FileSystemItem>();
                            // Paths on disk with no matching item in the snapshot become
                            // additions. Items whose path no longer exists on disk become
                            // removals, so unchanged items keep their state and thumbnails.
                            foreach (var dirPath in normalDirs)
                            {
                                if (!dirs.Any(d => FileSystemItem.FullPathEquals(d.FullPath, dirPath)))
                                {
                                    dirItemsNeedAdd.Add(dirPath);
                                }
                            }
                            foreach (var filePath in normalSliceFilePaths)
                            {
                                if (!sliceFiles.Any(f => FileSystemItem.FullPathEquals(f.FullPath, filePath)))
                                {
                                    sliceItemsNeedAdd.Add(filePath);
                                }
                            }
                            foreach (var dirItem in dirs)
                            {
                                if (!normalDirs.Any(d => FileSystemItem.FullPathEquals(d, dirItem.FullPath)))
                                {
                                    dirItemsNeedRemove.Add(dirItem);
                                }
                            }
                            foreach (var sliceItem in sliceFiles)
                            {
                                if (!normalSliceFilePaths.Any(f => FileSystemItem.FullPathEquals(f, sliceItem.FullPath)))
                                {
                                    sliceItemsNeedRemove.Add(sliceItem);
                                }
                            }

                            // All collection edits happen inside this dispatcher callback, because
                            // the collections are bound to the UI.
                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(() =>
                            {
                                foreach (var dirItem in dirItemsNeedRemove) 
                                {
                                    parentItem.Dirs.Remove(dirItem);
                                    // Removed items also leave the path cache, so a later visit to
                                    // the same path creates a fresh item.
                                    this._commonItemByFullPath.Remove(dirItem.FullPath);
                                }
                                foreach (var fileItem in sliceItemsNeedRemove)
                                {
                                    parentItem.SliceFiles.Remove(fileItem);
                                    this._commonItemByFullPath.Remove(fileItem.FullPath);
                                }

                                foreach (var p in dirItemsNeedAdd)
                                {
                                    FileSystemItem item = null;
                                    // Reuses the caller's item when its path matches, so the
                                    // object the caller has already selected is the one that
                                    // appears in the tree.
                                    if (childItem is not null && FileSystemItem.FullPathEquals(childItem.FullPath, p))
                                    {
                                        item = childItem;
                                    }
                                    else
                                    {
                                        item = new FileSystemItem(p);
                                    }
                                    // May return an item cached earlier for the same path, and
                                    // that instance is the one added, keeping one object per path.
                                    item = this.GetOrAddCommonItem(item);
                                    parentItem.AddOrGetDir(item);
                                }

                                foreach (var p in sliceItemsNeedAdd)
                                {
                                    FileSystemItem item = null;
                                    if (childItem is not null && FileSystemItem.FullPathEquals(childItem.FullPath, p))
                                    {
                                        item = childItem;
                                    }
                                    else if (DcmSliceItem.IsDcmSliceItem(p))
                                    {
                                        item = new DcmSliceItem(p);
                                    }
                                    else
                                    {
                                        item = new FileSystemItem(p);
                                    }

                                    // A DcmSliceItem created here replaces a plain cached
                                    // directory item for the same path, as described in
                                    // GetOrAddCommonItem.
                                    item = this.GetOrAddCommonItem(item);
                                    parentItem.AddOrGetSliceFile(item);
                                }

                                // The list is bound to the folder's live SliceFiles collection, so
                                // later additions show up in both the tree and the list. The
                                // setter also recomputes Opened flags and paging, and queues a
                                // sort.
                                this.SliceItems = parentItem.SliceFiles;
                                if (childItem is not null)
                                {
                                    // When a slice is being opened from outside, its parent folder
                                    // is highlighted and expanded, provided the item already has a
                                    // parent link.
                                    if (childItem.ParentFileSystemItem is { } parentParentItem)
                                    {
                                        parentParentItem.IsSelected = true;
                                        parentParentItem.IsExpanded = true;
                                    }
                                }


                                // Looks up the registered instance for each added path, which may
                                // be an earlier cached item rather than the one created above.
                                var addedSliceItems = sliceItemsNeedAdd.Select(p => this._commonItemByFullPath[p]).ToList();
                                // Thumbnails load one after another on a single background task,
                                // in listing order.
                                Task.Run(() =>
                                {
                                    foreach (var sliceItem in addedSliceItems)
                                    {
                                        this.LoadImages(sliceItem);
                                    }
                                });
                            }));
                        }
                        catch (Exception e)
                        {
                            // Errors such as access denied are logged, and the tree and list stay
                            // as they were.
                            Trace.WriteLine(e);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// A changed path, when not part of a history step, pushes the previous folder onto the
        /// back stack and clears the forward stack, as a browser does. Every change is saved to the
        /// INI file. The address text and breadcrumb segments are refreshed even when the path is
        /// unchanged.
        /// </summary>
        public void SetCurrentSlicePath(string path)
        {
            // Paths that cannot be normalised are kept as given rather than dropped.
            path = NormalizeDirectoryPath(path) ?? path;
            if (this.CurrentSlicePath != path)
            {
                if (!this._isNavigatingBrowseHistory && !string.IsNullOrWhiteSpace(this.CurrentSlicePath))
                {
                    string currentPath = NormalizeDirectoryPath(this.CurrentSlicePath);
                    if (currentPath is not null && !PathsEqual(currentPath, path))
                    {
                        this._browseBackHistory.Push(currentPath);
                        this._browseForwardHistory.Clear();
                        this.NotifyBrowseHistoryChanged();
                    }
                }

                this.CurrentSlicePath = path;
                this.SavePath(path);
            }
            this.BrowseAddressText = path;
            UpdateBrowseAddressSegments(path);
        }
        private void NotifyBrowseHistoryChanged()
        {
            this.OnPropertyChanged(nameof(this.CanBrowseBack));
            this.OnPropertyChanged(nameof(this.CanBrowseForward));
        }

        /// <summary>
        /// Returns false for a null argument and compares ignoring case after removing one trailing
        /// separator. So "C:\a\" equals "c:\A".
        /// </summary>
        private static bool PathsEqual(string left, string right)
        {
            if (left is null || right is null)
            {
                return false;
            }

            return string.Equals(
                TrimTrailingSlash(left),
                TrimTrailingSlash(right),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds breadcrumb segments from the root down, each holding a display name and the full
        /// path up to that point. For example "C:\data\slides" gives "C:" → "C:\", "data" →
        /// "C:\data" and "slides" → "C:\data\slides". The list is cleared first, so an invalid path
        /// leaves it empty.
        /// </summary>
        private void UpdateBrowseAddressSegments(string path)
        {
            this.BrowseAddressSegments.Clear();
            path = NormalizeDirectoryPath(path);
            if (path is null)
            {
                return;
            }

            string root = System.IO.Path.GetPathRoot(path);
            if (string.IsNullOrEmpty(root))
            {
                return;
            }

            this.BrowseAddressSegments.Add(new BrowseAddressSegment(TrimTrailingSlash(root), root));

            string relativePath = path.Substring(root.Length).Trim(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            if (string.IsNullOrEmpty(relativePath))
            {
                return;
            }

            string currentPath = root;
            foreach (var name in relativePath.Split(new[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar }))
            {
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                currentPath = System.IO.Path.Combine(currentPath, name);
                this.BrowseAddressSegments.Add(new BrowseAddressSegment(name, currentPath));
            }
        }

        /// <summary>
        /// Trims whitespace and then surrounding quotes, as in a pasted "C:\x", expands
        /// %VARIABLES%, and resolves relative paths against the process's current directory. One
        /// trailing separator is removed unless the path is a root. Returns null for blank or
        /// invalid input.
        /// </summary>
        private static string NormalizeDirectoryPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            path = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
            try
            {
                return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            }
            catch
            {
                return null;
            }
        }

        public void SaveTransform(string lableImageTransform)
        {
            this.SaveLableImageTransform(lableImageTransform);
        }

        /// <summary>
        /// Loads the whole file, changes one key in the Default section and saves it again. A
        /// missing file is started empty. Exceptions from loading or saving are not caught here, so
        /// they reach the caller, including property setters.
        /// </summary>
        private void SetSetting(string setting, string value)
        {
            var initFile = new IniFile();
            if (File.Exists(this._iniFile))
            {
                initFile.Load(this._iniFile);
            }
            initFile.SetSetting("Default", setting, value);
            initFile.Save(this._iniFile);
        }

        private void SavePath(string path)
        {
            this.SetSetting("Path", path);
        }

        private void SaveLableImageTransform(string transform)
        {
            this.SetSetting("LabelTransform", transform);
        }

        private void SaveLan(string lan)
        {
            this.SetSetting("Lan", lan);
        }

        private void SaveRecordTrajectory(bool record)
        {
            // bool.ToString writes "True" or "False", which the typed GetSetting overload reads
            // back in the constructor.
            this.SetSetting("RecordTrajectory", record.ToString());
        }

        private void SaveUseSuperResolution(bool useSuperResolution)
        {
            this.SetSetting("UseSuperResolution", useSuperResolution.ToString());
        }

        private void SaveVirtualMagnificationWarningVisible(bool visible)
        {
            this.SetSetting("VirtualMagnificationWarningVisible", visible.ToString());
        }

        private void SaveMagnificationMappingStandard(MagnificationMappingStandard standard)
        {
            this.SetSetting("MagnificationMappingStandard", standard.ToString());
        }

        private void SaveListPreviewImageMode(ListPreviewImageMode mode)
        {
            this.SetSetting("ListPreviewImageMode", mode.ToString());
        }

        private void SaveUiFontSize(double size)
        {
            // Invariant formatting matches the invariant parse in the constructor.
            this.SetSetting("UiFontSize", size.ToString(CultureInfo.InvariantCulture));
        }

        private void SaveToolbarIconFontSize(double size)
        {
            this.SetSetting("ToolbarIconFontSize", size.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Removes exactly one trailing backslash or slash, so "C:\" becomes "C:" and "a\\" becomes
        /// "a\".
        /// </summary>
        private static string TrimTrailingSlash(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }
            if (str.EndsWith('\\'))
            {
                return str[..^1];
            }
            if (str.EndsWith('/'))
            {
                return str[..^1];
            }
            return str;
        }

        /// <summary>
        /// The arguments are zero-based indexes of the last cell, so (1, 2) gives 2 rows by 3
        /// columns. Pages outside the new grid are removed and missing cells get new pages. Then,
        /// on the dispatcher, empty pages are filled with opened slices not shown anywhere, newest
        /// first. Nothing happens when the size is unchanged.
        /// </summary>
        public void UpdateMapList(int enterRow, int enterColumn)
        {
            if (this.MapRowCount != enterRow + 1 || this.MapColumnCount != enterColumn + 1)
            {
                // Copied with ToList before removing, so the collection is not changed while it is
                // being enumerated.
                foreach (var item in this.MapPageViewModelItems.Where(item => item.Row > enterRow || item.Column > enterColumn).ToList())
                {
                    this.MapPageViewModelItems.Remove(item);
                }
                this.MapRowCount = enterRow + 1;
                this.MapColumnCount = enterColumn + 1;

                for (int i = 0; i < this.MapRowCount; i++)
                {
                    for (int j = 0; j < this.MapColumnCount; j++)
                    {
                        if (!this.MapPageViewModelItems.Any(item => item.Row == i && item.Column == j))
                        {
                            this.MapPageViewModelItems.Add(new MapPageViewModel { Row = i, Column = j, MainModel = this });
                        }
                    }
                }

                // The sync button only makes sense with at least two pages.
                this.SyncBtnVisible = this.MapPageViewModelItems.Count > 1;

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    Queue<FileSystemItem> notOpenSliceItems = new();
                    foreach (var sliceItem in this.OpenedSliceItems)
                    {
                        if (!this.MapPageViewModelItems.Any(modeItem => modeItem?.SliceItem == sliceItem))
                        {
                            notOpenSliceItems.Enqueue(sliceItem);
                        }
                    }

                    foreach (var item in this.MapPageViewModelItems)
                    {
                        if (item.SliceItem is null)
                        {
                            try
                            {
                                // Once every leftover slice is used, Dequeue throws
                                // InvalidOperationException, and the catch ends the loop for any
                                // remaining empty pages. An OnOpenSlice failure ends the loop the
                                // same way.
                                var sliceItem = notOpenSliceItems.Dequeue();
                                item.OnOpenSlice(sliceItem);
                            }
                            catch (Exception e)
                            {
                                logger.Error(e, "OnOpenSlice failed while restoring grid layout for a map page");
                                break;
                            }
                        }
                    }

                    if (this.SelectedPageViewModelItem is null)
                    {
                        this.SelectedPageViewModelItem = this.MapPageViewModelItems.First();
                    }

                    var mainWindow = Application.Current;
                    mainWindow?.MainWindow.UpdateLayout();
                }));
            }
        }

        /// <summary>
        /// Overwrites the per-slice file whose name comes from GetPersonalizedColorSettingsPath.
        /// The root element records the normalised source path and marks the parameters as not
        /// global.
        /// </summary>
        public static void SavePersonalizedColorParams(string sliceFilePath, ColorParamsModel colorParams)
        {
            string tempPath = GetPersonalizedColorSettingsPath(sliceFilePath);
            var xmlSettingsDoc = new XmlDocument();
            var xmlSettings = xmlSettingsDoc.CreateElement("Settings");
            xmlSettings.SetAttribute("SourcePath", NormalizePersonalizedColorSettingsKey(sliceFilePath));
            xmlSettings.SetAttribute("IsColorModeGlobalModel", bool.FalseString);
            colorParams.XmlSetColorAttributes(xmlSettings);
            xmlSettingsDoc.AppendChild(xmlSettings);
            xmlSettingsDoc.Save(tempPath);
        }

        /// <summary>
        /// Saves the main model's own colour parameters, which it holds as a ColorParamsModel.
        /// </summary>
        private void SaveGlobalColorParams()
        {
            var xmlSettingsDoc = new XmlDocument();
            var xmlSettings = xmlSettingsDoc.CreateElement("Settings");
            this.XmlSetColorAttributes(xmlSettings);
            xmlSettingsDoc.AppendChild(xmlSettings);
            xmlSettingsDoc.Save(this._globalColorParamsFile);
        }

        /// <summary>
        /// A missing or unreadable file is logged, and the current parameters are kept.
        /// </summary>
        private void LoadGlobalColorParams()
        {
            try
            {
                var xmlSettingsDoc = new XmlDocument();
                xmlSettingsDoc.Load(this._globalColorParamsFile);
                if (xmlSettingsDoc.DocumentElement is not null)
                {
                    var xmlSettings = xmlSettingsDoc.DocumentElement;
                    this.XmlLoadColorAttributes(xmlSettings);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// The page is first set to per-slice mode and reset to defaults, so a missing or broken
        /// file leaves defaults rather than the previous slice's values. The hashed file name is
        /// tried first, then the older name-only file. NoColorSettings becomes true only when
        /// neither exists.
        /// </summary>
        public static void LoadPersonalizedColorParams(string sliceFilePath, MapPageViewModel mapPageViewModel)
        {
            mapPageViewModel.SetColorModeGlobalModel(false);
            mapPageViewModel.LoadDefaultColorParams();
            string tempPath = GetPersonalizedColorSettingsPath(sliceFilePath);
            if (!File.Exists(tempPath))
            {
                //向下兼容，以前是不参加路径（包括文件后缀）都要一样
                var legacyPath = GetLegacyPersonalizedColorSettingsPath(sliceFilePath);
                tempPath = File.Exists(legacyPath) ? legacyPath : tempPath;
            }
            try
            {                
                mapPageViewModel.NoColorSettings = false;
                if (!File.Exists(tempPath))
                {
                    mapPageViewModel.NoColorSettings = true;
                    return;
                }

                var xmlSettingsDoc = new XmlDocument();
                xmlSettingsDoc.Load(tempPath);
                if (xmlSettingsDoc.DocumentElement is not null)
                {
                    var xmlSettings = xmlSettingsDoc.DocumentElement;
                    if (xmlSettings is not null)
                    {
                        mapPageViewModel.XmlLoadColorAttributes(xmlSettings);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// The file name is the slice file name, a dot, the uppercase hex SHA-256 of the normalised
        /// upper-case full path, and ".settings.xml". Two slices with the same name in different
        /// folders therefore get separate files, and changing only letter case maps to the same
        /// file.
        /// </summary>
        private static string GetPersonalizedColorSettingsPath(string sliceFilePath)
        {
            string settingFolder = GetPersonalizedColorSettingsDirectory();
            string settingKey = NormalizePersonalizedColorSettingsKey(sliceFilePath);
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(settingKey)));
            return Path.Combine(settingFolder, Path.GetFileName(sliceFilePath) + "." + hash + ".settings.xml");
        }

        /// <summary>
        /// Older scheme keyed by file name alone, so same-named slices in different folders share
        /// one file.
        /// </summary>
        private static string GetLegacyPersonalizedColorSettingsPath(string sliceFilePath)
        {
            return Path.Combine(
                GetPersonalizedColorSettingsDirectory(),
                Path.GetFileName(sliceFilePath) + ".settings.xml");
        }
        /// <summary>
        /// Creates the folder if needed on every call, so callers can save straight away.
        /// </summary>
        private static string GetPersonalizedColorSettingsDirectory()
        {
            var settingFolder = Path.Combine(Path.GetTempPath(), "settings");
            Directory.CreateDirectory(settingFolder);
            return settingFolder;
        }

        /// <summary>
        /// Upper-cased with the invariant culture so the hash does not depend on letter case. If
        /// GetFullPath throws, the raw path is only separator-normalised, trimmed and upper-cased.
        /// </summary>
        private static string NormalizePersonalizedColorSettingsKey(string sliceFilePath)
        {
            try
            {
                var fullPath = Path.GetFullPath(sliceFilePath)
                    .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
                    .Trim();
                return fullPath.ToUpperInvariant();
            }
            catch
            {
                return sliceFilePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).Trim().ToUpperInvariant();
            }
        }

        public void Remove(MarkFeature markFeature)
        {
            this.SelectedPageViewModelItem?.Remove(markFeature);
        }

        public void NavigateTo(MarkFeature item)
        {
            this.SelectedPageViewModelItem?.NavigateTo(item);
        }

        /// <summary>
        /// Replays a wheel step on every other grid page. The target's own wheel animation works
        /// out the new resolution, its limiter clamps it, and the zoom is centred on the mouse
        /// position taken relative to the source control. The cast assumes each viewport is a
        /// LimitedViewport.
        /// </summary>
        public void MapMouseWheel(MapControl map, MouseWheelEventArgs e)
        {
            var mousePosition = e.GetPosition(map).ToMapsui();
            foreach (var mode in this.MapPageViewModelItems)
            {
                var targetMap = mode.MapControl;
                if (mode.MapControl is not null && targetMap != map)
                {

                    var resolution = targetMap.MouseWheelAnimation.GetResolution(e.Delta, (LimitedViewport)targetMap.Viewport, targetMap.Map);
                    resolution = targetMap.Map.Limiter.LimitResolution(resolution, targetMap.Viewport.Width, targetMap.Viewport.Height,
                        targetMap.Map.Resolutions, targetMap.Map.Envelope);

                    targetMap.Navigator.ZoomTo(resolution, mousePosition, targetMap.MouseWheelAnimation.Duration, targetMap.MouseWheelAnimation.Easing);
                }
            }
        }

        /// <summary>
        /// Stops animations on the other pages so a new synced gesture does not fight one still
        /// running.
        /// </summary>
        public void StopNavigatorRunningAnimation(MapControl map)
        {
            foreach (var mode in this.MapPageViewModelItems)
            {
                var targetMap = mode.MapControl;
                if (targetMap is not null && targetMap != map)
                {
                    targetMap.Navigator.StopRunningAnimation();
                }
            }
        }

        /// <summary>
        /// Applies the same screen-space pan to every other page and then redraws graphics and
        /// data.
        /// </summary>
        public void ViewportTransform(MapControl map, Mapsui.Geometries.Point currentMousePosition, Mapsui.Geometries.Point previousMousePosition)
        {
            foreach (var mode in this.MapPageViewModelItems)
            {
                var targetMap = mode.MapControl;
                if (mode.MapControl is not null && targetMap != map)
                {
                    ((LimitedViewport)targetMap.Viewport).Transform(currentMousePosition, previousMousePosition);
                    targetMap.RefreshGraphics();
                    targetMap.RefreshData();
                }
            }
        }

        /// <summary>
        /// Passes the swipe velocity to every other page's navigator.
        /// </summary>
        public void Fling(MapControl map, SwipedEventArgs e)
        {
            foreach (var mode in this.MapPageViewModelItems)
            {
                var targetMap = mode.MapControl;
                if (mode.MapControl is not null && targetMap != map)
                {
                    targetMap.Navigator.FlingWith(e.VelocityX, e.VelocityY, 0);
                }
            }
        }

        public void PresetUnderLensDiameter()
        {
            this.SelectedPageViewModelItem ??= this.MapPageViewModelItems.First();
            this.SelectedPageViewModelItem.PresetUnderLensDiameter();
        }

        /// <summary>
        /// Duration 0 jumps without animation, so the other pages are in place immediately.
        /// </summary>
        public void NavigateTo(MapControl map, Mapsui.Geometries.Point point, double resolution)
        {
            foreach (var mode in this.MapPageViewModelItems)
            {
                var targetMap = mode.MapControl;
                if (mode.MapControl is not null && targetMap != map)
                {
                    targetMap.Navigator.NavigateTo(point, resolution, 0);
                }
            }
        }

        /// <summary>
        /// Multiplies each other page's current resolution by scale and animates over 500 ms. A
        /// higher resolution means more map units per pixel, so 0.5 zooms in twice and 2 zooms out.
        /// </summary>
        public void Zoom(MapControl map, double scale)
        {
            foreach (var mode in this.MapPageViewModelItems)
            {
                var targetMap = mode.MapControl;
                if (mode.MapControl is not null && targetMap != map)
                {
                    var resolution = targetMap.Viewport.Resolution * scale;
                    targetMap.Navigator.ZoomTo(resolution, 500);
                }
            }
        }

        /// <summary>
        /// Rotates the other MapControls directly and without animation.
        /// </summary>
        public void RotateTo(MapControl map, double value)
        {
            foreach (var mode in this.MapPageViewModelItems)
            {
                var targetMap = mode.MapControl;
                if (mode.MapControl is not null && targetMap != map)
                {
                    targetMap.Navigator.RotateTo(value, 0);
                }
            }
        }

        /// <summary>
        /// Sets the stored angle on every other page view model. The source is excluded so the
        /// change is not sent back to it.
        /// </summary>
        internal void RotateTo(MapPageViewModel mapPageViewModel, double value)
        {
            foreach (var mode in this.MapPageViewModelItems)
            {
                var targetMap = mode;
                if (mode is not null && targetMap != mapPageViewModel)
                {
                    targetMap.MapRotateAngle = value;
                }
            }
        }

        /// <summary>
        /// Shortcuts are handled only while WindowPageType is not MapPage. Bindings are checked in
        /// a fixed order and the first match wins, so a key bound twice triggers only the earlier
        /// action. A matched key returns true even when the command cannot run, so the key is
        /// treated as consumed.
        /// </summary>
        public bool TryHandleShortcutKeyDown(Key key, ModifierKeys modifiers)
        {
            if (this.WindowPageType == PageType.MapPage)
            {
                return false;
            }

            this.SelectedPageViewModelItem ??= this.MapPageViewModelItems.First();
            var page = this.SelectedPageViewModelItem;
            if (this.NavigationMapShortcutKey.Matches(key, modifiers))
            {
                page.NavigationMapVisible = !page.NavigationMapVisible;
                return true;
            }

            if (this.LabelImageVisibleShortcutKey.Matches(key, modifiers))
            {
                page.LabelImageVisible = !page.LabelImageVisible;
                return true;
            }

            if (this.FullScreenShortcutKey.Matches(key, modifiers))
            {
                if (page.FullScreenCommand.CanExecute(null))
                {
                    page.FullScreenCommand.Execute(null);
                }
                return true;
            }

            if (this.RotateDropdownShortcutKey.Matches(key, modifiers))
            {
                page.RotateIsOpen = !page.RotateIsOpen;
                return true;
            }

            if (this.OpenPreviousSliceShortcutKey.Matches(key, modifiers))
            {
                // Uncommitted image adjustments are reverted and the popup closed before the slice
                // changes.
                this.CloseImageAdjustmentForShortcut();
                if (page.OpenPreviousSliceCommand.CanExecute(null))
                {
                    page.OpenPreviousSliceCommand.Execute(null);
                }
                return true;
            }

            if (this.OpenNextSliceShortcutKey.Matches(key, modifiers))
            {
                this.CloseImageAdjustmentForShortcut();
                if (page.OpenNextSliceCommand.CanExecute(null))
                {
                    page.OpenNextSliceCommand.Execute(null);
                }
                return true;
            }

            if (MatchesZoomInShortcut(this.ZoomInShortcutKey, key, modifiers))
            {
                if (page.ZoomInCommand.CanExecute(null))
                {
                    page.ZoomInCommand.Execute(null);
                }
                return true;
            }

            if (MatchesZoomOutShortcut(this.ZoomOutShortcutKey, key, modifiers))
            {
                if (page.ZoomOutCommand.CanExecute(null))
                {
                    page.ZoomOutCommand.Execute(null);
                }
                return true;
            }

            if (this.ScreenshotShortcutKey.Matches(key, modifiers))
            {
                if (page.ScreenshotCommand.CanExecute(null))
                {
                    page.ScreenshotCommand.Execute(null);
                }
                return true;
            }

            if (this.RotateClockwiseShortcutKey.Matches(key, modifiers))
            {
                RotateClockwise(page);
                return true;
            }

            if (this.RotateCounterClockwiseShortcutKey.Matches(key, modifiers))
            {
                RotateCounterClockwise(page);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Shortcuts are tried first. Other keys with no modifiers are passed to the selected page,
        /// and the method still returns false, so the caller keeps its own key handling.
        /// </summary>
        public bool OnKeyDown(Key key, ModifierKeys modifiers)
        {
            if (this.TryHandleShortcutKeyDown(key, modifiers))
            {
                return true;
            }

            if (this.WindowPageType == PageType.MapPage)
            {
                return false;
            }

            this.SelectedPageViewModelItem ??= this.MapPageViewModelItems.First();
            var page = this.SelectedPageViewModelItem;
            if (modifiers == ModifierKeys.None)
            {
                page.OnKeyDown(key);
            }
            return false;
        }
        /// <summary>
        /// Opens the tree or list selection in the selected grid page and moves it to the front of
        /// the opened list. It starts a thumbnail load if images are missing. Opened flags are then
        /// recomputed against the selected page only, unlike SyncOpenedSliceState, which looks at
        /// every page.
        /// </summary>
        public void OpenSelectedSlice()
        {
            this.SelectedPageViewModelItem ??= this.MapPageViewModelItems.First();
            if (this.SelectedItem is not null)
            {
                this.BrowseAddressText = this.SelectedItem.FullPath;
                this.SelectedPageViewModelItem.OnOpenSlice(this.SelectedItem);// 方法内已经处理一下SelectedItem的Opened

                // Removes by reference before inserting at the front, so the item is never listed
                // twice.
                this.OpenedSliceItems.Where(i => i == this.SelectedItem).ToList().ForEach(i => this.OpenedSliceItems.Remove(i));
                this.OpenedSliceItems.Insert(0, this.SelectedItem);

                if (this.SelectedItem.LabelImage is null || this.SelectedItem.PreviewImage is null)
                {
                    // Captured in a local because SelectedItem may change before the background
                    // task runs.
                    var itemForPreview = this.SelectedItem;
                    Task.Run(() => this.LoadImages(itemForPreview!));
                }


                if (this.SliceItems is not null)
                {
                    foreach (var item in this.SliceItems)
                    {
                        item.Opened = item == this.SelectedPageViewModelItem?.SliceItem;
                    }
                }
                foreach (var item in this.OpenedSliceItems)
                {
                    item.Opened = item == this.SelectedPageViewModelItem?.SliceItem;
                }
            }
        }

        /// <summary>
        /// A file inside a DICOM slice folder is redirected to the folder. Otherwise a DICOM slice
        /// folder or an existing file is opened on the slice page, and other paths are ignored. An
        /// uncached slice gets a new item, its parent chain is built, and a folder listing is
        /// started with that item. The item is opened at once, before the listing finishes and
        /// inserts it into the list.
        /// </summary>
        public void OpenSlice(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }
            if (DcmSliceItem.GetWsDicomSliceFolderFromFile(filePath) is { } containingSliceFolder)
            {
                this.OpenSlice(containingSliceFolder);
                return;
            }

            if (Directory.Exists(filePath) && DcmSliceItem.IsDcmSliceItem(filePath))
            {
                this.WindowPageType = PageType.SlicePage;
                FileSystemItem item = FindItem(filePath);
                bool existingItem = true;
                if (item is null)
                {
                    existingItem = false;
                    item = new DcmSliceItem(filePath);
                    string parentItemPath = Path.GetDirectoryName(filePath);
                    _buildedTreeLeafItem = null;
                    if (!string.IsNullOrEmpty(parentItemPath))
                    {
                        BuildDirItemParentTree(parentItemPath);
                    }
                    // When the path had no parent, the leaf stays null and LoadSubItems does
                    // nothing.
                    this.LoadSubItems(_buildedTreeLeafItem, item);
                }
                this.SelectedItem = item;
                this.OpenSelectedSlice();
                // Slices already in the cache only need their parent highlighted and their
                // ancestors expanded, because they are already in the tree.
                if (existingItem)
                {
                    var parentItem = this.SelectedItem.ParentFileSystemItem;
                    if (parentItem is not null)
                    {
                        parentItem.IsSelected = true;
                    }
                    while (parentItem is not null)
                    {
                        parentItem.IsExpanded = true;
                        parentItem = parentItem.ParentFileSystemItem;
                    }
                }
            }
            else if (File.Exists(filePath))
            {
                this.WindowPageType = PageType.SlicePage;
                FileSystemItem item = FindItem(filePath);
                bool existingItem = true;
                if (item is null)
                {
                    existingItem = false;
                    item = new FileSystemItem(filePath);
                    string parentItemPath = Path.GetDirectoryName(filePath);
                    _buildedTreeLeafItem = null;
                    BuildDirItemParentTree(parentItemPath);
                    // The new item is passed as childItem, so the listing adds this same object
                    // rather than a second item for the path.
                    this.LoadSubItems(_buildedTreeLeafItem, item);
                }
                this.SelectedItem = item;
                this.OpenSelectedSlice();
                if (existingItem)
                {
                    var parentItem = this.SelectedItem.ParentFileSystemItem;
                    if (parentItem is not null)
                    {
                        parentItem.IsSelected = true;
                    }
                    while (parentItem is not null)
                    {
                        parentItem.IsExpanded = true;
                        parentItem = parentItem.ParentFileSystemItem;
                    }
                }
            }
        }

        /// <summary>
        /// Each grid page updates its cell-count dialog to match the page type.
        /// </summary>
        partial void OnWindowPageTypeChanged(PageType value)
        {
            foreach (var mode in this.MapPageViewModelItems)
            {
                mode.UpdateCellCountDialogVisibility(value);
            }
        }

        /// <summary>
        /// The address bar follows the selection, unless the user is typing in it.
        /// </summary>
        partial void OnSelectedItemChanged(FileSystemItem value)
        {
            if (!this.IsAddressBarEditing && !string.IsNullOrEmpty(value?.FullPath))
            {
                this.BrowseAddressText = value.FullPath;
            }
        }

        /// <summary>
        /// Opens the opened-list selection in the selected page. The flags are compared by
        /// full-path string, not by object.
        /// </summary>
        public void ReOpenSelectedSlice()
        {
            this.SelectedPageViewModelItem ??= this.MapPageViewModelItems.First();
            if (this.OpenedListSelectedItem is not null)
            {
                this.SelectedPageViewModelItem.OnOpenSlice(this.OpenedListSelectedItem);// 方法内已经处理一下SelectedItem的Opened
            }
            foreach (var item in this.OpenedSliceItems)
            {
                item.Opened = item.FullPath == this.SelectedPageViewModelItem?.SliceItem?.FullPath;
            }
        }

        /// <summary>
        /// Closes the slice only if the selected page shows it; other pages showing the same item
        /// keep it open.
        /// </summary>
        public void RemoveOpenedSliceItem(FileSystemItem item)
        {
            this.OpenedSliceItems.Remove(item);
            this.SelectedPageViewModelItem ??= this.MapPageViewModelItems.First();
            if (this.SelectedPageViewModelItem.SliceItem == item)
            {
                this.SelectedPageViewModelItem.CloseSlice();
            }
        }

        /// <summary>
        /// Closes pages that hold the slide open and then moves it on disk with retries. On failure
        /// the pages are reopened and the error is rethrown. On success the annotation files are
        /// moved, the item and cache are updated, and the pages are reopened. Throws for a null
        /// item or blank paths, and renaming to an equal path does nothing.
        /// </summary>
        public void RenameItem(FileSystemItem item, string newFullPath)
        {
            if (item is null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            var oldPath = item.FullPath;
            if (string.IsNullOrWhiteSpace(oldPath) || string.IsNullOrWhiteSpace(newFullPath))
            {
                throw new ArgumentException("Invalid rename path.");
            }

            if (FileSystemItem.FullPathEquals(oldPath, newFullPath))
            {
                return;
            }

            var affectedPages = this.CloseLocalHandlesForRename(oldPath);
            try
            {
                MoveFileSystemItemWithRetry(oldPath, newFullPath);
            }
            catch
            {
                // The item still has its old path here, so the pages reopen the original slide.
                this.ReopenRenamedItemPages(affectedPages, item);
                throw;
            }

            MoveAssociatedAnnotationFiles(oldPath, newFullPath);
            this.UpdateRenamedItem(item, oldPath, newFullPath);
            this.ReopenRenamedItemPages(affectedPages, item);
            // Runs again after reopening, because the call inside UpdateRenamedItem happened while
            // the affected pages were still closed.
            this.SyncOpenedSliceState();
        }

        /// <summary>
        /// Selects pages by their slice item path or their slide source path. Close failures are
        /// logged and the rename still goes ahead.
        /// </summary>
        private List<MapPageViewModel> CloseLocalHandlesForRename(string oldPath)
        {
            var affectedPages = this.MapPageViewModelItems
                .Where(page => FileSystemItem.FullPathEquals(page.SliceItem?.FullPath, oldPath)
                    || FileSystemItem.FullPathEquals(page.SlideSource?.Source, oldPath))
                .ToList();

            foreach (var page in affectedPages)
            {
                try
                {
                    page.CloseSliceForRename();
                }
                catch (Exception e)
                {
                    logger.Warn(e, "Failed to close local slide handle before renaming {Path}", oldPath);
                }
            }

            return affectedPages;
        }

        /// <summary>
        /// Errors are logged one page at a time, so a failed page does not stop the others from
        /// reopening.
        /// </summary>
        private void ReopenRenamedItemPages(IEnumerable<MapPageViewModel> pages, FileSystemItem item)
        {
            foreach (var page in pages)
            {
                try
                {
                    page.OnOpenSlice(item);
                }
                catch (Exception e)
                {
                    logger.Error(e, "Failed to reopen renamed slice {Path}", item.FullPath);
                }
            }
        }

        /// <summary>
        /// Makes up to nine attempts, eight of them retries, with waits totalling 3180 ms. Before
        /// each wait, a full garbage collection runs pending finalizers, so unreachable objects
        /// still holding file handles release them. When the filter returns false, or the delays
        /// run out, the exception propagates.
        /// </summary>
        private static void MoveFileSystemItemWithRetry(string oldPath, string newPath)
        {
            int[] retryDelaysMs = { 80, 120, 180, 250, 350, 500, 700, 1000 };
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    MoveFileSystemItem(oldPath, newPath);
                    return;
                }
                catch (Exception ex) when (CanRetryRename(ex, oldPath, newPath) && attempt < retryDelaysMs.Length)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    Thread.Sleep(retryDelaysMs[attempt]);
                }
            }
        }

        /// <summary>
        /// Retries only IO and access errors other than not-found and path-too-long, and only while
        /// the source still exists and the target does not. Since not binds tighter than and, which
        /// binds tighter than or, the pattern reads as (neither IOException nor
        /// UnauthorizedAccessException) or one of the three listed types.
        /// </summary>
        private static bool CanRetryRename(Exception exception, string oldPath, string newPath)
        {
            if (exception is not IOException and not UnauthorizedAccessException or
                DirectoryNotFoundException or FileNotFoundException or PathTooLongException)
            {
                return false;
            }

            if (!File.Exists(oldPath) && !Directory.Exists(oldPath))
            {
                return false;
            }

            if (File.Exists(newPath) || Directory.Exists(newPath))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Folder slices such as DICOM folders move with Directory.Move, and everything else with
        /// File.Move.
        /// </summary>
        private static void MoveFileSystemItem(string oldPath, string newPath)
        {
            if (Directory.Exists(oldPath))
            {
                Directory.Move(oldPath, newPath);
            }
            else
            {
                File.Move(oldPath, newPath);
            }
        }

        /// <summary>
        /// Moves the two annotation files under the marks subfolder, named after the slice with
        /// ".xml" and ".cells.xml". A file is moved only when the source exists and the target does
        /// not. Failures are logged, and the rename itself is not undone.
        /// </summary>
        private static void MoveAssociatedAnnotationFiles(string oldPath, string newPath)
        {
            var oldDir = Path.GetDirectoryName(oldPath);
            var newDir = Path.GetDirectoryName(newPath);
            if (string.IsNullOrEmpty(oldDir) || string.IsNullOrEmpty(newDir))
            {
                return;
            }

            var oldName = Path.GetFileName(oldPath);
            var newName = Path.GetFileName(newPath);
            var annotationMoves = new[]
            {
                (Path.Combine(oldDir, "marks", oldName + ".xml"), Path.Combine(newDir, "marks", newName + ".xml")),
                (Path.Combine(oldDir, "marks", oldName + ".cells.xml"), Path.Combine(newDir, "marks", newName + ".cells.xml"))
            };

            foreach (var (source, target) in annotationMoves)
            {
                try
                {
                    if (File.Exists(source) && !File.Exists(target))
                    {
                        File.Move(source, target);
                    }
                }
                catch (Exception e)
                {
                    logger.Warn(e, "Failed to move annotation file from {OldPath} to {NewPath}", source, target);
                }
            }
        }

        /// <summary>
        /// Re-keys the cache from the old path to the new one and refreshes the name and metadata.
        /// It then updates the address bar and the current folder if either pointed at the item,
        /// and re-sorts, since the new name can change the order.
        /// </summary>
        private void UpdateRenamedItem(FileSystemItem item, string oldPath, string newPath)
        {
            this._commonItemByFullPath.Remove(oldPath);
            item.FullPath = newPath;
            item.Name = Path.GetFileName(newPath);
            RefreshRenamedItemMetadata(item);
            this._commonItemByFullPath[newPath] = item;

            if (this.SelectedItem == item)
            {
                this.BrowseAddressText = newPath;
            }

            if (FileSystemItem.FullPathEquals(this.CurrentSlicePath, oldPath))
            {
                this.SetCurrentSlicePath(newPath);
            }

            this.SyncOpenedSliceState();
            this.SortSliceItemsDataView();
            this.SliceItemsDataView?.View?.Refresh();
        }

        /// <summary>
        /// Recomputes every Opened flag by reference against all grid pages, so a slice shown in
        /// any page counts as opened.
        /// </summary>
        private void SyncOpenedSliceState()
        {
            if (this.SliceItems is not null)
            {
                foreach (var sliceItem in this.SliceItems)
                {
                    sliceItem.Opened = this.MapPageViewModelItems.Any(page => page.SliceItem == sliceItem);
                }
            }

            foreach (var openedItem in this.OpenedSliceItems)
            {
                openedItem.Opened = this.MapPageViewModelItems.Any(page => page.SliceItem == openedItem);
            }
        }

        /// <summary>
        /// Refreshes size and time from disk, and for DICOM slices also the component file paths,
        /// which sat under the old folder name.
        /// </summary>
        private static void RefreshRenamedItemMetadata(FileSystemItem item)
        {
            item.RefreshFileSystemMetadata();
            if (item is DcmSliceItem dcmSliceItem)
            {
                RefreshDcmSliceItemPaths(dcmSliceItem);
            }
        }

        /// <summary>
        /// Builds a temporary DcmSliceItem at the new folder and copies its file paths, length and
        /// time. IsDirectory is set to false so the folder keeps behaving as a slice. Any error
        /// leaves the old values in place.
        /// </summary>
        private static void RefreshDcmSliceItemPaths(DcmSliceItem item)
        {
            if (string.IsNullOrWhiteSpace(item.FullPath) || !Directory.Exists(item.FullPath))
            {
                return;
            }

            try
            {
                var refreshedItem = new DcmSliceItem(item.FullPath);
                item.L0DcmFile = refreshedItem.L0DcmFile;
                item.L1DcmFile = refreshedItem.L1DcmFile;
                item.L2DcmFile = refreshedItem.L2DcmFile;
                item.LabelDcmFile = refreshedItem.LabelDcmFile;
                item.ThumbnailDcmFile = refreshedItem.ThumbnailDcmFile;
                item.MacroDcmFile = refreshedItem.MacroDcmFile;
                item.IsDirectory = false;
                item.Length = refreshedItem.Length;
                item.LastWriteTime = refreshedItem.LastWriteTime;
            }
            catch
            {
            }
        }
    }
}
