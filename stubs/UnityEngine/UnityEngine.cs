// Stand-in for the Unity engine (UnityEngine.dll), which cannot run here: a plain object model with
// an engine loop, holding only what the mod and the other stand-ins call. Nothing is drawn, and no
// transform is rotated.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

/// <summary>An engine object: once destroyed it tests false and equals null, as in Unity.</summary>
public class Object
{
    private static int s_lastInstanceID;
    private int m_instanceID = ++s_lastInstanceID;
    private bool m_destroyed;

    public virtual string name { get; set; } = "";

    public int GetInstanceID() => m_instanceID;

    public static void Destroy(Object obj)
    {
        if (!obj)
        {
            return;
        }
        obj.m_destroyed = true;
        obj.OnDestroy();
    }

    /// <summary>Copies a GameObject with its components and children, and puts the copy under the parent.</summary>
    public static GameObject Instantiate(GameObject original, Transform parent = null)
    {
        GameObject copy = original.Copy();
        copy.name = original.name + "(Clone)";
        copy.transform.parent = parent;
        return copy;
    }

    /// <summary>A field by field copy that is an object of its own.</summary>
    internal Object Clone()
    {
        Object copy = (Object)MemberwiseClone();
        copy.m_instanceID = ++s_lastInstanceID;
        return copy;
    }

    internal virtual void OnDestroy() { }

    public static implicit operator bool(Object obj) => obj is not null && !obj.m_destroyed;
    public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object obj && this == obj;
    public override int GetHashCode() => m_instanceID;
}

public sealed class GameObject : Object
{
    /// <summary>Every object made, so that Engine.Reset can end them all.</summary>
    internal static readonly List<GameObject> s_all = new();
    private readonly List<Component> m_components = new();

    public GameObject(string name = "")
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        m_components.Add(transform);
        s_all.Add(this);
    }

    public Transform transform { get; }
    public int layer { get; set; }

    /// <summary>Nothing here deactivates an object, so every live one is active.</summary>
    public bool activeInHierarchy => this;

    public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

    /// <summary>This object's components first, then its children's, depth first; none is inactive here.</summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        m_components.OfType<T>().Concat(transform.m_children
            .SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    /// <summary>A MonoBehaviour joins the engine loop, and its Awake runs at once.</summary>
    public Component AddComponent(Type componentType)
    {
        Component component = (Component)Activator.CreateInstance(componentType, true);
        component.gameObject = this;
        m_components.Add(component);
        if (component is MonoBehaviour behaviour)
        {
            Engine.Start(behaviour);
        }
        return component;
    }

    internal GameObject Copy()
    {
        GameObject copy = new(name) { layer = layer };
        copy.transform.localPosition = transform.localPosition;
        copy.transform.localScale = transform.localScale;
        foreach (Component component in m_components.Where(component => component is not Transform))
        {
            Component clone = (Component)component.Clone();
            clone.gameObject = copy;
            copy.m_components.Add(clone);
            clone.OnCopied();
        }
        foreach (Transform child in transform.m_children)
        {
            child.gameObject.Copy().transform.parent = copy.transform;
        }
        return copy;
    }

    internal override void OnDestroy()
    {
        foreach (Component component in m_components)
        {
            Destroy(component);
        }
        foreach (Transform child in transform.m_children.ToArray())
        {
            Destroy(child.gameObject);
        }
        transform.parent = null;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    /// <summary>Called on a component's copy, for data that a copy must not share.</summary>
    internal virtual void OnCopied() { }
}

/// <summary>A position and a scale under a parent; the axes are always the world's.</summary>
public sealed class Transform : Component
{
    internal readonly List<Transform> m_children = new();
    private Transform m_parent;

    public Vector3 localPosition { get; set; }
    public Vector3 localScale { get; set; } = new(1, 1, 1);

    public Transform parent
    {
        get => m_parent;
        set
        {
            m_parent?.m_children.Remove(this);
            m_parent = value;
            value?.m_children.Add(this);
        }
    }

    public Vector3 position => parent ? parent.TransformPoint(localPosition) : localPosition;
    public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;
    public Vector3 right => new(1, 0, 0);
    public Vector3 up => new(0, 1, 0);
    public Vector3 forward => new(0, 0, 1);

    public Vector3 TransformPoint(Vector3 position)
    {
        Vector3 inParent = localPosition + Vector3.Scale(localScale, position);
        return parent ? parent.TransformPoint(inParent) : inParent;
    }

