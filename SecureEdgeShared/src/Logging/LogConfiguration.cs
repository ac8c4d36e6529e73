using Serilog;
using Serilog.Events;
using System.IO;

namespace SecureEdgeShared.Logging
{
    public static class LogConfiguration
    {
        /// <summary>
        /// Sends Serilog's static Log to a daily file under the given folder.
        /// </summary>
        public static void ConfigureFileLog(string logFolder, string fileName, LogEventLevel fileMinimumLogLevel)
        {
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.File(Path.Combine(logFolder, fileName), fileMinimumLogLevel, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7)
                .CreateLogger();
        }
    }
}
