// Stand-in for BepInEx's IL2CPP plug-in base: the loader creates the plug-in and calls Load.
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Unity.IL2CPP;

public abstract class BasePlugin {
    protected BasePlugin() => Log = new(GetType().GetCustomAttribute<BepInPluginAttribute>()?.Name ?? GetType().Name);
    public ManualLogSource Log { get; }
    public abstract void Load();
}
