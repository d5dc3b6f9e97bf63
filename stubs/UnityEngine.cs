// Stand-in for Unity (UnityEngine): objects with Unity's null rules, GameObjects with components, prefabs and
// Instantiate, DontDestroyOnLoad, and a world of box colliders for Physics.Raycast. Not Unity: only what the
// plug-in and the rest of the stand-in use.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    internal bool destroyed;

    public string name;

    private static bool IsAlive(Object o) => o is not null && !o.destroyed;

    // A destroyed object compares equal to null and is false, as in Unity.
    public static implicit operator bool(Object o) => IsAlive(o);

    public static bool operator ==(Object a, Object b) => IsAlive(a) || IsAlive(b) ? ReferenceEquals(a, b) : true;

    public static bool operator !=(Object a, Object b) => !(a == b);

    public override bool Equals(object other) => base.Equals(other);

    public override int GetHashCode() => base.GetHashCode();

    /// <summary>
    /// Destroys at once (Unity waits for the end of the frame); a GameObject takes its components with it.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (!obj) return;
        obj.destroyed = true;
        if (obj is GameObject gameObject) gameObject.OnDestroyed();
    }

    public static void DontDestroyOnLoad(Object target)
    {
        if (target is GameObject gameObject) gameObject.dontDestroyOnLoad = true;
        else if (target is Component component) component.gameObject.dontDestroyOnLoad = true;
    }

    public static GameObject Instantiate(GameObject original) => Instantiate(original, original.transform.position, original.transform.rotation);

    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => original.Clone(position, rotation);

    public static T[] FindObjectsOfType<T>() where T : Component =>
        GameObject.scene.ToArray().SelectMany(gameObject => gameObject.components.OfType<T>()).Where(component => component).ToArray();

    /// <summary>
    /// Loading a scene ends every object in it; with <paramref name="all"/>, the DontDestroyOnLoad ones too.
    /// </summary>
    internal static void DestroyScene(bool all)
    {
        foreach (var gameObject in GameObject.scene.ToArray())
            if (all || !gameObject.dontDestroyOnLoad) Destroy(gameObject);
    }
}

public class ScriptableObject : Object
{
}

public sealed class GameObject : Object
{
    /// <summary>
    /// The objects in the scene; prefabs are not in it.
    /// </summary>
    internal static readonly List<GameObject> scene = new();

    internal readonly List<Component> components = new();
    internal bool dontDestroyOnLoad;
    private readonly bool isPrefab;

    public int layer;

    public GameObject(string name = "GameObject") : this(name, false) => AddComponent<Transform>();

    private GameObject(string name, bool isPrefab)
    {
        this.name = name;
        this.isPrefab = isPrefab;
        if (!isPrefab) scene.Add(this);
    }

    /// <summary>
    /// A prefab: components added to it don't wake, and it is only copied by Instantiate.
    /// </summary>
    internal static GameObject CreatePrefab(string name)
    {
        var prefab = new GameObject(name, true);
        prefab.AddComponent<Transform>();
        return prefab;
    }

    public Transform transform => GetComponent<Transform>();

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(System.Type componentType)
    {
        var component = (Component)System.Activator.CreateInstance(componentType, true);
        component.gameObject = this;
        components.Add(component);
        if (!isPrefab) component.SendMessage("Awake");
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

    internal GameObject Clone(Vector3 position, Quaternion rotation)
    {
        var copy = new GameObject(name, false) { layer = layer };
        foreach (var component in components) copy.components.Add(component.CopyTo(copy));
        copy.transform.position = position;
        copy.transform.rotation = rotation;
        foreach (var component in copy.components.ToArray()) component.SendMessage("Awake");
        return copy;
    }

    internal void OnDestroyed()
    {
        scene.Remove(this);
        foreach (var component in components) component.destroyed = true;
        foreach (var component in components.ToArray()) component.SendMessage("OnDestroy");
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }

    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

    internal Component CopyTo(GameObject owner)
    {
        var copy = (Component)MemberwiseClone();
        copy.gameObject = owner;
        return copy;
    }

    /// <summary>
    /// Calls a message method such as Awake or OnDestroy, public or not, as Unity does.
    /// </summary>
    internal void SendMessage(string methodName)
    {
        for (var type = GetType(); type != null; type = type.BaseType)
        {
            var method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
            if (method == null) continue;
            method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
            return;
        }
    }
}

public class Behaviour : Component
{
}

public class MonoBehaviour : Behaviour
{
}

public class Transform : Component
{
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;
}

/// <summary>
/// An axis-aligned box around the transform's position, which is all the stand-in's ground is.
/// </summary>
public class BoxCollider : Component
{
    public Vector3 center;
    public Vector3 size = new(1, 1, 1);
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

    public static Vector3 zero => new(0, 0, 0);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 down => new(0, -1, 0);

    public float this[int axis] => axis == 0 ? x : axis == 1 ? y : z;

    public float magnitude => Mathf.Sqrt(x * x + y * y + z * z);

    public Vector3 normalized => this * (1 / magnitude);

    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

    public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
}

public struct Quaternion
{
    public float x, y, z, w;

    public static Quaternion identity => new() { w = 1 };
}

public enum QueryTriggerInteraction
{
    UseGlobal,
    Ignore,
    Collide,
}

public struct RaycastHit
{
    public Vector3 point;
    public float distance;
}

public static class Physics
{
    /// <summary>
    /// The nearest box collider on a layer of the mask that the ray meets within the distance.
    /// </summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        hitInfo = default;
        direction = direction.normalized;
        var found = false;
        foreach (var box in Object.FindObjectsOfType<BoxCollider>())
        {
            if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;

            // Slab test: the ray's span inside the box along each axis, narrowed axis by axis.
            var min = box.transform.position + box.center - box.size * .5f;
            var max = box.transform.position + box.center + box.size * .5f;
            float near = 0, far = found ? hitInfo.distance : maxDistance;
            for (var axis = 0; axis < 3 && near <= far; axis++)
            {
                if (direction[axis] == 0)
                {
                    if (origin[axis] < min[axis] || origin[axis] > max[axis]) far = -1;
                    continue;
                }
                var t1 = (min[axis] - origin[axis]) / direction[axis];
                var t2 = (max[axis] - origin[axis]) / direction[axis];
                near = Mathf.Max(near, System.Math.Min(t1, t2));
                far = System.Math.Min(far, Mathf.Max(t1, t2));
            }
            if (near > far) continue;

            found = true;
            hitInfo = new RaycastHit { point = origin + direction * near, distance = near };
        }
        return found;
    }
}

public static class Mathf
{
    public static float Max(float a, float b) => a > b ? a : b;

    public static float Sqrt(float f) => (float)System.Math.Sqrt(f);
}

public static class Time
{
    public static float fixedDeltaTime => .02f;
}

public static class Random
{
    private static readonly System.Random random = new();

    public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
}
