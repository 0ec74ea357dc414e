/*
 * Sets up NLog from an output type and an application level, then filters and writes business
 * messages through one named logger. Init must run first: it stores the level, resolves and
 * creates the log folder, and installs a debugger target and, when a folder exists, a daily file
 * target before reconfiguring existing loggers. LogRun checks each message against the stored
 * level before handing it to NLog. Messages are therefore filtered twice: once there and once by
 * the NLog rule minimum that MapMinLevel derives.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Layouts;

namespace d_converter.Logging
{
    /// <summary>日志初始化配置类，同时借用业务层枚举表达类型与级别</summary>
    public static class LogConfigure
    {
        /// <summary>
        /// Stays empty until SetLogFolder succeeds; Init uses emptiness to skip the file target.
        /// </summary>
        static string _logFolder = string.Empty;
        static AppLogLevels _logLevel = AppLogLevels.I;
        static bool _isOutputToFile = false;

        public static void SetLogFolder(string logFolder)
        {
            // A null or empty folder leaves any previously set folder unchanged.
            if (string.IsNullOrEmpty(logFolder))
            {
                return;
            }

            // Only paths containing '%' are expanded; e.g. "%AppData%\Log" becomes the value of
            // the AppData environment variable followed by \Log.
            if (logFolder.Contains('%', StringComparison.Ordinal))
            {
                logFolder = Environment.ExpandEnvironmentVariables(logFolder);
            }
            try
            {
                // The folder is recorded only after it exists; if creation throws, the error goes
                // to Trace and the old value stays.
                Directory.CreateDirectory(logFolder);
                _logFolder = logFolder;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        public static string LogFolder
        {
            get { return _logFolder; }
        }

        public static void Init(string logFolder, LogOutputTypes logType, AppLogLevels loglevel)
        {
            // The level is stored even for NoLogOutput, so LogRun still filters by it.
            _logLevel = loglevel;
            // Must run before the target setup below, because the file branch reads _logFolder.
            SetLogFolder(logFolder);

            if (logType == LogOutputTypes.NoLogOutput)
            {
                // An empty configuration has no rules, so every logger writes nothing.
                LogManager.Configuration = new LoggingConfiguration();
                _isOutputToFile = false;
                return;
            }

            var config = new LoggingConfiguration();
            // Minimum NLog level for both rules; each rule runs from it up to Fatal.
            var logLevel = MapMinLevel(loglevel);

            if (logType == LogOutputTypes.DebugView || logType == LogOutputTypes.FileAndDebugView)
            {
                var debuggerTarget = new DebuggerTarget("debugger")
                {
                    Layout = "${longdate}|${uppercase:${level}}|${message} ${exception:format=tostring}"
                };
                config.AddRule(logLevel, NLog.LogLevel.Fatal, debuggerTarget, "*");
            }

            // The file target is added only when a folder was set; with FileAndDebugView and no
            // folder, only the debugger target remains.
            if (logType == LogOutputTypes.FileAndDebugView && !string.IsNullOrEmpty(_logFolder))
            {
                _isOutputToFile = true;
                // ${shortdate} is an NLog layout renderer, so each day gets its own
                // Running.<date>.log file.
                var runningFile = Path.Combine(_logFolder, "Running.${shortdate}.log");
                // Archives roll daily and at most 30 are kept; the layout matches the debugger
                // target.
                var fileTarget = new FileTarget("file")
                {
                    FileName = runningFile,
                    Layout = "${longdate}|${uppercase:${level}}|${message} ${exception:format=tostring}",
                    ArchiveEvery = FileArchivePeriod.Day,
                    MaxArchiveFiles = 30,
                    Encoding = Encoding.UTF8
                };
                config.AddRule(logLevel, NLog.LogLevel.Fatal, fileTarget, "*");
            }
            else if (logType == LogOutputTypes.FileAndDebugView)
            {
                _isOutputToFile = false;
            }

            LogManager.Configuration = config;
            // Loggers that already exist, such as LogRun's static one, pick up the new rules only
            // after this call.
            LogManager.ReconfigExistingLoggers();
        }

        static NLog.LogLevel MapMinLevel(AppLogLevels l)
        {
            switch (l)
            {
                case AppLogLevels.W:
                    return NLog.LogLevel.Warn;
                case AppLogLevels.E:
                    return NLog.LogLevel.Error;
                case AppLogLevels.F:
                    return NLog.LogLevel.Fatal;
                default:
                    return NLog.LogLevel.Debug;
            }
        }

        public static AppLogLevels LogLevel
        {
            get { return _logLevel; }
        }

        public static bool IsOutputToFile
        {
            get { return _isOutputToFile; }
        }
    }

    /// <summary>业务日志入口：Info / Warning / Error / Fatal 与级别过滤</summary>
    public static class LogRun
    {
        /// <summary>
        /// Created at type initialisation; it follows later configuration changes through
        /// ReconfigExistingLoggers.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetLogger("Run");

        public static void Info(string msg)
        {
            if (string.IsNullOrEmpty(msg))
            {
                return;
            }

            if (!PassesLevel(AppLogLevels.I))
            {
                return;
            }

            Logger.Info(msg);
        }

        public static void Warning(string msg)
        {
            if (string.IsNullOrEmpty(msg))
            {
                return;
            }

            if (!PassesLevel(AppLogLevels.W))
            {
                return;
            }

            Logger.Warn(msg);
        }

        public static void Error(string? msg)
        {
            if (string.IsNullOrEmpty(msg))
            {
                // An empty message is still logged, with a fixed placeholder text, whereas the
                // other methods drop empty input.
                msg = "未知异常！";
            }

            if (!PassesLevel(AppLogLevels.E))
            {
                return;
            }

            var st = new StackTrace();
            // Frame 1 is the method that called Error, so a message from a method named Load is
            // written as "Load|msg"; "?" is used if the frame or method is unavailable.
            string methodName = st.GetFrame(1)?.GetMethod()?.Name ?? "?";
            Logger.Error(methodName + "|" + msg);
        }

        public static void Error(Exception? ex, string context)
        {
            // A null exception writes nothing, even when context is given.
            if (ex == null)
            {
                return;
            }

            if (!PassesLevel(AppLogLevels.E))
            {
                return;
            }

            Logger.Error(ex, context);
        }

        public static void Fatal(string msg)
        {
            if (string.IsNullOrEmpty(msg))
            {
                return;
            }

            if (!PassesLevel(AppLogLevels.F))
            {
                return;
            }

            Logger.Fatal(msg);
        }

        public static void Output(string msg, bool isConsolePut = true)
        {
            if (string.IsNullOrEmpty(msg))
            {
                return;
            }

            // Written at Info level under the same filter as Info.
            if (PassesLevel(AppLogLevels.I))
            {
                Logger.Info(msg);
            }
        }

        /// <summary>
        /// Relies on the numeric order I&lt;W&lt;E&lt;F; e.g. with level E (2), Warning (1) is
        /// dropped and Fatal (3) passes.
        /// </summary>
        private static bool PassesLevel(AppLogLevels messageLevel)
        {
            return messageLevel >= LogConfigure.LogLevel;
        }
    }

    /// <summary>
    /// Values are compared numerically by PassesLevel, so their order must follow severity.
    /// </summary>
    public enum AppLogLevels
    {
        I = 0,
        W = 1,
        E = 2,
        F = 3,
    }

    /// <summary>
    /// NoLogOutput installs no targets, DebugView the debugger target only, FileAndDebugView both
    /// when a log folder is set.
    /// </summary>
    public enum LogOutputTypes
    {
        NoLogOutput = 0,
        DebugView = 1,
        FileAndDebugView = 2,
    }
}
