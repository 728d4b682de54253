/*
 * Sets up an NLog file logger on first use and hands out one shared instance that writes debug,
 * info and error messages to a rolling log file in the temp folder. getLogger builds the instance
 * lazily, and its constructor replaces NLog's process-wide configuration, so any earlier NLog
 * setup is overwritten on the first call.
 */
using NLog;
using NLog.Config;
using NLog.Targets;
using System.IO;

namespace RENRILIO.Webtop
{
    class ContentTransferLogger
    {
        private static ContentTransferLogger _instance;
        private readonly Logger _logger;

        public static ContentTransferLogger getLogger()
        {
            if (_instance == null)
            {
                _instance = new ContentTransferLogger();
            }

            return _instance;
        }

        private ContentTransferLogger()
        {
            var config = new LoggingConfiguration();

            // Once the file passes 1,000,000 bytes it is archived, keeping at most five old files;
            // AutoFlush writes each entry to disk at once.
            var fileTarget = new FileTarget
             {
                 ArchiveAboveSize = 1000000,
                 MaxArchiveFiles = 5,
                 AutoFlush = true,
                 FileName = Path.GetTempPath() + @"\Webtop_BHO.log",
                 Layout = "${date:format=yyyy-MM-dd HH\\:mm\\:ss.fff} ${logger} ${message} ${exception:format=tostring}"
             };

            // Debug and above from every logger name goes to the file, so debug, info and error
            // calls all reach it.
            var fileRule = new LoggingRule("*", LogLevel.Debug, fileTarget);
            config.AddTarget("file", fileTarget);

            config.LoggingRules.Add(fileRule);

            NLog.LogManager.Configuration = config;

            _logger = NLog.LogManager.GetLogger("ContentTransferBHO");
        }

        public void error(string msg, System.Exception e)
        {
            _logger.Error(msg, e);
        }

        public void info(string msg)
        {
            _logger.Info(msg);
        }

        public void debug(string msg)
        {
            _logger.Debug(msg);
        }

    }
}
