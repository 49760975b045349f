// Stand-in for BepInEx.Logging (log levels, listeners, log sources), written from ForgeCore's callers: a source's
// line goes to the console and to every listener whose filter takes its level.
namespace BepInEx.Logging;

[Flags]
public enum LogLevel
{
    None = 0,
    Fatal = 1,
    Error = 2,
    Warning = 4,
    Message = 8,
    Info = 16,
    Debug = 32,
    All = Fatal | Error | Warning | Message | Info | Debug,
}

public interface ILogListener : IDisposable
{
    LogLevel LogLevelFilter { get; }

    void LogEvent(object sender, LogEventArgs eventArgs);
}

public class LogEventArgs : EventArgs
{
    public LogEventArgs(object data, LogLevel level, ManualLogSource source)
    {
        Data = data;
        Level = level;
        Source = source;
    }

    public object Data { get; }

    public LogLevel Level { get; }

    public ManualLogSource Source { get; }

    public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
}

public static class Logger
{
    public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

    public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);

    internal static void Write(ManualLogSource source, LogLevel level, object data)
    {
        var line = new LogEventArgs(data, level, source);
        // Every line is printed to the console here whatever the listeners are; BepInEx prints to
        // the console only through its console listener.
        Console.WriteLine(line);
        ILogListener[] listeners;
        lock (Listeners)
            listeners = Listeners.ToArray();
        foreach (var listener in listeners)
            if ((listener.LogLevelFilter & level) != 0)
                listener.LogEvent(source, line);
    }
}

public class ManualLogSource
{
    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    public void Log(LogLevel level, object data) => Logger.Write(this, level, data);

    public void LogError(object data) => Log(LogLevel.Error, data);

    public void LogInfo(object data) => Log(LogLevel.Info, data);
}
