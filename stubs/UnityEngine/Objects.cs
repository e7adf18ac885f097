// Part of the engine stand-in (stands in for Unity): objects, components, transforms, the script
// lifecycle and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public class Object
{
    internal bool destroyed;
    string objectName = "";
    public virtual string name { get => objectName; set => objectName = value; }

    static bool Dead(Object o) => o is null || o.destroyed;
    public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !Dead(o);
    public override bool Equals(object other) => other is Object o ? this == o : other is null && Dead(this);
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
    public override string ToString() => $"{name} ({GetType().FullName})";

    // Destroyed at the end of the frame, as the engine does.
    public static void Destroy(Object obj)
    {
        if (!Dead(obj) && !Engine.pendingDestroy.Contains(obj)) Engine.pendingDestroy.Add(obj);
    }

    public static void DestroyImmediate(Object obj)
    {
        if (!Dead(obj)) obj.DestroyNow();
    }

    internal virtual void DestroyNow() => destroyed = true;

    public static T FindAnyObjectByType<T>() where T : Object
    {
        foreach (GameObject go in Engine.objects.ToArray())
            if (go.activeInHierarchy)
                foreach (Component c in go.components)
                    if (c is T found) return found;
        return null;
    }
}

public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    bool active = true;
    public Transform transform { get; }
    /// <summary>
    /// Any string is accepted as a tag in this stub, where Unity throws for a tag that is not
    /// defined.
    /// </summary>
    public string tag { get; set; } = "Untagged";

    public GameObject(string name) : this(name, true) { }

    // Assets (Resources prefabs) are not in the scene: no lifecycle, not found by searches.
    internal GameObject(string name, bool inScene)
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        components.Add(transform);
        if (inScene) Engine.objects.Add(this);
    }

    public bool activeSelf => active;
    public bool activeInHierarchy => active && !destroyed && (transform.parentTransform is null || transform.parentTransform.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (value == active) return;
        var before = Engine.Snapshot(this);
        active = value;
        Engine.Refresh(before);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
            foreach (Type needed in require.types)
                if (needed != null && GetComponent(needed) is null) AddComponent(needed);
        var component = (Component)Activator.CreateInstance(type, true);
        component.gameObject = this;
        components.Add(component);
        if (component is MonoBehaviour behaviour) Engine.behaviours.Add(behaviour);
        if (activeInHierarchy) component.Activated();
        return component;
    }

    public Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);

    public T GetComponent<T>()
    {
        foreach (Component c in components)
            if (c is T found) return found;
        return default;
    }

    /// <summary>
    /// Inactive children are searched too in this stub, where Unity's default skips inactive
    /// GameObjects.
    /// </summary>
    public T GetComponentInChildren<T>()
    {
        if (GetComponent<T>() is T own) return own;
        foreach (Transform child in transform.children)
            if (child.gameObject.GetComponentInChildren<T>() is T found) return found;
        return default;
    }

    /// <summary>
    /// The mesh here has no vertices, the renderer gets no material and the collider is the base
    /// Collider, where Unity gives the primitive's geometry, the default material and a collider
    /// that fits its shape.
    /// </summary>
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
        go.AddComponent<MeshRenderer>();
        go.AddComponent<Collider>();
        return go;
    }

    internal override void DestroyNow()
    {
        if (destroyed) return;
        var tree = Engine.Snapshot(this);
        foreach (var (go, was) in tree)
            if (was) foreach (Component c in go.components.ToArray()) c.Deactivated();
        foreach (var (go, _) in tree)
        {
            foreach (Component c in go.components.ToArray()) c.Removed();
            go.components.Clear();
            go.destroyed = true;
            Engine.objects.Remove(go);
        }
        transform.parentTransform?.children.Remove(transform);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject?.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();

    internal virtual void Activated() { }
    internal virtual void Deactivated() { }
    internal virtual void Removed() => destroyed = true;

    internal override void DestroyNow()
    {
        // Destroying a Transform is silently ignored in this stub, where Unity logs an error
        // instead.
        if (destroyed || this is Transform) return;
        if (gameObject != null && gameObject.activeInHierarchy) Deactivated();
        Removed();
        gameObject?.components.Remove(this);
    }
}

public class Behaviour : Component
{
    bool enabledValue = true;
    public bool enabled
    {
        get => enabledValue;
        set
        {
            if (value == enabledValue) return;
            enabledValue = value;
            if (gameObject != null && gameObject.activeInHierarchy)
            {
                if (value) Activated(); else Disabled();
            }
        }
    }
    public bool isActiveAndEnabled => enabledValue && !destroyed && gameObject != null && gameObject.activeInHierarchy;
    internal virtual void Disabled() { }
}

public class MonoBehaviour : Behaviour
{
    internal bool awoken, onEnableCalled, started;

    internal override void Activated()
    {
        if (!awoken)
        {
            awoken = true;
            Call("Awake");
            if (destroyed || !gameObject.activeInHierarchy) return;
        }
        if (enabled && !onEnableCalled)
        {
            onEnableCalled = true;
            Call("OnEnable");
        }
    }

    internal override void Disabled()
    {
        if (!onEnableCalled) return;
        onEnableCalled = false;
        Call("OnDisable");
    }

    internal override void Deactivated()
    {
        Disabled();
        StopCoroutines();
    }

    internal override void Removed()
    {
        if (awoken) Call("OnDestroy");
        StopCoroutines();
        Engine.behaviours.Remove(this);
        destroyed = true;
    }