    public Vector3 InverseTransformPoint(Vector3 position)
    {
        Vector3 local = (parent ? parent.InverseTransformPoint(position) : position) - localPosition;
        return new(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
    }

    public Transform Find(string name) => m_children.FirstOrDefault(child => child.name == name);
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

/// <summary>The engine calls its private Awake when it is added and its private Update once a frame.</summary>
public class MonoBehaviour : Behaviour { }

public class ScriptableObject : Object { }

public class Renderer : Component
{
    public bool enabled { get; set; } = true;

    /// <summary>No camera draws here, so a renderer counts as on screen while it is enabled and active.</summary>
    public bool isVisible => enabled && gameObject.activeInHierarchy;

    public Material sharedMaterial { get; set; }
}

public sealed class MeshRenderer : Renderer { }

public sealed class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }

    /// <summary>No bone moves here, so the current pose is the mesh as it was made.</summary>
    public void BakeMesh(Mesh mesh, bool useScale)
    {
        mesh.name = sharedMesh.name;
        mesh.vertices = sharedMesh.vertices.ToArray();
        mesh.triangles = sharedMesh.triangles.ToArray();
    }
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public sealed class Mesh : Object
{
    public Vector3[] vertices { get; set; } = new Vector3[0];
    public int[] triangles { get; set; } = new int[0];
    public int vertexCount => vertices.Length;
    public bool isReadable { get; set; } = true;

    /// <summary>The smallest box that holds every vertex.</summary>
    public Bounds bounds
    {
        get
        {
            if (vertices.Length == 0)
            {
                return new();
            }
            Vector3 min = vertices.Aggregate(Vector3.Min), max = vertices.Aggregate(Vector3.Max);
            return new((min + max) * 0.5f, max - min);
        }
    }
}

public sealed class Material : Object
{
    private readonly Dictionary<string, float> m_floats = new();

    public Material(Shader shader)
    {
        this.shader = shader;
    }

    public Shader shader { get; }
    public int renderQueue { get; set; } = 2000;
    public Color color { get; set; }
    public Texture mainTexture { get; set; }

    /// <summary>A material has the properties that its shader declares.</summary>
    public bool HasProperty(string name) => shader.m_properties.Contains(name);

    public float GetFloat(string name) => m_floats.TryGetValue(name, out float value) ? value : 0f;
    public void SetFloat(string name, float value) => m_floats[name] = value;
}

public sealed class Shader : Object
{
    internal readonly string[] m_properties;

    public Shader(string name, params string[] properties)
    {
        this.name = name;
        m_properties = properties;
    }

    /// <summary>No graphics card is here to refuse a shader.</summary>
    public bool isSupported => true;
}

public class Texture : Object
{
    public int width { get; set; }
    public int height { get; set; }
}

public sealed class Sprite : Object { }

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a = 1f)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }

    public override string ToString() =>
        string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public float sqrMagnitude => x * x + y * y + z * z;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
    public static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
}

public struct Bounds
{
    public Bounds(Vector3 center, Vector3 size)
    {
        this.center = center;
        extents = size * 0.5f;
    }

    public Vector3 center { get; }
    public Vector3 extents { get; }
}

public static class Time
{
    public static float unscaledTime { get; internal set; }
}

public struct LayerMask
{
    /// <summary>Unity's built-in layers; the others have no name until a project gives them one.</summary>
    private static readonly string[] BuiltIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

    public static string LayerToName(int layer) => layer >= 0 && layer < BuiltIn.Length ? BuiltIn[layer] : "";
}

/// <summary>
/// The engine loop, which the host runs here since there is no Unity player: frames of 0.1 s, each
/// calling Update on every live, enabled MonoBehaviour.
/// </summary>
public static class Engine
{
    private const float Frame = 0.1f;
    private static readonly List<MonoBehaviour> s_live = new();

    public static void Run(float seconds)
    {
        float end = Time.unscaledTime + seconds;
        while (Time.unscaledTime < end)
        {
            Time.unscaledTime += Frame;
            s_live.RemoveAll(behaviour => !behaviour);
            foreach (MonoBehaviour behaviour in s_live.ToArray().Where(behaviour => behaviour && behaviour.enabled))
            {
                Call(behaviour, "Update");
            }
        }
    }

    /// <summary>Destroys every object and sets the clock back to 0, as quitting and starting again would.</summary>
    public static void Reset()
    {
        foreach (GameObject gameObject in GameObject.s_all)
        {
            Object.Destroy(gameObject);
        }
        GameObject.s_all.Clear();
        s_live.Clear();
        Time.unscaledTime = 0;
    }

    internal static void Start(MonoBehaviour behaviour)
    {
        s_live.Add(behaviour);
        Call(behaviour, "Awake");
    }

    private static void Call(MonoBehaviour behaviour, string message) =>
        behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?.Invoke(behaviour, null);
}
