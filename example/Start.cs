// The start: plays the host's part. It loads the plug-in as BepInEx does, builds one small world,
// hosts, joins and saves as the game does, and runs one Unity frame after each command.
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Mirror;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RandomStart.Example;

/// <summary>
/// Static state here lasts the whole run: BuildWorld and Leave rebuild or destroy the scene, but
/// the connection counter keeps counting across them.
/// </summary>
public static class Start {
    /// <summary>
    /// Join creates every player here, and the hat prop sits here too; tests compare a joined
    /// player's position with it to tell whether anything moved that player.
    /// </summary>
    public static readonly Vector3 NativeSpawn = new(0, 2, -25);
    private static int nextConnection;
    /// <summary>
    /// BuildWorld sets this to the hat and Host hands it to the host; each rebuild replaces it with
    /// the new hat.
    /// </summary>
    private static Prop heldProp = null!;

    /// <summary>
    /// The first argument names the data folder (game-data under the working directory by default);
    /// afterwards each line of standard input is one command until the input ends.
    /// </summary>
    public static void Main(string[] args) {
        Load(Path.GetFullPath(args.Length > 0 ? args[0] : "game-data"));
        while (Console.ReadLine() is { } line) Command(line);
    }

    public static void Load(string folder) {
        // Both paths are set before the plug-in is created, so they are already in place when its
        // Load runs.
        Paths.BepInExRootPath = Path.Combine(folder, "BepInEx");
        Application.persistentDataPath = Path.Combine(folder, "persistent");
        // Single throws unless exactly one type in the assembly carries BepInPlugin, and
        // CreateInstance needs a public parameterless constructor.
        var plugin = Assembly.Load("RandomStart").GetTypes().Single(t => t.GetCustomAttribute<BepInPluginAttribute>() != null);
        ((BasePlugin)Activator.CreateInstance(plugin)!).Load();
        // The world is built after the plug-in's Load, so no scene object exists while Load runs.
        BuildWorld();
    }

    public static void Command(string line) {
        // The line splits into at most two parts, and the second keeps its inner spaces: "prop
        // late-gourd gourd" gives "prop" and "late-gourd gourd". An empty line gives no parts and
        // falls through to the help text.
        var words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string? argument = words.ElementAtOrDefault(1);
        KeyCode? key = null;
        string? click = null;
        switch (words.FirstOrDefault()) {
            case "host": Host(); break;
            // Enum.Parse throws on a missing or unknown key name, so only Escape and F6 work.
            case "key": key = Enum.Parse<KeyCode>(argument!); break;
            case "click": click = argument; break;
            // This toggles, so a second chat command closes the chat input again.
            case "chat": TextChatInput.instance!.inputIsOpen = !TextChatInput.instance.inputIsOpen; break;
            case "join": Join(argument); break;
            case "prop": LateProp(argument!.Split(' ')); break;
            case "save": Save(); break;
            case "where": Where(); break;
            case "leave": Leave(); break;
            default: Console.WriteLine("Commands: host, key F6|Escape, click TEXT, chat, join [ADDRESS], prop ID gourd|item, save, where, leave"); break;
        }
        // Every command, unknown ones included, ends with exactly one frame, and the key and click
        // last for that frame only.
        PlayerLoop.Run(key, click);
    }

    public static GameObject Make(string name, Vector3 at, Vector3 size = default) {
        var obj = new GameObject(name);
        obj.transform.position = at;
        // A collider is added only when size.y is positive. Its center is raised by half the
        // height, so the box's bottom sits at the object's position: the island at y 0 with height
        // 2 spans y 0 to 2.
        if (size.y > 0) {
            var box = obj.AddComponent<BoxCollider>();
            (box.size, box.center) = (size, new(0, size.y / 2, 0));
        }
        return obj;
    }

    /// <summary>
    /// Each prop is a kinematic 1 by 1 by 1 box that starts in the inventory, with its placed spot
    /// as its default start position.
    /// </summary>
    private static Prop MakeProp(string id, Vector3 at) {
        var obj = Make(id, at, new(1, 1, 1));
        obj.AddComponent<Rigidbody>().isKinematic = true;
        obj.AddComponent<NetworkIdentity>();
        obj.AddComponent<HouseNetworkTransform>();
        var prop = obj.AddComponent<Prop>();
        (prop.savablePropGuid, prop.isInInventory, prop.defaultStartPosition) = (id, true, at);
        // Props made before the server is active keep netId 0, and Host spawns those later.
        if (NetworkServer.active) NetworkServer.Spawn(obj);
        return prop;
    }

