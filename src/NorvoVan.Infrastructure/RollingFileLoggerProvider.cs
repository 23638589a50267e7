using Microsoft.Extensions.Logging;

namespace NorvoVan.Infrastructure;

/// <summary>
/// Writes log lines to office-yyyy-MM-dd.log in the Logs folder, a new file each day. The *.jsonl audit files kept
/// there are never touched, and a failure to write is swallowed rather than thrown into the caller.
/// </summary>
public sealed class RollingFileLoggerProvider : ILoggerProvider
{
    private readonly string logsDirectory;
    private readonly object gate = new();

    public RollingFileLoggerProvider(string logsDirectory) => this.logsDirectory = logsDirectory;

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose() { }

    private void Write(string category, LogLevel level, string message, Exception? exception)
    {
        try
        {
            var now = DateTimeOffset.Now;
            var line = $"{now:O} [{level}] {category}: {message}" + (exception is null ? "" : $" ({exception.GetType().Name})") + Environment.NewLine;
            lock (gate)
            {
                Directory.CreateDirectory(logsDirectory);
                File.AppendAllText(Path.Combine(logsDirectory, $"office-{now:yyyy-MM-dd}.log"), line);
            }
        }
        catch (Exception) { }
    }

    private sealed class FileLogger(RollingFileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel)) provider.Write(category, logLevel, formatter(state, exception), exception);
        }
    }
}
