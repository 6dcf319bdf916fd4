// Stand-in for Il2CppInterop's marker that keeps a member out of IL2CPP.
namespace Il2CppInterop.Runtime.Attributes;

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
public sealed class HideFromIl2CppAttribute : Attribute { }
