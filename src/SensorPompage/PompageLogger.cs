/*
 * Builds one shared Serilog logger when the type loads. It writes Information and above to the
 * console and to a daily file capped at 1073741824 bytes (1 GiB), keeping 31 files.
 */
using Serilog;
using Serilog.Events;

namespace SensorPompage
{
    public class PompageLogger
    {
        public static Serilog.Core.Logger log = new LoggerConfiguration()
                        .WriteTo.File(@"\Logs pompage\pompageLog.txt", LogEventLevel.Information, "{Timestamp:HH:mm:ss.fff} [{Level}] ({ThreadId}) {Message}{NewLine}{Exception}", fileSizeLimitBytes: 1073741824, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 31)
                        .WriteTo.Console(LogEventLevel.Information, "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                        .CreateLogger();

    }
}
