using Serilog;

namespace HetznerBackup.Core.Diagnostics;

/// <summary>The logging every program of this product shares.</summary>
public static class LoggingSetup
{
    private const string OutputTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}";

    /// <summary>
    /// A configuration writing a daily file <c>&lt;name&gt;-yyyyMMdd.log</c> into
    /// <see cref="AppPaths.LogDirectory"/>, keeping the last 31 days. Each event is flushed as it is
    /// written, so the app's log view (which reads the newest <c>worker-*.log</c>) sees it at once.
    /// The caller may add sinks before calling <c>CreateLogger()</c>.
    /// </summary>
    public static LoggerConfiguration Create(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // The file sink inserts the date between the name's dash and ".log".
        return new LoggerConfiguration()
            .MinimumLevel.Information()
            .Enrich.FromLogContext()
            .WriteTo.File(
                Path.Combine(AppPaths.LogDirectory(), name + "-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 31,
                outputTemplate: OutputTemplate);
    }
}
