/*
 * Starts the WPF application by adding native library folders to the search path, initialising the
 * application folders and setting up logging in the app log folder, then writing a startup banner.
 * It then hooks the dispatcher, app-domain and unobserved-task exception events so each failure is
 * written to both loggers and shown in a message box, and logs a closing banner on exit.
 */
using System.Windows;
using d_converter.Logging;
using d_converter.SvsToCsp;
using NLog;

namespace d_converter;

public partial class App : Application
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    public App()
    {
        NativePathBootstrapper.PrependLibsToPath();
        PathManager.Init();
        // PathManager.Init has to run first, because both logging calls read
        // PathManager.AppLogPath.
        LogConfigure.SetLogFolder(PathManager.AppLogPath);
        LogConfigure.Init(PathManager.AppLogPath, LogOutputTypes.FileAndDebugView, AppLogLevels.I);
        LogRun.Info("========================= 系统启动 =============================");
        LogRun.Info("日志目录: " + PathManager.AppLogPath);

        Current.DispatcherUnhandledException += (sender, e) =>
        {
            string message = "Current_DispatcherUnhandledException: " + e.Exception.Message;
            logger.Error(e.Exception, message);
            LogRun.Error(message);
            MessageBox.Show("Current_DispatcherUnhandledException: " + e.Exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the UI running after the dialog is closed
            // instead of ending the application.
            e.Handled = true;
        };

        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {
            // ExceptionObject is an object, so the interpolation logs its whole text, not just a
            // message.
            string message = $"CurrentDomain_UnhandledException: {e.ExceptionObject}";
            logger.Error(message);
            LogRun.Error(message);
            MessageBox.Show($"CurrentDomain_UnhandledException: {e.ExceptionObject}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        };

        TaskScheduler.UnobservedTaskException += (sender, e) =>
        {
            string message = "TaskScheduler_UnobservedTaskException: " + e.Exception.Message;
            logger.Error(e.Exception, message);
            LogRun.Error(message);
            MessageBox.Show("TaskScheduler_UnobservedTaskException: " + e.Exception.Message);
        };

        Exit += (_, _) =>
        {
            LogRun.Info("========================= 系统退出 =============================");
        };
    }
}
