// Stand-in for the game engine's UnityEngine API: GameObject, Component, Behaviour, MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Holds game objects and their components: each object starts with its own Transform as its first
/// component, and activeInHierarchy follows its own flag and its parents'. Activation changes and
/// added components go through Engine, which sends Awake, OnEnable and OnDisable to scripts.
/// Lookups go through components in the order they were added, and through children depth first.
/// </summary>
public sealed class GameObject : Object
{
    internal readonly List<Component> m_components = new List<Component>();
    internal bool m_activeSelf = true;
    readonly Transform m_transform;

    public GameObject() : this("New Game Object") { }

    public GameObject(string name)
    {
        this.name = name;
        m_transform = new Transform(this);
        m_components.Add(m_transform);
    }

    public GameObject(string name, params Type[] components) : this(name)
    {
        foreach (Type t in components) AddComponent(t);
    }

    public Transform transform => m_transform;
    /// <summary>
    /// Any int is kept here, unlike Unity, which accepts only layers 0 to 31 and logs an error for
    /// any other value.
    /// </summary>
    public int layer { get; set; }
    public bool activeSelf => m_activeSelf;
    public bool activeInHierarchy => m_activeSelf && (m_transform.m_parent is null || m_transform.m_parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (m_destroyed || value == m_activeSelf) return;
        m_activeSelf = value;
        Engine.Refresh(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        if (componentType == null) throw new ArgumentNullException(nameof(componentType));
        if (m_destroyed || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract || componentType == typeof(Transform))
        {
            Debug.LogError("AddComponent: a " + componentType + " can't be added to '" + name + "'.");
            return null;
        }
        var c = (Component)Activator.CreateInstance(componentType, true);
        c.m_gameObject = this;
        m_components.Add(c);
        if (activeInHierarchy) Engine.UpdateState(c);
        return c;
    }

    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

    public Component GetComponent(Type type)
    {
        foreach (Component c in m_components) if (type.IsInstanceOfType(c)) return c;
        return null;
    }

    public T[] GetComponents<T>()
    {
        var found = new List<T>();
        foreach (Component c in m_components) if (c is T t) found.Add(t);
        return found.ToArray();
    }

    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        T[] all = GetComponentsInChildren<T>(includeInactive);
        return all.Length > 0 ? all[0] : default;
    }

    // This object first, then its children depth first, in child order.
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        if (includeInactive || activeInHierarchy) Collect(found, includeInactive);
        return found.ToArray();
    }

    void Collect<T>(List<T> found, bool includeInactive)
    {
        foreach (Component c in m_components) if (c is T t) found.Add(t);
        foreach (Transform child in m_transform.m_children)
        {
            if (includeInactive || child.gameObject.m_activeSelf) child.gameObject.Collect(found, includeInactive);
        }
    }

    // The whole hierarchy below and including this object, parents before children.
    internal void CollectTree(List<GameObject> into)
    {
        into.Add(this);
        foreach (Transform child in m_transform.m_children) child.gameObject.CollectTree(into);
    }
}

public class Component : Object
{
    internal GameObject m_gameObject;

    public GameObject gameObject => m_gameObject;
    public Transform transform => m_gameObject?.transform;

    internal override string GetName() => m_gameObject is not null ? m_gameObject.name : base.GetName();
    internal override void SetName(string value) { if (m_gameObject is not null) m_gameObject.name = value; else base.SetName(value); }

    public T GetComponent<T>() => m_gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
}

public class Behaviour : Component
{
    internal bool m_enabled = true;

    public bool enabled
    {
        get => m_enabled;
        set
        {
            if (m_enabled == value) return;
            m_enabled = value;
            if (!m_destroyed && m_gameObject is not null && m_gameObject.activeInHierarchy) Engine.UpdateState(this);
        }
    }

    // For a MonoBehaviour: OnEnable has been sent and OnDisable not since.
    public bool isActiveAndEnabled => this is MonoBehaviour mb
        ? mb.m_onEnabled
        : m_enabled && !m_destroyed && m_gameObject is not null && m_gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool m_onEnabled;
    internal bool m_started;

    public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine);
}
