/*
 * Sets up process-wide handling for a WPF slide viewer. The constructor routes UI-thread,
 * AppDomain and unobserved task exceptions to NLog, and only the UI-thread handler keeps the app
 * running. On startup, a command-line path is passed to an already running instance over a named
 * pipe, and this process then ends. If no instance answers, the path is kept in
 * Global.NewFilePath. Borrowed hard links are cleaned up both at startup and at exit.
 */
using NLog;
using OfficeOpenXml;
using OpenSlideSharp.BruTile.CSPSlide;
using System.Windows;
using System.Windows.Threading;

namespace d_Viewer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public App()
        {
            Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Only the first argument is used; any further arguments are ignored.
            if (e.Args.Length > 0)
            {
                // 已有实例运行时，通过管道把切片路径交给它，本实例退出
                if (Global.SendPathToRunningInstance(e.Args[0]))
                {
                    // Exits before the cleanup and base startup run, so this instance never shows
                    // a window.
                    Environment.Exit(0);
                }
                // Reached only when no running instance accepted the path; the value is stored for
                // this instance to open.
                Global.NewFilePath = e.Args[0];
            }

            CspBorrowedHardLinkCleanup.CleanupAllViewerTempBorrowedLinks();
            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            CspBorrowedHardLinkCleanup.CleanupAllViewerTempBorrowedLinks();
            base.OnExit(e);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
            {
                // Only logs. This handler cannot stop the process from terminating when
                // IsTerminating is true.
                Logger.Fatal(ex, "AppDomain unhandled exception (IsTerminating={0})", e.IsTerminating);
            }
        }

        private void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            Logger.Error(e.Exception, "Unobserved task exception");
            // Marks the exception as observed so it is not treated as unhandled.
            e.SetObserved();
        }

        private void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Logger.Error(e.Exception, "Dispatcher unhandled exception");
            // Marks the exception handled so WPF keeps the application running after logging it.
            e.Handled = true;
        }
    }
}
