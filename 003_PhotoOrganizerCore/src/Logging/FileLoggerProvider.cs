/*
 * Appends log entries to one text file per local day, named from a prefix and the date, under a
 * directory that is created and pruned of old files when the provider is built. Each logger from
 * CreateLogger formats its own line and hands it to the shared provider, whose lock serializes
 * appends so lines from different threads do not interleave. Every write opens, appends and closes
 * the file, so nothing stays open and Dispose has nothing to release. IO and access errors are
 * swallowed both at setup and on write.
 */
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;

namespace PhotoOrganizer.Core.Logging;

/// <summary>
/// File-based ILogger provider. Opt-in via the PIXFOLIA_FILE_LOG environment variable.
/// Writes local timestamps, one line per entry, flushed per write (no background thread)
/// and prunes files older than 7 days at startup.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    /// <summary>Environment variable that enables logging when set to "1".</summary>
    public const string EnableVariable = "PIXFOLIA_FILE_LOG";
    /// <summary>Days of logs to keep on startup pruning.</summary>
    public const int RetentionDays = 7;

    /// <summary>
    /// Passing false keeps a UTF-8 byte order mark out of the log files.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    private readonly string _directory;
    private readonly string _prefix;
    private readonly object _lock = new();

    /// <summary>
    /// Creates a provider that writes `{prefix}-yyyyMMdd.log` files under <paramref name="directory"/>
    /// (created automatically).
    /// </summary>
    public FileLoggerProvider(string directory, string prefix)
    {
        _directory = directory;
        _prefix = prefix;
        // The directory is created before pruning because enumerating a missing directory would
        // throw; IO or access errors in either step are swallowed, so those errors never make
        // construction fail.
        try
        {
            Directory.CreateDirectory(_directory);
            DeleteOldFiles();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Logging must never break the app even if the directory cannot be created.
        }
    }

    /// <summary>True when the environment requests logging.</summary>
    public static bool IsEnabledByEnvironment =>
        Environment.GetEnvironmentVariable(EnableVariable) == "1";

    /// <summary>Absolute path of today's log file (useful for "report a bug" UI text).</summary>
    public string CurrentFilePath => Path.Combine(_directory, $"{_prefix}-{DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}.log");

    /// <inheritdoc />
    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    /// <inheritdoc />
    public void Dispose() { }

    private void Write(string line)
    {
        lock (_lock)
        {
            try
            {
                // The path is recomputed on every write, so entries after local midnight go to the
                // next day's file.
                File.AppendAllText(CurrentFilePath, line, Utf8NoBom);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Never throw from logging.
            }
        }
    }

    private void DeleteOldFiles()
    {
        var cutoff = DateTime.Now.AddDays(-RetentionDays);
        foreach (var file in Directory.EnumerateFiles(_directory, $"{_prefix}-*.log"))
        {
            // Age is judged by last write time, not by the date in the name: with RetentionDays 7,
            // a file last written eight days ago is deleted.
            if (File.GetLastWriteTime(file) < cutoff)
                File.Delete(file);
        }
    }

    private sealed class FileLogger : ILogger
    {
        private readonly FileLoggerProvider _provider;
        private readonly string _category;

        /// <summary>
        /// A category without dots is kept whole, because LastIndexOf returns -1 and Substring then
        /// starts at 0.
        /// </summary>
        public FileLogger(FileLoggerProvider provider, string category)
        {
            _provider = provider;
            // Trim namespace to just the class for readable logs.
            _category = category.Substring(category.LastIndexOf('.') + 1);
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Every level except None is written; no minimum level is applied here.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;

            // Each entry holds the local timestamp to milliseconds, a three-letter level, the
            // managed thread id, the short category and the formatted message; exception text,
            // when present, follows on its own lines.
            var sb = new StringBuilder()
                .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
                .Append(" [").Append(ShortLevel(logLevel)).Append("] ")
                .Append("[T").Append(Environment.CurrentManagedThreadId).Append("] ")
                .Append(_category).Append(": ")
                .Append(formatter(state, exception))
                .AppendLine();

            if (exception != null)
                sb.AppendLine(exception.ToString());

            _provider.Write(sb.ToString());
        }

        private static string ShortLevel(LogLevel level) => level switch
        {
            LogLevel.Trace => "TRC",
            LogLevel.Debug => "DBG",
            LogLevel.Information => "INF",
            LogLevel.Warning => "WRN",
            LogLevel.Error => "ERR",
            LogLevel.Critical => "CRT",
            _ => "???"
        };
    }
}
