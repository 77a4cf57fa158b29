// Stand-in for BepInEx 5's logging (BepInEx.dll): a log source that writes to the console as
// BepInEx's console listener does.
using System;

namespace BepInEx.Logging;

public sealed class ManualLogSource
{
    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public string SourceName { get; }

    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);

    private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
}
