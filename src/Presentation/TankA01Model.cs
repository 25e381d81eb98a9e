/*
 * Loads a binary glTF tank model stored as a Unity TextAsset resource and rebuilds its node tree
 * as GameObjects with meshes and tinted materials under a given parent. TryCreate drives the work.
 * ReadDocument splits the container into JSON and binary chunks and deserializes the JSON.
 * BuildNode then recurses through the scene nodes, BuildMesh decodes vertex data through
 * ReadVector3, ReadVector2 and ReadIndices, and CreateMaterial picks colors by material and node
 * name. The parsed Document and binary chunk are passed down every call, so nothing is kept
 * between loads. Every parse error becomes an exception that TryCreate turns into a false return.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Ember.Presentation
{
    public static class TankA01Model
    {
        /// <summary>
        /// The path is relative to a Resources folder and has no extension, as Resources.Load
        /// expects. The file must be imported as a TextAsset so that its raw bytes can be read.
        /// </summary>
        const string ResourcePath = "RTS_Heavy_Bastion/Models/RTS_Heavy_Bastion";

        /// <summary>
        /// On success, model is a new child of parent, scaled by 0.52 and lowered slightly. With
        /// tracksOnly, only track and wheel nodes get renderers and no controller is added, but
        /// every node still becomes a GameObject, so the hierarchy and its transforms stay whole.
        /// </summary>
        public static bool TryCreate(Transform parent, int team, out GameObject model, bool tracksOnly = false)
        {
            // The model is cleared before the try so the catch block can tell whether a half-built
            // hierarchy exists that must be removed.
            model = null;
            try
            {
                TextAsset asset = Resources.Load<TextAsset>(ResourcePath);
                if (asset == null) throw new InvalidDataException("A01 GLB resource was not found: " + ResourcePath);
                byte[] bin;
                Document document = ReadDocument(asset.bytes, out bin);
                if (document.nodes == null || document.nodes.Length == 0) throw new InvalidDataException("A01 GLB contains no nodes.");
                model = new GameObject("RTS_Heavy_Bastion");
                model.transform.SetParent(parent, false);
                // The roots come from the first scene. A file without a usable scene falls back to
                // node 0 as the only root.
                int[] roots = document.scenes != null && document.scenes.Length > 0 && document.scenes[0].nodes != null
                    ? document.scenes[0].nodes : new[] { 0 };
                for (int i = 0; i < roots.Length; i++) BuildNode(document, roots[i], model.transform, bin, team, tracksOnly);
                if (!tracksOnly)
                {
                    RTSTankA01Controller controller = model.AddComponent<RTSTankA01Controller>();
                    // The move speed is zeroed right after the component is added, replacing
                    // whatever default it had.
                    controller.moveSpeed = 0f;
                }
                // These values are set after the build, so they affect only the root; the node
                // transforms inside keep the values read from the file.
                model.transform.localScale = Vector3.one * 0.52f;
                model.transform.localPosition = new Vector3(0f, -0.0247f, 0f);
                model.transform.localRotation = Quaternion.identity;
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Unable to load RTS Tank A01 GLB: " + ex.Message);
                // Object.Destroy takes effect at the end of the frame, so the partial model can
                // stay in the scene until then.
                if (model != null) UnityEngine.Object.Destroy(model);
                model = null;
                return false;
            }
        }

        /// <summary>
        /// An out-of-range node index returns null without throwing, so a bad child reference is
        /// skipped. The tracksOnly filter tests go.name, which is the node name or "A01 Node" when
        /// the name is empty.
        /// </summary>
        static GameObject BuildNode(Document document, int nodeIndex, Transform parent, byte[] bin, int team, bool tracksOnly)
        {
            if (nodeIndex < 0 || nodeIndex >= document.nodes.Length) return null;
            NodeData node = document.nodes[nodeIndex];
            GameObject go = new GameObject(string.IsNullOrEmpty(node.name) ? "A01 Node" : node.name);
            go.transform.SetParent(parent, false);
            ApplyTransform(go.transform, node);
            if (node.mesh >= 0 && node.mesh < document.meshes.Length &&
                (!tracksOnly || go.name.StartsWith("Render_Track_", StringComparison.Ordinal) ||
                 go.name.StartsWith("Render_Wheel_", StringComparison.Ordinal)))
            {
                MeshData meshData = document.meshes[node.mesh];
                if (meshData.primitives != null)
                    for (int p = 0; p < meshData.primitives.Length; p++)
                    {
                        PrimitiveData primitive = meshData.primitives[p];
                        Mesh mesh = BuildMesh(document, primitive, bin, meshData.name + "_" + p);
                        GameObject target = go;
                        // A GameObject holds only one MeshFilter. When a mesh has several
                        // primitives, each one goes on its own child, named for example "Hull part
                        // 0" and "Hull part 1". A single primitive renders on the node itself.
                        if (meshData.primitives.Length > 1)
                        {
                            target = new GameObject(go.name + " part " + p);
                            target.transform.SetParent(go.transform, false);
                        }
                        MeshFilter filter = target.AddComponent<MeshFilter>();
                        filter.sharedMesh = mesh;
                        MeshRenderer renderer = target.AddComponent<MeshRenderer>();
                        // The node's name is passed instead of the child's name, so name rules
                        // such as "Mantlet" still match split primitives. Each primitive gets its
                        // own new Material instance.
                        renderer.sharedMaterial = CreateMaterial(document, primitive.material, go.name, team);
                    }
            }
            if (node.children != null)
                for (int c = 0; c < node.children.Length; c++) BuildNode(document, node.children[c], go.transform, bin, team, tracksOnly);
            return go;
        }

        /// <summary>
        /// glTF is right-handed and Unity is left-handed. Mirroring on z negates the z translation
        /// and the x and y parts of the rotation quaternion, with w kept. For example, translation
        /// (1, 2, 3) becomes (1, 2, -3). Scale is not affected by the mirror. A missing or short
        /// array leaves the Transform's current value in place.
        /// </summary>
        static void ApplyTransform(Transform transform, NodeData node)
        {
            if (node.translation != null && node.translation.Length >= 3)
                transform.localPosition = new Vector3(node.translation[0], node.translation[1], -node.translation[2]);
            if (node.rotation != null && node.rotation.Length >= 4)
                transform.localRotation = new Quaternion(-node.rotation[0], -node.rotation[1], node.rotation[2], node.rotation[3]);
            if (node.scale != null && node.scale.Length >= 3)
                transform.localScale = new Vector3(node.scale[0], node.scale[1], node.scale[2]);
        }

        static Mesh BuildMesh(Document document, PrimitiveData primitive, byte[] bin, string name)
        {
            // Positions and indices are required, and their absence throws, which fails the whole
            // load. Normals and UVs are optional.
            if (primitive.attributes == null || primitive.attributes.POSITION < 0 || primitive.indices < 0)
                throw new InvalidDataException("A01 primitive has no positions or indices.");
            Vector3[] vertices = ReadVector3(document, primitive.attributes.POSITION, bin);
            Vector3[] normals = primitive.attributes.NORMAL >= 0 ? ReadVector3(document, primitive.attributes.NORMAL, bin) : null;
            Vector2[] uvs = primitive.attributes.TEXCOORD_0 >= 0 ? ReadVector2(document, primitive.attributes.TEXCOORD_0, bin) : null;
            int[] triangles = ReadIndices(document, primitive.indices, bin);
            // This is the same z mirror as in ApplyTransform, applied to vertex positions and
            // normals so the mesh matches its node transforms.
            for (int i = 0; i < vertices.Length; i++) vertices[i].z = -vertices[i].z;
            if (normals != null)
                for (int i = 0; i < normals.Length; i++) normals[i].z = -normals[i].z;
            // Mirroring reverses triangle winding, which would make faces point inward. Swapping
            // the second and third index restores it: (0, 1, 2) becomes (0, 2, 1). A leftover
            // partial triangle is left as it is.
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int swap = triangles[i + 1];
                triangles[i + 1] = triangles[i + 2];
                triangles[i + 2] = swap;
            }
            // The 32-bit index format lets one mesh go past 65535 vertices.
            Mesh mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.vertices = vertices;
            // Normals and UVs are used only when their counts match the vertex count. Otherwise
            // normals are recalculated from the triangles and UVs are left out.
            if (normals != null && normals.Length == vertices.Length) mesh.normals = normals; else mesh.RecalculateNormals();
            if (uvs != null && uvs.Length == vertices.Length) mesh.uv = uvs;
            mesh.SetIndices(triangles, MeshTopology.Triangles, 0, true);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The color starts as the baseColorFactor RGB with alpha forced to 1, or white when there
        /// is none. Rules keyed on the material name, and for some materials on the node name, then
        /// run in order, and the last match wins. For example, OffWhite on node "Mantlet" first
        /// gets off-white and then the grey metal color.
        /// </summary>
        static Material CreateMaterial(Document document, int materialIndex, string nodeName, int team)
        {
            // If the custom shader is not included in the build, the built-in Standard shader is
            // used. The HasProperty checks below let either shader work with the color and
            // smoothness settings.
            Shader shader = Shader.Find("Ember/Frontier") ?? Shader.Find("Standard");
            Material material = new Material(shader);
            material.name = "A01 " + ((document.materials != null && materialIndex >= 0 && materialIndex < document.materials.Length)
                ? document.materials[materialIndex].name : "Material");
            MaterialData data = document.materials != null && materialIndex >= 0 && materialIndex < document.materials.Length
                ? document.materials[materialIndex] : null;
            Color color = data != null && data.pbrMetallicRoughness != null && data.pbrMetallicRoughness.baseColorFactor != null &&
                          data.pbrMetallicRoughness.baseColorFactor.Length >= 3
                ? new Color(data.pbrMetallicRoughness.baseColorFactor[0], data.pbrMetallicRoughness.baseColorFactor[1], data.pbrMetallicRoughness.baseColorFactor[2], 1f)
                : Color.white;
            bool isHub = nodeName.EndsWith("_Hub", StringComparison.OrdinalIgnoreCase);
            bool isFender = nodeName.StartsWith("Fender_", StringComparison.OrdinalIgnoreCase);
            if (data != null && data.name == "Graphite")
                color = isHub ? new Color(0.47f, 0.51f, 0.51f) :
                    isFender ? new Color(0.17f, 0.21f, 0.21f) :
                    new Color(0.647f, 0.682f, 0.667f);
            if (data != null && data.name == "OffWhite") color = new Color(0.839f, 0.859f, 0.788f);
            // On GraphiteDark, a node name containing Track, Tread or Wheel in any case is the
            // darkest. Exact barrel and mantlet names come next. Everything else uses the same
            // color as BarrelDarkTip.
            if (data != null && data.name == "GraphiteDark")
            {
                bool isTread = nodeName.IndexOf("Track", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               nodeName.IndexOf("Tread", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               nodeName.IndexOf("Wheel", StringComparison.OrdinalIgnoreCase) >= 0;
                bool isBarrelTip = nodeName == "BarrelDarkTip";
                bool isBarrelMetal = nodeName == "Mantlet" || nodeName == "BarrelHousing" || nodeName == "BarrelWhite";
                color = isTread ? new Color(0.067f, 0.098f, 0.11f) :
                    isBarrelTip ? new Color(0.18f, 0.23f, 0.25f) :
                    isBarrelMetal ? new Color(0.431f, 0.502f, 0.51f) :
                    new Color(0.18f, 0.23f, 0.25f);
            }
            if (data != null && data.name == "OffWhite" && (nodeName == "BarrelWhite" || nodeName == "Mantlet"))
                color = new Color(0.431f, 0.502f, 0.51f);
            if (data != null && data.name == "CyanGlow") color = new Color(0.184f, 0.906f, 0.886f);
            if (data != null && data.name == "RedAccent") color = new Color(0.851f, 0.29f, 0.29f);
            // Team 0 gets Art.Teal and every other team value gets Art.Coral.
            if (data != null && data.name == "HB_TeamColor") color = team == 0 ? Art.Teal : Art.Coral;
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            // Smoothness is the reverse of roughness, mapped onto 8 to 56. Roughness 1 gives 8,
            // roughness 0.25 gives 8 + 48 × 0.75 = 44, and a missing material uses 0.5, which
            // gives 32.
            if (material.HasProperty("_Smoothness"))
                material.SetFloat("_Smoothness", Mathf.Lerp(8f, 56f, 1f - (data != null && data.pbrMetallicRoughness != null ? data.pbrMetallicRoughness.roughnessFactor : .5f)));
            if (data != null && (data.name == "CyanGlow" || data.name == "RedAccent"))
            {
                material.SetColor("_EmissionColor", color);
                material.SetFloat("_EmissionStrength", data.name == "CyanGlow" ? .62f : .45f);
            }
            return material;
        }

        /// <summary>
        /// These Serializable classes mirror the glTF JSON keys that JsonUtility fills by field
        /// name. Index fields start at -1 so that an absent key reads as "none".
        /// </summary>
        [Serializable] sealed class Document { public BufferView[] bufferViews; public Accessor[] accessors; public MeshData[] meshes; public NodeData[] nodes; public SceneData[] scenes; public MaterialData[] materials; }
        [Serializable] sealed class BufferView { public int buffer, byteOffset, byteLength, byteStride; }
        [Serializable] sealed class Accessor { public int bufferView, byteOffset, componentType, count; public bool normalized; public string type; }
        [Serializable] sealed class MeshData { public string name; public PrimitiveData[] primitives; }
        [Serializable] sealed class NodeData { public string name; public int[] children; public int mesh = -1; public float[] matrix, translation, rotation, scale; }
        [Serializable] sealed class SceneData { public int[] nodes; }
        [Serializable] sealed class PrimitiveData { public Attributes attributes; public int indices = -1, material = -1, mode; }
        [Serializable] sealed class Attributes { public int POSITION = -1, NORMAL = -1, TEXCOORD_0 = -1; }
        [Serializable] sealed class MaterialData { public string name; public PbrData pbrMetallicRoughness; }
        [Serializable] sealed class PbrData { public float[] baseColorFactor; public float metallicFactor, roughnessFactor = 1f; }

        /// <summary>
        /// The 12-byte file header is skipped. Each chunk that follows has a 4-byte length, a
        /// 4-byte type and then the payload. If a chunk type appears more than once, the last one
        /// wins.
        /// </summary>
        static Document ReadDocument(byte[] data, out byte[] bin)
        {
            // The first four bytes must spell "glTF". The minimum of 20 bytes is the 12-byte
            // header plus one 8-byte chunk header.
            if (data == null || data.Length < 20 || data[0] != 'g' || data[1] != 'l' || data[2] != 'T' || data[3] != 'F')
                throw new InvalidDataException("Invalid A01 GLB header.");
            int offset = 12;
            string json = null;
            bin = null;
            while (offset + 8 <= data.Length)
            {
                int length = BitConverter.ToInt32(data, offset);
                int type = BitConverter.ToInt32(data, offset + 4);
                offset += 8;
                // A negative length or a chunk running past the end of the data throws instead of
                // reading out of range.
                if (length < 0 || offset + length > data.Length) throw new InvalidDataException("Invalid A01 GLB chunk.");
                // These constants are the glTF JSON and BIN chunk tags. Trailing spaces and zero
                // bytes are padding and are trimmed before parsing.
                if (type == 0x4E4F534A) json = Encoding.UTF8.GetString(data, offset, length).TrimEnd('\0', ' ');
                else if (type == 0x004E4942) { bin = new byte[length]; Buffer.BlockCopy(data, offset, bin, 0, length); }
                offset += length;
            }
            if (string.IsNullOrEmpty(json) || bin == null) throw new InvalidDataException("A01 GLB is missing JSON or binary data.");
            Document document = JsonUtility.FromJson<Document>(json);
            if (document == null || document.bufferViews == null || document.accessors == null)
                throw new InvalidDataException("Invalid A01 glTF JSON.");
            return document;
        }

        /// <summary>
        /// Each component is read with ReadFloat at successive component offsets, so only float and
        /// unsigned-byte vertex data is supported.
        /// </summary>
        static Vector3[] ReadVector3(Document document, int accessorIndex, byte[] bin)
        {
            Accessor accessor = document.accessors[accessorIndex];
            Vector3[] values = new Vector3[accessor.count];
            for (int i = 0; i < values.Length; i++)
            {
                // For example, a float accessor with no stride, view offset 100 and accessor
                // offset 8 starts element 2 at 100 + 8 + 2 × 12 = 132. Its components are at 132,
                // 136 and 140.
                int at = ElementOffset(document, accessor, i, 3), size = ComponentSize(accessor.componentType);
                values[i] = new Vector3(ReadFloat(document, accessor, bin, at), ReadFloat(document, accessor, bin, at + size), ReadFloat(document, accessor, bin, at + size * 2));
            }
            return values;
        }

        static Vector2[] ReadVector2(Document document, int accessorIndex, byte[] bin)
        {
            Accessor accessor = document.accessors[accessorIndex];
            Vector2[] values = new Vector2[accessor.count];
            for (int i = 0; i < values.Length; i++)
            {
                int at = ElementOffset(document, accessor, i, 2), size = ComponentSize(accessor.componentType);
                values[i] = new Vector2(ReadFloat(document, accessor, bin, at), ReadFloat(document, accessor, bin, at + size));
            }
            return values;
        }

        /// <summary>
        /// The component type sets the index width: 5125 is read as 4 bytes, 5123 as 2 bytes and
        /// 5121 as 1 byte. Any other type throws.
        /// </summary>
        static int[] ReadIndices(Document document, int accessorIndex, byte[] bin)
        {
            Accessor accessor = document.accessors[accessorIndex];
            int[] values = new int[accessor.count];
            for (int i = 0; i < values.Length; i++)
            {
                int at = ElementOffset(document, accessor, i, 1);
                if (accessor.componentType == 5125) values[i] = BitConverter.ToInt32(bin, at);
                else if (accessor.componentType == 5123) values[i] = BitConverter.ToUInt16(bin, at);
                else if (accessor.componentType == 5121) values[i] = bin[at];
                else throw new InvalidDataException("Unsupported A01 index component type " + accessor.componentType + ".");
            }
            return values;
        }

        static float ReadFloat(Document document, Accessor accessor, byte[] bin, int at)
        {
            if (accessor.componentType == 5126) return BitConverter.ToSingle(bin, at);
            // Normalized bytes map 0–255 onto 0–1, so 128 becomes about 0.502. Bytes that are not
            // normalized keep their raw value.
            if (accessor.componentType == 5121) return accessor.normalized ? bin[at] / 255f : bin[at];
            throw new InvalidDataException("Unsupported A01 vertex component type " + accessor.componentType + ".");
        }

        /// <summary>
        /// The accessor's buffer field is not read here; offsets always index the single binary
        /// chunk.
        /// </summary>
        static int ElementOffset(Document document, Accessor accessor, int element, int componentCount)
        {
            BufferView view = document.bufferViews[accessor.bufferView];
            int componentSize = ComponentSize(accessor.componentType);
            // A stride of zero means tightly packed elements: component size times component
            // count, for example 12 bytes for three floats. A non-zero stride steps over
            // interleaved data.
            int stride = view.byteStride > 0 ? view.byteStride : componentSize * componentCount;
            return view.byteOffset + accessor.byteOffset + element * stride;
        }

        /// <summary>
        /// The sizes in bytes are 1 for 5121, 2 for 5123 and 4 for both 5125 and 5126. An unknown
        /// type throws, and TryCreate catches it.
        /// </summary>
        static int ComponentSize(int componentType)
        {
            switch (componentType)
            {
                case 5121: return 1;
                case 5123: return 2;
                case 5125:
                case 5126: return 4;
                default: throw new InvalidDataException("Unsupported A01 component type " + componentType + ".");
            }
        }
    }
}
