/*
 * Tests drive the example host through its text commands, capture what it prints and check the
 * plug-in's effects on the scene, the save and the backup folder. The static constructor loads the
 * plug-in once into a fresh temporary folder. Each test's constructor leaves and hosts again, so
 * every test starts from a newly built world. Helpers wrap the common steps: Enable opens the menu
 * and clicks its button, Join returns where the newest player stands, and Inside and
 * OnIslandGround check a spot against the border and the ground height.
 */
using CyvoLor.RandomSpawnTest;
using Mirror;
using RandomStart.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Harmony patches once per process, so the plug-in is loaded once and the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RandomStart.Tests;

public sealed class JobTests {
    private const string Window = "== Random Start ==";
    /// <summary>
    /// A new temporary folder is used for each run, so backups left by earlier runs are never
    /// counted.
    /// </summary>
    private static readonly string folder = Path.Combine(Path.GetTempPath(), "random-start-" + Guid.NewGuid());
    private static readonly string loadLog;

    /// <summary>
    /// The load output is kept for the one test that checks the load message.
    /// </summary>
    static JobTests() => loadLog = Capture(() => Start.Load(folder));
    public JobTests() => Run("leave", "host");

    /// <summary>
    /// Console.Out is restored even when the action throws.
    /// </summary>
    private static string Capture(Action action) {
        var old = Console.Out;
        var text = new StringWriter();
        Console.SetOut(text);
        try { action(); } finally { Console.SetOut(old); }
        return text.ToString();
    }
    private static string Run(params string[] commands) => Capture(() => { foreach (var command in commands) Start.Command(command); });
    /// <summary>
    /// Button matches by prefix, so clicking Enable presses the button labelled "Enable (Do this
    /// before players join)".
    /// </summary>
    private static string Enable() => Run("key F6", "click Enable");
    private static Vector3 Join(string command) {
        Run(command);
        // Awake adds each player when it is made, so the last entry is the player this command
        // just joined.
        return PlayerCharacter.allPlayerCharacters[^1].transform.position;
    }
    private static Vector3 HostAt => WorldManager.localPlayerCharacter!.transform.position;
    private static Prop PropOf(string id) => Object.FindObjectsOfType<Prop>(true).Single(p => p.savablePropGuid == id);
    private static List<string>? Inventory => SaveManager.instance!.currentData!.inventory;
    /// <summary>
    /// Counts backups of island_u1.sav in the plug-in's folder, and gives zero until that folder
    /// exists.
    /// </summary>
    private static int Backups() {
        var directory = Path.Combine(folder, "BepInEx", "RandomStart", "SaveBackups");
        return Directory.Exists(directory) ? Directory.GetFiles(directory, "island_u1.sav.*.bak").Length : 0;
    }
    // IslandBorder.json: a notch on the left, a cut corner on the right.
    private static bool Inside(Vector3 p) =>
        p.x >= -20 - Math.Abs(p.z) * 2 / 3 && p.x <= 40 && p.z >= -30 && p.z <= 30 - Math.Max(p.x, 0) / 2;
    /// <summary>
    /// The expected standing height is 2.15, which is 0.15 above the island's top at 2.
    /// </summary>
    private static bool OnIslandGround(Vector3 p) => Inside(p) && Math.Abs(p.y - 2.15f) < 1e-3;

    [Fact]
    public void LoadLogsAndKeepsTheMenuAcrossScenes() {
        Assert.Contains("Random Start loaded. F6 opens the host menu.", loadLog);
        Run("leave");
        // Leave destroys everything not passed to DontDestroyOnLoad, so the menu is found here
        // only if it was kept.
        Assert.NotNull(Object.FindObjectOfType<SpawnMenu>());
    }

    [Fact]
    public void F6ShowsTheMenuAndEscapeHidesItGivingTheCursorBack() {
        (Cursor.lockState, Cursor.visible) = (CursorLockMode.Locked, false);
        var shown = Run("key F6");
        Assert.Contains(Window, shown);
        Assert.Contains("[Enable (Do this before players join)]", shown);
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
        Assert.DoesNotContain(Window, Run("key Escape"));
        Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
    }

    [Fact]
    public void MenuKeysAreIgnoredWhileChattingAndLeavingHostModeHidesIt() {
        // The first chat opens the chat input, so F6 is ignored; the second closes it, so F6 then
        // works.
        Assert.DoesNotContain(Window, Run("chat", "key F6"));
        Assert.Contains(Window, Run("chat", "key F6"));
        Assert.DoesNotContain(Window, Run("leave", "host"));
    }

    [Fact]
    public void EnableMovesTheHostKeepsOnlyGourdsAndReturnsTheItems() {
        // The count is taken first, because earlier tests in this run may already have made
        // backups.
        int backups = Backups();
        var shown = Enable() + Run("key F6");
        Assert.Contains("Enabled for this session.", shown);
        Assert.Contains("[Enabled] (greyed)", shown);
        Assert.True(OnIslandGround(HostAt), HostAt.ToString());
        Assert.Equal(new[] { "gourd-1", "gourd-2" }, Inventory);
        var lamp = PropOf("lamp");
        Assert.Equal("Lamp home", lamp.currentHome?.name);
        Assert.Equal(new Vector3(-30, 2, 20), lamp.transform.position);
        // The rope goes to its default start position, not to the spot it was placed at, (5, 2,
        // 5).
        Assert.Equal(new Vector3(10, 2, -20), PropOf("rope").transform.position);
        Assert.False(lamp.isInInventory || PropOf("rope").isInInventory);
        Assert.True(PropOf("hat").isInInventory);
        Assert.Equal(backups + 1, Backups());
    }

