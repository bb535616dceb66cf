// Stand-in for the Unity engine's object model: Object, GameObject, Component, MonoBehaviour
// and Transform (a real transform hierarchy), coroutines, the clock and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum HideFlags { None = 0, HideAndDontSave = 61 }

public class Object
{
    internal bool destroyed;
    string _name = "";

    public virtual string name { get => _name; set => _name = value; }
    public HideFlags hideFlags { get; set; }

    // As in Unity, a destroyed object compares equal to null.
    public static bool operator ==(Object a, Object b)
        => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => base.GetHashCode();

    public static void Destroy(Object obj)
    {
        if (obj == null) return;
        // Takes effect at once, not at the end of the frame as in Unity, and calls no OnDestroy.
        obj.destroyed = true;
        if (obj is GameObject go)
        {
            go.transform.parent?.children.Remove(go.transform);
            GameObject.All.Remove(go);
            foreach (var c in go.components) c.destroyed = true;
            foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
        }
        else if (obj is Component c) c.gameObject.components.Remove(c);
    }

    public static void DontDestroyOnLoad(Object target)
    {
        var go = target as GameObject ?? (target as Component)?.gameObject;
        if (go == null) return;
        while (go.transform.parent != null) go = go.transform.parent.gameObject;
        // Unity keeps only root objects this way and warns for a child; here the child's root is
        // kept instead.
        go.keep = true;
    }

    public static T FindObjectOfType<T>() where T : Object
        => GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().FirstOrDefault();

    /// <summary>
    /// Copies the hierarchy and its components; references inside the copied hierarchy point at the
    /// copies, references outside it (meshes, materials, other objects) are shared.
    /// </summary>
    public static GameObject Instantiate(GameObject original)
    {
        var map = new Dictionary<Object, Object>();
        var copies = new List<Component>();
        GameObject Copy(GameObject source, Transform parent)
        {
            // Keeps the source's name, where Unity adds "(Clone)" to the root's name.
            var go = new GameObject(source.name) { layer = source.layer, activeSelf = source.activeSelf };
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (var c in source.components.Where(c => c is not Transform))
            {
                // Copies every field, serialized or not, and a List field stays shared with the
                // source; Unity copies only serialized fields and gives the copy its own lists.
                var copy = (Component)c.MemberwiseClone();
                copy.gameObject = go;
                go.components.Add(copy);
                map[c] = copy;
                copies.Add(copy);
            }
            foreach (var child in source.transform.children) Copy(child.gameObject, go.transform);
            return go;
        }
        var root = Copy(original, null);
        object Remap(object value) => value switch
        {
            Object o when map.TryGetValue(o, out var copy) => copy,
            Array a when typeof(Object).IsAssignableFrom(a.GetType().GetElementType()) => RemapArray(a),
            _ => value,
        };
        Array RemapArray(Array a)
        {
            var b = (Array)a.Clone();
            for (int i = 0; i < b.Length; i++) b.SetValue(Remap(b.GetValue(i)), i);
            return b;
        }
        foreach (var copy in copies)
            for (var t = copy.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, Remap(f.GetValue(copy)));
        // Runs no Awake on the copies, unlike Unity.
        return root;
    }
}

public sealed class GameObject : Object
{
    /// <summary>Every live GameObject, in creation order.</summary>
    internal static readonly List<GameObject> All = [];
    internal readonly List<Component> components = [];
    /// <summary>Set by DontDestroyOnLoad: survives scene loads.</summary>
    internal bool keep;

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        components.Add(transform);
        All.Add(this);
    }

    public Transform transform { get; }
    public int layer { get; set; }
    public bool activeSelf { get; internal set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// Only sets the flag; Unity also runs OnEnable or OnDisable and stops the object's coroutines
    /// when it is deactivated.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    /// <summary>Creates the component and runs its Awake at once; an exception there is logged, as Unity does.</summary>
    public Component AddComponent(Type componentType)
    {
        var c = (Component)Activator.CreateInstance(componentType, true);
        c.gameObject = this;
        components.Add(c);
        // Awake runs even on an inactive GameObject, where Unity waits until the object is
        // activated.
        for (var t = componentType; t != null; t = t.BaseType)
        {
            var awake = t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (awake == null) continue;
            try { awake.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error: Unity] {e.InnerException}"); }
            break;
        }
        return c;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        void Walk(GameObject go)
        {
            if (!includeInactive && !go.activeSelf) return;
            found.AddRange(go.components.OfType<T>());
            foreach (var child in go.transform.children) Walk(child.gameObject);
        }
        if (includeInactive || activeInHierarchy) Walk(this);
        return found.ToArray();
    }

    /// <summary>The first active GameObject with this name, or with this path of names ("A/B/C").</summary>
    public static GameObject Find(string name)
    {
        string Path(Transform t) => t.parent == null ? t.name : Path(t.parent) + "/" + t.name;
        // The leading slash is trimmed, so "/A" matches an A at any depth; in Unity it matches
        // only a root object.
        return All.FirstOrDefault(g => g.activeInHierarchy && ("/" + Path(g.transform)).EndsWith("/" + name.TrimStart('/')));
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
}

public class MonoBehaviour : Component
{
    /// <summary>Runs the routine to its first yield now, then a step each frame.</summary>
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var c = new Coroutine(this, routine);
        if (c.Step()) Coroutine.Running.Add(c);
        return c;
    }
}