    // The island's ground lies under the whole border (IslandBorder.json) with its top at 2, above
    // the water at 0.
    private static void BuildWorld() {
        // Spans x -50 to 50 and z -40 to 40.
        Make("Island", Vector3.zero, new(100, 2, 80));
        // Water has no collider; OceanMinder reads the water height from this transform, which
        // tests move to raise the water.
        var water = Make("Water", Vector3.zero);
        Make("Ocean", Vector3.zero).AddComponent<OceanMinder>().waterRenderer = water.transform;
        Make("World", Vector3.zero).AddComponent<WorldManager>();
        Make("Network", Vector3.zero).AddComponent<HouseNetworkManager>();
        Make("Inventory", Vector3.zero).AddComponent<PropInventory>();
        TextChatInput.instance = new();

        // gourd-1 carries a RewardGourd and gourd-2 belongs to GoldenGourd. The lamp has a start
        // home far from where it is placed, the rope has a default start position other than its
        // spot, and the hat sits at the native spawn.
        MakeProp("gourd-1", new(-10, 2, -10)).gameObject.AddComponent<RewardGourd>();
        MakeProp("gourd-2", new(10, 2, -10)).propGroups = new[] { PropGroup.GoldenGourd };
        MakeProp("lamp", new(-5, 2, -15)).startHome = Make("Lamp home", new(-30, 2, 20)).AddComponent<PropHome>();
        MakeProp("rope", new(5, 2, 5)).defaultStartPosition = new(10, 2, -20);
        heldProp = MakeProp("hat", NativeSpawn);

        string[] ids = { "gourd-1", "gourd-2", "lamp", "rope", "hat" };
        // The save lists all five ids under uid u1, and the same ids are written to island_u1.sav,
        // the file whose backups the tests count.
        SaveManager.instance = new() { currentData = new() { inventory = new(), filenameUid = "u1" } };
        SaveManager.instance.currentData.inventory.AddRange(ids);
        var saves = Path.Combine(Application.persistentDataPath, "user_data", "save_games");
        Directory.CreateDirectory(saves);
        File.WriteAllLines(Path.Combine(saves, "island_u1.sav"), ids);
    }

    // A listening host: the server starts, spawns the world's props and then the host's character.
    private static void Host() {
        // After Leave the world is gone, so hosting rebuilds it first.
        if (Object.FindObjectOfType<WorldManager>() == null) BuildWorld();
        NetworkServer.active = NetworkClient.isConnected = true;
        Object.FindObjectOfType<HouseNetworkManager>()!.OnStartServer();
        // Inactive props are included, but only those still at netId 0 are spawned, so props
        // spawned earlier keep their ids.
        foreach (var prop in Object.FindObjectsOfType<Prop>(true))
            if (prop.GetComponent<NetworkIdentity>()!.netId == 0) NetworkServer.Spawn(prop.gameObject);
        // The host joins through the same path as any player, and only after that join returns is
        // it made the local player and given the hat.
        var host = Join("localhost");
        host.hands.heldProp = heldProp;
        WorldManager.localPlayerCharacter = host;
    }

    /// <summary>
    /// The position is printed after AddPlayerForConnection, so any move made during that call
    /// shows in the output.
    /// </summary>
    private static PlayerCharacter Join(string? address) {
        var obj = Make("Player", NativeSpawn);
        obj.AddComponent<Rigidbody>();
        obj.AddComponent<NetworkIdentity>();
        var player = obj.AddComponent<PlayerCharacter>();
        // Connection ids count up from 0 across the whole run.
        NetworkServer.AddPlayerForConnection(new() { connectionId = nextConnection++, address = address }, obj);
        Console.WriteLine($"{address ?? "(no address)"} stands at {obj.transform.position}");
        return player;
    }

    // The loaded save lists the prop; its Start runs in the next frame.
    private static void LateProp(string[] words) {
        var prop = MakeProp(words[0], new(20, 2, -20));
        // Any second word other than gourd, or no second word, makes a plain item.
        if (words.ElementAtOrDefault(1) == "gourd") prop.gameObject.AddComponent<RewardGourd>();
        var inventory = SaveManager.instance!.currentData!.inventory!;
        // Each id is added once, so a repeated id is not listed twice.
        if (!inventory.Contains(words[0])) inventory.Add(words[0]);
    }

    private static void Save() {
        var list = new Il2CppSystem.Collections.Generic.List<string>();
        // The printed list is whatever FillSaveList yields at this moment from the props in the
        // scene.
        Object.FindObjectOfType<PropInventory>()!.FillSaveList(list);
        Console.WriteLine("save: " + string.Join(", ", list));
    }

    private static void Where() {
        Console.WriteLine($"host at {WorldManager.localPlayerCharacter?.transform.position}");
        // A missing save or inventory prints an empty list.
        Console.WriteLine("save inventory: " + string.Join(", ", SaveManager.instance?.currentData?.inventory ?? new()));
        foreach (var prop in Object.FindObjectsOfType<Prop>(true))
            Console.WriteLine($"{prop.savablePropGuid} at {prop.transform.position}{(prop.isInInventory ? ", in inventory" : "")}");
    }

    private static void Leave() {
        // Destroying the scene runs OnDestroy, which clears localPlayerCharacter and removes
        // players from allPlayerCharacters; then the server flags drop and the spawned table is
        // emptied.
        Object.DestroyScene();
        NetworkServer.active = NetworkClient.isConnected = false;
        NetworkServer.spawned.Clear();
    }
}
