using System;
using System.Diagnostics;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Torritix.Updater.Core
{
    public static class Logging
    {
        private static readonly object Sync = new object();

        public static ILog GetWinServiceLogger()
        {
            return GetLogger("Service", "Service.log");
        }

        public static ILog GetClientLogger()
        {
            return GetLogger("TrayApp", string.Format("TrayApp ({0}).log", Environment.UserName));
        }

        public static void WriteEventLogEntry(string message, EventLogEntryType type)
        {
            try
            {
                EventLog.WriteEntry(AppConstants.AppNameFull, message, type);
            }
            catch (Exception ex)
            {
                GetWinServiceLogger().WarnFormat("Error writing event log entry '{0}': {1}", message, ex.Message);
            }
        }

        /// Each logger writes to its own rolling file under AppConstants.File.LogPath.
        private static ILog GetLogger(string name, string fileName)
        {
            ILog log = LogManager.GetLogger(typeof(Logging).Assembly, name);
            lock (Sync)
            {
                var logger = (Logger)log.Logger;
                if (logger.Appenders.Count == 0)
                {
                    var layout = new PatternLayout("%date [%thread] %-5level %message%newline%exception");
                    var appender = new RollingFileAppender
                    {
                        File = Path.Combine(AppConstants.File.LogPath, fileName),
                        AppendToFile = true,
                        RollingStyle = RollingFileAppender.RollingMode.Size,
                        MaxFileSize = AppConstants.File.MaxLogFileSizeInBytes,
                        MaxSizeRollBackups = 1,
                        LockingModel = new FileAppender.MinimalLock(),
                        Layout = layout
                    };
                    appender.ActivateOptions();
                    logger.AddAppender(appender);
                    logger.Level = logger.Hierarchy.LevelMap[AppConstants.ConfigDefault.LogLevel];
                    logger.Additivity = false;
                    logger.Hierarchy.Configured = true;
                }
            }
            return log;
        }
    }
}
