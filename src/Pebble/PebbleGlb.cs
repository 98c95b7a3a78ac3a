using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Pebble
{
    /// <summary>
    /// Reads the NPC's binary glTF 2.0 file (.glb) into a GameObject hierarchy, and its idle and
    /// talk animations into Poses that PebbleNpcAnim plays.
    /// </summary>
    /// <remarks>
    /// glTF is right-handed and the engine is left-handed, so everything read here is mirrored
    /// along X: positions, normals and translations have X negated, rotations become
    /// (x, -y, -z, w), matrices become S*M*S with S = diag(-1, 1, 1, 1), and triangle winding is
    /// reversed so the faces keep pointing outwards.
    /// </remarks>
    public static class PebbleGlb
    {
        public const string IdleName = "Idle";
        public const string TalkName = "Talk";

        private const uint Magic = 0x46546C67;     // "glTF"
        private const uint JsonChunk = 0x4E4F534A; // "JSON"
        private const uint BinChunk = 0x004E4942;  // "BIN\0"

        // Meshes and materials made by Build, destroyed by Release.
        private static readonly List<UnityEngine.Object> s_created = new List<UnityEngine.Object>();

        public static Pose IdlePose { get; private set; }
        public static Pose TalkPose { get; private set; }

        /// <summary>
        /// Builds the file's default scene under one new root object. A file that is not valid
        /// glTF throws InvalidDataException, and nothing built so far is left behind.
        /// </summary>
        public static GameObject Build(string path, Material sourceMaterial)
        {
            Reader gltf = Reader.Open(path);
            JArray nodes = gltf.Json["nodes"] as JArray ?? new JArray();

            // The hierarchy is checked before any object exists, so a broken one throws with
            // nothing to clean up.
            string[] names = new string[nodes.Count];
            int[] parents = new int[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
            {
                names[i] = (string)nodes[i]["name"] ?? "Node" + i;
                parents[i] = -1;
            }
            for (int i = 0; i < nodes.Count; i++)
            {
                foreach (JToken child in nodes[i]["children"] ?? new JArray())
                {
                    int c = (int)child;
                    if (c < 0 || c >= nodes.Count || c == i || parents[c] != -1) throw new InvalidDataException($"Node {i} has a bad child {c}.");
                    parents[c] = i;
                }
            }
            string[] paths = NodePaths(names, parents);

            int firstCreated = s_created.Count;
            GameObject root = null;
            try
            {
                root = new GameObject("Pebble_Npc");
                Transform[] transforms = new Transform[nodes.Count];
                for (int i = 0; i < nodes.Count; i++)
                {
                    transforms[i] = new GameObject(names[i]).transform;
                    ApplyTransform((JObject)nodes[i], transforms[i]);
                }

                // The default scene's root nodes go straight under the root. Loose nodes that are
                // not in the scene go there too, switched off.
                JToken sceneNodes = gltf.Json["scenes"]?[(int?)gltf.Json["scene"] ?? 0]?["nodes"];
                var inScene = new HashSet<int>(sceneNodes?.Values<int>() ?? new int[0]);
                for (int i = 0; i < nodes.Count; i++)
                {
                    transforms[i].SetParent(parents[i] >= 0 ? transforms[parents[i]] : root.transform, false);
                    if (parents[i] < 0 && sceneNodes != null && !inScene.Contains(i)) transforms[i].gameObject.SetActive(false);
                }

                var materials = new Dictionary<int, Material>();
                for (int i = 0; i < nodes.Count; i++)
                {
                    if (nodes[i]["mesh"] != null) AddMesh(gltf, (JObject)nodes[i], transforms, i, sourceMaterial, materials);
                }

                Pose idle = ReadPose(gltf, IdleName, paths);
                Pose talk = ReadPose(gltf, TalkName, paths);
                IdlePose = idle;
                TalkPose = talk;
                return root;
            }
            catch
            {
                DestroyCreated(firstCreated);
                if (root != null) UnityEngine.Object.Destroy(root);
                throw;
            }
        }

        /// <summary>
        /// Destroys the meshes and materials Build made and forgets the poses.
        /// </summary>
        public static void Release()
        {
            DestroyCreated(0);
            IdlePose = null;
            TalkPose = null;
        }

        private static void DestroyCreated(int from)
        {
            for (int i = from; i < s_created.Count; i++)
            {
                if (s_created[i] != null) UnityEngine.Object.Destroy(s_created[i]);
            }
            s_created.RemoveRange(from, s_created.Count - from);
        }

        // Each node's path the way Transform.Find reads it, e.g. "Root/Spine/Head": from below
        // the node named "Armature" when the node sits under one, otherwise from the root.
        private static string[] NodePaths(string[] names, int[] parents)
        {
            string[] paths = new string[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                var segments = new List<string>();
                for (int at = i; at >= 0 && (at == i || names[at] != "Armature"); at = parents[at])
                {
                    if (segments.Count > names.Length) throw new InvalidDataException("The node hierarchy has a cycle.");
                    segments.Insert(0, names[at]);
                }
                paths[i] = string.Join("/", segments);
            }
            return paths;
        }

        private static void ApplyTransform(JObject node, Transform target)
        {
            float[] t = { 0f, 0f, 0f }, r = { 0f, 0f, 0f, 1f }, s = { 1f, 1f, 1f };
            if (node["matrix"] is JArray matrix) Decompose(matrix.ToObject<float[]>(), t, r, s);
            if (node["translation"] is JArray tj) t = tj.ToObject<float[]>();
            if (node["rotation"] is JArray rj) r = rj.ToObject<float[]>();
            if (node["scale"] is JArray sj) s = sj.ToObject<float[]>();
            target.localPosition = Mirror(t, 0, -1f);
            target.localRotation = MirrorRotation(r, 0);
            target.localScale = Mirror(s, 0, 1f);
        }

        // Splits a column-major glTF matrix into translation, rotation and scale, still in glTF's
        // axes. A mirroring matrix gets a negative X scale.
        private static void Decompose(float[] m, float[] t, float[] r, float[] s)
        {
            if (m == null || m.Length != 16) throw new InvalidDataException("A node matrix needs 16 numbers.");
            t[0] = m[12]; t[1] = m[13]; t[2] = m[14];
            for (int c = 0; c < 3; c++) s[c] = (float)Math.Sqrt(m[c * 4] * m[c * 4] + m[c * 4 + 1] * m[c * 4 + 1] + m[c * 4 + 2] * m[c * 4 + 2]);
            if (m[0] * (m[5] * m[10] - m[9] * m[6]) - m[4] * (m[1] * m[10] - m[9] * m[2]) + m[8] * (m[1] * m[6] - m[5] * m[2]) < 0f) s[0] = -s[0];

            // R(row, col) is the rotation: the matrix with each column's scale divided out. p holds
            // 4 * q[a] * q[b] for the quaternion q = (w, x, y, z); the row of its largest diagonal
            // entry gives the most precise quaternion.
            float R(int row, int col) => m[col * 4 + row] / (s[col] != 0f ? s[col] : 1f);
            float[,] p =
            {
                { 1f + R(0, 0) + R(1, 1) + R(2, 2), R(2, 1) - R(1, 2), R(0, 2) - R(2, 0), R(1, 0) - R(0, 1) },
                { R(2, 1) - R(1, 2), 1f + R(0, 0) - R(1, 1) - R(2, 2), R(0, 1) + R(1, 0), R(0, 2) + R(2, 0) },
                { R(0, 2) - R(2, 0), R(0, 1) + R(1, 0), 1f - R(0, 0) + R(1, 1) - R(2, 2), R(1, 2) + R(2, 1) },
                { R(1, 0) - R(0, 1), R(0, 2) + R(2, 0), R(1, 2) + R(2, 1), 1f - R(0, 0) - R(1, 1) + R(2, 2) },
            };
            int big = 0;
            for (int i = 1; i < 4; i++) if (p[i, i] > p[big, big]) big = i;
            float q = 2f * (float)Math.Sqrt(Math.Max(p[big, big], 1e-12f));
            r[0] = p[big, 1] / q; r[1] = p[big, 2] / q; r[2] = p[big, 3] / q; r[3] = p[big, 0] / q;
        }

        // The three numbers at v[at] as a vector, X times xSign: -1 mirrors a position, normal or
        // translation, 1 keeps a scale as it is.
        private static Vector3 Mirror(float[] v, int at, float xSign) => new Vector3(v[at] * xSign, v[at + 1], v[at + 2]);

        private static Vector3[] MirrorAll(float[] v)
        {
            var vectors = new Vector3[v.Length / 3];
            for (int i = 0; i < vectors.Length; i++) vectors[i] = Mirror(v, i * 3, -1f);
            return vectors;
        }

        // The rotation (x, y, z, w) at v[at] mirrored as (x, -y, -z, w), normalised so quantised
        // keys still blend cleanly.
        private static Quaternion MirrorRotation(float[] v, int at)
        {
            float length = (float)Math.Sqrt(v[at] * v[at] + v[at + 1] * v[at + 1] + v[at + 2] * v[at + 2] + v[at + 3] * v[at + 3]);
            if (length < 1e-6f) return Quaternion.identity;
            return new Quaternion(v[at] / length, -v[at + 1] / length, -v[at + 2] / length, v[at + 3] / length);
        }

        // glTF stores matrices column by column. Negating row 0 and column 0, but not the corner
        // where they meet, is S*M*S with S = diag(-1, 1, 1, 1).
        private static Matrix4x4 MirrorMatrix(float[] m, int at)
        {
            Matrix4x4 result = Matrix4x4.identity;
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++) result[row, col] = m[at + col * 4 + row] * ((row == 0) != (col == 0) ? -1f : 1f);
            }
            return result;
        }

        // Gives a node its mesh. The first primitive goes on the node itself and any further one
        // on a child named "Node_1", "Node_2" and so on. A node with a skin gets a
        // SkinnedMeshRenderer bound to the skin's joints.
        private static void AddMesh(Reader gltf, JObject node, Transform[] transforms, int index, Material source, Dictionary<int, Material> materials)
        {
            JObject mesh = gltf.Item("meshes", (int)node["mesh"]);
            JObject skin = node["skin"] != null ? gltf.Item("skins", (int)node["skin"]) : null;
            Transform target = transforms[index];
            int placed = 0;
            foreach (JToken primitive in mesh["primitives"] ?? new JArray())
            {
                // Only triangle lists (mode 4, the default) are drawn.
                if (((int?)primitive["mode"] ?? 4) != 4) continue;
                GameObject holder = target.gameObject;
                if (placed++ > 0)
                {
                    holder = new GameObject(target.name + "_" + (placed - 1));
                    holder.transform.SetParent(target, false);
                }
                Mesh built = ReadPrimitive(gltf, (JObject)primitive, skin, (string)mesh["name"] ?? target.name);
                Material material = GetMaterial(gltf, primitive["material"], source, materials);
                if (skin == null)
                {
                    holder.AddComponent<MeshFilter>().sharedMesh = built;
                    holder.AddComponent<MeshRenderer>().sharedMaterial = material;
                    continue;
                }

                int[] joints = (skin["joints"] as JArray)?.ToObject<int[]>() ?? new int[0];
                Transform[] bones = Array.ConvertAll(joints, j => j >= 0 && j < transforms.Length ? transforms[j] : throw new InvalidDataException($"A skin names a missing joint node {j}."));
                SkinnedMeshRenderer renderer = holder.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = built;
                renderer.sharedMaterial = material;
                renderer.bones = bones;
                renderer.rootBone = skin["skeleton"] != null ? transforms[(int)skin["skeleton"]] : (bones.Length > 0 ? bones[0] : null);
            }
        }

        private static Mesh ReadPrimitive(Reader gltf, JObject primitive, JObject skin, string name)
        {
            JObject attributes = primitive["attributes"] as JObject;
            if (attributes?["POSITION"] == null) throw new InvalidDataException($"Mesh '{name}' has a primitive without POSITION.");
            var mesh = new Mesh { name = name };
            s_created.Add(mesh);

            Vector3[] vertices = MirrorAll(gltf.Floats((int)attributes["POSITION"], 3));
            int count = vertices.Length;
            mesh.vertices = vertices;
            if (attributes["NORMAL"] != null)
            {
                Vector3[] normals = MirrorAll(gltf.Floats((int)attributes["NORMAL"], 3));
                if (normals.Length != count) throw new InvalidDataException($"Mesh '{name}' has {normals.Length} normals for {count} vertices.");
                mesh.normals = normals;
            }
            if (attributes["TEXCOORD_0"] != null)
            {
                // glTF's V runs down from the top of the texture, the engine's runs up.
                float[] t = gltf.Floats((int)attributes["TEXCOORD_0"], 2);
                if (t.Length != count * 2) throw new InvalidDataException($"Mesh '{name}' has {t.Length / 2} uvs for {count} vertices.");
                var uv = new Vector2[count];
                for (int i = 0; i < count; i++) uv[i] = new Vector2(t[i * 2], 1f - t[i * 2 + 1]);
                mesh.uv = uv;
            }

            int[] triangles = primitive["indices"] != null ? gltf.Ints((int)primitive["indices"], 1) : Enumerable.Range(0, count).ToArray();
            Array.Resize(ref triangles, triangles.Length - triangles.Length % 3);
            for (int i = 0; i < triangles.Length; i += 3)
            {
                // Swapping two corners undoes the inside-out winding the X mirror causes.
                (triangles[i + 1], triangles[i + 2]) = (triangles[i + 2], triangles[i + 1]);
            }
            if (Array.Exists(triangles, v => v < 0 || v >= count)) throw new InvalidDataException($"Mesh '{name}' has an index past its {count} vertices.");
            mesh.triangles = triangles;

            if (skin != null && attributes["JOINTS_0"] != null && attributes["WEIGHTS_0"] != null)
            {
                int[] j = gltf.Ints((int)attributes["JOINTS_0"], 4);
                float[] w = gltf.Floats((int)attributes["WEIGHTS_0"], 4);
                if (j.Length != count * 4 || w.Length != count * 4) throw new InvalidDataException($"Mesh '{name}' does not have one set of joints and weights per vertex.");
                var weights = new BoneWeight[count];
                for (int k = 0; k < count * 4; k += 4)
                {
                    // The weights should add up to 1 already; dividing by their sum keeps a
                    // slightly off file from shrinking or swelling the mesh.
                    float sum = w[k] + w[k + 1] + w[k + 2] + w[k + 3];
                    if (sum <= 0f) sum = 1f;
                    weights[k / 4] = new BoneWeight
                    {
                        boneIndex0 = j[k], boneIndex1 = j[k + 1], boneIndex2 = j[k + 2], boneIndex3 = j[k + 3],
                        weight0 = w[k] / sum, weight1 = w[k + 1] / sum, weight2 = w[k + 2] / sum, weight3 = w[k + 3] / sum,
                    };
                }
                mesh.boneWeights = weights;
            }
            if (skin != null)
            {
                // Without inverseBindMatrices every bind pose is the identity, as glTF says.
                var bindposes = new Matrix4x4[(skin["joints"] as JArray)?.Count ?? 0];
                float[] inverse = skin["inverseBindMatrices"] != null ? gltf.Floats((int)skin["inverseBindMatrices"], 16) : null;
                if (inverse != null && inverse.Length < bindposes.Length * 16) throw new InvalidDataException("A skin has fewer inverseBindMatrices than joints.");
                for (int b = 0; b < bindposes.Length; b++) bindposes[b] = inverse != null ? MirrorMatrix(inverse, b * 16) : Matrix4x4.identity;
                mesh.bindposes = bindposes;
            }

            if (attributes["NORMAL"] == null) mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // One copy of the source material per glTF material, tinted with its base colour. The
        // primitives without a material share one untinted copy.
        private static Material GetMaterial(Reader gltf, JToken index, Material source, Dictionary<int, Material> materials)
        {
            int key = index != null ? (int)index : -1;
            if (materials.TryGetValue(key, out Material material)) return material;

            material = source != null ? new Material(source) : new Material(Shader.Find("Standard"));
            s_created.Add(material);
            materials[key] = material;
            material.name = "Pebble_Default";
            if (key < 0) return material;

            JObject entry = gltf.Item("materials", key);
            material.name = (string)entry["name"] ?? "Pebble_Material" + key;
            if (entry["pbrMetallicRoughness"]?["baseColorFactor"] is JArray c && c.Count == 4)
            {
                material.color = new Color((float)c[0], (float)c[1], (float)c[2], (float)c[3]);
            }
            return material;
        }

        // The animation named clip as a Pose with one track per animated node, or null when the
        // file has no such animation. Morph target weights are not played, so they are skipped.
        private static Pose ReadPose(Reader gltf, string clip, string[] paths)
        {
            JToken animation = gltf.Json["animations"]?.FirstOrDefault(a => (string)a["name"] == clip);
            if (animation == null) return null;

            var byNode = new Dictionary<int, Pose.Track>();
            float length = 0f;
            JArray samplers = animation["samplers"] as JArray ?? new JArray();
            foreach (JToken channel in animation["channels"] ?? new JArray())
            {
                string property = (string)channel["target"]?["path"];
                if (channel["target"]?["node"] == null || (property != "translation" && property != "rotation" && property != "scale")) continue;
                int node = (int)channel["target"]["node"];
                int s = (int)channel["sampler"];
                if (node < 0 || node >= paths.Length || s < 0 || s >= samplers.Count) throw new InvalidDataException($"Animation '{clip}' has a channel with a bad node or sampler.");

                // CUBICSPLINE keeps an in-tangent, the value and an out-tangent for every key.
                // Only the value is used, and the keys are then blended linearly.
                string interpolation = (string)samplers[s]["interpolation"] ?? "LINEAR";
                int perKey = interpolation == "CUBICSPLINE" ? 3 : 1;
                int middle = interpolation == "CUBICSPLINE" ? 1 : 0;
                int width = property == "rotation" ? 4 : 3;
                float[] times = gltf.Floats((int)samplers[s]["input"], 1);
                float[] values = gltf.Floats((int)samplers[s]["output"], width);
                if (values.Length != times.Length * perKey * width) throw new InvalidDataException($"Animation '{clip}' has {values.Length / width} values for {times.Length} key times.");
                if (times.Length > 0) length = Math.Max(length, times[times.Length - 1]);

                if (!byNode.TryGetValue(node, out Pose.Track track))
                {
                    track = new Pose.Track { Path = paths[node] };
                    byNode[node] = track;
                }
                bool step = interpolation == "STEP";
                if (property == "rotation")
                {
                    track.RotTimes = times;
                    track.Rotations = new Quaternion[times.Length];
                    track.RotationStep = step;
                    for (int k = 0; k < times.Length; k++) track.Rotations[k] = MirrorRotation(values, (k * perKey + middle) * 4);
                }
                else
                {
                    var vectors = new Vector3[times.Length];
                    for (int k = 0; k < times.Length; k++) vectors[k] = Mirror(values, (k * perKey + middle) * 3, property == "translation" ? -1f : 1f);
                    if (property == "translation") { track.PosTimes = times; track.Positions = vectors; track.PositionStep = step; }
                    else { track.ScaleTimes = times; track.Scales = vectors; track.ScaleStep = step; }
                }
            }
            return new Pose { Name = clip, Length = length, Tracks = byNode.Values.ToArray() };
        }

        // The file's JSON and its binary buffer, with accessor reading on top.
        private sealed class Reader
        {
            public JObject Json;
            private byte[] m_bin;

            public static Reader Open(string path)
            {
                byte[] file = File.ReadAllBytes(path);
                if (file.Length < 12) throw new InvalidDataException("The file is too short to be a GLB file.");
                if (BitConverter.ToUInt32(file, 0) != Magic) throw new InvalidDataException("The file does not start with the GLB magic \"glTF\".");
                uint version = BitConverter.ToUInt32(file, 4);
                if (version != 2) throw new InvalidDataException($"GLB version {version} is not supported, only version 2.");
                uint length = BitConverter.ToUInt32(file, 8);
                if (length > file.Length) throw new InvalidDataException($"The file is truncated: its header says {length} bytes, but it has {file.Length}.");

                var reader = new Reader();
                for (int at = 12; at + 8 <= length;)
                {
                    uint size = BitConverter.ToUInt32(file, at);
                    uint type = BitConverter.ToUInt32(file, at + 4);
                    at += 8;
                    if (size > length - at) throw new InvalidDataException("The file is truncated inside a chunk.");
                    if (type == JsonChunk && reader.Json == null)
                    {
                        try { reader.Json = JObject.Parse(Encoding.UTF8.GetString(file, at, (int)size)); }
                        catch (JsonException ex) { throw new InvalidDataException("The JSON chunk is not valid JSON: " + ex.Message, ex); }
                    }
                    else if (type == BinChunk && reader.m_bin == null)
                    {
                        reader.m_bin = new byte[size];
                        Buffer.BlockCopy(file, at, reader.m_bin, 0, (int)size);
                    }
                    at += (int)size;
                }
                if (reader.Json == null) throw new InvalidDataException("The file has no JSON chunk.");
                return reader;
            }

            public JObject Item(string array, int index)
            {
                if (Json[array] is JArray items && index >= 0 && index < items.Count && items[index] is JObject item) return item;
                throw new InvalidDataException($"The file has no {array}[{index}].");
            }

            // Indices and joints go through Floats too: a float holds every whole number up to
            // 16.7 million exactly.
            public int[] Ints(int accessor, int width) => Array.ConvertAll(Floats(accessor, width), v => (int)v);

            // All of an accessor's numbers, width per element. Normalized integers are scaled to
            // 0..1 (or -1..1 when signed). An accessor without a bufferView reads as zeros, and
            // sparse accessors are not supported. Only the BIN chunk's buffer is read: a buffer
            // with a uri (an outside file) is refused.
            public float[] Floats(int index, int width)
            {
                JObject accessor = Item("accessors", index);
                int count = (int)accessor["count"];
                string type = (string)accessor["type"];
                int actual = type == "SCALAR" ? 1 : type == "VEC2" ? 2 : type == "VEC3" ? 3 : type == "VEC4" ? 4 : type == "MAT4" ? 16 : 0;
                if (actual != width) throw new InvalidDataException($"Accessor {index} is {type}, where {width} numbers per element were expected.");
                int component = (int)accessor["componentType"];
                int size = component == 5120 || component == 5121 ? 1 : component == 5122 || component == 5123 ? 2 : component == 5125 || component == 5126 ? 4 : 0;
                if (size == 0) throw new InvalidDataException($"Accessor {index} has the unknown componentType {component}.");
                bool normalized = (bool?)accessor["normalized"] ?? false;

                var values = new float[count * width];
                if (accessor["bufferView"] == null) return values;
                JObject view = Item("bufferViews", (int)accessor["bufferView"]);
                JObject buffer = Item("buffers", (int)view["buffer"]);
                if (buffer["uri"] != null || m_bin == null) throw new InvalidDataException($"Accessor {index} reads a buffer outside the file's BIN chunk.");
                long viewStart = (long?)view["byteOffset"] ?? 0;
                long viewEnd = Math.Min(viewStart + (long)view["byteLength"], m_bin.Length);
                long start = viewStart + ((long?)accessor["byteOffset"] ?? 0);
                int stride = (int?)view["byteStride"] ?? size * width;
                if (count > 0 && start + (long)(count - 1) * stride + size * width > viewEnd) throw new InvalidDataException($"Accessor {index} reads past the end of its buffer view.");

                for (int i = 0; i < count * width; i++)
                {
                    int at = (int)(start + (long)(i / width) * stride + (i % width) * size);
                    switch (component)
                    {
                        case 5120: values[i] = normalized ? Math.Max((sbyte)m_bin[at] / 127f, -1f) : (sbyte)m_bin[at]; break;
                        case 5121: values[i] = normalized ? m_bin[at] / 255f : m_bin[at]; break;
                        case 5122: values[i] = normalized ? Math.Max(BitConverter.ToInt16(m_bin, at) / 32767f, -1f) : BitConverter.ToInt16(m_bin, at); break;
                        case 5123: values[i] = normalized ? BitConverter.ToUInt16(m_bin, at) / 65535f : BitConverter.ToUInt16(m_bin, at); break;
                        case 5125: values[i] = BitConverter.ToUInt32(m_bin, at); break;
                        default: values[i] = BitConverter.ToSingle(m_bin, at); break;
                    }
                }
                return values;
            }
        }
    }
}
