// Stand-in for BepInEx 5: log sources; every line also goes to the console the way BepInEx prints it.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging;

/// <summary>
/// Only the six single levels are defined here; BepInEx's LogLevel also has None (0) and All (every
/// flag), and code that uses those does not compile against this stub.
/// </summary>
[Flags]
public enum LogLevel
{
    Fatal = 1,
    Error = 2,
    Warning = 4,
    Message = 8,
    Info = 16,
    Debug = 32,
}

public class LogEventArgs : EventArgs
{
    internal LogEventArgs(object data, LogLevel level, ManualLogSource source)
    {
        Data = data;
        Level = level;
        Source = source;
    }

    public object Data { get; }

    public LogLevel Level { get; }

    public ManualLogSource Source { get; }

    public override string ToString() => $"[{Level,-7}:{Source.SourceName}] {Data}";
}

public class ManualLogSource
{
    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    public void Log(LogLevel level, object data)
    {
        var args = new LogEventArgs(data, level, this);
        Console.WriteLine(args);
        foreach (var listener in Logger.Listeners)
            listener.LogEvent(this, args);
    }

    public void LogError(object data) => Log(LogLevel.Error, data);

    public void LogWarning(object data) => Log(LogLevel.Warning, data);

    public void LogMessage(object data) => Log(LogLevel.Message, data);

    public void LogInfo(object data) => Log(LogLevel.Info, data);

    public void LogDebug(object data) => Log(LogLevel.Debug, data);
}

public interface ILogListener : IDisposable
{
    void LogEvent(object sender, LogEventArgs eventArgs);
}

// Every source's lines also reach the listeners registered here, as BepInEx's own listeners do.
public static class Logger
{
    public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
}
