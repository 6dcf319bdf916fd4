// Stand-ins for the game's own types that the plug-in calls: props and their homes, the inventory
// and the save, the world, the players, the water and the text inputs.
using System.Runtime.CompilerServices;
using UnityEngine;

public enum PropGroup { GoldenGourd }

public sealed class RewardGourd : MonoBehaviour { }

// Where a pinned prop sits.
public sealed class PropHome : MonoBehaviour { }

public sealed class Prop : MonoBehaviour {
    public string savablePropGuid = "";
    public PropGroup[]? propGroups;
    public bool isInInventory;
    public PlayerCharacter? exclusiveHolder;
    public PropHome? currentHome, startHome;
    public Vector3 defaultStartPosition;
    public Rigidbody? rb;
    public HouseNetworkTransform? houseNetworkTransform;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() {
        rb = GetComponent<Rigidbody>();
        houseNetworkTransform = GetComponent<HouseNetworkTransform>();
    }
    public void ServerSetUnpinned() => currentHome = null;
    public void ServerSetPinned(PropHome home) {
        currentHome = home;
        transform.position = home.transform.position;
    }
    public void SetLoose() { if (rb != null) rb.isKinematic = false; }
}

public sealed class PropInventory : MonoBehaviour {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FillSaveList(Il2CppSystem.Collections.Generic.List<string> saveList) {
        foreach (var prop in FindObjectsOfType<Prop>(true)) if (prop.isInInventory) saveList.Add(prop.savablePropGuid);
    }
}

public sealed class SaveManager {
    public static SaveManager? instance;
    public SaveData? currentData;
}

public sealed class SaveData {
    public Il2CppSystem.Collections.Generic.List<string>? inventory;
    public string filenameUid = "";
}

public sealed class WorldManager : MonoBehaviour {
    public static PlayerCharacter? localPlayerCharacter;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() => localPlayerCharacter = null;
}

public sealed class HouseNetworkManager : MonoBehaviour {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStartServer() { }
}

public sealed class PlayerCharacter : MonoBehaviour {
    public static readonly Il2CppSystem.Collections.Generic.List<PlayerCharacter> allPlayerCharacters = new();
    public readonly PlayerHands hands = new();
    public readonly PlayerGrease grease;
    public PlayerCharacter() => grease = new(this);
    public Rigidbody rb => GetComponent<Rigidbody>()!;
    private void Awake() => allPlayerCharacters.Add(this);
    private void OnDestroy() => allPlayerCharacters.Remove(this);
}

public sealed class PlayerHands {
    public Prop? heldProp;
}

public sealed class PlayerGrease {
    private readonly PlayerCharacter character;
    public PlayerGrease(PlayerCharacter character) => this.character = character;
    public void Teleport(Vector3 position, Quaternion rotation, bool keepVelocity) => character.transform.SetPositionAndRotation(position, rotation);
}

public static class ControlsManager {
    public static bool textInputModeActive, rebindModeActive;
}

public sealed class TextChatInput {
    public static TextChatInput? instance;
    public bool inputIsOpen;
}

public static class SignTextInput {
    public static bool inputActive;
    public static bool IsSignInputActive() => inputActive;
}

// The water surface is at the height of waterRenderer.
public sealed class OceanMinder : MonoBehaviour {
    public Component? waterRenderer;
}

public sealed class HouseNetworkTransform : MonoBehaviour {
    public Vector3 targetPosition;
    public Quaternion targetRotation;
    public void ProcessMove(Vector3 position, uint rotation, double time) => transform.position = position;
    // These go to clients; the stand-in has none.
    public void RpcMove(Vector3 position, uint rotation, double time) { }
    public void RpcVelocity(Vector3 velocity, Vector3 angularVelocity) { }
    public void OwnerUpdate(bool force) { }
}
