// Stand-in for Unity: objects and components, a physics of boxes only, input, cursor, IMGUI as
// printed lines, and the player loop that the start runs one frame at a time.
using System.Globalization;
using System.Reflection;

namespace UnityEngine;

public class Object {
    private static readonly List<GameObject> live = new();
    private static readonly HashSet<Object> kept = new();
    public virtual string name { get; set; } = "";

    internal static void Add(GameObject obj) => live.Add(obj);
    public static void DontDestroyOnLoad(Object target) => kept.Add(target);
    /// <summary>
    /// Unity destroys at the end of the frame, but this removes the object at once, and it takes
    /// only GameObjects.
    /// </summary>
    public static void Destroy(GameObject obj) {
        foreach (var behaviour in obj.components.OfType<MonoBehaviour>()) PlayerLoop.Call(behaviour, "OnDestroy");
        live.Remove(obj);
    }
    // Loading another scene destroys every object not kept by DontDestroyOnLoad.
    public static void DestroyScene() { foreach (var obj in live.Where(o => !kept.Contains(o)).ToList()) Destroy(obj); }
    public static T[] FindObjectsOfType<T>(bool includeInactive) =>
        live.Where(o => includeInactive || o.activeInHierarchy).SelectMany(o => o.components).OfType<T>().ToArray();
    public static T? FindObjectOfType<T>() => FindObjectsOfType<T>(false).FirstOrDefault();
}

public sealed class GameObject : Object {
    internal readonly List<Component> components = new();
    private bool active = true;
    public int layer;

    public GameObject(string name) {
        this.name = name;
        transform = Attach(new Transform());
        Add(this);
    }
    public Transform transform { get; }
    public bool activeInHierarchy => active && (transform.parent?.gameObject.activeInHierarchy ?? true);
    /// <summary>
    /// Only the flag changes; unlike in Unity, no OnEnable or OnDisable runs.
    /// </summary>
    public void SetActive(bool value) => active = value;
    public T? GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    // Unity runs Awake as soon as the component is added.
    public T AddComponent<T>() where T : Component {
        var pointer = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
        var component = Attach(pointer != null ? (T)pointer.Invoke(new object[] { IntPtr.Zero }) : (T)Activator.CreateInstance(typeof(T))!);
        // Awake runs here even on an inactive object, where Unity waits until the object is
        // activated.
        PlayerLoop.Call(component, "Awake");
        return component;
    }
    private T Attach<T>(T component) where T : Component {
        component.gameObject = this;
        components.Add(component);
        return component;
    }
}

public class Component : Object {
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T? GetComponent<T>() => gameObject.GetComponent<T>();
    public T? GetComponentInParent<T>() {
        for (Transform? t = transform; t != null; t = t.parent) if (t.GetComponent<T>() is { } found) return found;
        return default;
    }
}

public class MonoBehaviour : Component {
    internal bool started;
    public MonoBehaviour() { }
    public MonoBehaviour(IntPtr pointer) { }
}

public sealed class Transform : Component {
    /// <summary>
    /// This is a plain field, so unlike in Unity, moving a parent does not move its children.
    /// </summary>
    public Vector3 position;
    public Quaternion rotation = Quaternion.Euler(0, 0, 0);
    public Transform? parent;
    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) => (this.position, this.rotation) = (position, rotation);
}

// The body and its transform share one pose.
public sealed class Rigidbody : Component {
    /// <summary>
    /// Nothing is simulated: velocity never moves the body and isKinematic changes nothing, unlike
    /// in Unity.
    /// </summary>
    public Vector3 velocity, angularVelocity;
    public bool isKinematic;
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
}

public class Collider : Component {
    public Rigidbody? attachedRigidbody => GetComponentInParent<Rigidbody>();
}

public sealed class BoxCollider : Collider {
    public Vector3 center, size;
}

public enum QueryTriggerInteraction { Ignore }

public struct RaycastHit {
    public Vector3 point, normal;
    public Collider collider;
}

// Every box counts: the stand-in has no layers or triggers.
public static class Physics {
    public const int AllLayers = -1;
    public static void SyncTransforms() { }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) {
        hitInfo = default;
        foreach (var box in Object.FindObjectsOfType<BoxCollider>(false))
            if (Cross(box, 0, origin, direction, out var enter, out var normal) && enter >= 0 && enter <= maxDistance) {
                maxDistance = enter;
                hitInfo = new RaycastHit { point = origin + direction * enter, normal = normal, collider = box };
            }
        return hitInfo.collider != null;
    }

    /// <summary>
    /// The box grows by the radius on every axis, so its corners stay square and the test reaches
    /// farther there than Unity's rounded capsule.
    /// </summary>
    public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        Object.FindObjectsOfType<BoxCollider>(false).Any(box => Cross(box, radius, start, end - start, out var enter, out _) && enter <= 1);

    // Where the line origin + t * direction enters the box grown by grow, and the face it enters by;
    // false when it never meets the box at t >= 0. A line that starts inside enters at t < 0.
    private static bool Cross(BoxCollider box, float grow, Vector3 origin, Vector3 direction, out float enter, out Vector3 normal) {
        var center = box.transform.position + box.center;
        float exit = float.PositiveInfinity;
        enter = float.NegativeInfinity;
        normal = default;
        for (int i = 0; i < 3; i++) {
            float low = center[i] - box.size[i] / 2 - grow, high = center[i] + box.size[i] / 2 + grow;
            if (direction[i] == 0) {
                if (origin[i] < low || origin[i] > high) return false;
                continue;
            }
            float a = (low - origin[i]) / direction[i], b = (high - origin[i]) / direction[i];
            if (a > b) (a, b) = (b, a);
            if (a > enter) {
                enter = a;
                float face = -Math.Sign(direction[i]);
                normal = new(i == 0 ? face : 0, i == 1 ? face : 0, i == 2 ? face : 0);
            }
            exit = Math.Min(exit, b);
        }
        return enter <= exit && exit >= 0;
    }
}