    internal void Call(string message)
    {
        MethodInfo method = Engine.Message(GetType(), message);
        if (method == null) return;
        // A returned value is dropped, so an IEnumerator Start never runs at all in this stub,
        // where Unity runs it as a coroutine.
        try { method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null); }
        catch (Exception e) { Debug.LogException(e); }
    }

    /// <summary>
    /// The coroutine starts even when the object is inactive in this stub, where Unity logs an
    /// error and does not start it.
    /// </summary>
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var coroutine = new Coroutine(this, routine);
        Engine.coroutines.Add(coroutine);
        coroutine.Step();
        return coroutine;
    }

    void StopCoroutines()
    {
        foreach (Coroutine c in Engine.coroutines)
            if (ReferenceEquals(c.owner, this)) c.done = true;
    }
}

public class ScriptableObject : Object
{
    /// <summary>
    /// Only the constructor runs in this stub, where Unity also calls Awake and OnEnable on the new
    /// instance.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
}

public sealed class Transform : Component
{
    internal Transform parentTransform;
    internal readonly List<Transform> children = new();
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent => parentTransform;

    public Vector3 position
    {
        get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
        set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
        set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
    }

    public Vector3 eulerAngles => rotation.eulerAngles;
    public Vector3 lossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

    public Vector3 TransformPoint(Vector3 point)
    {
        Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
        return parentTransform is null ? local : parentTransform.TransformPoint(local);
    }

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        if (parentTransform is not null) point = parentTransform.InverseTransformPoint(point);
        Vector3 q = Quaternion.Inverse(localRotation) * (point - localPosition);
        return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public void SetParent(Transform newParent, bool worldPositionStays = true)
    {
        if (ReferenceEquals(newParent, parentTransform)) return;
        Vector3 worldPosition = position, worldScale = lossyScale;
        Quaternion worldRotation = rotation;
        var before = Engine.Snapshot(gameObject);
        parentTransform?.children.Remove(this);
        parentTransform = newParent;
        newParent?.children.Add(this);
        if (worldPositionStays)
        {
            position = worldPosition;
            rotation = worldRotation;
            Vector3 s = newParent is null ? Vector3.one : newParent.lossyScale;
            localScale = new Vector3(worldScale.x / s.x, worldScale.y / s.y, worldScale.z / s.z);
        }
        Engine.Refresh(before);
    }
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute { }

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public sealed class RequireComponent : Attribute
{
    internal readonly Type[] types;
    public RequireComponent(params Type[] types) { this.types = types; }
}

public class YieldInstruction { }

public sealed class Coroutine : YieldInstruction
{
    internal readonly MonoBehaviour owner;
    internal readonly int startFrame;
    internal bool done;
    readonly Stack<IEnumerator> stack = new();

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        this.owner = owner;
        startFrame = Time.frameCount;
        stack.Push(routine);
    }

    // Runs the routine up to its next yield; a nested IEnumerator runs to completion first.
    internal void Step()
    {
        while (!done && stack.Count > 0)
        {
            IEnumerator top = stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); break; }
            if (!more) { stack.Pop(); continue; }
            // Any other yielded value, a Coroutine included, resumes at the next frame's step in
            // this stub, where Unity waits for a yielded Coroutine to finish.
            if (top.Current is not IEnumerator nested) return;
            stack.Push(nested);
        }
        done = true;
    }
}

// Runs as a nested routine that keeps waiting until the real-time clock passes the end.
public class WaitForSecondsRealtime : IEnumerator
{
    readonly float seconds;
    float until = -1f;
    public WaitForSecondsRealtime(float time) { seconds = time; }
    public object Current => null;
    public void Reset() => until = -1f;

    public bool MoveNext()
    {
        if (until < 0f) until = Time.realtimeSinceStartup + seconds;
        return Time.realtimeSinceStartup < until;
    }
}

// The scene and the lifecycle bookkeeping that the player loop runs.
internal static class Engine
{
    internal static readonly List<GameObject> objects = new();
    internal static readonly List<MonoBehaviour> behaviours = new();
    internal static readonly List<Object> pendingDestroy = new();
    internal static readonly List<Coroutine> coroutines = new();
    static readonly Dictionary<(Type, string), MethodInfo> messages = new();

    internal static MethodInfo Message(Type type, string name)
    {
        if (messages.TryGetValue((type, name), out MethodInfo found)) return found;
        for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
            found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
        return messages[(type, name)] = found;
    }

    internal static List<(GameObject go, bool was)> Snapshot(GameObject root)
    {
        var list = new List<(GameObject, bool)>();
        void Walk(GameObject go)
        {
            list.Add((go, go.activeInHierarchy));
            foreach (Transform child in go.transform.children.ToArray()) Walk(child.gameObject);
        }
        Walk(root);
        return list;
    }

    // Runs Awake/OnEnable or OnDisable where the active-in-hierarchy state changed.
    internal static void Refresh(List<(GameObject go, bool was)> before)
    {
        foreach (var (go, was) in before)
        {
            bool now = go.activeInHierarchy;
            if (now == was) continue;
            foreach (Component c in go.components.ToArray())
                if (now) c.Activated(); else c.Deactivated();
        }
    }

    internal static void DestroyPending()
    {
        while (pendingDestroy.Count > 0)
        {
            Object[] batch = pendingDestroy.ToArray();
            pendingDestroy.Clear();
            foreach (Object o in batch) Object.DestroyImmediate(o);
        }
    }
}
