// Stand-in for the game engine's UnityEngine API: Object, ScriptableObject and their enums.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine;

/// <summary>
/// Gives every engine object a process-wide counter id, a name and the engine's null rules, in
/// which a destroyed object equals null and tests false. Destroying, cloning and searches are
/// handed to the Engine and Cloner classes. ScriptableObject creation first checks that the type is
/// a concrete ScriptableObject and then passes the new instance to Engine.WakeAsset.
/// </summary>
[Flags]
public enum HideFlags
{
    None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
    DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
}

public enum FindObjectsInactive { Exclude, Include }
public enum FindObjectsSortMode { None, InstanceID }

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute { }

public class Object
{
    static int s_nextId;

    readonly int m_id;
    string m_name = "";
    internal bool m_destroyed;
    // Awake has been sent (MonoBehaviour, ScriptableObject).
    internal bool m_awake;

    public Object()
    {
        m_id = Interlocked.Increment(ref s_nextId);
        Engine.Register(this);
    }

    public string name { get => GetName(); set => SetName(value); }
    internal virtual string GetName() => m_name;
    internal virtual void SetName(string value) => m_name = value ?? "";

    public HideFlags hideFlags { get; set; }

    // A destroyed object compares equal to null and tests false, as in the engine.
    static bool IsNull(Object o) => o is null || o.m_destroyed;
    public static implicit operator bool(Object o) => !IsNull(o);
    public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
    public override int GetHashCode() => m_id;
    public override string ToString() => name + " (" + GetType().FullName + ")";

    // The copy Instantiate makes of anything that is not a GameObject or a Component.
    internal virtual Object CloneAsset() => Cloner.CopyAsset(this);

    public static void Destroy(Object obj) => Engine.DestroyLater(obj);
    public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
    /// <summary>
    /// The body is empty in this stub, so the target is treated no differently when a scene loads;
    /// in Unity the object is kept alive across scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }

    public static Object Instantiate(Object original) => Cloner.Instantiate(original, null, false, null, null);
    public static Object Instantiate(Object original, Transform parent) => Cloner.Instantiate(original, parent, false, null, null);
    public static Object Instantiate(Object original, Transform parent, bool worldPositionStays) => Cloner.Instantiate(original, parent, worldPositionStays, null, null);
    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Instantiate(original, null, true, position, rotation);
    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Instantiate(original, parent, true, position, rotation);
    public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);

    // Objects on active GameObjects only, and Behaviours only while enabled.
    public static T[] FindObjectsOfType<T>() where T : Object => Find<T>(false, FindObjectsSortMode.None);
    public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
        Find<T>(findObjectsInactive == FindObjectsInactive.Include, sortMode);

    static T[] Find<T>(bool includeInactive, FindObjectsSortMode sortMode) where T : Object
    {
        var found = new List<T>();
        foreach (Object o in Engine.Objects)
        {
            if (!(o is T t)) continue;
            if (!includeInactive)
            {
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go is not null && !go.activeInHierarchy) continue;
                if (o is Behaviour b && !b.enabled) continue;
            }
            found.Add(t);
        }
        if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.m_id.CompareTo(b.m_id));
        return found.ToArray();
    }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

    public static ScriptableObject CreateInstance(Type type)
    {
        if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
        {
            Debug.LogError("Instance of " + type + " couldn't be created: it is not a concrete ScriptableObject type.");
            return null;
        }
        var instance = (ScriptableObject)Activator.CreateInstance(type, true);
        Engine.WakeAsset(instance);
        return instance;
    }
}