public static class LayerMask {
    public static string LayerToName(int layer) => layer switch {
        0 => "Default", 1 => "TransparentFX", 2 => "Ignore Raycast", 4 => "Water", 5 => "UI", _ => ""
    };
}

public struct Vector3 {
    public float x, y, z;
    public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 down => new(0, -1, 0);
    public static Vector3 zero => default;
    /// <summary>
    /// Any index other than 0 or 1 gives z, where Unity throws.
    /// </summary>
    public float this[int index] => index == 0 ? x : index == 1 ? y : z;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public string ToString(string format) => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})",
        x.ToString(format, CultureInfo.InvariantCulture), y.ToString(format, CultureInfo.InvariantCulture), z.ToString(format, CultureInfo.InvariantCulture));
    public override string ToString() => ToString("F2");
}

public struct Quaternion {
    public float x, y, z, w;
    // Unity turns about z, then x, then y.
    public static Quaternion Euler(float x, float y, float z) {
        double r = Math.PI / 360, cx = Math.Cos(x * r), sx = Math.Sin(x * r), cy = Math.Cos(y * r), sy = Math.Sin(y * r), cz = Math.Cos(z * r), sz = Math.Sin(z * r);
        return new Quaternion {
            x = (float)(sx * cy * cz + cx * sy * sz), y = (float)(cx * sy * cz - sx * cy * sz),
            z = (float)(cx * cy * sz - sx * sy * cz), w = (float)(cx * cy * cz + sx * sy * sz)
        };
    }
}

public static class Random {
    private static readonly System.Random source = new();
    /// <summary>
    /// NextDouble stays below 1, so maxInclusive is never returned, unlike Unity's inclusive range.
    /// </summary>
    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)source.NextDouble() * (maxInclusive - minInclusive);
}

public struct Rect {
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) => (this.x, this.y, this.width, this.height) = (x, y, width, height);
}

public enum KeyCode { Escape, F6 }

public static class Input {
    public static bool GetKeyDown(KeyCode key) => PlayerLoop.key == key;
}

public enum CursorLockMode { None, Locked, Confined }

public static class Cursor {
    public static CursorLockMode lockState;
    public static bool visible = true;
}

public static class Application {
    /// <summary>
    /// Always true, unlike in Unity, where it follows window focus.
    /// </summary>
    public static bool isFocused => true;
    /// <summary>
    /// Settable here, while it is read-only in Unity.
    /// </summary>
    public static string persistentDataPath { get; set; } = "";
}

public static class GUI {
    public static bool enabled = true;
    /// <summary>
    /// The window's function runs at once and the rect comes back unchanged, whereas Unity returns
    /// the rect moved by any drag.
    /// </summary>
    public static Rect Window(int id, Rect clientRect, Action<int> func, string text) {
        Console.WriteLine($"== {text} ==");
        func(id);
        return clientRect;
    }
    public static void DragWindow(Rect position) { }
}

public sealed class GUILayoutOption { }

public static class GUILayout {
    public static GUILayoutOption Height(float height) => new();
    public static bool Button(string text, params GUILayoutOption[]? options) {
        Console.WriteLine(GUI.enabled ? $"[{text}]" : $"[{text}] (greyed)");
        return GUI.enabled && PlayerLoop.click != null && text.StartsWith(PlayerLoop.click, StringComparison.Ordinal);
    }
    public static void Label(string text, params GUILayoutOption[]? options) => Console.WriteLine(text);
}

// The start's side of Unity: one Run a frame, with that frame's key press or button click.
public static class PlayerLoop {
    internal static KeyCode? key;
    internal static string? click;

    public static void Run(KeyCode? key = null, string? click = null) {
        (PlayerLoop.key, PlayerLoop.click) = (key, click);
        var behaviours = Object.FindObjectsOfType<MonoBehaviour>(false);
        foreach (var behaviour in behaviours.Where(b => !b.started)) {
            behaviour.started = true;
            Call(behaviour, "Start");
        }
        foreach (var behaviour in behaviours) Call(behaviour, "Update");
        foreach (var behaviour in behaviours) Call(behaviour, "OnGUI");
        (PlayerLoop.key, PlayerLoop.click) = (null, null);
    }

    // Unity calls these messages by name, private or not.
    internal static void Call(object target, string message) =>
        target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(target, null);
}
