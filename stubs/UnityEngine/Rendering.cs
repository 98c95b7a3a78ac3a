// Stand-in for the game engine's UnityEngine API: meshes, materials, textures, sprites,
// renderers and colliders. Nothing is drawn; they hold their data and work out their bounds.
using System;
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Holds meshes, materials, textures, sprites, renderers and colliders as plain data and works out
/// their bounds on the CPU. Mesh recalculates its box from its vertices. MeshRenderer and
/// SkinnedMeshRenderer each choose a local box and the transform it is measured in.
/// Renderer.WorldBounds then encloses that box's eight transformed corners in a world-space box,
/// which Collider.bounds reuses for collider shapes.
/// </summary>
public sealed class Mesh : Object
{
    [SerializeField] Vector3[] m_Vertices = new Vector3[0];
    [SerializeField] Vector3[] m_Normals = new Vector3[0];
    [SerializeField] Vector2[] m_UV = new Vector2[0];
    [SerializeField] BoneWeight[] m_BoneWeights = new BoneWeight[0];
    [SerializeField] Matrix4x4[] m_Bindposes = new Matrix4x4[0];
    [SerializeField] List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
    [SerializeField] Bounds m_Bounds;

    // The arrays are copied in and out, as the engine does.
    public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = Copy(value); }
    public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = Copy(value); }
    public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = Copy(value); }
    public BoneWeight[] boneWeights { get => (BoneWeight[])m_BoneWeights.Clone(); set => m_BoneWeights = Copy(value); }
    public Matrix4x4[] bindposes { get => (Matrix4x4[])m_Bindposes.Clone(); set => m_Bindposes = Copy(value); }
    public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

    static T[] Copy<T>(T[] a) => a != null ? (T[])a.Clone() : new T[0];

    // All submeshes one after the other; setting it leaves a single submesh.
    public int[] triangles
    {
        get
        {
            var all = new List<int>();
            foreach (int[] s in m_SubMeshes) all.AddRange(s);
            return all.ToArray();
        }
        set
        {
            if (!Valid(value)) return;
            m_SubMeshes = new List<int[]> { (int[])value.Clone() };
            RecalculateBounds();
        }
    }

    bool Valid(int[] triangles)
    {
        if (triangles == null) throw new ArgumentNullException(nameof(triangles));
        bool ok = triangles.Length % 3 == 0;
        foreach (int i in triangles) ok &= i >= 0 && i < m_Vertices.Length;
        if (!ok) Debug.LogError("Failed setting triangles. The number of indices must be a multiple of 3 and each must be a vertex index.");
        return ok;
    }

    public void RecalculateBounds()
    {
        if (m_Vertices.Length == 0) { m_Bounds = default; return; }
        Vector3 min = m_Vertices[0], max = m_Vertices[0];
        foreach (Vector3 v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
        m_Bounds = new Bounds((min + max) * 0.5f, max - min);
    }

    // Each vertex gets the area-weighted sum of the faces it is on. Front faces wind clockwise.
    public void RecalculateNormals()
    {
        var normals = new Vector3[m_Vertices.Length];
        foreach (int[] tris in m_SubMeshes)
        {
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = m_Vertices[tris[i]], b = m_Vertices[tris[i + 1]], c = m_Vertices[tris[i + 2]];
                Vector3 n = Vector3.Cross(b - a, c - a);
                normals[tris[i]] += n;
                normals[tris[i + 1]] += n;
                normals[tris[i + 2]] += n;
            }
        }
        for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
        m_Normals = normals;
    }
}

public class Shader : Object
{
    static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

    Shader() { }

    // Any name gives a shader of that name; the same one each time.
    public static Shader Find(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // Where Unity returns null for a name it has no shader for, this stub makes and caches a
        // new shader, so a misspelled name still succeeds here.
        if (!s_shaders.TryGetValue(name, out Shader s) || s == null) s_shaders[name] = s = new Shader { name = name };
        return s;
    }
}

public class Material : Object
{
    readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();

    public Material(Shader shader)
    {
        this.shader = shader;
        m_colors["_Color"] = Color.white;
    }

