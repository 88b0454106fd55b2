/*
 * Implements a minimal file logging provider. Each category gets a FileLogger, and every
 * FileLogger forwards enabled records to its provider. The provider formats one line per record
 * and appends it, under a shared lock, to a file named after the current local day. Files older
 * than the retention period are removed once, when the provider is constructed. Every file system
 * failure is swallowed, so logging never throws.
 */
using System.Text;
using Microsoft.Extensions.Logging;

namespace CalbeLor.EtaSigningAgent;

/// <summary>
/// Writes log records to a per-day file in the given directory, pruning files older than
/// 14 days at startup. Deliberately tiny and synchronous.
/// </summary>
internal sealed class FileLoggerProvider : ILoggerProvider
{
    private const int RetentionDays = 14;

    private readonly string _directory;
    private readonly LogLevel _minLevel;
    /// <summary>
    /// One lock shared by every logger from this provider keeps concurrent appends to the same day
    /// file from interleaving.
    /// </summary>
    private readonly Lock _gate = new();

    public FileLoggerProvider(string directory, LogLevel minLevel)
    {
        _directory = directory;
        _minLevel = minLevel;

        // If the directory cannot be created, the failure is ignored here. Each later write then
        // fails inside Write and is dropped silently.
        try
        {
            Directory.CreateDirectory(_directory);
            PruneOldFiles();
        }
        catch
        {
            // Logging must never take the host down.
        }
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName, this);

    public void Dispose()
    {
    }

    /// <summary>
    /// A minimum level of Warning, for example, drops Information and Debug records but keeps
    /// Warning, Error and Critical. None is never written, whatever the minimum.
    /// </summary>
    private bool IsEnabled(LogLevel level) => level != LogLevel.None && level >= _minLevel;

    private void Write(string category, LogLevel level, string message, Exception? ex)
    {
        // The timestamp is local time with its UTC offset and millisecond precision, followed by
        // the short level, the category and the formatted message.
        var builder = new StringBuilder()
            .Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz"))
            .Append(" [").Append(ShortLevel(level)).Append("] ")
            .Append(category).Append(": ")
            .Append(message);

        if (ex is not null)
        {
            // The exception's ToString, including its stack trace, goes on the lines after the
            // message.
            builder.AppendLine().Append(ex);
        }

        // The file name is computed on every write, so records move to a new file once the local
        // date changes.
        var path = Path.Combine(_directory, $"agent-{DateTime.Now:yyyyMMdd}.log");
        using (_gate.EnterScope())
        {
            try
            {
                // The file is opened and closed on each record, and a write failure loses only
                // that record.
                File.AppendAllText(path, builder.Append(Environment.NewLine).ToString(), Encoding.UTF8);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Pruning runs only from the constructor, so a long-running process keeps older files until it
    /// restarts.
    /// </summary>
    private void PruneOldFiles()
    {
        var cutoff = DateTime.Now.AddDays(-RetentionDays);
        foreach (var file in Directory.EnumerateFiles(_directory, "agent-*.log"))
        {
            try
            {
                // Age is judged by last write time, not by the date in the name; with a 14-day
                // retention, a file last written 15 days ago is deleted.
                if (File.GetLastWriteTime(file) < cutoff)
                {
                    File.Delete(file);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Any level without a mapping is written as "info".
    /// </summary>
    private static string ShortLevel(LogLevel level) => level switch
    {
        LogLevel.Trace => "trce",
        LogLevel.Debug => "dbug",
        LogLevel.Information => "info",
        LogLevel.Warning => "warn",
        LogLevel.Error => "fail",
        LogLevel.Critical => "crit",
        _ => "info",
    };

    private sealed class FileLogger : ILogger
    {
        private readonly string _category;
        private readonly FileLoggerProvider _provider;

        public FileLogger(string category, FileLoggerProvider provider)
        {
            _category = category;
            _provider = provider;
        }

        /// <summary>
        /// Scopes are not supported; null tells callers there is nothing to dispose.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => _provider.IsEnabled(logLevel);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // The formatter already receives the exception, and Write appends it again in full
            // after the message.
            _provider.Write(_category, logLevel, formatter(state, exception), exception);
        }
    }
}
