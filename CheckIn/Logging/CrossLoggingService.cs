/*
 * Provides one lazily created NLog logger behind ILoggingService. The first access to Current
 * builds a file target that writes CSV rows of time, level, message and exception. It routes every
 * level to that target and replaces NLog's global configuration. The file is reopened for each
 * write because KeepFileOpen is false. LogFile renders the target's file name so the path can be
 * attached to a mail.
 */
using System;
using NLog;
using NLog.Layouts;
using NLog.Targets;

namespace Plugin.CheckIn.Logging
{
    public interface ILoggingService
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(Exception exception, string message);
    }

    /// <summary>
    /// The app's log, backed by NLog: a CSV file in the folder of the ${LogDir} layout renderer,
    /// which the platform registers before the app is loaded.
    /// </summary>
    public class CrossLoggingService : ILoggingService
    {
        private static CrossLoggingService current;
        private readonly Logger logger;
        private readonly FileTarget file;

        /// <summary>
        /// The first access configures NLog; later accesses reuse the same instance.
        /// </summary>
        public static ILoggingService Current => current ?? (current = new CrossLoggingService());

        /// <summary>Path of the current log file.</summary>
        public static string LogFile
        {
            get
            {
                // The cast holds because Current only ever holds this class.
                var service = (CrossLoggingService)Current;
                // The file name has no per-event parts, so rendering it with a null event resolves
                // ${LogDir} to the full path.
                return service.file.FileName.Render(LogEventInfo.CreateNullEvent());
            }
        }

        private CrossLoggingService()
        {
            file = new FileTarget("logfile")
            {
                FileName = "${LogDir}checkin.csv",
                Layout = new CsvLayout
                {
                    Columns =
                    {
                        new CsvColumn("Time", "${longdate}"),
                        new CsvColumn("Level", "${level:uppercase=true}"),
                        new CsvColumn("Message", "${message}"),
                        new CsvColumn("Exception", "${exception:format=tostring}")
                    }
                },
                KeepFileOpen = false
            };
            var config = new NLog.Config.LoggingConfiguration();
            // Covers every level from Trace to Fatal, so Debug messages are written too.
            config.AddRuleForAllLevels(file);
            // Replaces whatever NLog configuration was active before.
            LogManager.Configuration = config;
            logger = LogManager.GetLogger("CheckIn");
        }

        public void Debug(string message) => logger.Debug(message);
        public void Info(string message) => logger.Info(message);
        public void Warn(string message) => logger.Warn(message);
        public void Error(string message) => logger.Error(message);
        public void Error(Exception exception, string message) => logger.Error(exception, message);
    }
}
