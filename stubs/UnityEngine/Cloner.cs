// Stand-in for the game engine's UnityEngine API: the copying behind Object.Instantiate.
//
// What is copied follows the engine's serialization rule: public fields and [SerializeField]
// fields that are not readonly or [NonSerialized], of primitive, enum, string, UnityEngine.Object,
// [Serializable] class or struct types, and arrays and List<T> of those. References to objects
// inside the copied hierarchy point at their copies; other objects (assets) are shared.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

internal static class Cloner
{
    sealed class Context
    {
        public readonly Dictionary<Object, Object> Map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        public readonly Dictionary<object, object> Memo = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
    }

    static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
    static readonly Dictionary<Type, bool> s_plain = new Dictionary<Type, bool>();

    internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
    {
        if (original is null || original.m_destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject source = original as GameObject ?? (original as Component)?.gameObject;
        if (source is null)
        {
            Object asset = original.CloneAsset();
            asset.name = original.name + "(Clone)";
            if (asset is ScriptableObject) Engine.WakeAsset(asset);
            return asset;
        }

        // Build the whole copy switched off, so that nothing wakes half-made.
        var ctx = new Context();
        var components = new List<(Component from, Component to)>();
        var objects = new List<(GameObject from, GameObject to)>();
        GameObject root = CopyTree(source, null, ctx, components, objects);
        foreach ((Component from, Component to) in components)
        {
            if (from is Behaviour b) ((Behaviour)to).m_enabled = b.m_enabled;
            CopyFields(from, to, ctx);
        }

        root.name = source.name + "(Clone)";
        Transform rt = root.transform, st = source.transform;
        rt.m_localPosition = position ?? st.position;
        rt.m_localRotation = rotation ?? st.rotation;
        rt.m_localScale = st.lossyScale;
        foreach ((GameObject from, GameObject to) in objects) to.m_activeSelf = from.m_activeSelf;

        if (parent != null) rt.SetParent(parent, worldPositionStays);
        else Engine.Refresh(root);
        return ctx.Map[original];
    }

    static GameObject CopyTree(GameObject from, Transform parent, Context ctx, List<(Component, Component)> components, List<(GameObject, GameObject)> objects)
    {
        var to = new GameObject(from.name) { layer = from.layer, hideFlags = from.hideFlags };
        to.m_activeSelf = false;
        objects.Add((from, to));
        ctx.Map[from] = to;
        ctx.Map[from.transform] = to.transform;

        Transform t = to.transform, f = from.transform;
        t.m_localPosition = f.m_localPosition;
        t.m_localRotation = f.m_localRotation;
        t.m_localScale = f.m_localScale;
        if (parent is not null)
        {
            t.m_parent = parent;
            parent.m_children.Add(t);
        }

        foreach (Component c in from.m_components)
        {
            if (c is Transform) continue;
            Component copy = to.AddComponent(c.GetType());
            copy.hideFlags = c.hideFlags;
            ctx.Map[c] = copy;
            components.Add((c, copy));
        }
        foreach (Transform child in f.m_children) CopyTree(child.gameObject, t, ctx, components, objects);
        return to;
    }

    // The default copy of an asset: a new object of the same type with its fields copied.
    internal static Object CopyAsset(Object original)
    {
        var copy = (Object)Activator.CreateInstance(original.GetType(), true);
        copy.hideFlags = original.hideFlags;
        CopyFields(original, copy, new Context());
        return copy;
    }

    static void CopyFields(object from, object to, Context ctx)
    {
        foreach (FieldInfo f in Fields(from.GetType())) f.SetValue(to, Copy(f.GetValue(from), ctx));
    }

    static object Copy(object value, Context ctx)
    {
        // A null field of a [Serializable] class type stays null in the copy here, whereas Unity's
        // serializer fills such a field with a new instance.
        if (value is null) return null;
        if (value is Object o) return ctx.Map.TryGetValue(o, out Object mapped) ? mapped : o;
        Type type = value.GetType();
        if (value is string || IsPlain(type)) return value;
        if (value is Array array)
        {
            Type element = type.GetElementType();
            if (element == typeof(string) || IsPlain(element)) return array.Clone();
            Array result = Array.CreateInstance(element, array.Length);
            for (int i = 0; i < array.Length; i++) result.SetValue(Copy(array.GetValue(i), ctx), i);
            return result;
        }
        if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var result = (IList)Activator.CreateInstance(type, list.Count);
            foreach (object item in list) result.Add(Copy(item, ctx));
            return result;
        }

        // A [Serializable] class or struct. Classes are copied once, so shared stays shared.
        if (!type.IsValueType && ctx.Memo.TryGetValue(value, out object done)) return done;
        // Unlike Unity, whose default serializer stores a [Serializable] class inline for each
        // field that holds it, this stub keeps one copy per original through Memo, so two fields
        // that share an object still share its copy.
        object copy = type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
            ? Activator.CreateInstance(type, true)
            : RuntimeHelpers.GetUninitializedObject(type);
        if (!type.IsValueType) ctx.Memo[value] = copy;
        CopyFields(value, copy, ctx);
        return copy;
    }

    // The fields that are copied, from the type itself up to the engine's base classes.
    static FieldInfo[] Fields(Type type)
    {
        lock (s_fields)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
            var fields = new List<FieldInfo>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component)
                && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    if (Serializable(f.FieldType)) fields.Add(f);
                }
            }
            return s_fields[type] = fields.ToArray();
        }
    }

    static bool Serializable(Type t)
    {
        if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
        // Nested containers such as int[][] or List<List<int>> count as serializable here, unlike
        // Unity, which does not serialize them.
        if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
        if (typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.Assembly == typeof(object).Assembly) return false;
        return t.IsDefined(typeof(SerializableAttribute), false);
    }

    // Primitives and structs made only of them: copying the value copies everything.
    static bool IsPlain(Type t)
    {
        if (t.IsPrimitive || t.IsEnum) return true;
        if (!t.IsValueType) return false;
        lock (s_plain)
        {
            if (s_plain.TryGetValue(t, out bool plain)) return plain;
            s_plain[t] = false;
            plain = true;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!IsPlain(f.FieldType)) { plain = false; break; }
            }
            return s_plain[t] = plain;
        }
    }
}
