/*
 * Contract for a log destination receiving a severity, job name and message.
 */
namespace AutoBak2.Utils;

public interface ILogSink
{
    void Write(LogLevel level, string job, string message);
}

public enum LogLevel
{
    Info,
    Warning,
    Error,
}
