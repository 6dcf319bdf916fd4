// Stand-in for BepInEx: the plug-in attribute and the folder that the loader sets.
namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPluginAttribute : Attribute {
    public BepInPluginAttribute(string guid, string name, string version) => Name = name;
    public string Name { get; }
}

public static class Paths {
    public static string BepInExRootPath { get; set; } = "";
}
