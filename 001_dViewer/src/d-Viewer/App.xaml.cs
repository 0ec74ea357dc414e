using d_Viewer.Utils;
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
            ExcelPackage.License.SetNonCommercialPersonal("Alex.Sample");

            Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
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
                Logger.Fatal(ex, "AppDomain unhandled exception (IsTerminating={0})", e.IsTerminating);
            }
        }

        private void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            Logger.Error(e.Exception, "Unobserved task exception");
            e.SetObserved();
        }

        private void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Logger.Error(e.Exception, "Dispatcher unhandled exception");
            e.Handled = true;
        }
    }
}