    public Material(Material source)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));
        name = source.name;
        shader = source.shader;
        m_colors = new Dictionary<string, Color>(source.m_colors);
    }

    internal override Object CloneAsset() => new Material(this) { hideFlags = hideFlags };

    public Shader shader { get; set; }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

    public void SetColor(string name, Color value) => m_colors[name] = value;
    public Color GetColor(string name) => m_colors.TryGetValue(name, out Color c) ? c : default;
}

public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14 }

public class Texture : Object
{
    [SerializeField] internal int m_Width, m_Height;

    public int width => m_Width;
    public int height => m_Height;
}

// The pixels live in memory only; Apply has no graphics card to upload them to.
public sealed class Texture2D : Texture
{
    [SerializeField] Color[] m_Pixels = new Color[0];
    [SerializeField] TextureFormat m_Format;

    Texture2D() { }

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

    /// <summary>
    /// mipChain is ignored: the stub keeps one level of width × height pixels, while Unity also
    /// allocates the smaller mipmap levels when it is true.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        if (width <= 0 || height <= 0) throw new ArgumentException("Texture has out of range width / height");
        m_Width = width;
        m_Height = height;
        m_Format = textureFormat;
        m_Pixels = new Color[width * height];
    }

    public TextureFormat format => m_Format;

    // Coordinates outside the texture are ignored.
    public void SetPixel(int x, int y, Color color)
    {
        if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) m_Pixels[y * m_Width + x] = color;
    }

    /// <summary>
    /// updateMipmaps and makeNoLongerReadable have no effect here, so the texture stays readable;
    /// in Unity, makeNoLongerReadable set to true makes the pixels unreadable from scripts.
    /// </summary>
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
}

public sealed class Sprite : Object
{
    [SerializeField] Vector2 m_Pivot;

    Sprite() { }

    // pivot is given as a fraction of the rect, 0..1.
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
    {
        if (texture == null) throw new ArgumentNullException(nameof(texture));
        if (rect.x < 0f || rect.y < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
        {
            Debug.LogError("Could not create sprite: the rect lies outside the texture.");
            return null;
        }
        return new Sprite { texture = texture, rect = rect, m_Pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    [field: SerializeField] public Texture2D texture { get; private set; }
    [field: SerializeField] public Rect rect { get; private set; }
    [field: SerializeField] public float pixelsPerUnit { get; private set; }
    // In pixels from the rect's bottom left corner.
    public Vector2 pivot => new Vector2(m_Pivot.x * rect.width, m_Pivot.y * rect.height);
}

public class Renderer : Component
{
    [SerializeField] Material[] m_Materials = new Material[0];
    readonly HashSet<Material> m_instances = new HashSet<Material>(ReferenceEqualityComparer.Instance);

    [field: SerializeField] public bool enabled { get; set; } = true;

    public Material sharedMaterial
    {
        get => m_Materials.Length > 0 ? m_Materials[0] : null;
        set
        {
            if (m_Materials.Length == 0) m_Materials = new Material[1];
            m_Materials[0] = value;
        }
    }

    public Material[] sharedMaterials
    {
        get => (Material[])m_Materials.Clone();
        set => m_Materials = value != null ? (Material[])value.Clone() : new Material[0];
    }

    // The first read gives this renderer its own copies of its materials.
    public Material material { get { MakeOwnMaterials(); return sharedMaterial; } set => sharedMaterial = value; }
    public Material[] materials { get { MakeOwnMaterials(); return sharedMaterials; } set => sharedMaterials = value; }

    void MakeOwnMaterials()
    {
        for (int i = 0; i < m_Materials.Length; i++)
        {
            Material m = m_Materials[i];
            if (m is null || m_instances.Contains(m)) continue;
            m_Materials[i] = new Material(m) { name = m.name + " (Instance)" };
            m_instances.Add(m_Materials[i]);
        }
    }

    // World-space box around the mesh, or an empty box at the object's position without one.
    public Bounds bounds => LocalBounds(out Bounds local, out Transform space)
        ? WorldBounds(local, space)
        : new Bounds(transform.position, Vector3.zero);

    internal virtual bool LocalBounds(out Bounds local, out Transform space)
    {
        local = default;
        space = transform;
        return false;
    }

    internal static Bounds WorldBounds(Bounds local, Transform space)
    {
        Matrix4x4 m = space.localToWorldMatrix;
        Vector3 c = local.center, e = local.extents;
        var world = new Bounds(m.MultiplyPoint3x4(c - e), Vector3.zero);
        for (int i = 1; i < 8; i++)
        {
            world.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
        }
        return world;
    }
}

public class MeshFilter : Component
{
    [SerializeField] Mesh m_Mesh;
    bool m_ownsMesh;

    public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_ownsMesh = false; } }

    // The first read gives this filter its own copy of the mesh.
    public Mesh mesh
    {
        get
        {
            if (m_Mesh != null && !m_ownsMesh)
            {
                string original = m_Mesh.name;
                m_Mesh = Instantiate(m_Mesh);
                m_Mesh.name = original + " Instance";
                m_ownsMesh = true;
            }
            return m_Mesh;
        }
        set => sharedMesh = value;
    }
}

public class MeshRenderer : Renderer
{
    internal override bool LocalBounds(out Bounds local, out Transform space)
    {
        space = transform;
        Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
        local = mesh != null ? mesh.bounds : default;
        return mesh != null;
    }
}

public class SkinnedMeshRenderer : Renderer
{
    [SerializeField] Transform[] m_Bones = new Transform[0];
    [SerializeField] bool m_HasLocalBounds;
    [SerializeField] Bounds m_LocalBounds;

