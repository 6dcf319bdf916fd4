/*
 * Randomises where players first appear on a hosted session and restricts the save inventory to
 * gourds. Load injects the menu type into IL2CPP, keeps one persistent menu object, and patches
 * player spawning, server start, save-list filling, prop start and world teardown. The mod is off
 * at every server start and world teardown, and only the host's Enable button turns it on. That
 * button prunes the inventory and teleports the host to a random point. After that, the
 * AddPlayerForConnection prefix moves each new connection address, on its first successful spawn
 * of the session, to a point from Pick. Pick samples the bundled island border polygon and accepts
 * only flat, dry, unobstructed ground.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace CyvoLor.RandomSpawnTest;

[BepInPlugin("CyvoLor.RandomSpawnTest", "Random Start", "0.1.0")]
public sealed class Plugin : BasePlugin {
    /// <summary>
    /// Set only by SpawnMenu.Enable. EndSession and SpawnMenu.Update clear it, so there is no way
    /// to turn it off from the menu.
    /// </summary>
    internal static bool Enabled;
    internal static ManualLogSource Logger = null!;

    public override void Load() {
        Logger = Log;
        ClassInjector.RegisterTypeInIl2Cpp<SpawnMenu>();
        var go = new GameObject("Random Start");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<SpawnMenu>();

        var harmony = new Harmony("CyvoLor.RandomSpawnTest");
        // Harmony passes the same out __state from the spawn prefix to its postfix. The gourd
        // hooks rely on the parameter names __instance and saveList matching the patched methods.
        harmony.Patch(
            AccessTools.Method(typeof(Mirror.NetworkServer), nameof(Mirror.NetworkServer.AddPlayerForConnection),
                new[] { typeof(Mirror.NetworkConnectionToClient), typeof(GameObject) }),
            prefix: new HarmonyMethod(typeof(SpawnPatch), nameof(SpawnPatch.Before)),
            postfix: new HarmonyMethod(typeof(SpawnPatch), nameof(SpawnPatch.After)));
        harmony.Patch(
            AccessTools.Method(typeof(HouseNetworkManager), "OnStartServer"),
            prefix: new HarmonyMethod(typeof(SpawnPatch), nameof(SpawnPatch.NewSession)));
        harmony.Patch(
            AccessTools.Method(typeof(PropInventory), nameof(PropInventory.FillSaveList)),
            postfix: new HarmonyMethod(typeof(GourdInventory), nameof(GourdInventory.AfterSaveList)));
        harmony.Patch(
            AccessTools.Method(typeof(Prop), "Start"),
            prefix: new HarmonyMethod(typeof(GourdInventory), nameof(GourdInventory.BeforePropStart)));
        harmony.Patch(
            AccessTools.Method(typeof(WorldManager), "OnDestroy"),
            postfix: new HarmonyMethod(typeof(SpawnPatch), nameof(SpawnPatch.EndSession)));
        Log.LogInfo("Random Start loaded. F6 opens the host menu. Disabled until Enable is pressed each session.");
    }
}

internal static class SpawnPatch {
    /// <summary>
    /// Connection addresses that have completed a spawn this session, so a player re-spawning or
    /// rejoining from the same address is not relocated again.
    /// </summary>
    private static readonly HashSet<string> joined = new();

    /// <summary>
    /// Runs as an OnStartServer prefix, so every new hosting starts disabled with no joins or
    /// gourds remembered.
    /// </summary>
    internal static void NewSession() => EndSession();
    internal static void EndSession() {
        joined.Clear();
        Plugin.Enabled = false;
        GourdInventory.Reset();
        if (SpawnMenu.Instance != null) SpawnMenu.Instance.Status = "Enable before players join.";
    }

    /// <summary>
    /// Skips offline sessions (dontListen), null players and objects without a PlayerCharacter.
    /// Native spawn logic still runs afterwards, from whatever position this prefix leaves.
    /// </summary>
    internal static void Before(Mirror.NetworkConnectionToClient conn, GameObject player, out string? __state) {
        __state = null;
        if (!Mirror.NetworkServer.active || Mirror.NetworkServer.dontListen || player == null ||
            player.GetComponent<PlayerCharacter>() == null)
            return;
        try {
            string? address = conn?.address;
            if (string.IsNullOrEmpty(address)) { Plugin.Logger.LogWarning("[SPAWN] Missing connection address; keeping native spawn."); return; }
            if (joined.Contains(address)) return;
            // __state is set before the Enabled check, so players who join while the mod is off
            // are still marked as joined and are not moved later.
            __state = address;
            if (!Plugin.Enabled || SpawnMenu.Instance == null) return;

            if (!SpawnMenu.Instance.Pick(out var spawn)) {
                Plugin.Logger.LogWarning("[SPAWN] No valid ground found inside saved border; keeping native spawn.");
                return;
            }
            // The player gets a random yaw, and the Rigidbody pose is set too so physics does not
            // snap the player back.
            player.transform.SetPositionAndRotation(spawn, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var rb = player.GetComponent<Rigidbody>();
            if (rb != null) { rb.position = spawn; rb.rotation = player.transform.rotation; }
            Plugin.Logger.LogInfo($"[SPAWN] Native pre-spawn position={spawn.ToString("F2")} connection={conn!.connectionId}");
            SpawnMenu.Instance.Status = "Assigned next player to " + spawn.ToString("F1");
        } catch (Exception ex) {
            Plugin.Logger.LogError("[SPAWN] Keeping native flow: " + ex);
        }
    }
    internal static void After(bool __result, string? __state) {
        // An address is recorded only when AddPlayerForConnection reported success.
        if (__result && __state != null) joined.Add(__state);
    }
}

public sealed class SpawnMenu : MonoBehaviour {
    internal static SpawnMenu? Instance;
    private Rect window = new(25, 100, 410, 155);
    private bool visible;
    private bool ownsCursor;
    private bool oldVisible;
    private CursorLockMode oldLock;
    /// <summary>
    /// The island outline loaded in Awake. Inside tests against it using only x and z; y only sets
    /// the raycast span.
    /// </summary>
    private readonly List<Vector3> border = new();
    internal string Status = "Enable before players join.";

    public SpawnMenu(IntPtr pointer) : base(pointer) { }

    private void Awake() {
        Instance = this;
        // Awake throws if the embedded resource is missing, has fewer than 4 points, or has any
        // point that is not exactly three finite floats.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("IslandBorder.json")
            ?? throw new InvalidOperationException("Bundled island border missing.");
        using var reader = new StreamReader(stream);
        var points = JsonSerializer.Deserialize<float[][]>(reader.ReadToEnd());
        if (points == null || points.Length < 4) throw new InvalidOperationException("Bundled island border invalid.");
        foreach (var p in points) {
            if (p == null || p.Length != 3 || !p.All(float.IsFinite)) throw new InvalidOperationException("Invalid island border point.");
            border.Add(new(p[0], p[1], p[2]));
        }
    }

    /// <summary>
    /// True only for a listening host whose own client is connected and whose local character
    /// exists.
    /// </summary>
    private static bool Host =>
        Mirror.NetworkServer.active && Mirror.NetworkClient.isConnected &&
        WorldManager.localPlayerCharacter != null && !Mirror.NetworkServer.dontListen;

    private static bool Typing() =>
        ControlsManager.textInputModeActive || ControlsManager.rebindModeActive || (TextChatInput.instance?.inputIsOpen ?? false)
        || SignTextInput.IsSignInputActive();

    private void Update() {
        // The menu is hidden whenever this is not a host. F6 and Escape are ignored while the
        // window is unfocused or any text or rebind input is active.
        if (!Host) visible = false;
        else if (Application.isFocused && !Typing()) {
            if (Input.GetKeyDown(KeyCode.F6)) visible = !visible;
            if (visible && Input.GetKeyDown(KeyCode.Escape)) visible = false;
        }
        if (visible) {
            // The cursor state is saved once, on the first visible frame, and the unlocked cursor
            // is re-applied every frame while visible. ReleaseCursor restores the saved state.
            if (!ownsCursor) {
                oldLock = Cursor.lockState;
                oldVisible = Cursor.visible;
                ownsCursor = true;
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        } else {
            ReleaseCursor();
        }
        // Clears the flag once the server is no longer active.
        if (!Host && !Mirror.NetworkServer.active) Plugin.Enabled = false;
    }

    private void ReleaseCursor() {
        if (!ownsCursor) return;
        Cursor.lockState = oldLock;
        Cursor.visible = oldVisible;
        ownsCursor = false;
    }

    private void OnGUI() { if (visible && Host) window = GUI.Window(817461, window, new Action<int>(Draw), "Random Start"); }

    private void Draw(int id) {
        // The button is greyed out once enabled, because disabling only happens on a new server
        // start.
        GUI.enabled = !Plugin.Enabled;
        if (GUILayout.Button(Plugin.Enabled ? "Enabled" : "Enable (Do this before players join)", new[] { GUILayout.Height(34) })) Enable();
        GUI.enabled = true;
        GUILayout.Label("To disable this mod, Rehost", null);
        GUILayout.Label(Status, null);
        GUI.DragWindow(new Rect(0, 0, 10000, 22));
    }

    private void Enable() {
        if (Plugin.Enabled) return;
        // Picking ground first means a failed search leaves the save and the host untouched.
        if (!Pick(out var target)) return;
        try {
            // If GourdInventory.Enable throws, Enabled stays false and the host is not teleported.
            GourdInventory.Enable();
            var host = WorldManager.localPlayerCharacter!;
            host.grease.Teleport(target, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), false);
            if (!host.rb.isKinematic) { host.rb.velocity = Vector3.zero; host.rb.angularVelocity = Vector3.zero; }
            Plugin.Enabled = true;
            Status = "Enabled for this session.";
            visible = false;
            ReleaseCursor();
            Plugin.Logger.LogInfo("[SPAWN] Enabled. Host moved to " + target.ToString("F2"));
        } catch (Exception ex) {
            Status = "Enable failed. See log.";
            Plugin.Logger.LogError(ex);
        }
    }

    // Invoked by Harmony and by the menu; keep il2cpp object marshalling out of this managed method.
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    internal bool Pick(out Vector3 target) {
        target = default;
        if (border.Count < 4) return false;
        // Random samples are drawn in the border's x/z bounding box. Rays start 1024 above the
        // highest border y and reach 1024 below the lowest.
        float minX = border.Min(p => p.x), maxX = border.Max(p => p.x), minZ = border.Min(p => p.z), maxZ = border.Max(p => p.z);
        float top = border.Max(p => p.y) + 1024f, floor = border.Min(p => p.y) - 1024f;
        var oceanMinder = UnityEngine.Object.FindObjectOfType<OceanMinder>();
        // Without an OceanMinder water renderer the water level is negative infinity, so the
        // height check never rejects.
        float waterY = oceanMinder?.waterRenderer != null ? oceanMinder.waterRenderer.transform.position.y : float.NegativeInfinity;

        // Flush queued transform changes before querying physics.
        Physics.SyncTransforms();
        for (int i = 0; i < 256; i++) {
            var p = new Vector3(UnityEngine.Random.Range(minX, maxX), top, UnityEngine.Random.Range(minZ, maxZ));
            // Points outside the polygon and rays that hit nothing, with triggers ignored, use up
            // one of the 256 attempts.
            if (!Inside(p) || !Physics.Raycast(p, Vector3.down, out var hit, top - floor, Physics.AllLayers, QueryTriggerInteraction.Ignore)) continue;
            var collider = hit.collider;
            // Rejects surfaces with normal.y below 0.85 (steeper than about 32 degrees), hits less
            // than 0.5 above the water, physics bodies, props, players, and anything with "water"
            // or "ocean" in its layer or collider name.
            if (hit.normal.y < .85f || hit.point.y < waterY + 0.5f || collider.attachedRigidbody != null) continue;
            if (collider.GetComponentInParent<Prop>() != null || collider.GetComponentInParent<PlayerCharacter>() != null) continue;
            string layer = LayerMask.LayerToName(collider.gameObject.layer);
            string name = collider.name;
            if (layer.Contains("water", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("water", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("ocean", StringComparison.OrdinalIgnoreCase))
                continue;

            p = hit.point + Vector3.up * .15f;
            // Reject arches and other solid clearance above the capsule.
            if (Physics.CheckCapsule(p + Vector3.up * .3f, p + Vector3.up * 1.35f, .28f,
                Physics.AllLayers, QueryTriggerInteraction.Ignore))
                continue;

            target = p;
            return true;
        }
        // This message is set only after all 256 samples fail.
        Status = "No safe ground found. Try Enable again.";
        return false;
    }

    private bool Inside(Vector3 p) {
        bool inside = false;
        // An even-odd crossing test in the x/z plane. The && checks first that the edge spans p.z,
        // so a.z never equals b.z when the division runs.
        for (int i = 0, j = border.Count - 1; i < border.Count; j = i++) {
            var a = border[i]; var b = border[j];
            if ((a.z > p.z) != (b.z > p.z) && p.x < (b.x - a.x) * (p.z - a.z) / (b.z - a.z) + a.x) inside = !inside;
        }
        return inside;
    }
    /// <summary>
    /// Instance is cleared only if it still points at this component.
    /// </summary>
    private void OnDestroy() { ReleaseCursor(); if (Instance == this) Instance = null; }
}
