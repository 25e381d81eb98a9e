/*
 * Builds a team-coloured tank factory visual under a given parent, trying imported prefabs first
 * and otherwise assembling one from a GLB resource that it parses itself. TryCreate works down a
 * chain of models and stops at the first that builds; each imported prefab passes through
 * FitImportedModel, which scales and recentres it to a shared footprint. The GLB path parses the
 * binary container into a small glTF object model, flattens its node tree into one mesh with baked
 * transforms, and keeps that mesh and its material in static fields for every later factory.
 * TryCreateFoundry is a separate entry that instantiates an authored prefab, stops its production
 * controller and tints team parts. Both public methods log failures and return false rather than
 * throwing.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Ember.Presentation
{
    /// <summary>
    /// Builds the tank factory visual from imported models, falling back to a
    /// cached GLB mesh with accent parts.
    /// </summary>
    public static class TankFactoryModel
    {
        /// <summary>
        /// Resources path of the GLB, stored as a TextAsset, that EnsureCache parses for the last
        /// fallback.
        /// </summary>
        private const string ResourcePath = "TankFactory/tank_factory_rts";
        /// <summary>
        /// Tried first by TryCreate; it gets no fallback scale, so FitImportedModel places no upper
        /// limit on its fit.
        /// </summary>
        private const string MissileFactoryFbxResourcePath =
            "TankFactory/MissileFactory_HQ_FIXED";
        /// <summary>
        /// Prefab used only by TryCreateFoundry.
        /// </summary>
        private const string AuthoredTankFactoryResourcePath = "TankFactory/TankFactory";
        /// <summary>
        /// FbxScale and LegacyFbxScale are passed as fallback scales, so they set both the cap on
        /// the fit (four times the value) and the scale used when bounds are degenerate.
        /// </summary>
        private const string FbxResourcePath = "TankFactory/TankFactory_RTS_Unity";
        private const float FbxScale = 0.34f;
        private const string LegacyFbxResourcePath = "TankFactory/Alsanix_Factory_Simple";
        private const float LegacyFbxScale = 0.38f;
        /// <summary>
        /// Uniform scale of the GLB shell. TryCreateFoundry also passes it as the fallback scale of
        /// the authored prefab.
        /// </summary>
        private const float ModelScale = 0.34f;

        /// <summary>
        /// Shared by every factory built from the GLB, for the life of the program; filled only by
        /// EnsureCache.
        /// </summary>
        private static Mesh cachedMesh;
        private static Material cachedMaterial;
        /// <summary>
        /// Accent materials, created lazily by their getters and then reused across factories and
        /// teams.
        /// </summary>
        private static Material cachedPadMaterial;
        private static Material cachedPanelMaterial;
        private static Material cachedWarningMaterial;
        /// <summary>
        /// Set before the first GLB load, so a failed load is never retried and later calls fail
        /// fast.
        /// </summary>
        private static bool cacheLoadAttempted;

        /// <summary>
        /// Returns true once some variant has been parented under the given parent. Team 0 gets the
        /// teal accent and any other value gets coral.
        /// </summary>
        public static bool TryCreate(Transform parent, int team)
        {
            try
            {
                // Prefer the imported FBX models; the GLB shell is the fallback.
                GameObject missileFactory = Resources.Load<GameObject>(
                    MissileFactoryFbxResourcePath);
                // TryCreateImported destroys its partial root on failure, so a failed attempt
                // leaves nothing behind before the next variant is tried.
                if (missileFactory != null && TryCreateImported(
                    missileFactory,
                    parent,
                    team,
                    "MissileFactory HQ FBX"))
                    return true;
                GameObject imported = Resources.Load<GameObject>(FbxResourcePath);
                // The legacy model is loaded only when the main FBX is absent. If the main FBX
                // loads but fails to build, the code goes straight to the GLB shell.
                bool legacyFbx = imported == null;
                if (legacyFbx)
                    imported = Resources.Load<GameObject>(LegacyFbxResourcePath);
                if (imported != null && TryCreateImported(imported,
                    parent,
                    team,
                    "Tank factory FBX",
                    legacyFbx ? LegacyFbxScale : FbxScale))
                    return true;
                // A false here means either this call or an earlier one failed to parse the GLB.
                if (!EnsureCache()) return false;
                GameObject factory = new GameObject("Tank factory GLB");
                factory.transform.SetParent(parent, false);
                // Accent offsets below are in the factory's local space, so they scale with
                // ModelScale along with the mesh.
                factory.transform.localScale = Vector3.one * ModelScale;
                factory.transform.localPosition = Vector3.zero;
                GameObject surface = new GameObject("Tank factory surface");
                surface.transform.SetParent(factory.transform, false);
                surface.AddComponent<MeshFilter>().sharedMesh = cachedMesh;
                surface.AddComponent<MeshRenderer>().sharedMaterial = cachedMaterial;
                // Each box is a thin slab: the y scale is the slab thickness and x and z give its
                // footprint.
                CreateAccentBox(factory.transform,
                    "Factory foundation",
                    new Vector3(0f, -0.326f, 0f),
                    new Vector3(1.04f, 0.018f, 1.04f),
                    PadMaterial());
                CreateAccentBox(factory.transform,
                    "Factory roof panel",
                    new Vector3(0f, 0.322f, 0.01f),
                    new Vector3(0.48f, 0.018f, 0.28f),
                    PanelMaterial(team));
                CreateAccentBox(factory.transform,
                    "Factory signal strip",
                    new Vector3(0f, 0.342f, 0.01f),
                    new Vector3(0.30f, 0.012f, 0.045f),
                    TeamMaterial(team));
                CreateAccentBox(factory.transform,
                    "Factory warning stripe left",
                    new Vector3(-0.34f, 0.335f, 0.01f),
                    new Vector3(0.035f, 0.012f, 0.34f),
                    WarningMaterial());
                CreateAccentBox(factory.transform,
                    "Factory warning stripe right",
                    new Vector3(0.34f, 0.335f, 0.01f),
                    new Vector3(0.035f, 0.012f, 0.34f),
                    WarningMaterial());

                // The beacon sits above the roof, and its point light tints the nearby area in the
                // team colour.
                GameObject beacon = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                beacon.name = "Factory status beacon";
                beacon.transform.SetParent(factory.transform, false);
                beacon.transform.localPosition = new Vector3(0f, 0.62f, 0f);
                beacon.transform.localScale = Vector3.one * 0.035f;
                // The collider is removed so the decoration does not take part in physics or
                // raycasts; Destroy takes effect at the end of the frame.
                UnityEngine.Object.Destroy(beacon.GetComponent<Collider>());
                // Made again on each call, unlike the cached accent materials.
                Material beaconMaterial = new Material(Shader.Find("Ember/Frontier"));
                Color accent = team == 0 ? Art.Teal : Art.Coral;
                beaconMaterial.SetColor("_Color", accent);
                beaconMaterial.SetColor("_EmissionColor", accent);
                beaconMaterial.SetFloat("_EmissionStrength", 1.7f);
                beacon.GetComponent<Renderer>().sharedMaterial = beaconMaterial;
                Light beaconLight = beacon.AddComponent<Light>();
                beaconLight.type = LightType.Point;
                beaconLight.color = accent;
                beaconLight.intensity = 0.45f;
                beaconLight.range = 2.4f;
                beaconLight.shadows = LightShadows.None;
                return true;
            }
            catch (Exception exception)
            {
                // Any exception in the chain ends up here, including one from building the GLB
                // shell.
                Debug.LogError("Unable to load tank factory GLB: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds the authored prefab under a neutral root named VisualRoot_NEW. Returns false
        /// without logging when the prefab is missing, and destroys the root if anything throws.
        /// </summary>
        public static bool TryCreateFoundry(Transform parent, int team)
        {
            GameObject root = null;
            try
            {
                GameObject prefab = Resources.Load<GameObject>(AuthoredTankFactoryResourcePath);
                if (prefab == null) return false;
                root = new GameObject("VisualRoot_NEW");
                root.transform.SetParent(parent, false);
                root.transform.localPosition = Vector3.zero;
                root.transform.localRotation = Quaternion.identity;
                root.transform.localScale = Vector3.one;
                // The prefab is reset to the identity transform so that FitImportedModel starts
                // from its authored size.
                GameObject model = UnityEngine.Object.Instantiate(prefab, root.transform, false);
                model.name = "TankFactory model new";
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.identity;
                model.transform.localScale = Vector3.one;

                RTSTankFactory.TankFactoryController controller =
                    model.GetComponentInChildren<RTSTankFactory.TankFactoryController>(true);
                // The prefab's controller is kept only as a visual. Clearing its tank prefab and
                // turning off start, loop and keep flags stops it from producing tanks on its own.
                if (controller != null)
                {
                    controller.tankPrefab = null;
                    controller.playOnStart = false;
                    controller.loopProduction = false;
                    controller.keepProducedTank = false;
                    controller.productionDuration = 8f;
                }
                // Colliders are disabled rather than removed, so the hierarchy stays as authored.
                foreach (Collider collider in model.GetComponentsInChildren<Collider>(true))
                    collider.enabled = false;

                // The inactive children are included so that the fit measures the whole model.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                if (renderers == null || renderers.Length == 0)
                    throw new InvalidOperationException("Authored tank factory has no renderers.");
                // Team 0 keeps the authored colours; any other team has only the renderers whose
                // shared material is named TeamPaint or Signal recoloured.
                if (team != 0)
                {
                    // A property block overrides _Color per renderer, so the shared materials, and
                    // other factories that use them, keep their colours.
                    MaterialPropertyBlock tint = new MaterialPropertyBlock();
                    foreach (Renderer renderer in renderers)
                    {
                        string materialName = renderer.sharedMaterial != null
                            ? renderer.sharedMaterial.name
                            : "";
                        if (materialName != "TeamPaint" && materialName != "Signal")
                        {
                            continue;
                        }
                        tint.SetColor(
                            "_Color",
                            materialName == "TeamPaint"
                                ? new Color(0.64f, 0.25f, 0.19f)
                                : new Color(1f, 0.57f, 0.35f));
                        renderer.SetPropertyBlock(tint);
                    }
                }
                // Passing ModelScale, 0.34, caps the fit at 1.36 and gives 0.34 if the bounds are
                // degenerate.
                FitImportedModel(model.transform, renderers, ModelScale);
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    "Unable to load authored Tank Factory: "
                    + exception.Message);
                if (root != null) UnityEngine.Object.Destroy(root);
                return false;
            }
        }

        /// <summary>
        /// A fallbackScale of 0 means no upper limit on the fit and a fallback scale of 1 for
        /// degenerate bounds.
        /// </summary>
        private static bool TryCreateImported(
            GameObject prefab,
            Transform parent,
            int team,
            string rootName,
            float fallbackScale = 0f)
        {
            // Wraps the instantiated prefab in a root named rootName at the identity transform
            // under the parent, fits it, and returns false after destroying the root on any
            // failure.
            GameObject root = null;
            try
            {
                root = new GameObject(rootName);
                root.transform.SetParent(parent, false);
                root.transform.localPosition = Vector3.zero;
                root.transform.localRotation = Quaternion.identity;
                root.transform.localScale = Vector3.one;
                GameObject imported = UnityEngine.Object.Instantiate(prefab, root.transform, false);
                imported.name = prefab.name;
                imported.transform.localPosition = Vector3.zero;
                imported.transform.localRotation = Quaternion.identity;
                imported.transform.localScale = Vector3.one;
                Renderer[] renderers = imported.GetComponentsInChildren<Renderer>(true);
                if (renderers == null || renderers.Length == 0)
                    throw new InvalidOperationException("Imported factory has no renderers.");
                FitImportedModel(imported.transform, renderers, fallbackScale);
                // The presentation component is chosen by comparing this exact root name, so the
                // string passed from TryCreate must stay the same as this one.
                if (rootName == "MissileFactory HQ FBX")
                {
                    MissileFactoryPresentation presentation =
                        root.AddComponent<MissileFactoryPresentation>();
                    presentation.Initialize(team);
                }
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Unable to load " + rootName + ": " + exception.Message);
                if (root != null) UnityEngine.Object.Destroy(root);
                return false;
            }
        }

        /// <summary>
        /// Scales the model uniformly so its renderer bounds fit a box of 5.8 by 3.7 by 5.5 units.
        /// It then shifts the model in its parent so it is centred in x and z with its lowest point
        /// at a height of 0.26.
        /// </summary>
        private static void FitImportedModel(
            Transform model,
            Renderer[] renderers,
            float fallbackScale)
        {
            Bounds bounds = WorldBounds(renderers);
            Vector3 size = bounds.size;
            // Flat or empty bounds would make the division below blow up, so the model is given a
            // plain scale and left where it is.
            if (size.x < 0.001f || size.y < 0.001f || size.z < 0.001f)
            {
                model.localScale = Vector3.one * (fallbackScale > 0f
                    ? fallbackScale
                    : 1f);
                return;
            }
            // Fit the model inside the factory footprint while keeping its own proportions.
            float fit = Mathf.Min(5.8f / size.x, 3.7f / size.y, 5.5f / size.z);
            // Example: a model measuring 1 by 1 by 1 gives min(5.8, 3.7, 5.5) = 3.7, and with a
            // fallback of 0.34 the cap of 1.36 wins. A 10 by 4 by 8 model gives 0.58, which is
            // below the cap.
            if (fallbackScale > 0f) fit = Mathf.Min(fit, fallbackScale * 4f);
            // With no fallback, only this clamp limits the result, so a tiny model can be enlarged
            // at most tenfold.
            fit = Mathf.Clamp(fit, 0.001f, 10f);
            model.localScale = Vector3.one * fit;
            // Renderer bounds are in world space, so they are measured again after scaling and the
            // points are brought into the parent's space before the offset is taken.
            bounds = WorldBounds(renderers);
            Vector3 center = model.parent.InverseTransformPoint(bounds.center);
            Vector3 bottom = model.parent.InverseTransformPoint(
                new Vector3(bounds.center.x, bounds.min.y, bounds.center.z));
            // The offset is added to the current position, which both callers have just set to
            // zero, so the result is the same on every build.
            model.localPosition += new Vector3(-center.x, 0.26f - bottom.y, -center.z);
        }

        /// <summary>
        /// Union of the world-space bounds of all renderers. It reads the first element without a
        /// check, so callers must pass a non-empty array; both fit paths throw earlier when the
        /// array is empty.
        /// </summary>
        private static Bounds WorldBounds(Renderer[] renderers)
        {
            Bounds bounds = new Bounds(
                renderers[0].bounds.center,
                renderers[0].bounds.size);
            for (int index = 1; index < renderers.Length; index++)
                bounds.Encapsulate(renderers[index].bounds);
            return bounds;
        }

        /// <summary>
        /// Adds an untextured cube with no collider. The material is assigned as shared, so the
        /// cached accent materials are never copied per box.
        /// </summary>
        private static void CreateAccentBox(
            Transform parent,
            string name,
            Vector3 position,
            Vector3 scale,
            Material material)
        {
            GameObject accent = GameObject.CreatePrimitive(PrimitiveType.Cube);
            accent.name = name;
            accent.transform.SetParent(parent, false);
            accent.transform.localPosition = position;
            accent.transform.localScale = scale;
            UnityEngine.Object.Destroy(accent.GetComponent<Collider>());
            accent.GetComponent<Renderer>().sharedMaterial = material;
        }

        /// <summary>
        /// Every accent material uses the Ember/Frontier shader with _Color, _EmissionColor and
        /// _EmissionStrength; a strength of 0 with black emission leaves the surface unlit by
        /// emission.
        /// </summary>
        private static Material MakeAccentMaterial(
            string name,
            Color color,
            Color emission,
            float strength)
        {
            Material material = new Material(Shader.Find("Ember/Frontier"));
            material.name = name;
            material.SetColor("_Color", color);
            material.SetColor("_EmissionColor", emission);
            material.SetFloat("_EmissionStrength", strength);
            return material;
        }

        private static Material PadMaterial()
        {
            if (cachedPadMaterial == null)
                cachedPadMaterial = MakeAccentMaterial(
                    "Factory pad",
                    new Color(0.055f, 0.075f, 0.07f),
                    Color.black,
                    0f);
            return cachedPadMaterial;
        }

        /// <summary>
        /// The team argument is not read, so one cached roof material serves every team.
        /// </summary>
        private static Material PanelMaterial(int team)
        {
            if (cachedPanelMaterial == null)
                cachedPanelMaterial = MakeAccentMaterial(
                    "Factory roof armour",
                    new Color(0.12f, 0.22f, 0.17f),
                    Color.black,
                    0f);
            return cachedPanelMaterial;
        }

        private static Material WarningMaterial()
        {
            if (cachedWarningMaterial == null)
                cachedWarningMaterial = MakeAccentMaterial(
                    "Factory hazard yellow",
                    new Color(0.88f, 0.53f, 0.08f),
                    new Color(0.18f, 0.08f, 0.01f),
                    0.15f);
            return cachedWarningMaterial;
        }

        /// <summary>
        /// Builds a new emissive material on every call, with base and emission both in the team
        /// colour.
        /// </summary>
        private static Material TeamMaterial(int team)
        {
            Color color = team == 0 ? Art.Teal : Art.Coral;
            return MakeAccentMaterial(
                team == 0 ? "Factory cyan signal" : "Factory coral signal",
                color,
                color,
                0.8f);
        }

        /// <summary>
        /// Parses the GLB once and keeps its mesh and material. After the first try, it returns
        /// true only if both were built.
        /// </summary>
        private static bool EnsureCache()
        {
            if (cachedMesh != null && cachedMaterial != null) return true;
            if (cacheLoadAttempted) return false;
            cacheLoadAttempted = true;
            try
            {
                TextAsset asset = Resources.Load<TextAsset>(ResourcePath);
                if (asset == null)
                    throw new InvalidDataException(
                        "GLB resource was not found: TankFactory/tank_factory_rts");
                byte[] bin;
                // ReadDocument hands back the binary chunk, which every accessor read below
                // indexes into.
                Document document = ReadDocument(asset.bytes, out bin);
                if (document.meshes == null || document.meshes.Length == 0 ||
                    document.nodes == null || document.nodes.Length == 0)
                    throw new InvalidDataException("GLB contains no scene meshes.");
                cachedMesh = BuildSceneMesh(document, bin);
                // An index of -1 takes the early return in CreateMaterial, so the cached material
                // is the chosen shader in plain white, with no texture and no metallic or gloss
                // settings.
                cachedMaterial = CreateMaterial(document, -1, bin);
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogError("Unable to cache tank factory GLB: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Splits a GLB byte array into its JSON chunk, which is deserialised, and its binary
        /// chunk, returned through bin. Throws on a bad header, a chunk running past the end, or a
        /// missing chunk.
        /// </summary>
        private static Document ReadDocument(byte[] data, out byte[] bin)
        {
            // A GLB starts with a 12-byte header whose first four bytes spell glTF. Twenty bytes
            // is that header plus one 8-byte chunk header.
            if (data == null || data.Length < 20 || data[0] != 'g' || data[1] != 'l' ||
                data[2] != 'T' || data[3] != 'F')
                throw new InvalidDataException("Invalid GLB header.");
            // Chunks start after the 12-byte header; each one is a 4-byte length and a 4-byte type
            // followed by that many bytes.
            int offset = 12;
            string json = null;
            bin = null;
            while (offset + 8 <= data.Length)
            {
                int length = BitConverter.ToInt32(data, offset);
                int type = BitConverter.ToInt32(data, offset + 4);
                offset += 8;
                // A negative length or one that runs past the end would make the slice below read
                // outside the array.
                if (length < 0 || offset + length > data.Length)
                    throw new InvalidDataException("Invalid GLB chunk.");
                // Only two chunk types are kept and any other is skipped. If a type appears more
                // than once, the later chunk replaces the earlier one.
                if (type == 0x4E4F534A)
                {
                    // Trailing nulls and spaces used as padding are removed so that JsonUtility
                    // gets clean text.
                    json = Encoding.UTF8.GetString(data, offset, length)
                        .TrimEnd('\0', ' ');
                }
                else if (type == 0x004E4942)
                {
                    bin = new byte[length];
                    Buffer.BlockCopy(data, offset, bin, 0, length);
                }
                offset += length;
            }
            if (string.IsNullOrEmpty(json) || bin == null)
                throw new InvalidDataException("GLB is missing JSON or binary data.");
            // JsonUtility maps JSON keys to the field names of the nested classes, so those field
            // names must match the glTF keys exactly.
            Document document = JsonUtility.FromJson<Document>(json);
            if (document == null || document.bufferViews == null ||
                document.accessors == null)
                throw new InvalidDataException("Invalid glTF JSON.");
            return document;
        }

        /// <summary>
        /// Flattens the first scene into one mesh with every node transform baked in. With no scene
        /// list it starts from node 0, and it throws if nothing renderable results.
        /// </summary>
        private static Mesh BuildSceneMesh(Document document, byte[] bin)
        {
            System.Collections.Generic.List<Vector3> vertices =
                new System.Collections.Generic.List<Vector3>();
            System.Collections.Generic.List<Vector3> normals =
                new System.Collections.Generic.List<Vector3>();
            System.Collections.Generic.List<Color32> colors =
                new System.Collections.Generic.List<Color32>();
            System.Collections.Generic.List<int> indices =
                new System.Collections.Generic.List<int>();
            int[] roots = document.scenes != null && document.scenes.Length > 0 &&
                document.scenes[0].nodes != null && document.scenes[0].nodes.Length > 0
                ? document.scenes[0].nodes
                : new int[] { 0 };
            for (int rootIndex = 0; rootIndex < roots.Length; rootIndex++)
                AppendNode(
                    document,
                    roots[rootIndex],
                    Matrix4x4.identity,
                    bin,
                    vertices,
                    normals,
                    colors,
                    indices);
            // Primitives without positions or indices are skipped, so a file can parse and still
            // yield no geometry.
            if (vertices.Count == 0 || indices.Count == 0)
                throw new InvalidDataException("GLB scene contains no renderable geometry.");
            Mesh mesh = new Mesh();
            mesh.name = "Tank factory mesh";
            // 32-bit indices let the merged mesh go past 65,535 vertices.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(vertices);
            // Normals are added only for primitives that provide a full set, so a single primitive
            // without them makes the counts differ and the whole mesh gets computed normals.
            if (normals.Count == vertices.Count) mesh.SetNormals(normals);
            else mesh.RecalculateNormals();
            // A colour is added for every vertex, white when absent, so colours always match the
            // vertex count.
            mesh.SetColors(colors);
            mesh.SetIndices(indices, MeshTopology.Triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Appends one node's primitives in the parent's space and then recurses into its children.
        /// Node indices that are out of range are ignored, but a cycle in the children would
        /// recurse without end.
        /// </summary>
        private static void AppendNode(
            Document document,
            int nodeIndex,
            Matrix4x4 parent,
            byte[] bin,
            System.Collections.Generic.List<Vector3> vertices,
            System.Collections.Generic.List<Vector3> normals,
            System.Collections.Generic.List<Color32> colors,
            System.Collections.Generic.List<int> indices)
        {
            if (nodeIndex < 0 || nodeIndex >= document.nodes.Length) return;
            NodeData node = document.nodes[nodeIndex];
            // Parent times local, so a child's vertices take its own transform first and then each
            // ancestor's in turn.
            Matrix4x4 worldMatrix = parent * ReadMatrix(node.matrix);
            if (node.mesh >= 0 && node.mesh < document.meshes.Length)
            {
                MeshData mesh = document.meshes[node.mesh];
                if (mesh.primitives != null)
                {
                    for (int primitiveIndex = 0;
                         primitiveIndex < mesh.primitives.Length;
                         primitiveIndex++)
                    {
                        PrimitiveData primitive = mesh.primitives[primitiveIndex];
                        if (primitive.attributes == null ||
                            primitive.attributes.POSITION < 0 ||
                            primitive.indices < 0)
                            continue;
                        Vector3[] positions = ReadVector3(
                            document,
                            primitive.attributes.POSITION,
                            bin);
                        Vector3[] sourceNormals = primitive.attributes.NORMAL >= 0
                            ? ReadVector3(document, primitive.attributes.NORMAL, bin)
                            : null;
                        Color32[] sourceColors = primitive.attributes.COLOR_0 >= 0
                            ? ReadColors(document, primitive.attributes.COLOR_0, bin)
                            : null;
                        int[] primIdx = ReadIndices(document, primitive.indices, bin);
                        // Each primitive's indices are local to it, so they are offset by the
                        // vertices already merged. Example: after a first primitive of 100
                        // vertices, index 0 of the second becomes 100.
                        int baseIndex = vertices.Count;
                        for (int index = 0; index < positions.Length; index++)
                        {
                            Vector3 position = worldMatrix.MultiplyPoint3x4(positions[index]);
                            // Negating z turns glTF's right-handed coordinates into Unity's
                            // left-handed ones. The mirror reverses triangle winding, which the
                            // index loop below undoes.
                            position.z = -position.z;
                            vertices.Add(position);
                            // A primitive whose normal count differs from its position count adds
                            // none, which leads to computed normals for the whole mesh.
                            if (sourceNormals != null && sourceNormals.Length == positions.Length)
                            {
                                Vector3 normal = worldMatrix.MultiplyVector(sourceNormals[index]);
                                normal.z = -normal.z;
                                normals.Add(normal.normalized);
                            }
                            colors.Add(
                                sourceColors != null && sourceColors.Length == positions.Length
                                    ? sourceColors[index]
                                    : new Color32(255, 255, 255, 255));
                        }
                        // Swapping the last two indices restores front-facing winding after the z
                        // mirror. Leftover indices short of a full triangle are dropped.
                        for (int index = 0; index + 2 < primIdx.Length; index += 3)
                        {
                            indices.Add(baseIndex + primIdx[index]);
                            indices.Add(baseIndex + primIdx[index + 2]);
                            indices.Add(baseIndex + primIdx[index + 1]);
                        }
                    }
                }
            }
            if (node.children != null)
                for (int childIndex = 0; childIndex < node.children.Length; childIndex++)
                    AppendNode(
                        document,
                        node.children[childIndex],
                        worldMatrix,
                        bin,
                        vertices,
                        normals,
                        colors,
                        indices);
        }

        /// <summary>
        /// glTF stores matrices in column-major order, so each group of four values fills one
        /// column. Any array that is not exactly 16 values, including null, gives identity.
        /// </summary>
        private static Matrix4x4 ReadMatrix(float[] values)
        {
            if (values == null || values.Length != 16) return Matrix4x4.identity;
            Matrix4x4 matrix = Matrix4x4.identity;
            matrix.m00 = values[0]; matrix.m10 = values[1]; matrix.m20 = values[2]; matrix.m30 = values[3];
            matrix.m01 = values[4]; matrix.m11 = values[5]; matrix.m21 = values[6]; matrix.m31 = values[7];
            matrix.m02 = values[8]; matrix.m12 = values[9]; matrix.m22 = values[10]; matrix.m32 = values[11];
            matrix.m03 = values[12]; matrix.m13 = values[13]; matrix.m23 = values[14]; matrix.m33 = values[15];
            return matrix;
        }

        /// <summary>
        /// Converts a single primitive into its own mesh with UVs. It applies the same z mirror and
        /// winding swap as AppendNode, but with no node transform.
        /// </summary>
        private static Mesh BuildPrimitive(
            Document document,
            PrimitiveData primitive,
            byte[] bin)
        {
            if (primitive.attributes == null || primitive.attributes.POSITION < 0 ||
                primitive.indices < 0)
                throw new InvalidDataException(
                    "Factory primitive has no positions or indices.");
            Vector3[] positions = ReadVector3(document, primitive.attributes.POSITION, bin);
            Vector3[] normals = primitive.attributes.NORMAL >= 0
                ? ReadVector3(document, primitive.attributes.NORMAL, bin)
                : null;
            Vector2[] uv = primitive.attributes.TEXCOORD_0 >= 0
                ? ReadVector2(document, primitive.attributes.TEXCOORD_0, bin)
                : null;
            int[] indices = ReadIndices(document, primitive.indices, bin);
            for (int index = 0; index < positions.Length; index++)
                positions[index].z = -positions[index].z;
            if (normals != null)
                for (int index = 0; index < normals.Length; index++) normals[index].z = -normals[index].z;
            // Example: the triangle (0, 1, 2) becomes (0, 2, 1), which faces the right way again
            // after the mirror.
            for (int index = 0; index + 2 < indices.Length; index += 3)
            {
                int swap = indices[index + 1];
                indices[index + 1] = indices[index + 2];
                indices[index + 2] = swap;
            }
            Mesh mesh = new Mesh();
            mesh.name = "Tank factory mesh";
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = positions;
            if (normals != null && normals.Length == positions.Length) mesh.normals = normals;
            else mesh.RecalculateNormals();
            if (uv != null && uv.Length == positions.Length) mesh.uv = uv;
            mesh.SetIndices(indices, MeshTopology.Triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Reads one colour per accessor element. Bytes are copied as they are, and any other
        /// component type is read through ReadFloat at 4-byte steps.
        /// </summary>
        private static Color32[] ReadColors(Document document, int accessorIndex, byte[] bin)
        {
            Accessor accessor = document.accessors[accessorIndex];
            Color32[] colors = new Color32[accessor.count];
            for (int index = 0; index < colors.Length; index++)
            {
                // An RGB colour accessor has three components and is opaque. Byte colours are read
                // straight into Color32.
                int components = accessor.type == "VEC3" ? 3 : 4;
                int offset = ElementOffset(document, accessor, index, components);
                // 5121 is the unsigned-byte component type, which ReadFloat also handles.
                if (accessor.componentType == 5121)
                    colors[index] = new Color32(
                        bin[offset],
                        bin[offset + 1],
                        bin[offset + 2],
                        components == 4 ? bin[offset + 3] : (byte)255);
                else
                    colors[index] = new Color(
                        ReadFloat(document, accessor, bin, offset),
                        ReadFloat(document, accessor, bin, offset + 4),
                        ReadFloat(document, accessor, bin, offset + 8),
                        components == 4 ? ReadFloat(document, accessor, bin, offset + 12) : 1f);
            }
            return colors;
        }

        /// <summary>
        /// Uses the Ember/TankFactory shader, or Standard if it cannot be found, and throws if
        /// neither exists. Each property is set only when the shader has it.
        /// </summary>
        private static Material CreateMaterial(Document document, int materialIndex, byte[] bin)
        {
            Shader shader = Shader.Find("Ember/TankFactory");
            if (shader == null) shader = Shader.Find("Standard");
            if (shader == null)
                throw new InvalidDataException("No compatible factory material shader is available.");
            Material material = new Material(shader);
            material.name = "Tank factory material";
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            // Without a valid source material, the material is returned in white with no metallic,
            // gloss or texture settings.
            if (document.materials == null || materialIndex < 0 ||
                materialIndex >= document.materials.Length)
                return material;
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.22f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.58f);
            MaterialData source = document.materials[materialIndex];
            if (source.pbrMetallicRoughness != null &&
                source.pbrMetallicRoughness.baseColorTexture != null)
            {
                Texture2D baseColor = LoadTexture(
                    document,
                    source.pbrMetallicRoughness.baseColorTexture.index,
                    bin);
                if (baseColor != null && material.HasProperty("_MainTex"))
                    material.SetTexture("_MainTex", baseColor);
            }
            return material;
        }

        /// <summary>
        /// Decodes an embedded image into a mipmapped texture. A bad texture or image index returns
        /// null, but data that cannot be decoded throws.
        /// </summary>
        private static Texture2D LoadTexture(Document document, int textureIndex, byte[] bin)
        {
            if (document.textures == null || textureIndex < 0 ||
                textureIndex >= document.textures.Length) return null;
            TextureData texture = document.textures[textureIndex];
            if (document.images == null || texture.source < 0 ||
                texture.source >= document.images.Length) return null;
            ImageData image = document.images[texture.source];
            byte[] data = ReadBufferView(document, image.bufferView, bin);
            // A 2 by 2 placeholder; LoadImage replaces its size and contents with the decoded
            // image.
            Texture2D result = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
            if (!result.LoadImage(data, false))
                throw new InvalidDataException("Unable to decode factory base-color texture.");
            // Generates the mipmaps and releases the CPU copy, so the texture cannot be read back
            // or edited afterwards.
            result.Apply(true, true);
            result.name = "Tank factory base color";
            result.wrapMode = TextureWrapMode.Repeat;
            result.filterMode = FilterMode.Trilinear;
            result.anisoLevel = 2;
            result.mipMapBias = 0.35f;
            return result;
        }

        /// <summary>
        /// Copies a buffer view's bytes out of the binary chunk. BlockCopy throws if the view runs
        /// past the end of bin.
        /// </summary>
        private static byte[] ReadBufferView(Document document, int viewIndex, byte[] bin)
        {
            if (document.bufferViews == null || viewIndex < 0 ||
                viewIndex >= document.bufferViews.Length)
                throw new InvalidDataException("Invalid glTF image buffer view.");
            BufferView view = document.bufferViews[viewIndex];
            byte[] data = new byte[view.byteLength];
            Buffer.BlockCopy(bin, view.byteOffset, data, 0, view.byteLength);
            return data;
        }

        /// <summary>
        /// Reads count three-component vectors through ReadFloat, so float, byte and signed-byte
        /// data are accepted and any other type throws.
        /// </summary>
        private static Vector3[] ReadVector3(Document document, int accessorIndex, byte[] bin)
        {
            Accessor accessor = document.accessors[accessorIndex];
            Vector3[] values = new Vector3[accessor.count];
            for (int index = 0; index < values.Length; index++)
            {
                // Components sit next to each other inside an element, while elements are spaced
                // by the view's stride or packed tightly.
                int offset = ElementOffset(document, accessor, index, 3), size = ComponentSize(accessor.componentType);
                values[index] = new Vector3(
                    ReadFloat(document, accessor, bin, offset),
                    ReadFloat(document, accessor, bin, offset + size),
                    ReadFloat(document, accessor, bin, offset + size * 2));
            }
            return values;
        }

        private static Vector2[] ReadVector2(Document document, int accessorIndex, byte[] bin)
        {
            Accessor accessor = document.accessors[accessorIndex];
            Vector2[] values = new Vector2[accessor.count];
            for (int index = 0; index < values.Length; index++)
            {
                int offset = ElementOffset(document, accessor, index, 2), size = ComponentSize(accessor.componentType);
                values[index] = new Vector2(
                    ReadFloat(document, accessor, bin, offset),
                    ReadFloat(document, accessor, bin, offset + size));
            }
            return values;
        }

        /// <summary>
        /// Index values are read as 32-bit, 16-bit or 8-bit unsigned integers and widened to int;
        /// any other component type throws.
        /// </summary>
        private static int[] ReadIndices(Document document, int accessorIndex, byte[] bin)
        {
            Accessor accessor = document.accessors[accessorIndex];
            int[] values = new int[accessor.count];
            for (int index = 0; index < values.Length; index++)
            {
                int offset = ElementOffset(document, accessor, index, 1);
                if (accessor.componentType == 5125)
                    values[index] = BitConverter.ToInt32(bin, offset);
                else if (accessor.componentType == 5123)
                    values[index] = BitConverter.ToUInt16(bin, offset);
                else if (accessor.componentType == 5121)
                    values[index] = bin[offset];
                else
                    throw new InvalidDataException(
                        "Unsupported index component type " +
                        accessor.componentType + ".");
            }
            return values;
        }

        /// <summary>
        /// Turns one component at a byte offset into a float. Normalized bytes map to 0 to 1, and
        /// normalized signed bytes to -1 to 1; unnormalized values keep their integer value.
        /// </summary>
        private static float ReadFloat(
            Document document,
            Accessor accessor,
            byte[] bin,
            int at)
        {
            if (accessor.componentType == 5126)
                return BitConverter.ToSingle(bin, at);
            if (accessor.componentType == 5120)
            {
                // Dividing by 127 lets -128 give about -1.008, which the clamp brings back to -1.
                float snorm = (sbyte)bin[at];
                return accessor.normalized
                    ? Mathf.Clamp(snorm / 127f, -1f, 1f)
                    : snorm;
            }
            if (accessor.componentType == 5121)
            {
                float value = bin[at];
                // Example: a normalized byte of 255 gives 1, and 51 gives 0.2.
                return accessor.normalized ? value / 255f : value;
            }
            throw new InvalidDataException(
                "Unsupported vertex component type " +
                accessor.componentType + ".");
        }

        /// <summary>
        /// Byte position of an element in bin, built from the view offset, the accessor offset and
        /// the element index times the stride.
        /// </summary>
        private static int ElementOffset(
            Document document,
            Accessor accessor,
            int element,
            int componentCount)
        {
            BufferView view = document.bufferViews[accessor.bufferView];
            // A stride of zero means packed data. Example: a float VEC3 packs to 12 bytes, so
            // element 5 is 60 bytes past the start.
            int stride = view.byteStride > 0
                ? view.byteStride
                : ComponentSize(accessor.componentType) * componentCount;
            return view.byteOffset + accessor.byteOffset + element * stride;
        }

        /// <summary>
        /// Size in bytes of a glTF component type; the code reads the 1-byte types as bytes, 5123
        /// as 16-bit, and 5125 and 5126 as 4-byte values.
        /// </summary>
        private static int ComponentSize(int componentType)
        {
            switch (componentType)
            {
                case 5120:
                case 5121:
                    return 1;
                case 5123:
                    return 2;
                case 5125:
                case 5126:
                    return 4;
                default:
                    throw new InvalidDataException(
                        "Unsupported glTF component type " +
                        componentType + ".");
            }
        }

        /// <summary>
        /// Holds only the parts of the glTF JSON that this parser reads; the field names follow the
        /// glTF keys so JsonUtility can fill them.
        /// </summary>
        [Serializable] private sealed class Document
        {
            public BufferView[] bufferViews;
            public Accessor[] accessors;
            public MeshData[] meshes;
            public NodeData[] nodes;
            public SceneData[] scenes;
            public ImageData[] images;
            public TextureData[] textures;
            public MaterialData[] materials;
        }
        [Serializable] private sealed class BufferView { public int buffer, byteOffset, byteLength, byteStride; }
        [Serializable] private sealed class Accessor
        {
            public int bufferView, byteOffset, componentType, count;
            public bool normalized;
            public string type;
        }
        [Serializable] private sealed class MeshData { public PrimitiveData[] primitives; }
        /// <summary>
        /// The -1 default marks a node with no mesh. Only the matrix form of a node transform is
        /// read, since ReadMatrix gives identity when it is missing.
        /// </summary>
        [Serializable] private sealed class NodeData { public string name; public int mesh = -1; public int[] children; public float[] matrix; }
        [Serializable] private sealed class SceneData { public int[] nodes; }
        [Serializable] private sealed class PrimitiveData
        {
            public Attributes attributes;
            public int indices = -1, material, mode;
        }
        [Serializable] private sealed class Attributes
        {
            /// <summary>
            /// These upper-case names are the glTF attribute keys, and -1 means the attribute is
            /// absent.
            /// </summary>
            public int POSITION = -1;
            public int NORMAL = -1, TEXCOORD_0 = -1, COLOR_0 = -1;
        }
        [Serializable] private sealed class ImageData { public int bufferView; public string mimeType; }
        [Serializable] private sealed class TextureData { public int source; }
        [Serializable] private sealed class MaterialData { public PbrData pbrMetallicRoughness; public NormalData normalTexture; }
        [Serializable] private sealed class PbrData { public TextureRef baseColorTexture, metallicRoughnessTexture; }
        [Serializable] private sealed class NormalData { public int index = -1; }
        [Serializable] private sealed class TextureRef { public int index = -1; }
    }
}
