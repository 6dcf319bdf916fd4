// Stand-in for BepInEx's logging: each entry is one line on standard output.
namespace BepInEx.Logging;

public sealed class ManualLogSource {
    private readonly string source;
    public ManualLogSource(string source) => this.source = source;
    public void LogInfo(object data) => Write("Info", data);
    public void LogWarning(object data) => Write("Warning", data);
    public void LogError(object data) => Write("Error", data);
    private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{source}] {data}");
}
