// Stand-in for Mirror: the server's state and spawning, with no transport and no clients.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Mirror;

public static class NetworkServer {
    public static bool active, dontListen;
    public static readonly Dictionary<uint, NetworkIdentity> spawned = new();
    private static uint nextNetId = 1;

    public static void Spawn(GameObject obj) {
        var identity = obj.GetComponent<NetworkIdentity>()!;
        spawned[identity.netId = nextNetId++] = identity;
    }

    // A player without a NetworkIdentity can't be spawned, so it is refused.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player) {
        if (player.GetComponent<NetworkIdentity>() == null) return false;
        Spawn(player);
        return true;
    }
}

public static class NetworkClient {
    public static bool isConnected;
}

public sealed class NetworkConnectionToClient {
    public int connectionId;
    public string? address;
}

public sealed class NetworkIdentity : MonoBehaviour {
    public uint netId;
}

public static class Compression {
    // Smallest-three: the largest component is left out (q and -q are one rotation, so it is made
    // positive); its index goes in the top 2 bits, each other component in 10 bits.
    public static uint CompressQuaternion(Quaternion q) {
        float[] c = { q.x, q.y, q.z, q.w };
        int largest = 0;
        for (int i = 1; i < 4; i++) if (Math.Abs(c[i]) > Math.Abs(c[largest])) largest = i;
        float sign = c[largest] < 0 ? -1 : 1;
        uint packed = (uint)largest;
        for (int i = 0; i < 4; i++)
            if (i != largest) packed = packed << 10 | (uint)Math.Clamp(Math.Round((c[i] * sign / Math.Sqrt(.5) + 1) / 2 * 1023), 0, 1023);
        return packed;
    }
}
