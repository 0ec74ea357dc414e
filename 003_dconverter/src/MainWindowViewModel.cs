/*
 * Drives the main window by persisting UI font sizes and language in an ini file and by turning
 * the chosen source folder, target folder and workflow into a list of conversion items wired to
 * one converter. Setting SourcePath, TargetPath or Workflow calls PrepareToConvert. That call
 * detaches and stops any previous converter, rebuilds Items and the source-path lookup, and
 * creates the converter for the current workflow. Converter callbacks may come from another
 * thread, so they are marshalled to the UI dispatcher and find their row by source path. OkToStart
 * ends true only when a rebuild found at least one matching file.
 */
namespace d_converter;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using System.IO.Packaging;
using SoftCircuits.IniFileParser;
using d_converter.SvsToCsp;
using d_converter.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using BitMiracle.LibTiff.Classic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using OpenCvSharp.Dnn;

public class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Application resource key that receives the square icon box size derived from
    /// ToolbarIconFontSize, not the font size itself.
    /// </summary>
    private const string BorderIconSizeResourceKey = "BorderIconBoxSize";

    /// <summary>
    /// After a complete PrepareToConvert pass, at most one of these three converters is non-null,
    /// chosen by Workflow.
    /// </summary>
    public PRILAVELToSVSConverter Converter;
    public SvsToCspConverter SvsConverter;
    public PrilavelToCspConverter PrilavelCspConverter;
    public ObservableCollection<ConversionItem> Items { get; } = new();
    /// <summary>
    /// Maps each source path to its row in Items, because converter callbacks identify files only
    /// by source path. It is filled and cleared together with Items.
    /// </summary>
    private readonly Dictionary<string, ConversionItem> ItemBySourceFile = [];
    /// <summary>
    /// GetTempPath ends with a separator, so plain concatenation gives a valid file path in the
    /// temp folder.
    /// </summary>
    private readonly string _iniFile = Path.GetTempPath() + "prilavel.ini";
    private bool _okToStart;
    private int _progress;
    private string _sourcePath;
    private string _targetPath;
    private ConversionWorkflow _workflow;
    private double _uiFontSize = 12.5;
    private double _toolbarIconFontSize = 20;
    /// <summary>
    /// Reset to Stoped on each list rebuild and set to Finished when the last listed file reports
    /// completion.
    /// </summary>
    private ConversionState _state = ConversionState.Stoped;

    public double UiFontSize
    {
        get => _uiFontSize;
        set
        {
            // Input outside the range is clamped rather than rejected, for example 100 becomes 72.
            // A change under 0.001 counts as no change, which skips the resource update and the
            // ini write.
            double v = Math.Clamp(value, 9, 72);
            if (Math.Abs(_uiFontSize - v) <= 0.001)
            {
                return;
            }

            _uiFontSize = v;
            OnPropertyChanged(nameof(UiFontSize));
            // Applies the size to the application resources, then persists it so the constructor
            // can restore it on the next start.
            ApplyHandyGlobalFontSize(v);
            SaveUiFontSize(v);
        }
    }

    public double ToolbarIconFontSize
    {
        get => _toolbarIconFontSize;
        set
        {
            double v = Math.Clamp(value, 10, 36);
            if (Math.Abs(_toolbarIconFontSize - v) <= 0.001)
            {
                return;
            }

            _toolbarIconFontSize = v;
            OnPropertyChanged(nameof(ToolbarIconFontSize));
            ApplyHandyGlobalIconFontSize(v);
            SaveToolbarIconFontSize(v);
        }
    }

    private static void ApplyHandyGlobalFontSize(double size)
    {
        Application app = Application.Current;
        if (app is not null)
        {
            app.Resources["UiFontSize"] = size;
        }
    }

    /// <summary>图标方形尺寸：字号 + 14，限制在 28～56 之间，写入资源 BorderIconBoxSize。</summary>
    private static void ApplyHandyGlobalIconFontSize(double size)
    {
        Application app = Application.Current;
        if (app is not null)
        {
            // Worked values: font size 20 gives a 34 box, 10 gives 24 and is raised to 28, and 36
            // gives 50.
            double square = Math.Clamp(Math.Round(size + 14), 28, 56);
            app.Resources[BorderIconSizeResourceKey] = square;
        }
    }

    /// <summary>
    /// Carries user-facing messages, such as a missing source folder or the exception text when the
    /// target folder cannot be created.
    /// </summary>
    public event InfoHandler Info;
    public delegate void InfoHandler(string message);

    public bool OkToStart
    {
        get => _okToStart;
        set
        {
            _okToStart = value;
            OnPropertyChanged(nameof(OkToStart));
        }
    }

    public int Progress
    {
        get => _progress;
        set
        {
            _progress = value;
            OnPropertyChanged(nameof(Progress));
        }
    }

    public ConversionState State
    {
        get => _state;
        set
        {
            _state = value;
            OnPropertyChanged(nameof(State));
        }
    }

    public string SourcePath
    {
        get => _sourcePath;
        set
        {
            _sourcePath = value;
            // Every assignment rebuilds the list and converter before listeners are notified, even
            // when the value is the same.
            PrepareToConvert();
            OnPropertyChanged(nameof(SourcePath));
        }
    }

    public string TargetPath
    {
        get => _targetPath;
        set
        {
            _targetPath = value;
            PrepareToConvert();
            OnPropertyChanged(nameof(TargetPath));
        }
    }

    public ConversionWorkflow Workflow
    {
        get => _workflow;
        set
        {
            // Unlike the path setters, an unchanged workflow returns early, so re-selecting the
            // current mode does not rebuild the list.
            if (_workflow == value)
            {
                return;
            }

            _workflow = value;
            OnPropertyChanged(nameof(Workflow));
            // The three mode flags are computed from the workflow, so they must be re-announced
            // for controls bound to them to refresh.
            OnPropertyChanged(nameof(IsPrilavelToSvsMode));
            OnPropertyChanged(nameof(IsSvsToCspMode));
            OnPropertyChanged(nameof(IsPrilavelToCspMode));
            PrepareToConvert();
        }
    }

    /// <summary>与 <see cref="ConversionWorkflow.PrilavelToSvs"/> 一致时选中；若将 RadioButton 切到此项会触发列表与转换器准备。</summary>
    public bool IsPrilavelToSvsMode
    {
        get => _workflow == ConversionWorkflow.PrilavelToSvs;
        set
        {
            // A false value is ignored because the workflow only changes through the setter of the
            // mode being selected.
            if (value)
            {
                Workflow = ConversionWorkflow.PrilavelToSvs;
            }
        }
    }

    /// <summary>与 <see cref="ConversionWorkflow.SvsToCsp"/> 一致时选中；SVS 层聚合为 CSP。</summary>
    public bool IsSvsToCspMode
    {
        get => _workflow == ConversionWorkflow.SvsToCsp;
        set
        {
            if (value)
            {
                Workflow = ConversionWorkflow.SvsToCsp;
            }
        }
    }

    /// <summary>与 <see cref="ConversionWorkflow.PrilavelToCsp"/> 一致时选中；PRILAVEL 层聚合为 CSP。</summary>
    public bool IsPrilavelToCspMode
    {
        get => _workflow == ConversionWorkflow.PrilavelToCsp;
        set
        {
            if (value)
            {
                Workflow = ConversionWorkflow.PrilavelToCsp;
            }
        }
    }

    public MainWindowViewModel()
    {
        // Chinese is used when the ini file is missing or unreadable, or when its Lan value is
        // empty or unrecognised.
        string currentLan = "Chinese";
        try
        {
            IniFile iniP = new();
            if (File.Exists(_iniFile)) iniP.Load(_iniFile);
            currentLan = iniP.GetSetting("Default", "Lan", string.Empty);
            // Sizes are saved with the invariant culture, so they are parsed with it too. A stored
            // value outside 9 to 72 is clamped the same way the setter clamps it.
            if (double.TryParse(
                iniP.GetSetting("Default", nameof(UiFontSize), "12.5"),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double savedFont
            ))
            {
                _uiFontSize = Math.Clamp(savedFont, 9, 72);
            }
            // Writes go to the backing fields instead of the properties so that startup does not
            // write the ini back. For that reason, the resources have to be applied explicitly
            // here.
            ApplyHandyGlobalFontSize(_uiFontSize);
            OnPropertyChanged(nameof(UiFontSize));

            if (double.TryParse(
                iniP.GetSetting("Default", nameof(ToolbarIconFontSize), "20"),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double savedIconFont
            ))
            {
                _toolbarIconFontSize = Math.Clamp(savedIconFont, 10, 36);
            }
            ApplyHandyGlobalIconFontSize(_toolbarIconFontSize);
            OnPropertyChanged(nameof(ToolbarIconFontSize));
        }
        catch (Exception e)
        {
            // A failure while reading or parsing is only traced. Fields keep whatever was set
            // before the failure, and a later step does not run.
            Trace.WriteLine($"{e}");
        }

        if (string.IsNullOrEmpty(currentLan)) currentLan = "Chinese";

        // 直接指定源码资源文件
        Uri source = currentLan switch
        {
            "Chinese" => new Uri("Lan/Resources.zh-Hans.xaml", UriKind.Relative),
            "English" => new Uri("Lan/Resources.en-US.xaml", UriKind.Relative),
            "Russo" => new Uri("Lan/Resources.Russo.xaml", UriKind.Relative),
            _ => new Uri("Lan/Resources.zh-Hans.xaml", UriKind.Relative)
        };
        // The chosen resource dictionary is handed to LanguageManager, and any unmatched language
        // name falls back to the Chinese file.
        LanguageManager.CurrentLanguage = new ResourceDictionary() { Source = source };
    }

    private void SetSetting(string setting, string value)
    {
        // The existing file is loaded before writing so that other keys, such as Lan and the other
        // size, survive the save.
        IniFile iniP = new();
        if (File.Exists(_iniFile))
        {
            iniP.Load(_iniFile);
        }

        iniP.SetSetting("Default", setting, value);
        iniP.Save(_iniFile);
    }

    private void SaveUiFontSize(double size)
    {
        SetSetting(nameof(UiFontSize), size.ToString(CultureInfo.InvariantCulture));
    }

    private void SaveToolbarIconFontSize(double size)
    {
        SetSetting(
            nameof(ToolbarIconFontSize),
            size.ToString(CultureInfo.InvariantCulture));
    }

    private void PrepareToConvert()
    {
        // Nothing happens until both folders are set, so any earlier list and converter stay in
        // place until then.
        if (string.IsNullOrEmpty(_sourcePath) || string.IsNullOrEmpty(_targetPath))
        {
            return;
        }

        if (Directory.Exists(_sourcePath) == false)
        {
            // The message text comes from the application resources under the key ODNE. The
            // current list and converter are left untouched.
            Info?.Invoke((string)Application.Current.FindResource("ODNE") ?? "");
            return;
        }
        if (Directory.Exists(_targetPath) == false)
        {
            try
            {
                // A missing target folder is created. If creation throws, its message is reported
                // and the rebuild stops before anything is cleared.
                Directory.CreateDirectory(_targetPath);
            }
            catch (Exception ex)
            {
                Info?.Invoke(ex.Message);
                return;
            }
        }

        // Old state is discarded from here on. The lookup must be cleared along with Items because
        // Dictionary.Add throws on a key that is already present.
        State = ConversionState.Stoped;
        ItemBySourceFile.Clear();
        Items.Clear();
        List<Tuple<string, string>> files = [];
        if (Converter != null)
        {
            // Handlers are removed before Stop so the old converter can no longer reach the
            // rebuilt list through these callbacks.
            Converter.Progress -= Converter_Progress;
            Converter.Finished -= Converter_Finished;
            Converter.Error -= Converter_Error;
            Converter.Stop();
            Converter = null;
        }
        if (SvsConverter != null)
        {
            SvsConverter.Progress -= Converter_Progress;
            SvsConverter.Finished -= Converter_Finished;
            SvsConverter.Error -= Converter_Error;
            SvsConverter.Stop();
            SvsConverter = null;
        }
        if (PrilavelCspConverter != null)
        {
            PrilavelCspConverter.Progress -= Converter_Progress;
            PrilavelCspConverter.Finished -= Converter_Finished;
            PrilavelCspConverter.Error -= Converter_Error;
            PrilavelCspConverter.Stop();
            PrilavelCspConverter = null;
        }

        if (_workflow == ConversionWorkflow.PrilavelToSvs)
        {
            string[] prilavelPaths = Directory.GetFiles(_sourcePath, "*.prilavel");
            for (int i = 0; i < prilavelPaths.Length; i++)
            {
                string source = prilavelPaths[i];
                // The target keeps the source's base name and takes a new extension. For example,
                // a.prilavel with target folder C:\out becomes C:\out\a.svs.
                string target = $"{_targetPath}\\{Path.GetFileNameWithoutExtension(source)}.svs";

                ConversionItem item = new ConversionItem() { SourceFile = source, TargetFile = target };

                // GetFiles returns distinct paths, so Add cannot collide after the Clear above.
                ItemBySourceFile.Add(source, item);
                Items.Add(item);

                files.Add(Tuple.Create(source, target));
            }
        }
        else if (_workflow == ConversionWorkflow.SvsToCsp)
        {
            string[] svsPaths = Directory.GetFiles(_sourcePath, "*.svs");
            for (int i = 0; i < svsPaths.Length; i++)
            {
                string source = svsPaths[i];
                string target = $"{_targetPath}\\{Path.GetFileNameWithoutExtension(source)}.csp";

                ConversionItem item = new ConversionItem() { SourceFile = source, TargetFile = target };

                ItemBySourceFile.Add(source, item);
                Items.Add(item);

                files.Add(Tuple.Create(source, target));
            }
        }
        else
        {
            // Any workflow value other than the two above is handled as PRILAVEL to CSP.
            string[] prilavelPaths = Directory.GetFiles(_sourcePath, "*.prilavel");
            for (int i = 0; i < prilavelPaths.Length; i++)
            {
                string source = prilavelPaths[i];
                string target = $"{_targetPath}\\{Path.GetFileNameWithoutExtension(source)}.csp";

                ConversionItem item = new ConversionItem() { SourceFile = source, TargetFile = target };

                ItemBySourceFile.Add(source, item);
                Items.Add(item);

                files.Add(Tuple.Create(source, target));
            }
        }

        // When no files match, no converter is created and starting is disabled; Items is already
        // empty at this point.
        if (files.Count == 0)
        {
            OkToStart = false;
            return;
        }

        if (_workflow == ConversionWorkflow.PrilavelToSvs)
        {
            Converter = new PRILAVELToSVSConverter();
            // The converter receives the source/target pairs in the same order as Items.
            Converter.SetSourceTargetFiles(files);
            Converter.Progress += Converter_Progress;
            Converter.Finished += Converter_Finished;
            Converter.Error += Converter_Error;
        }
        else if (_workflow == ConversionWorkflow.SvsToCsp)
        {
            SvsConverter = new SvsToCspConverter();
            SvsConverter.SetSourceTargetFiles(files);
            SvsConverter.Progress += Converter_Progress;
            SvsConverter.Finished += Converter_Finished;
            SvsConverter.Error += Converter_Error;
        }
        else
        {
            PrilavelCspConverter = new PrilavelToCspConverter();
            PrilavelCspConverter.SetSourceTargetFiles(files);
            PrilavelCspConverter.Progress += Converter_Progress;
            PrilavelCspConverter.Finished += Converter_Finished;
            PrilavelCspConverter.Error += Converter_Error;
        }

        // Overall progress restarts at zero only once a new converter is ready.
        Progress = 0;
        OkToStart = true;
    }

    private void Converter_Error(string sourceFile, string message)
    {
        // A message exactly equal to this text is logged as a warning instead of an error, but the
        // row is still marked failed below.
        bool userStopped = message == "已停止";
        if (_workflow == ConversionWorkflow.SvsToCsp)
        {
            if (userStopped)
            {
                LogRun.Warning("[界面][SVS→CSP] " + sourceFile + " | " + message);
            }
            else
            {
                LogRun.Error("[界面][SVS→CSP] " + sourceFile + " | " + message);
            }
        }
        else if (_workflow == ConversionWorkflow.PrilavelToCsp)
        {
            if (userStopped)
            {
                LogRun.Warning("[界面][PRILAVEL→CSP] " + sourceFile + " | " + message);
            }
            else
            {
                LogRun.Error("[界面][PRILAVEL→CSP] " + sourceFile + " | " + message);
            }
        }
        else
        {
            if (userStopped)
            {
                LogRun.Warning("[界面][PRILAVEL→SVS] " + sourceFile + " | " + message);
            }
            else
            {
                LogRun.Error("[界面][PRILAVEL→SVS] " + sourceFile + " | " + message);
            }
        }

        // Callbacks can arrive on a worker thread. CheckAccess tells whether this is the UI
        // thread; if not, the update is queued with BeginInvoke without waiting for it.
        Dispatcher dispatcher = Application.Current.Dispatcher;
        if (dispatcher.CheckAccess())
        {
            // A source path not in the lookup, such as one from a list already rebuilt, is
            // ignored.
            if (ItemBySourceFile.TryGetValue(sourceFile, out ConversionItem item))
            {
                item.ConvertFailed = true;
                item.ErrorMessage = message;
            }
        }
        else
        {
            _ = dispatcher.BeginInvoke(new Action(() =>
           {
               if (ItemBySourceFile.TryGetValue(sourceFile, out ConversionItem item))
               {
                   item.ConvertFailed = true;
                   item.ErrorMessage = message;
               }
           }));
        }
    }



    private void Converter_Finished(string sourceFile)
    {
        // Only the two CSP workflows log per-file completion.
        if (_workflow == ConversionWorkflow.SvsToCsp)
        {
            LogRun.Info("[界面][SVS→CSP] 单文件完成: " + sourceFile);
        }
        else if (_workflow == ConversionWorkflow.PrilavelToCsp)
        {
            LogRun.Info("[界面][PRILAVEL→CSP] 单文件完成: " + sourceFile);
        }

        Dispatcher dispatcher = Application.Current.Dispatcher;
        if (dispatcher.CheckAccess())
        {
            if (ItemBySourceFile.TryGetValue(sourceFile, out ConversionItem item))
            {
                // Overall progress is the finished item's position in Items, not a count of
                // finished files. With 4 items, the second item finishing gives 100*2/4 = 50, so
                // Finished is set only when the last listed item reports.
                Progress = (100 * (Items.IndexOf(item) + 1)) / Items.Count();
                if (Progress == 100)
                {
                    State = ConversionState.Finished;
                    if (_workflow == ConversionWorkflow.SvsToCsp)
                    {
                        LogRun.Info("[界面][SVS→CSP] 列表中全部文件已处理完毕");
                    }
                    else if (_workflow == ConversionWorkflow.PrilavelToCsp)
                    {
                        LogRun.Info("[界面][PRILAVEL→CSP] 列表中全部文件已处理完毕");
                    }
                }
            }
        }
        else
        {
            _ = dispatcher.BeginInvoke(new Action(() =>
           {
               if (ItemBySourceFile.TryGetValue(sourceFile, out ConversionItem item))
               {
                   Progress = (100 * (Items.IndexOf(item) + 1)) / Items.Count();
                   if (Progress == 100)
                   {
                       State = ConversionState.Finished;
                       if (_workflow == ConversionWorkflow.SvsToCsp)
                       {
                           LogRun.Info("[界面][SVS→CSP] 列表中全部文件已处理完毕");
                       }
                       else if (_workflow == ConversionWorkflow.PrilavelToCsp)
                       {
                           LogRun.Info("[界面][PRILAVEL→CSP] 列表中全部文件已处理完毕");
                       }
                   }
               }
           }));
        }
    }
    private void Converter_Progress(string sourceFile, int value)
    {
        Dispatcher dispatcher = Application.Current.Dispatcher;
        if (dispatcher.CheckAccess())
        {
            if (ItemBySourceFile.TryGetValue(sourceFile, out ConversionItem item))
            {
                // This updates only the row, while the overall Progress moves only on Finished
                // callbacks.
                item.Progress = value;
            }
        }
        else
        {
            _ = dispatcher.BeginInvoke(new Action(() =>
            {
                if (ItemBySourceFile.TryGetValue(sourceFile, out ConversionItem item))
                {
                    item.Progress = value;
                }
            }));
        }
    }
    public void ReSetList()
    {
        // Clears per-row results for a rerun but keeps the list, the lookup and the converter;
        // State is left unchanged.
        Progress = 0;
        foreach (ConversionItem item in Items)
        {
            item.Progress = null;
            item.ConvertFailed = false;
            item.ErrorMessage = null;
        }
    }
}
