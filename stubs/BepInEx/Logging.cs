// Replacement for BepInEx.Logging: a log source that prints "[Level: Source] message" to the console.
using System;

namespace BepInEx.Logging;

public sealed class ManualLogSource
{
    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    public void LogInfo(object data) => Write("Info", data);
    public void LogWarning(object data) => Write("Warning", data);
    public void LogError(object data) => Write("Error", data);

    void Write(string level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");
}
