// Stand-in for Il2CppInterop's class injection: a managed runtime has nothing to register.
namespace Il2CppInterop.Runtime.Injection;

public static class ClassInjector {
    public static void RegisterTypeInIl2Cpp<T>() where T : class { }
}
