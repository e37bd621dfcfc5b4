namespace AutoBak2.Utils;

/// <summary>
/// Fans a job's log lines out to every registered sink. Having one
/// choke-point for message routing means new sinks can be added without
/// changing every call site, and sinks can be independently
/// failure-tolerant: a full disk or a closed window can't break the
/// backup itself.
/// </summary>
public static class Logger
{
    private static readonly List<ILogSink> _sinks = new();
    private static readonly object _lock = new();

    public static void AddSink(ILogSink sink)
    {
        // Sinks are only ever added. Registering the same sink twice delivers each message to it
        // twice.
        lock (_lock) _sinks.Add(sink);
    }

    /// <summary>
    /// Writes to every registered sink, swallowing per-sink exceptions. A job
    /// is more important than its log surviving a logging failure: if the file
    /// sink blows up (full disk, Dropbox lock, etc.) the run should still
    /// continue.
    /// </summary>
    public static void Log(LogLevel level, string job, string message)
    {
        // Holding the lock while writing keeps lines in the same order across all sinks, but a
        // slow sink delays every logging thread.
        lock (_lock)
        {
            foreach (ILogSink sink in _sinks)
            {
                // The catch is per sink, so sinks after a failing one still receive the message.
                try { sink.Write(level, job, message); }
                catch { /* a broken sink never breaks the job */ }
            }
        }
    }

    public static void Info(string job, string msg)  => Log(LogLevel.Info,    job, msg);
    public static void Warn(string job, string msg)  => Log(LogLevel.Warning, job, msg);
    public static void Error(string job, string msg) => Log(LogLevel.Error,   job, msg);
}

/// <summary>
/// Sink that discards every message.
/// </summary>
public sealed class DebugLogSink : ILogSink
{
    public void Write(LogLevel level, string job, string message) { }
}

/// <summary>
/// Appends tab-separated lines to a single log file, rotating it to a
/// timestamped .old version whenever it reaches MaxBytes so a job that
/// runs frequently for months doesn't silently fill the disk.
/// </summary>
public sealed class FileLogSink : ILogSink
{
    private readonly string _path;
    private readonly long _maxBytes;
    private readonly object _lock = new();

    public FileLogSink(string path, long maxBytes = 10 * 1024 * 1024)
    {
        _path = path;
        _maxBytes = maxBytes;
        // Creates the log folder before the first write. CreateDirectory does nothing if it
        // already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
    }

    public void Write(LogLevel level, string job, string message)
    {
        lock (_lock)
        {
            try
            {
                // Rotation is checked before appending, so the file can pass _maxBytes by at most
                // one line. The next write then rotates it.
                Rotate();
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{level}\t{job}\t{message}{Environment.NewLine}";
                // A failed rotation or append loses only this line.
                File.AppendAllText(_path, line);
            }
            catch
            {
                // swallow - see Logger.Log()
            }
        }
    }

    private void Rotate()
    {
        if (!File.Exists(_path)) return;
        // A file at or above the limit is rotated. The next append then starts a new file at
        // _path.
        if (new FileInfo(_path).Length < _maxBytes) return;

        // The archived copy keeps the full name and adds the current time and ".old", e.g.
        // "job.log" becomes "job.log.yyyyMMdd-HHmmss.old" with the current time filled in.
        string archived = _path + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".old";
        File.Move(_path, archived);
    }
}
