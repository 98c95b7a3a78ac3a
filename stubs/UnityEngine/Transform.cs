// Stand-in for the game engine's UnityEngine API: Transform, the position of every GameObject.
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component
{
    internal Transform m_parent;
    internal readonly List<Transform> m_children = new List<Transform>();
    internal Vector3 m_localPosition = Vector3.zero;
    internal Quaternion m_localRotation = Quaternion.identity;
    internal Vector3 m_localScale = Vector3.one;

    internal Transform(GameObject owner) { m_gameObject = owner; }

    // "a/b/c": each part names a direct child of the one before.
    public Transform Find(string n)
    {
        if (n == null) throw new System.ArgumentNullException(nameof(n));
        Transform at = this;
        foreach (string part in n.Split('/'))
        {
            if (part.Length == 0) continue;
            Transform next = null;
            foreach (Transform child in at.m_children)
            {
                if (child.name == part) { next = child; break; }
            }
            if (next is null) return null;
            at = next;
        }
        return at;
    }

    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (m_destroyed || ReferenceEquals(p, m_parent)) return;
        for (Transform t = p; t is not null; t = t.m_parent)
        {
            if (ReferenceEquals(t, this))
            {
                Debug.LogError("SetParent: '" + name + "' can't be parented under itself or its own child.");
                return;
            }
        }
        Vector3 pos = position, scale = lossyScale;
        Quaternion rot = rotation;
        m_parent?.m_children.Remove(this);
        m_parent = p;
        p?.m_children.Add(this);
        if (worldPositionStays)
        {
            position = pos;
            rotation = rot;
            m_localScale = p is null ? scale : Divide(scale, p.lossyScale);
        }
        Engine.Refresh(gameObject);
    }

    public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
    public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
    public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
    public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => m_localRotation = Quaternion.Euler(value); }

    public Vector3 position
    {
        get => m_parent is null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
        set => m_localPosition = m_parent is null ? value : m_parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => m_parent is null ? m_localRotation : m_parent.rotation * m_localRotation;
        set => m_localRotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
    }

    /// <summary>
    /// Multiplies the scales axis by axis and leaves rotation out. In Unity, a child rotated under
    /// a non-uniformly scaled parent gets a lossyScale that reflects the rotation.
    /// </summary>
    public Vector3 lossyScale => m_parent is null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

    public Vector3 forward => rotation * Vector3.forward;

    // Scale, then rotate, then move, for this transform and each parent in turn.
    public Vector3 TransformPoint(Vector3 p)
    {
        Vector3 v = m_localRotation * Vector3.Scale(m_localScale, p) + m_localPosition;
        return m_parent is null ? v : m_parent.TransformPoint(v);
    }

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        if (m_parent is not null) p = m_parent.InverseTransformPoint(p);
        return Divide(Quaternion.Inverse(m_localRotation) * (p - m_localPosition), m_localScale);
    }

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            Matrix4x4 local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
            return m_parent is null ? local : m_parent.localToWorldMatrix * local;
        }
    }

    // A zero scale axis divides to zero.
    static Vector3 Divide(Vector3 a, Vector3 b) =>
        new Vector3(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);
}
