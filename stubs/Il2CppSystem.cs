// Stand-in for IL2CPP's list type: the managed list under the game's name.
namespace Il2CppSystem.Collections.Generic;

public class List<T> : System.Collections.Generic.List<T> { }