public sealed class Transform : Component
{
    internal Transform parentTransform;
    internal readonly List<Transform> children = [];

    internal Transform() { }

    public Transform parent => parentTransform;
    public Vector3 localPosition { get; set; } = Vector3.zero;
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Vector3 position
    {
        get => parent == null ? localPosition : parent.TransformPoint(localPosition);
        set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parent == null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
    }

    public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
    public Vector3 forward => rotation * Vector3.forward;

    public void SetParent(Transform p, bool worldPositionStays)
    {
        var (pos, rot) = (position, rotation);
        parentTransform?.children.Remove(this);
        parentTransform = p;
        p?.children.Add(this);
        if (worldPositionStays) (position, rotation) = (pos, rot);
    }

    public Vector3 TransformPoint(Vector3 p)
    {
        var q = localPosition + localRotation * Vector3.Scale(localScale, p);
        return parent == null ? q : parent.TransformPoint(q);
    }

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        var q = Quaternion.Inverse(localRotation) * ((parent == null ? p : parent.InverseTransformPoint(p)) - localPosition);
        return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
    }

    public Vector3 TransformVector(Vector3 v)
    {
        var q = localRotation * Vector3.Scale(localScale, v);
        return parent == null ? q : parent.TransformVector(q);
    }

    /// <summary>Rotates by Euler angles in degrees (z, then x, then y) about the local axes.</summary>
    public void Rotate(float xAngle, float yAngle, float zAngle)
        => localRotation *= Quaternion.AngleAxis(yAngle, Vector3.up) * Quaternion.AngleAxis(xAngle, Vector3.right)
                          * Quaternion.AngleAxis(zAngle, Vector3.forward);

    public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position, Vector3.up);
}

public sealed class Coroutine
{
    internal static readonly List<Coroutine> Running = [];
    readonly MonoBehaviour _owner;
    readonly Stack<IEnumerator> _stack = new();
    object _waitingOn;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        _owner = owner;
        _stack.Push(routine);
    }

    /// <summary>
    /// Resumes the routine until it yields again; false once it has ended, thrown (logged) or lost
    /// its owner. A nested IEnumerator runs in place and its caller resumes when it ends.
    /// </summary>
    internal bool Step()
    {
        if (_owner == null) return false;
        if (_waitingOn is WaitForSecondsRealtime wait && wait.keepWaiting) return true;
        while (_stack.Count > 0)
        {
            var top = _stack.Peek();
            try
            {
                if (!top.MoveNext()) { _stack.Pop(); continue; }
            }
            catch (Exception e)
            {
                Console.WriteLine($"[Error: Unity] {e}");
                return false;
            }
            if (top.Current is IEnumerator nested) { _stack.Push(nested); continue; }
            // Any yielded value other than WaitForSecondsRealtime or an IEnumerator waits one
            // frame, even a Coroutine, which Unity waits on until it ends.
            _waitingOn = top.Current;
            return true;
        }
        return false;
    }
}

public sealed class WaitForSecondsRealtime
{
    readonly float _until;
    public WaitForSecondsRealtime(float time) => _until = Time.realtimeSinceStartup + time;
    public bool keepWaiting => Time.realtimeSinceStartup < _until;
}

public static class Time
{
    /// <summary>How far the clock moves each frame; frames do not sleep.</summary>
    internal const float FrameStep = 1f / 60f;
    /// <summary>
    /// Not wall-clock time as in Unity: only RunFrame moves it, so WaitForSecondsRealtime(1f) lasts
    /// about 60 frames.
    /// </summary>
    public static float realtimeSinceStartup { get; internal set; }
}

public static class Application
{
    static bool _quitRequested;

    public static void Quit() => _quitRequested = true;

    /// <summary>
    /// One frame: the clock moves on a step and every running coroutine resumes once. Returns
    /// false when Quit was called or nothing is left to run.
    /// </summary>
    public static bool RunFrame()
    {
        Time.realtimeSinceStartup += Time.FrameStep;
        foreach (var c in Coroutine.Running.ToArray())
            if (!c.Step()) Coroutine.Running.Remove(c);
        return !_quitRequested && Coroutine.Running.Count > 0;
    }
}
