/*
 * Restricts the host's saved inventory to gourds and returns every other inventoried prop to the
 * world. The gourd set holds save GUIDs and is built from all props in the scene when the session
 * is enabled. Enable builds the set, backs up the save file, prunes the inventory list, and then
 * unpins or relocates each server-spawned prop that is still marked as in inventory. Two Harmony
 * hooks keep applying the same rule afterwards: one prunes each save list as it is written, and
 * one registers or evicts props as they start. Reset clears the set when a session ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using System.Linq;

namespace CyvoLor.RandomSpawnTest;

internal static class GourdInventory {
    /// <summary>
    /// Holds the save GUIDs of recognised gourds. A non-empty set is also what switches on
    /// save-list filtering in AfterSaveList.
    /// </summary>
    private static readonly HashSet<string> gourds = new(StringComparer.Ordinal);

    internal static void Reset() => gourds.Clear();

    /// <summary>
    /// A prop counts as a gourd if it has a RewardGourd component or belongs to the GoldenGourd
    /// group; a null group list means not a gourd.
    /// </summary>
    private static bool IsGourd(Prop prop) =>
        prop.GetComponent<RewardGourd>() != null ||
        (prop.propGroups?.Contains(PropGroup.GoldenGourd) ?? false);

    private static void Register(Prop prop) {
        // Props without a save GUID are never recorded, so they can never survive Filter.
        if (prop != null && !string.IsNullOrEmpty(prop.savablePropGuid) && IsGourd(prop))
            gourds.Add(prop.savablePropGuid);
    }

    internal static void Enable() {
        var save = SaveManager.instance?.currentData;
        if (save?.inventory == null) throw new InvalidOperationException("Current save inventory unavailable.");

        // Passing true includes inactive objects, so gourds sitting in disabled hierarchies still
        // contribute their IDs.
        var props = UnityEngine.Object.FindObjectsOfType<Prop>(true);
        gourds.Clear();
        foreach (var prop in props) Register(prop);
        // Throwing here, before Backup and Filter, leaves the save untouched when no gourd can be
        // recognised.
        if (gourds.Count == 0) throw new InvalidOperationException("Could not identify gourds. Save left unchanged.");

        // The backup is taken before Filter mutates the inventory list.
        Backup(save.filenameUid);
        int removed = Filter(save.inventory);
        int moved = 0;

        foreach (var prop in props) {
            if (prop == null) continue;
            if (!prop.gameObject.activeInHierarchy) continue;
            var identity = prop.GetComponent<Mirror.NetworkIdentity>();
            // Only props that Mirror's server has spawned under a non-zero netId are moved;
            // inactive or unspawned ones stay as they are.
            if (identity == null || identity.netId == 0 || !Mirror.NetworkServer.spawned.ContainsKey(identity.netId))
                continue;

            try {
                // Gourds, props with an exclusive holder, and props in any player's hands keep
                // their current state.
                if (!prop.isInInventory || IsGourd(prop) || prop.exclusiveHolder != null)
                    continue;

                if (PlayerCharacter.allPlayerCharacters != null) {
                    bool held = false;
                    var players = PlayerCharacter.allPlayerCharacters.GetEnumerator();
                    while (players.MoveNext()) {
                        var player = players.Current;
                        if (player == null) continue;
                        if (player.hands?.heldProp == prop) { held = true; break; }
                    }
                    if (held) continue;
                }

                // The order matters: clear the inventory flag, drop any current pin, then either
                // pin to the start home (counted as moved) or place the prop loose.
                prop.isInInventory = false;

                if (prop.currentHome != null)
                    prop.ServerSetUnpinned();

                if (prop.startHome != null) {
                    prop.ServerSetPinned(prop.startHome);
                    moved++;
                    continue;
                }

                // A loose prop goes to its default start position and keeps its current rotation.
                // The Rigidbody, and the network transform via RPCs, are updated as well, so
                // physics and clients agree with the transform.
                var pos = prop.defaultStartPosition;
                var rot = prop.transform.rotation;
                prop.SetLoose();
                prop.transform.SetPositionAndRotation(pos, rot);
                if (prop.rb != null) {
                    prop.rb.position = pos;
                    prop.rb.rotation = rot;
                    if (!prop.rb.isKinematic) {
                        prop.rb.velocity = Vector3.zero;
                        prop.rb.angularVelocity = Vector3.zero;
                    }
                }

                var net = prop.houseNetworkTransform;
                if (net != null) {
                    var compressedRot = Mirror.Compression.CompressQuaternion(rot);
                    net.targetPosition = pos;
                    net.targetRotation = rot;
                    net.ProcessMove(pos, compressedRot, 0);
                    net.RpcMove(pos, compressedRot, 0);
                    net.RpcVelocity(Vector3.zero, Vector3.zero);
                    net.OwnerUpdate(true);
                }
                moved++;
            } catch (Exception ex) {
                // A failure is logged and the loop moves on to the next prop; the failing prop is
                // not counted in moved.
                Plugin.Logger.LogWarning($"[LOST AND FOUND] Could not reset {prop.name}: {ex.GetBaseException().Message}");
            }
        }

        Plugin.Logger.LogInfo($"[LOST AND FOUND] Gourds only. Known gourd IDs={gourds.Count}; removed inventory entries={removed}; items returned={moved}");
    }

    private static void Backup(string uid) {
        if (string.IsNullOrEmpty(uid)) return;
        var saveDirectory = Path.Combine(Application.persistentDataPath, "user_data", "save_games");
        if (!Directory.Exists(saveDirectory)) return;
        foreach (var file in Directory.GetFiles(saveDirectory, "*.sav"))
            if (Path.GetFileNameWithoutExtension(file).EndsWith("_" + uid, StringComparison.Ordinal)) {
                var backupDirectory = Path.Combine(BepInEx.Paths.BepInExRootPath, "RandomStart", "SaveBackups");
                Directory.CreateDirectory(backupDirectory);
                File.Copy(file, Path.Combine(backupDirectory,
                    Path.GetFileName(file) + "." + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + ".bak"));
            }
    }

    private static int Filter(Il2CppSystem.Collections.Generic.List<string> list) {
        if (list == null) return 0;
        int removed = 0;
        // Iterating backwards keeps unvisited indices stable after RemoveAt. For example, [a, g,
        // b] with only g a gourd removes b, then a, and returns 2.
        for (int i = list.Count - 1; i >= 0; i--)
            if (!gourds.Contains(list[i])) { list.RemoveAt(i); removed++; }
        return removed;
    }

    internal static void AfterSaveList(Il2CppSystem.Collections.Generic.List<string> saveList) {
        // This is a postfix on FillSaveList. It prunes only on an active server with the mod
        // enabled and a non-empty gourd set, so an empty set never wipes a save.
        if (Plugin.Enabled && Mirror.NetworkServer.active && gourds.Count > 0) Filter(saveList);
    }

    internal static void BeforePropStart(Prop __instance) {
        if (!Plugin.Enabled || !Mirror.NetworkServer.active || __instance == null) return;
        // This is a prefix on Prop.Start. Gourds that start after Enable are added to the set, and
        // any non-gourd with a GUID is removed from the live save inventory.
        Register(__instance);

        if (!IsGourd(__instance) && !string.IsNullOrEmpty(__instance.savablePropGuid))
            SaveManager.instance?.currentData?.inventory?.Remove(__instance.savablePropGuid);
    }
}