    private static void AssertEnableRefused(string status) {
        // ToList copies the inventory, or gives null when there is none, so a later change to the
        // list still shows as a difference.
        var (host, rope, backups, inventory) = (HostAt, PropOf("rope").transform.position, Backups(), Inventory?.ToList());
        Assert.Contains(status, Enable());
        Assert.Contains("[Enable (Do this before players join)]", Run("where"));
        Assert.Equal((host, rope, backups), (HostAt, PropOf("rope").transform.position, Backups()));
        Assert.Equal(inventory, Inventory);
        Assert.True(PropOf("rope").isInInventory);
    }

    [Fact]
    public void EnableIsRefusedWithoutSaveInventoryGourdsOrSafeGround() {
        // Three refusals follow in turn: no save inventory, then no gourd left in the scene, then
        // water raised to 1.6, which leaves no safe ground.
        SaveManager.instance!.currentData!.inventory = null;
        AssertEnableRefused("Enable failed. See log.");
        Run("leave", "host");
        Object.Destroy(PropOf("gourd-1").gameObject);
        PropOf("gourd-2").propGroups = null;
        AssertEnableRefused("Enable failed. See log.");
        Run("leave", "host");
        Object.FindObjectOfType<OceanMinder>()!.waterRenderer!.transform.position = new(0, 1.6f, 0);
        AssertEnableRefused("No safe ground found. Try Enable again.");
    }

    [Fact]
    public void OnlyNewAddressesJoiningWhileEnabledAreMoved() {
        // Only players who join while enabled, from an address not seen before, are moved;
        // repeated addresses, addresses seen before enabling, joins without an address and joins
        // after the water is raised all stay at the native spawn.
        Assert.Equal(Start.NativeSpawn, Join("join 10.0.0.1"));
        Enable();
        Assert.True(OnIslandGround(Join("join 10.0.0.2")));
        Assert.Equal(Start.NativeSpawn, Join("join 10.0.0.2"));
        Assert.Equal(Start.NativeSpawn, Join("join 10.0.0.1"));
        Assert.Equal(Start.NativeSpawn, Join("join"));
        // A player object without a NetworkIdentity is refused, and its address still counts as
        // new on the next proper join.
        var refused = new GameObject("Refused").AddComponent<PlayerCharacter>().gameObject;
        Assert.False(NetworkServer.AddPlayerForConnection(new() { address = "10.0.0.3" }, refused));
        Assert.True(OnIslandGround(Join("join 10.0.0.3")));
        Object.FindObjectOfType<OceanMinder>()!.waterRenderer!.transform.position = new(0, 1.6f, 0);
        Assert.Equal(Start.NativeSpawn, Join("join 10.0.0.4"));
    }

    [Fact]
    public void NewServerSessionAndLeavingDisableTheModAndForgetJoins() {
        // Both a new server start and leaving then hosting are checked. After each, a new address
        // is not moved, and after enabling again an address moved before is moved once more.
        foreach (var reset in new Action[] { () => Object.FindObjectOfType<HouseNetworkManager>()!.OnStartServer(), () => Run("leave", "host") }) {
            Enable();
            Assert.NotEqual(Start.NativeSpawn, Join("join 10.0.1.1"));
            reset();
            Assert.Equal(Start.NativeSpawn, Join("join 10.0.1.2"));
            Enable();
            Assert.NotEqual(Start.NativeSpawn, Join("join 10.0.1.1"));
            Run("leave", "host");
        }
    }

    [Fact]
    public void SavesKeepOnlyGourdsWhileEnabled() {
        Assert.Contains("save: gourd-1, gourd-2, lamp, rope, hat", Run("save"));
        Enable();
        // The newline shows that nothing follows gourd-2.
        Assert.Contains("save: gourd-1, gourd-2" + Environment.NewLine, Run("save"));
    }

    [Fact]
    public void LatePropsAfterEnableKeepOnlyGourdsInTheSave() {
        Enable();
        Run("prop late-item item", "prop late-gourd gourd");
        Assert.Equal(new[] { "gourd-1", "gourd-2", "late-gourd" }, Inventory);
        Assert.Contains("save: gourd-1, gourd-2, late-gourd" + Environment.NewLine, Run("save"));
    }

    /// <summary>
    /// Makes a box from fromX to toX, across z -50 to 50 and from bottom up to top: Strip("Crate",
    /// -10, 0, 3) is centered at x -5 and spans y 2 to 3.
    /// </summary>
    private static GameObject Strip(string name, float fromX, float toX, float top, float bottom = 2) =>
        Start.Make(name, new((fromX + toX) / 2, bottom, 0), new(toX - fromX, top - bottom, 100));

    [Fact]
    public void SafeGroundIsFlatOpenIslandGroundInsideTheBorder() {
        Enable();
        // Rays start inside the ceiling, so only the capsule test can reject the ground below it.
        Strip("Ceiling", -20, -10, 2000, 3);
        // The crate, the water, the shelf on layer 4 and the raft stand 0.5 or 1 above the ground,
        // so a spot on any of them would fail the 2.15 height check.
        Strip("Crate", -10, 0, 3).AddComponent<Prop>();
        Strip("Water", 15, 20, 2.5f);
        Strip("Shelf", 20, 25, 2.5f).layer = 4;
        Strip("Raft", 25, 30, 2.5f).AddComponent<Rigidbody>();
        // Each join uses a new address, so all 150 players are moved while enabled.
        for (int i = 0; i < 150; i++) {
            var spot = Join("join 10.0.2." + i);
            Assert.True(OnIslandGround(spot) && (spot.x < -20 || spot.x > -10), spot.ToString());
        }
    }
}
