// Stand-in for the game engine's UnityEngine API: the frame loop that a host or a test drives,
// and the messages (Awake, OnEnable, Start, Update, ...) the engine sends to scripts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public static class Engine
{
    public const int DefaultRandomSeed = 12345;

    static readonly object s_lock = new object();
    static readonly List<Object> s_objects = new List<Object>();
    static readonly List<Object> s_pendingDestroy = new List<Object>();

    internal static void Register(Object o) { lock (s_lock) s_objects.Add(o); }

    // Every object not yet destroyed, oldest first.
    public static IReadOnlyList<Object> Objects
    {
        get
        {
            lock (s_lock)
            {
                s_objects.RemoveAll(o => o.m_destroyed);
                return s_objects.ToArray();
            }
        }
    }

    // The key reads as held and pressed during the next Step only.
    public static void PressKey(KeyCode key) => Input.Queue(key);

    // One frame: Start, Update, coroutines, LateUpdate, one OnGUI pass, then deferred destroys.
    public static void Step(float deltaTime)
    {
        Time.Advance(deltaTime);
        Input.BeginFrame();
        var behaviours = new List<MonoBehaviour>();
        foreach (Object o in Objects) if (o is MonoBehaviour mb) behaviours.Add(mb);

        foreach (MonoBehaviour b in behaviours)
        {
            if (!b.m_onEnabled || b.m_started) continue;
            b.m_started = true;
            if (Messages.Send(b, "Start") is IEnumerator routine && b.m_onEnabled) b.StartCoroutine(routine);
        }
        Send(behaviours, "Update");
        Coroutines.ResumeAll();
        Send(behaviours, "LateUpdate");
        GUI.BeginFrame();
        try { Send(behaviours, "OnGUI"); }
        finally { GUI.EndFrame(); }

        while (s_pendingDestroy.Count > 0)
        {
            Object[] batch = s_pendingDestroy.ToArray();
            s_pendingDestroy.Clear();
            foreach (Object o in batch) DestroyNow(o);
        }
        Input.EndFrame();
    }

    static void Send(List<MonoBehaviour> behaviours, string message)
    {
        foreach (MonoBehaviour b in behaviours)
        {
            if (b.m_onEnabled && b.m_started) Messages.Send(b, message);
        }
    }

    // Destroys every live object (scripts get OnDisable and OnDestroy) and rewinds the clock,
    // the keys and the random numbers, so that each test starts from nothing.
    public static void Reset()
    {
        // A few passes, for objects made by OnDisable or OnDestroy along the way.
        for (int pass = 0; pass < 4 && Objects.Count > 0; pass++)
        {
            IReadOnlyList<Object> all = Objects;
            foreach (Object o in all)
            {
                if (o is GameObject go && go.transform.m_parent is null) DestroyNow(go);
            }
            foreach (Object o in all) DestroyNow(o);
        }
        lock (s_lock) s_objects.Clear();
        s_pendingDestroy.Clear();
        Coroutines.Clear();
        Time.Reset();
        Input.Reset();
        Cursor.visible = true;
        Screen.width = 1920;
        Cursor.lockState = CursorLockMode.None;
        Random.InitState(DefaultRandomSeed);
    }

    internal static void DestroyLater(Object o)
    {
        if (o is null || o.m_destroyed || s_pendingDestroy.Contains(o)) return;
        s_pendingDestroy.Add(o);
    }

    internal static void DestroyNow(Object o)
    {
        if (o is null || o.m_destroyed) return;
        switch (o)
        {
            case GameObject go:
                DestroyGameObject(go);
                break;
            case Transform _:
                Debug.LogError("Destroying the transform component is not allowed. Destroy the GameObject instead.");
                break;
            case Component c:
                if (c is MonoBehaviour mb)
                {
                    Deactivate(mb);
                    if (mb.m_awake) Messages.Send(mb, "OnDestroy");
                }
                c.m_gameObject?.m_components.Remove(c);
                c.m_destroyed = true;
                break;
            default:
                if (o.m_awake)
                {
                    Messages.Send(o, "OnDisable");
                    Messages.Send(o, "OnDestroy");
                }
                o.m_destroyed = true;
                break;
        }
    }

    // The object and everything under it: all OnDisable first, then all OnDestroy.
    static void DestroyGameObject(GameObject root)
    {
        var tree = new List<GameObject>();
        root.CollectTree(tree);
        foreach (GameObject go in tree)
            foreach (Component c in go.m_components.ToArray())
                if (c is MonoBehaviour mb) Deactivate(mb);
        foreach (GameObject go in tree)
            foreach (Component c in go.m_components.ToArray())
                if (c is MonoBehaviour mb && mb.m_awake && !mb.m_destroyed) Messages.Send(mb, "OnDestroy");
        root.transform.m_parent?.m_children.Remove(root.transform);
        root.transform.m_parent = null;
        foreach (GameObject go in tree)
        {
            foreach (Component c in go.m_components) c.m_destroyed = true;
            go.m_destroyed = true;
        }
    }

    // Sends Awake, OnEnable or OnDisable to every script on the object and below it that
    // needs one after the object was activated, deactivated or moved to another parent.
    internal static void Refresh(GameObject go)
    {
        foreach (Component c in go.m_components.ToArray()) UpdateState(c);
        foreach (Transform child in go.transform.m_children.ToArray()) Refresh(child.gameObject);
    }

    internal static void UpdateState(Component c)
    {
        if (!(c is MonoBehaviour mb) || mb.m_destroyed) return;
        if (!mb.gameObject.activeInHierarchy)
        {
            Deactivate(mb);
            return;
        }
        if (!mb.m_awake)
        {
            mb.m_awake = true;
            Messages.Send(mb, "Awake");
            if (mb.m_destroyed) return;
        }
        bool wanted = mb.m_enabled && mb.gameObject.activeInHierarchy;
        if (wanted && !mb.m_onEnabled)
        {
            mb.m_onEnabled = true;
            Messages.Send(mb, "OnEnable");
        }
        else if (!wanted && mb.m_onEnabled)
        {
            mb.m_onEnabled = false;
            Messages.Send(mb, "OnDisable");
        }
    }

    // A deactivated object's scripts stop their coroutines and get OnDisable.
    static void Deactivate(MonoBehaviour mb)
    {
        Coroutines.StopAll(mb);
        if (!mb.m_onEnabled) return;
        mb.m_onEnabled = false;
        Messages.Send(mb, "OnDisable");
    }

    internal static void WakeAsset(Object o)
    {
        o.m_awake = true;
        Messages.Send(o, "Awake");
        Messages.Send(o, "OnEnable");
    }
}

internal static class Messages
{
    static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

    // Calls the script's parameterless method of that name, at any access level. An exception
    // is logged and swallowed, as the engine does.
    internal static object Send(Object target, string message)
    {
        MethodInfo method = Find(target.GetType(), message);
        if (method == null) return null;
        try { return method.Invoke(target, null); }
        catch (TargetInvocationException e) { LogException(e.InnerException ?? e); }
        return null;
    }

    static MethodInfo Find(Type type, string message)
    {
        lock (s_methods)
        {
            if (s_methods.TryGetValue((type, message), out MethodInfo found)) return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                found = t.GetMethod(message, flags, null, Type.EmptyTypes, null);
            }
            s_methods[(type, message)] = found;
            return found;
        }
    }

    internal static void LogException(Exception e) => Console.Error.WriteLine(e.GetType().FullName + ": " + e.Message + Environment.NewLine + e.StackTrace);
}
