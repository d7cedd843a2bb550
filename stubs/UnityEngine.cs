/*
 * Stand-in for the Unity engine (UnityEngine): objects, game objects with components and children,
 * a frame step (PlayerLoop.RunFrame) that runs Update, coroutines and LateUpdate, and the mesh,
 * material, texture and sprite types the plugin uses. Nothing is drawn.
 */
using System.Collections;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    private string objectName = "";
    private bool destroyed;

    public virtual string name { get => objectName; set => objectName = value; }

    /// <summary>False for null and for a destroyed object.</summary>
    public static implicit operator bool(Object? value) => value is not null && !value.destroyed;

    /// <summary>
    /// Here this is a shallow copy of the one object; unlike Unity, a game object's components and
    /// children are not cloned with it.
    /// </summary>
    public static T Instantiate<T>(T original) where T : Object => (T)original.MemberwiseClone();

    /// <summary>Destroys a game object with its components and children, detached from its parent.</summary>
    public static void Destroy(Object value)
    {
        // Destruction takes effect at once here, where Unity waits until the end of the frame; a
        // destroyed component that is not a game object also stays in its object's component list,
        // so GetComponent can still return it.
        value.destroyed = true;
        if (value is not GameObject gameObject) return;
        gameObject.transform.SetParent(null);
        foreach (Component component in gameObject.transform.GetComponentsInChildren<Component>(true))
            component.destroyed = component.gameObject.destroyed = true;
    }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = [];

    public GameObject(string name = "")
    {
        this.name = name;
        transform = AddComponent<Transform>();
    }

    public Transform transform { get; }

    public bool activeSelf { get; private set; } = true;

    public bool activeInHierarchy =>
        activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// Only the flag changes here: unlike Unity, no OnEnable or OnDisable runs.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;

    /// <summary>A behaviour joins the frame step and its Awake runs at once.</summary>
    public T AddComponent<T>() where T : Component, new()
    {
        T component = new() { gameObject = this };
        components.Add(component);
        // Awake runs here even on an inactive game object, where Unity waits until the object is
        // first active.
        if (component is MonoBehaviour behaviour) PlayerLoop.Add(behaviour);
        return component;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;

    public Transform transform => gameObject.transform;

    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T? GetComponent<T>() => gameObject.components.OfType<T>().FirstOrDefault();

    public bool TryGetComponent<T>(out T component)
    {
        component = GetComponent<T>()!;
        return component is not null;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
    [
        .. transform.SelfAndDescendants()
            .Where(child => includeInactive || child.gameObject.activeInHierarchy)
            .SelectMany(child => child.gameObject.components.OfType<T>())
    ];
}

public sealed class Transform : Component
{
    private readonly List<Transform> children = [];

    public Transform? parent { get; private set; }

    public void SetParent(Transform? value)
    {
        parent?.children.Remove(this);
        parent = value;
        value?.children.Add(this);
    }

    internal IEnumerable<Transform> SelfAndDescendants() =>
        children.SelectMany(child => child.SelfAndDescendants()).Prepend(this);
}

public class MonoBehaviour : Component
{
    public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.Start(this, routine);
}

public sealed class Coroutine;

public sealed class WaitUntil(Func<bool> predicate)
{
    public bool keepWaiting => !predicate();
}

/// <summary>
/// The engine's frame: Update on each live behaviour whose game object is active, then each
/// coroutine moves on unless it waits, then LateUpdate. A coroutine runs to its first yield when it
/// starts.
/// </summary>
public static class PlayerLoop
{
    private const BindingFlags Methods = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly List<MonoBehaviour> Behaviours = [];
    private static readonly List<(MonoBehaviour Owner, IEnumerator Routine)> Coroutines = [];

    internal static void Add(MonoBehaviour behaviour)
    {
        Behaviours.Add(behaviour);
        Call(behaviour, "Awake");
    }

    internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
    {
        if (routine.MoveNext()) Coroutines.Add((owner, routine));
        return new();
    }

    public static void RunFrame()
    {
        Behaviours.RemoveAll(behaviour => !behaviour);
        MonoBehaviour[] live = [.. Behaviours.Where(behaviour => behaviour.gameObject.activeInHierarchy)];
        foreach (MonoBehaviour behaviour in live) Call(behaviour, "Update");
        foreach ((MonoBehaviour owner, IEnumerator routine) in Coroutines.ToArray())
        {
            if (owner && routine.Current is WaitUntil { keepWaiting: true }) continue;
            if (!owner || !routine.MoveNext()) Coroutines.Remove((owner, routine));
        }
        foreach (MonoBehaviour behaviour in live) Call(behaviour, "LateUpdate");
    }

    private static void Call(MonoBehaviour behaviour, string method) =>
        behaviour.GetType().GetMethod(method, Methods, Type.EmptyTypes)?.Invoke(behaviour, null);
}

public sealed class Mesh : Object;

public sealed class Material : Object
{
    private readonly Dictionary<int, Color> colors = [];

    public bool HasProperty(int nameID) => colors.ContainsKey(nameID);

    public void SetColor(int nameID, Color value) => colors[nameID] = value;
}

public sealed class MaterialPropertyBlock
{
    internal readonly Dictionary<int, Color> colors = [];

    public bool isEmpty => colors.Count == 0;

    public void SetColor(int nameID, Color value) => colors[nameID] = value;

    public Color GetColor(int nameID) => colors.GetValueOrDefault(nameID);
}

public static class Shader
{
    private static readonly Dictionary<string, int> Ids = [];

    public static int PropertyToID(string name) =>
        Ids.TryGetValue(name, out int id) ? id : Ids[name] = Ids.Count + 1;
}

public sealed class MeshFilter : Component
{
    public Mesh? sharedMesh { get; set; }
}

public sealed class MeshRenderer : Component
{
    private readonly MaterialPropertyBlock properties = new();

    public Material? sharedMaterial { get; set; }

    public void GetPropertyBlock(MaterialPropertyBlock destination) => Copy(properties, destination);

    public void SetPropertyBlock(MaterialPropertyBlock? source) => Copy(source, properties);

    private static void Copy(MaterialPropertyBlock? source, MaterialPropertyBlock destination)
    {
        destination.colors.Clear();
        foreach (KeyValuePair<int, Color> entry in source?.colors ?? [])
            destination.colors[entry.Key] = entry.Value;
    }
}

public record struct Color(float r, float g, float b, float a = 1);

public record struct Color32(byte r, byte g, byte b, byte a);

public record struct Vector2(float x, float y)
{
    public static Vector2 one => new(1, 1);
}

public record struct Rect(float x, float y, float width, float height);

public enum TextureFormat { RGBA32 = 4 }

public enum FilterMode { Point }

public sealed class Texture2D : Object
{
    private Color32[] pixels;

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) =>
        pixels = new Color32[width * height];

    public FilterMode filterMode { get; set; }

    public void SetPixels32(Color32[] colors) => pixels = [.. colors];

    /// <summary>Nothing is uploaded here; the pixels stay as set.</summary>
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
    {
    }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private init; } = null!;

    /// <summary>
    /// The rect and pivot are ignored here.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
}