    [field: SerializeField] public Mesh sharedMesh { get; set; }
    [field: SerializeField] public Transform rootBone { get; set; }
    [field: SerializeField] public bool updateWhenOffscreen { get; set; }
    public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = value != null ? (Transform[])value.Clone() : new Transform[0]; }

    // Relative to the root bone. Until set, the mesh's own bounds.
    public Bounds localBounds
    {
        get => m_HasLocalBounds ? m_LocalBounds : sharedMesh != null ? sharedMesh.bounds : default;
        set { m_LocalBounds = value; m_HasLocalBounds = true; }
    }

    internal override bool LocalBounds(out Bounds local, out Transform space)
    {
        if (m_HasLocalBounds)
        {
            local = m_LocalBounds;
            space = rootBone != null ? rootBone : transform;
            return true;
        }
        space = transform;
        local = sharedMesh != null ? sharedMesh.bounds : default;
        return sharedMesh != null;
    }
}

/// <summary>
/// Only the enabled flag is kept; the LOD levels and switching of Unity's LODGroup are not
/// modelled, so changing enabled affects nothing else here.
/// </summary>
public class LODGroup : Component
{
    [field: SerializeField] public bool enabled { get; set; } = true;
}

public class Collider : Component
{
    /// <summary>
    /// The flag is only stored: Collider.bounds ignores it and the GameObject's active state, so a
    /// disabled collider still reports its shape's box, whereas Unity gives an empty box in that
    /// case.
    /// </summary>
    [field: SerializeField] public bool enabled { get; set; } = true;
    [field: SerializeField] public bool isTrigger { get; set; }

    // World-space box around the collider's shape.
    public Bounds bounds => Renderer.WorldBounds(LocalBox(), transform);
    internal virtual Bounds LocalBox() => default;
}

public class CapsuleCollider : Collider
{
    [field: SerializeField] public Vector3 center { get; set; }
    [field: SerializeField] public float height { get; set; } = 2f;
    [field: SerializeField] public float radius { get; set; } = 0.5f;
    // The axis the capsule stands along: 0 = X, 1 = Y, 2 = Z.
    [field: SerializeField] public int direction { get; set; } = 1;

    internal override Bounds LocalBox()
    {
        Vector3 size = Vector3.one * (2f * radius);
        if (direction >= 0 && direction <= 2) size[direction] = Mathf.Max(height, 2f * radius);
        return new Bounds(center, size);
    }
}

public class BoxCollider : Collider
{
    [field: SerializeField] public Vector3 center { get; set; }
    [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;

    internal override Bounds LocalBox() => new Bounds(center, size);
}
