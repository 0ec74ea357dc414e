/*
 * Code-behind for the main window: it forwards user actions to MainWindowViewModel and mirrors the
 * view model's state in the Start, Pause and Stop buttons. Each control action sets
 * ViewModel.State first, then calls one of three converters chosen by Workflow. Any workflow other
 * than PrilavelToSvs and SvsToCsp goes to PrilavelCspConverter. Closing the window asks for
 * confirmation and, if a conversion is running, stops the one for the current workflow.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using d_converter.Logging;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace d_converter;

/// <summary>
/// MainWindow.xaml 的交互逻辑
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// One view model instance serves as DataContext for the window's whole lifetime.
    /// </summary>
    private readonly MainWindowViewModel ViewModel = new();

    public MainWindow()
    {
        DataContext = ViewModel;
        ViewModel.Info += new MainWindowViewModel.InfoHandler(ViewModel_Info);
        // UpdateBtns touches StartBtn, PauseBtn and StopBtn, which exist only after
        // InitializeComponent has run.
        ViewModel.PropertyChanged += new PropertyChangedEventHandler(ViewModel_PropertyChanged);
        InitializeComponent();
    }

    void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only State and OkToStart affect which buttons are visible.
        if (e.PropertyName == "State" || e.PropertyName == "OkToStart")
        {
            UpdateBtns();
        }
    }

    void ViewModel_Info(string message)
    {
        // Every Info message is shown as a modal warning with a single OK button.
        HandyMessageBox.Show(this, message, "Tips", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
    }

    private void SelectSourceBtn_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new CommonOpenFileDialog { IsFolderPicker = true, Title = Application.Current.FindResource("SelectFolder") as string ?? "" };
        if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
        {
            var folderPath = dialog.FileName;
            ViewModel.SourcePath = folderPath;
            // An existing target is kept. Otherwise the target defaults to the source path plus
            // "\target", so a source of D:\in gives D:\in\target.
            if (string.IsNullOrEmpty(ViewModel.TargetPath))
            {
                ViewModel.TargetPath = folderPath + "\\target";
            }
        }
    }



    private void SelectTargetBtn_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new CommonOpenFileDialog { IsFolderPicker = true, Title = Application.Current.FindResource("SelectFolder") as string ?? "" };
        if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
        {
            var folderPath = dialog.FileName;
            ViewModel.TargetPath = folderPath;
        }
    }


    private void StartBtn_Click(object sender, RoutedEventArgs e)
    {
        // The state changes before the converter call, so buttons update even when the chosen
        // converter is null and the ?. call does nothing.
        ViewModel.State = ConversionState.Started;
        if (ViewModel.Workflow == ConversionWorkflow.PrilavelToSvs)
        {
            LogRun.Info($"[界面] 开始转换 PRILAVEL→SVS，{ViewModel.Items.Count} 个文件");
            ViewModel.Converter?.Start();
        }
        else if (ViewModel.Workflow == ConversionWorkflow.SvsToCsp)
        {
            LogRun.Info($"[界面] 开始转换 SVS→CSP，{ViewModel.Items.Count} 个文件");
            ViewModel.SvsConverter?.Start();
        }
        else
        {
            LogRun.Info($"[界面] 开始转换 PRILAVEL→CSP，{ViewModel.Items.Count} 个文件");
            ViewModel.PrilavelCspConverter?.Start();
        }
    }

    private void PauseBtn_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.State = ConversionState.Paused;
        if (ViewModel.Workflow == ConversionWorkflow.PrilavelToSvs)
            ViewModel.Converter?.Pause();
        else if (ViewModel.Workflow == ConversionWorkflow.SvsToCsp)
            ViewModel.SvsConverter?.Pause();
        else
            ViewModel.PrilavelCspConverter?.Pause();
    }

    private void StopBtn_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.State = ConversionState.Stoped;
        if (ViewModel.Workflow == ConversionWorkflow.PrilavelToSvs)
            ViewModel.Converter?.Stop();
        else if (ViewModel.Workflow == ConversionWorkflow.SvsToCsp)
            ViewModel.SvsConverter?.Stop();
        else
            ViewModel.PrilavelCspConverter?.Stop();
        // The list is reset only after the converter has been told to stop.
        ViewModel.ReSetList();
    }

    void UpdateBtns()
    {
        // Started shows only Pause. Paused shows Stop, plus Start if OkToStart. Stoped shows Start
        // only if OkToStart. Any other state hides all three buttons.
        StartBtn.Visibility = ViewModel.OkToStart &&
            (ViewModel.State == ConversionState.Paused || ViewModel.State == ConversionState.Stoped)
            ? Visibility.Visible : Visibility.Collapsed;
        PauseBtn.Visibility = ViewModel.State == ConversionState.Started ? Visibility.Visible : Visibility.Collapsed;
        StopBtn.Visibility = ViewModel.State == ConversionState.Paused ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        DragMove();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // FindResource throws if either key is missing. OK is the default choice, and the "?" is
        // appended to the resource text.
        var result = HandyMessageBox.Show(this, Application.Current.FindResource("AYSTCTW") + "?", Application.Current.FindResource("Confirm") as string ?? "", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.OK);
        // Cancel, or the fallback Cancel from Escape or the dialog's close button, keeps the
        // window open.
        if (result == MessageBoxResult.Cancel)
        {
            e.Cancel = true;
            return;
        }
        // Only a Started conversion is stopped; Paused and Stoped states close without calling
        // Stop.
        if (ViewModel.State == ConversionState.Started)
        {
            if (ViewModel.Workflow == ConversionWorkflow.PrilavelToSvs)
                ViewModel.Converter?.Stop();
            else if (ViewModel.Workflow == ConversionWorkflow.SvsToCsp)
                ViewModel.SvsConverter?.Stop();
            else
                ViewModel.PrilavelCspConverter?.Stop();
        }
        e.Cancel = false;
    }
}
