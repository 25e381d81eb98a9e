/*
 * Builds the visual objects for simulation entities, trees, selection markers and effects from
 * Unity primitives, hand-built meshes and prefabs loaded from Resources. Model is the per-entity
 * entry point. It first tries prefabs or dedicated model builders. Otherwise it assembles the
 * object from Part, BeveledBox, RoundedTrack and EmissivePart calls and adds a team beacon on the
 * paths that reach its end or call AddBeacon themselves. Every helper takes its material from
 * caches keyed by color, so renderers given the same color share one Material. Dispose destroys
 * the cached materials and empties the caches, after which later calls create new ones. Primitives
 * have their colliders removed, with DestroyImmediate used outside play mode.
 */
using System.Collections.Generic;
using Ember.Simulation;
using UnityEngine;
using UnityEngine.Rendering;

namespace Ember.Presentation
{
    /// <summary>Procedural futuristic fallback units, buildings, plants and effects.</summary>
    public sealed class Art
    {
        /// <summary>
        /// Cache of plain materials keyed by the color after ColorTheme.Adapt and filled by
        /// Material. Dictionary compares Color keys by exact component values, so colors that
        /// differ in any float get separate materials.
        /// </summary>
        private readonly Dictionary<Color, Material> materials = new Dictionary<Color, Material>();
        /// <summary>
        /// Separate cache for EmissiveMaterial with the same keying, so a color requested through
        /// both methods has two distinct Material objects.
        /// </summary>
        private readonly Dictionary<Color, Material> emissiveMaterials = new Dictionary<Color, Material>();
        /// <summary>
        /// Materials for imported missile trucks, keyed by a small integer that packs the team and
        /// the emission flag; MissileTruckMaterial can create at most four entries.
        /// </summary>
        private readonly Dictionary<int, Material> missileTruckMaterials = new Dictionary<int, Material>();
        /// <summary>
        /// Created on first use by ContactShadowMaterial and shared by every shadow quad. Dispose
        /// destroys it and resets it to null so the next call builds a new one.
        /// </summary>
        private Material contactShadowMaterial;
        /// <summary>
        /// These properties read ColorTheme on every access instead of storing a copy, so callers
        /// always get its current values.
        /// </summary>
        public static Color Teal { get { return ColorTheme.Friendly; } }
        public static Color Coral { get { return ColorTheme.Hostile; } }
        public static Color Steel { get { return ColorTheme.Steel; } }
        public static Color Dark { get { return ColorTheme.Dark; } }
        public static Color Ivory { get { return ColorTheme.Ivory; } }
        public static Color OreColor { get { return ColorTheme.Ore; } }

        /// <summary>
        /// Returns the shared material for a color and creates it with the shader from Resources on
        /// the first request. Because the key is the adapted color, two inputs that
        /// ColorTheme.Adapt maps to the same color get the same Material, so callers must not edit
        /// it for a single object.
        /// </summary>
        public Material Material(Color c)
        {
            Color color = ColorTheme.Adapt(c);
            if (!materials.ContainsKey(color))
                materials[color] = new Material(Resources.Load<Shader>("Frontier")) { color = color };
            return materials[color];
        }

        /// <summary>
        /// Like Material, but it also sets the emission color to the same adapted color at strength
        /// 1.65 and stores the result in its own cache.
        /// </summary>
        public Material EmissiveMaterial(Color c)
        {
            Color color = ColorTheme.Adapt(c);
            if (!emissiveMaterials.ContainsKey(color))
            {
                Material material = new Material(Resources.Load<Shader>("Frontier")) { color = color };
                material.SetColor("_EmissionColor", color);
                material.SetFloat("_EmissionStrength", 1.65f);
                emissiveMaterials[color] = material;
            }
            return emissiveMaterials[color];
        }

        /// <summary>
        /// Lazily builds the translucent black material with alpha 0.34 that ContactShadow uses;
        /// the shader is loaded only on the first call.
        /// </summary>
        private Material ContactShadowMaterial()
        {
            if (contactShadowMaterial == null)
            {
                contactShadowMaterial = new Material(Resources.Load<Shader>("ContactShadow"));
                contactShadowMaterial.color = new Color(0f, 0f, 0f, 0.34f);
            }
            return contactShadowMaterial;
        }

        /// <summary>
        /// Adds a flat oval shadow quad under parent, sized from radius: for radius 1 it spans 2.2
        /// along X and 1.35 along Z. It neither casts nor receives shadows and shares one material
        /// with every other contact shadow.
        /// </summary>
        public GameObject ContactShadow(Transform parent, float radius)
        {
            GameObject shadow = GameObject.CreatePrimitive(PrimitiveType.Quad);
            shadow.name = "Low quality contact shadow";
            shadow.transform.SetParent(parent, false);
            shadow.transform.localPosition = new Vector3(0f, 0.025f, 0f);
            // Unity's quad faces -Z. Turning it 90 degrees about X lays it flat facing up and maps
            // its local Y axis onto the parent's Z axis, which is why the second scale factor sets
            // the depth.
            shadow.transform.localEulerAngles = new Vector3(90f, 0f, 0f);
            shadow.transform.localScale = new Vector3(radius * 2.2f, radius * 1.35f, 1f);
            // Object.Destroy is deferred to the end of the frame and is not allowed in edit mode,
            // so edit-time builds remove the collider at once with DestroyImmediate.
            if (Application.isPlaying) Object.Destroy(shadow.GetComponent<Collider>());
            else Object.DestroyImmediate(shadow.GetComponent<Collider>());
            Renderer renderer = shadow.GetComponent<Renderer>();
            renderer.sharedMaterial = ContactShadowMaterial();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return shadow;
        }

        /// <summary>
        /// Creates one primitive child with the given local position, scale and Euler rotation,
        /// strips its collider and assigns the cached material for the color. Most procedural
        /// models here are built from repeated calls to this method, so every piece of one color
        /// shares a single material.
        /// </summary>
        public GameObject Part(Transform parent, PrimitiveType type, Vector3 at, Vector3 scale, Color color, Vector3 rotation = default(Vector3))
        {
            GameObject part = GameObject.CreatePrimitive(type); part.transform.SetParent(parent, false);
            part.transform.localPosition = at; part.transform.localScale = scale; part.transform.localEulerAngles = rotation;
            if (Application.isPlaying) Object.Destroy(part.GetComponent<Collider>()); else Object.DestroyImmediate(part.GetComponent<Collider>());
            part.GetComponent<Renderer>().sharedMaterial = Material(color);
            return part;
        }

        /// <summary>Builds an octagonal prism whose vertical edges are chamfered
        /// by the bevel amount, used for armor panels.</summary>
        public GameObject BeveledBox(Transform parent, Vector3 at, Vector3 scale, Color color, float bevel = 0.12f, Vector3 rotation = default(Vector3))
        {
            // The mesh is built at its final size, so the root keeps unit scale; the scale
            // argument only sizes the vertices, and position and rotation come from the other
            // arguments.
            GameObject root = new GameObject("Faceted armor panel");
            root.transform.SetParent(parent, false);
            root.transform.localPosition = at;
            root.transform.localScale = Vector3.one;
            root.transform.localEulerAngles = rotation;

            float halfX = scale.x * 0.5f;
            float halfY = scale.y * 0.5f;
            float halfZ = scale.z * 0.5f;
            // The chamfer is capped at 80 percent of the smaller half width so opposite cuts
            // cannot meet or cross. For scale (1.65, 0.28, 1.65) with bevel 0.13, halfX is 0.825,
            // the cap is 0.66 and cut stays 0.13. For a panel 0.2 wide the cap is 0.08 and wins
            // over the default 0.12.
            float cut = Mathf.Min(bevel, Mathf.Min(halfX, halfZ) * 0.8f);
            // Bottom outline at y = -halfY, walked around the rectangle in order with each corner
            // replaced by two points moved inward by cut, giving eight points.
            Vector3[] lower = new Vector3[8]
            {
                new Vector3(-halfX + cut, -halfY, -halfZ),
                new Vector3(halfX - cut, -halfY, -halfZ),
                new Vector3(halfX, -halfY, -halfZ + cut),
                new Vector3(halfX, -halfY, halfZ - cut),
                new Vector3(halfX - cut, -halfY, halfZ),
                new Vector3(-halfX + cut, -halfY, halfZ),
                new Vector3(-halfX, -halfY, halfZ - cut),
                new Vector3(-halfX, -halfY, -halfZ + cut)
            };
            // Indices 0 to 7 are the bottom ring and 8 to 15 the same outline raised by the full
            // height, so the top lies at +halfY.
            Vector3[] vertices = new Vector3[16];
            for (int i = 0; i < 8; i++)
            {
                vertices[i] = lower[i];
                vertices[i + 8] = lower[i] + Vector3.up * scale.y;
            }
            // Eight sides with two triangles each, plus two caps with six triangles each, make 28
            // triangles, which is exactly the 84 indices reserved.
            List<int> triangles = new List<int>(84);
            for (int side = 0; side < 8; side++)
            {
                // The modulo joins side 7 back to vertex 0 and closes the wall.
                int next = (side + 1) % 8;
                triangles.Add(side); triangles.Add(next); triangles.Add(8 + next);
                triangles.Add(side); triangles.Add(8 + next); triangles.Add(8 + side);
            }
            // Each cap is a fan from its first vertex over the other seven points, which works
            // because the octagon is convex. The top fan lists its vertices in the reverse order
            // of the bottom fan, so the two caps face opposite ways.
            for (int fan = 1; fan < 7; fan++)
            {
                triangles.Add(8); triangles.Add(8 + fan + 1); triangles.Add(8 + fan);
                triangles.Add(0); triangles.Add(fan); triangles.Add(fan + 1);
            }
            Mesh mesh = new Mesh();
            mesh.name = "Faceted armor mesh";
            mesh.vertices = vertices;
            mesh.triangles = triangles.ToArray();
            // Walls and caps share vertices, so RecalculateNormals averages the normals at each
            // corner and the panel shades smoothly across the chamfers instead of showing hard
            // edges.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            root.AddComponent<MeshFilter>().sharedMesh = mesh;
            root.AddComponent<MeshRenderer>().sharedMaterial = Material(color);
            return root;
        }

        /// <summary>Builds one rounded, low-poly track belt.
        /// The length axis follows Unity's +Z forward.</summary>
        public GameObject RoundedTrack(Transform parent, Vector3 at, float thickness, float height, float length, Color color)
        {
            // The root is placed at the given point with default rotation and scale. The belt mesh
            // is built in the root's local space, with its length along Z and its thickness along
            // X.
            GameObject root = new GameObject("Rounded track belt");
            root.transform.SetParent(parent, false);
            root.transform.localPosition = at;
            const int halfSegments = 8;
            // Two arcs of halfSegments + 1 points each give 18 centerline points when halfSegments
            // is 8.
            int count = halfSegments * 2 + 2;
            // The end radius is half the height, and straight is the distance from the center to
            // where each end arc begins. For height 0.56 and length 1.836, the radius is 0.28 and
            // straight is 0.638, so the belt reaches z = ±0.918. Length should be at least the
            // height so that straight is not negative.
            float radius = height * 0.5f;
            float straight = length * 0.5f - radius;
            float rear = -straight;
            Vector3[] centerline = new Vector3[count];
            // Front arc: angles from -90 to +90 degrees trace the lower run at z = straight, then
            // the front tip at z = straight + radius with y = 0, then the top run.
            for (int i = 0; i <= halfSegments; i++)
            {
                float angle = -Mathf.PI * 0.5f + i * Mathf.PI / halfSegments;
                centerline[i] = new Vector3(0f, Mathf.Sin(angle) * radius, straight + Mathf.Cos(angle) * radius);
            }
            // The rear arc continues from +90 to +270 degrees around z = rear, going from the top
            // over the rear tip to the bottom, so the 18 points form one closed loop in order.
            for (int i = 0; i <= halfSegments; i++)
            {
                float angle = Mathf.PI * 0.5f + i * Mathf.PI / halfSegments;
                centerline[halfSegments + 1 + i] = new Vector3(0f, Mathf.Sin(angle) * radius, rear + Mathf.Cos(angle) * radius);
            }
            // The loop is copied twice, offset half the thickness to the left and to the right.
            // Indices 0 to count-1 form the left face and count to 2count-1 the right face.
            Vector3[] vertices = new Vector3[count * 2];
            for (int i = 0; i < count; i++)
            {
                vertices[i] = centerline[i] + Vector3.left * thickness * 0.5f;
                vertices[count + i] = centerline[i] + Vector3.right * thickness * 0.5f;
            }
            List<int> triangles = new List<int>(count * 12);
            // Each pair of neighbouring loop points makes one quad between the two faces. The
            // modulo wrap joins the bottom run back to point 0.
            for (int i = 0; i < count; i++)
            {
                int next = (i + 1) % count;
                triangles.Add(i); triangles.Add(next); triangles.Add(count + next);
                triangles.Add(i); triangles.Add(count + next); triangles.Add(count + i);
            }
            // Both side faces are fans from their first point, listed in opposite index order so
            // they face away from each other; the stadium outline is convex, so a fan covers it.
            // With count 18 this adds 16 triangles per side, for 68 triangles in total.
            for (int fan = 1; fan < count - 1; fan++)
            {
                triangles.Add(0); triangles.Add(fan + 1); triangles.Add(fan);
                triangles.Add(count); triangles.Add(count + fan); triangles.Add(count + fan + 1);
            }
            Mesh mesh = new Mesh();
            mesh.name = "Rounded track belt mesh";
            mesh.vertices = vertices;
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            root.AddComponent<MeshFilter>().sharedMesh = mesh;
            root.AddComponent<MeshRenderer>().sharedMaterial = Material(color);
            return root;
        }

        /// <summary>
        /// Assembles a turret from two loaded parts and a team-colored emissive strip. It returns
        /// false when either resource fails to load, and Model then builds the primitive turret
        /// instead. The strip is added only when both parts loaded.
        /// </summary>
        private bool BuildExternalDefenseTurret(Transform parent, Color team)
        {
            GameObject foundation = ExternalTurretPart(parent, "tower-round-base", new Vector3(0f, 0.08f, 0f), 1.35f);
            GameObject weapon = ExternalTurretPart(parent, "weapon-turret", new Vector3(0f, 0.48f, 0.02f), 1.35f);
            if (foundation == null || weapon == null) return false;
            EmissivePart(parent, PrimitiveType.Cube, new Vector3(0f, 0.7f, 0.72f), new Vector3(0.32f, 0.06f, 0.08f), team);
            return true;
        }

        /// <summary>
        /// Loads a prefab from the ExternalTurret resource folder and instantiates it under parent
        /// with the given local position and uniform scale. Returns null when the resource is
        /// absent.
        /// </summary>
        private GameObject ExternalTurretPart(Transform parent, string resource, Vector3 at, float scale)
        {
            GameObject source = Resources.Load<GameObject>("ExternalTurret/" + resource);
            if (source == null) return null;
            GameObject part = Object.Instantiate(source, parent, false);
            part.name = "Kenney " + resource;
            part.transform.localPosition = at;
            part.transform.localScale = Vector3.one * scale;
            return part;
        }

        /// <summary>Small emissive light source used to identify hangars and teams.</summary>
        public GameObject Glow(Transform parent, Vector3 at, Color color, float size, float lightRange = 0f)
        {
            GameObject glow = GameObject.CreatePrimitive(PrimitiveType.Sphere); glow.name = "Ashen light";
            // The sphere primitive has a diameter of 1, so size sets the glow's diameter directly.
            glow.transform.SetParent(parent, false); glow.transform.localPosition = at; glow.transform.localScale = Vector3.one * size;
            // The collider removal uses the same Application.isPlaying split as Part.
            if (Application.isPlaying) Object.Destroy(glow.GetComponent<Collider>()); else Object.DestroyImmediate(glow.GetComponent<Collider>());
            glow.GetComponent<Renderer>().sharedMaterial = EmissiveMaterial(color);
            if (lightRange > 0f)
            {
                Light light = glow.AddComponent<Light>(); light.type = LightType.Point; light.color = color;
                light.intensity = 0.7f; light.range = lightRange; light.shadows = LightShadows.None;
            }
            return glow;
        }

        /// <summary>
        /// Emissive counterpart of Part: creation, placement and collider removal are the same, but
        /// the renderer gets EmissiveMaterial(color).
        /// </summary>
        public GameObject EmissivePart(Transform parent, PrimitiveType type, Vector3 at, Vector3 scale, Color color, Vector3 rotation = default(Vector3))
        {
            GameObject part = GameObject.CreatePrimitive(type); part.name = "Ashen strip";
            part.transform.SetParent(parent, false);
            part.transform.localPosition = at; part.transform.localScale = scale; part.transform.localEulerAngles = rotation;
            if (Application.isPlaying) Object.Destroy(part.GetComponent<Collider>()); else Object.DestroyImmediate(part.GetComponent<Collider>());
            part.GetComponent<Renderer>().sharedMaterial = EmissiveMaterial(color);
            return part;
        }

        /// <summary>A cheap layered flame cone avoids per-frame particle and quad
        /// camera work while still reading as an orange jet engine exhaust. Each layer
        /// is a low-poly cone.</summary>
        public GameObject Flame(Transform parent, Vector3 at, float length = 0.9f)
        {
            // Three nested cone layers, each shorter, thinner, hotter in color and set slightly
            // further back. The inner layer is 78 percent of the length and set back 0.035; the
            // core is 52 percent and set back 0.065. All layers extend along the parent's -Z from
            // the given point.
            GameObject root = new GameObject("Jet Flame");
            root.transform.SetParent(parent, false);
            root.transform.localPosition = at;
            FlameLayer(root.transform, "Outer flame", length, 0.22f, new Color(1f, 0.16f, 0.015f));
            FlameLayer(root.transform, "Inner flame", length * 0.78f, 0.14f, new Color(1f, 0.58f, 0.025f), -0.035f);
            FlameLayer(root.transform, "Hot core", length * 0.52f, 0.075f, new Color(1f, 0.95f, 0.68f), -0.065f);
            return root;
        }

        /// <summary>
        /// Builds one layer mesh with nine vertices: a four-point ring at z = 0, a smaller ring at
        /// the middle depth and a single tip. Each ring is a diamond whose vertical extent is 62
        /// percent of its horizontal one.
        /// </summary>
        private void FlameLayer(Transform parent, string name, float length, float radius, Color color, float offset = 0f)
        {
            GameObject layer = new GameObject(name);
            layer.transform.SetParent(parent, false);
            layer.transform.localPosition = new Vector3(0f, 0f, offset);
            Mesh mesh = new Mesh();
            mesh.name = name;
            // middleDepth is the depth along -Z of the middle ring. For example,
            // length 0.9 puts the middle ring at z = -0.468 and the tip at z = -0.9.
            float middleDepth = length * 0.52f;
            // The middle ring has 58 percent of the front radius. For the outer flame with radius
            // 0.22, that is 0.1276 to each side and about 0.079 up and down.
            float rearRadius = radius * 0.58f;
            Vector3[] vertices = new Vector3[9]
            {
                new Vector3(-radius, 0f, 0f), new Vector3(0f, radius * 0.62f, 0f), new Vector3(radius, 0f, 0f), new Vector3(0f, -radius * 0.62f, 0f),
                new Vector3(-rearRadius, 0f, -middleDepth), new Vector3(0f, rearRadius * 0.62f, -middleDepth), new Vector3(rearRadius, 0f, -middleDepth), new Vector3(0f, -rearRadius * 0.62f, -middleDepth),
                new Vector3(0f, 0f, -length)
            };
            // Eight triangles join the front ring to the middle ring and four join the middle ring
            // to the tip; the front ring itself has no cap.
            int[] triangles = new int[36]
            {
                0,4,1, 1,4,5, 1,5,2, 2,5,6,
                2,6,3, 3,6,7, 3,7,0, 0,7,4,
                4,8,5, 5,8,6, 6,8,7, 7,8,4
            };
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            // Normals are recalculated from the shared vertices, so the cone shades smoothly.
            // Unity updates the bounds when the triangles are assigned.
            mesh.RecalculateNormals();
            MeshRenderer meshRenderer = layer.AddComponent<MeshRenderer>();
            layer.AddComponent<MeshFilter>().sharedMesh = mesh;
            meshRenderer.sharedMaterial = EmissiveMaterial(color);
            layer.name = name;
        }

        /// <summary>
        /// Places a small team-colored glow on an entity's model: 1.7 up for the headquarters, 2.55
        /// for other buildings and 1.03 for units. Buildings also get a point light of range 4.5,
        /// and units get none. Team 0 is teal and every other team is coral.
        /// </summary>
        public void AddBeacon(Transform parent, Entity e)
        {
            Color c = e.team == 0 ? Teal : Coral;
            // The heights are local to parent. On the procedural path, Model scales the
            // headquarters root by 2, so its beacon ends up 3.4 above the root's origin.
            float height = e.definition.id == "hq" ? 1.7f : (e.definition.Building ? 2.55f : 1.03f);
            Glow(parent, new Vector3(0f, height, 0.15f), c, 0.12f, e.definition.Building ? 4.5f : 0f);
        }

        /// <summary>
        /// Tries two imported heavy tank sources in turn and wires a TankGun to whichever loads. It
        /// returns false only when both fail, and Model then builds the procedural tank under the
        /// same root.
        /// </summary>
        private bool TryCreateImportedBulwark(Transform root, Entity e)
        {
            GameObject championModel;
            // First source: when TankA01Model creates a model, the gun's turret, barrel and muzzle
            // are looked up by child name anywhere in its hierarchy. FindDeep returns null for any
            // name it cannot find.
            if (TankA01Model.TryCreate(root.transform, e.team, out championModel, false))
            {
                TankGun championGun = root.gameObject.AddComponent<TankGun>();
                championGun.Turret = FindDeep(championModel.transform, "Turret_Yaw");
                championGun.Barrel = FindDeep(championModel.transform, "Barrel_Recoil");
                championGun.Muzzle = FindDeep(championModel.transform, "FX_Muzzle");
                championGun.Heavy = true; championGun.AnimationController = championModel.GetComponent<RTSTankA01Controller>();
                return true;
            }

            // Second source: a prefab instantiated at 0.4 scale with no rotation.
            GameObject source = Resources.Load<GameObject>("HeavyTank/Tank_RTS_AAA_Source");
            if (source == null) return false;
            GameObject model = Object.Instantiate(source, root, false);
            model.name = "Tank RTS AAA #" + e.id.ToString();
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            model.transform.localScale = Vector3.one * 0.4f;

            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            // A model without renderers has no size to align, so it is queued for destruction and
            // the method reports failure. Object.Destroy takes effect at the end of the frame.
            if (renderers.Length == 0) { Object.Destroy(model); return false; }
            // Renderer.bounds is a world-space box, so the combined box gives the lowest world
            // height of any part, including inactive children because the search passes true. For
            // example, a bottom at -0.2 moves the model up by 0.23.
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
            // Lift the model so its lowest renderer sits just above the ground.
            model.transform.localPosition += Vector3.up * (0.03f - bounds.min.y);
            ApplyImportedTankPalette(model, e.team);

            // The muzzle is a child of the scaled model, so its local position is in model units.
            // At 0.4 scale it sits about 0.65 up and 1.66 forward from the model's origin.
            GameObject muzzle = new GameObject("Muzzle_MainGun");
            muzzle.transform.SetParent(model.transform, false);
            muzzle.transform.localPosition = new Vector3(0f, 1.62f, 4.15f);
            // This path sets only the muzzle and the heavy flag; Turret and Barrel are left unset.
            TankGun gun = root.gameObject.AddComponent<TankGun>();
            gun.Muzzle = muzzle.transform;
            gun.Heavy = true;
            return true;
        }

        /// <summary>
        /// Searches root and all its descendants, inactive ones included, in the order
        /// GetComponentsInChildren returns them. Returns the first Transform whose name matches
        /// exactly, or null when none match.
        /// </summary>
        private static Transform FindDeep(Transform root, string name)
        {
            foreach (Transform candidate in root.GetComponentsInChildren<Transform>(true))
                if (candidate.name == name) return candidate;
            return null;
        }

        /// <summary>
        /// Repaints an imported tank by replacing every material slot with a cached team material,
        /// chosen from the slot's original material name. Team 0 gets ivory tinted 14 percent
        /// toward teal as its paint; any other team gets coral darkened 18 percent.
        /// </summary>
        private void ApplyImportedTankPalette(GameObject model, int team)
        {
            Color painted = team == 0 ? Color.Lerp(Ivory, Teal, 0.14f) : Color.Lerp(Coral, Dark, 0.18f);
            Color dark = team == 0 ? Color.Lerp(Dark, Teal, 0.2f) : Color.Lerp(Dark, Coral, 0.28f);
            Color light = team == 0 ? Teal : Coral;
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                Material[] source = renderer.sharedMaterials;
                Material[] mapped = new Material[source.Length];
                for (int i = 0; i < source.Length; i++)
                {
                    // A missing material becomes an empty name and therefore falls through to the
                    // painted color.
                    string n = source[i] == null ? string.Empty : source[i].name.ToLowerInvariant();
                    // The checks run in order on lowercased substrings. A name containing both
                    // light and dark becomes emissive, and one containing both track and dark uses
                    // the track color.
                    if (n.Contains("optic") || n.Contains("light")) mapped[i] = EmissiveMaterial(light);
                    else if (n.Contains("track")) mapped[i] = Material(new Color(0.07f, 0.085f, 0.09f));
                    else if (n.Contains("dark")) mapped[i] = Material(dark);
                    else mapped[i] = Material(painted);
                }
                // A new array is assigned, because editing the array that the sharedMaterials
                // getter returns would not change the renderer.
                renderer.sharedMaterials = mapped;
            }
        }

        /// <summary>
        /// Returns one of four cached team materials for imported missile trucks. The key is 0 or 1
        /// for team 0 and 2 or 3 for any other team, with 1 added when emission is requested.
        /// Unlike Material, these colors skip ColorTheme.Adapt.
        /// </summary>
        private Material MissileTruckMaterial(int team, bool emission)
        {
            int key = (team == 0 ? 0 : 2) + (emission ? 1 : 0);
            Material material;
            if (!missileTruckMaterials.TryGetValue(key, out material))
            {
                Color baseColor = team == 0
                    ? new Color(0.17254902f, 0.62352943f, 0.6509804f)
                    : new Color(0.8f, 0.4392157f, 0.34509805f);
                // In vibrant mode the team color is rescaled so its largest channel is exactly
                // 0.78; a color such as (0.1, 0.6, 0.65) is multiplied by 1.2 to give (0.12, 0.72,
                // 0.78). The multiplication also scales alpha, which is then reset to 1.
                if (ColorTheme.Vibrant)
                {
                    baseColor = team == 0 ? Teal : Coral;
                    baseColor *= 0.78f / Mathf.Max(baseColor.r, Mathf.Max(baseColor.g, baseColor.b));
                    baseColor.a = 1f;
                }
                // Emissive entries use the base color at 72 percent brightness with emission
                // strength 0.25. The Vibrant flag is read only when an entry is first created;
                // later calls return the stored material unchanged.
                Color color = emission
                    ? new Color(baseColor.r * 0.72f, baseColor.g * 0.72f, baseColor.b * 0.72f)
                    : baseColor;
                material = new Material(Resources.Load<Shader>("Frontier")) { name = emission ? "Missile truck status light" : "Missile truck team paint" };
                material.color = color;
                if (emission) { material.SetColor("_EmissionColor", color); material.SetFloat("_EmissionStrength", 0.25f); }
                missileTruckMaterials.Add(key, material);
            }
            return material;
        }

        /// <summary>
        /// Instantiates the imported truck, remaps its material slots, then moves its children
        /// straight onto root and destroys the wrapper object. Returns true only when root then has
        /// direct children named Missile Launcher and Missile Stabilizers.
        /// </summary>
        private bool TryCreateImportedMissileTruck(Transform root, Entity e)
        {
            GameObject source = Resources.Load<GameObject>("MissileTruck/MissileTruck");
            if (source == null) return false;
            GameObject model = Object.Instantiate(source, root, false);
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                Material[] sourceMaterials = renderer.sharedMaterials;
                Material[] materials = new Material[sourceMaterials.Length];
                for (int i = 0; i < sourceMaterials.Length; i++)
                {
                    string slot = sourceMaterials[i] == null ? string.Empty : sourceMaterials[i].name.ToLowerInvariant();
                    // Slots are matched by lowercased name. team_emission and team_paint get the
                    // team materials; every other slot, including a missing one, gets the cached
                    // plain white material.
                    if (slot.Contains("team_emission"))
                        materials[i] = MissileTruckMaterial(e.team, true);
                    else if (slot.Contains("team_paint"))
                        materials[i] = MissileTruckMaterial(e.team, false);
                    else
                        materials[i] = Material(Color.white);
                }
                renderer.sharedMaterials = materials;
            }

            // The children are copied to a list first, because reparenting while enumerating
            // model.transform would change the set being enumerated.
            List<Transform> children = new List<Transform>();
            foreach (Transform child in model.transform) children.Add(child);
            // SetParent with false keeps each child's local position, rotation and scale, so any
            // transform on the wrapper itself is dropped when the wrapper is destroyed.
            foreach (Transform child in children) child.SetParent(root, false);
            if (Application.isPlaying) Object.Destroy(model);
            else Object.DestroyImmediate(model);
            // Transform.Find without a path separator checks direct children only, so these two
            // names must sit at the top level of the imported hierarchy.
            return root.Find("Missile Launcher") != null && root.Find("Missile Stabilizers") != null;
        }
        /// <summary>
        /// Builds the visual object for one entity under parent. Dedicated prefabs and model
        /// builders are tried first and return early. Otherwise the switch fills a root named after
        /// the definition and id with primitives, and the shared AddBeacon call at the end runs
        /// only for cases that break.
        /// </summary>
        public GameObject Model(Entity e, Transform parent)
        {
            // The headquarters prefab is chosen per team. When it is missing, the code continues
            // to the procedural headquarters below.
            if (e.definition.id == "hq")
            {
                GameObject prefab = Resources.Load<GameObject>("Headquarters/" + (e.team == 0 ? "PlayerHQ" : "EnemyHQ"));
                if (prefab != null)
                {
                    GameObject hq = Object.Instantiate(prefab, parent, false);
                    hq.name = e.definition.name + " #" + e.id;
                    // Multiplying keeps the prefab's own proportions and doubles whatever scale it
                    // was saved with.
                    hq.transform.localScale *= 2f;
                    AddBeacon(hq.transform, e);
                    return hq;
                }
            }
            // The defence tower always returns here: a team prefab when one is present, otherwise
            // an object filled by AegisTowerModel. Neither path adds a beacon.
            if (e.definition.id == "aegis_tower")
            {
                GameObject prefab = Resources.Load<GameObject>("AegisTower/" + (e.team == 0 ? "AegisTower_Player" : "AegisTower_Enemy"));
                if (prefab != null) return Object.Instantiate(prefab, parent, false);
                GameObject generated = new GameObject(e.definition.name);
                generated.transform.SetParent(parent, false);
                AegisTowerModel.Build(this, generated, e.team);
                return generated;
            }

            GameObject root = new GameObject(e.definition.name + " #" + e.id);
            root.transform.SetParent(parent, false);
            // Only the headquarters reaches this line, and only when its prefab is missing;
            // doubling the root matches the prefab path's size.
            if (e.definition.id == "hq") root.transform.localScale = Vector3.one * 2f;
            // The team accent is teal for team 0 and coral otherwise. Paint is ivory for team 0
            // and a fixed brown for any other team.
            Color team = e.team == 0 ? Teal : Coral;
            Color paint = e.team == 0 ? Ivory : new Color(0.48f, 0.35f, 0.31f);
            // Every building whose id is not in this list gets a dark base pad sized from its
            // radius, with four team-colored posts on the corners. For radius 2 the pad is 4 by 4
            // and the posts stand at x and z of ±2.
            if (e.definition.Building && e.definition.id != "foundry" && e.definition.id != "missile_factory" && e.definition.id != "construction_yard" && e.definition.id != "relay" && e.definition.id != "aircraft_factory" && e.definition.id != "airfield" && e.definition.id != "resource_hub")
            {
                float halfSize = e.definition.radius;
                Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 0.12f, 0f), new Vector3(halfSize * 2f, 0.24f, halfSize * 2f), Dark);
                for (int x = -1; x <= 1; x += 2) for (int z = -1; z <= 1; z += 2)
                    Part(root.transform, PrimitiveType.Cube, new Vector3(x * halfSize, 0.15f, z * halfSize), new Vector3(0.3f, 0.35f, 0.3f), team);
            }
            // A fully imported missile truck takes this path and returns without a beacon. If the
            // import fails, the generated truck in the switch is built instead.
            if (e.definition.id == "missile_truck" && TryCreateImportedMissileTruck(root.transform, e))
            {
                SkyguardRig.Create(root.transform, this, MissileTruckMaterial(e.team, false));
                root.AddComponent<SkyguardGeometry>().CollectGeneratedMeshes();
                return root;
            }
            // A skyguard whose import fails has no case of its own in the switch, so it reaches
            // the default branch and is built as the light procedural tank.
            if (e.definition.id == "skyguard" && TryCreateImportedMissileTruck(root.transform, e))
            {
                SkyguardModel.Convert(root.transform, this, MissileTruckMaterial(e.team, false));
                return root;
            }
            // These checks come before the switch, so an entity accepted by World.IsArtillery that
            // no earlier check handled never reaches a switch case. Neither path adds a beacon.
            if (e.definition.id == "rocket_crawler") { RocketCrawlerModel.Build(this, root, e.team); return root; }
            if (World.IsArtillery(e)) { ArtilleryModel.Build(this, root, e.team); return root; }
            switch (e.definition.id)
            {
                // Procedural headquarters, used when its prefab is missing; every size here is
                // doubled by the root scale set above.
                case "hq":
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 0.65f, 0f), new Vector3(4.8f, 1.1f, 3.6f), Steel);
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 1.5f, 0.45f), new Vector3(3.2f, 0.8f, 2.5f), paint);
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 2f, 0.45f), new Vector3(3.4f, 0.15f, 2.7f), Dark);
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 1.6f, -0.85f), new Vector3(2.7f, 0.35f, 0.08f), team);
                    Part(root.transform, PrimitiveType.Cylinder, new Vector3(-1.9f, 1.8f, 0.8f), new Vector3(0.17f, 1.8f, 0.17f), Steel);
                    Part(root.transform, PrimitiveType.Cube, new Vector3(-1.9f, 3.2f, 0.8f), new Vector3(1.2f, 0.08f, 0.8f), team, new Vector3(0f, 0f, 25f));
                    for (int i = 0; i < 3; i++)
                        Part(root.transform, PrimitiveType.Cube, new Vector3(1.8f, 0.65f, -0.9f + i * 0.7f), new Vector3(0.9f, 0.25f, 0.4f), team);
                    break;
                case "foundry":
                    // Two foundry builders are tried in order, and each adds a beacon and returns
                    // on success. The primitive factory below is built only when both fail.
                    if (TankFactoryModel.TryCreateFoundry(root.transform, e.team))
                    {
                        AddBeacon(root.transform, e);
                        return root;
                    }
                    if (TankFactoryProceduralModel.TryCreate(root.transform, e.team))
                    {
                        AddBeacon(root.transform, e);
                        return root;
                    }
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 0.14f, 0.18f), new Vector3(7.35f, 0.28f, 6.05f), Dark);
                    BeveledBox(root.transform, new Vector3(0f, 1.03f, 0.35f), new Vector3(6.65f, 1.82f, 4.82f), Steel, 0.18f);
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 2.08f, 0.35f), new Vector3(6.95f, 0.28f, 5.08f), paint);
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 2.27f, 0.35f), new Vector3(5.75f, 0.11f, 0.38f), team);
                    // Three roof bays centered at x = -2.08, 0 and 2.08, each with a team strip
                    // along its front edge.
                    for (int i = 0; i < 3; i++)
                    {
                        float x = (i - 1) * 2.08f;
                        Part(root.transform, PrimitiveType.Cube, new Vector3(x, 2.3f, 0.35f), new Vector3(1.82f, 0.16f, 4.62f), paint);
                        Part(root.transform, PrimitiveType.Cube, new Vector3(x, 2.4f, -1.98f), new Vector3(1.68f, 0.06f, 0.14f), team);
                    }
                    for (int x = -1; x <= 1; x++)
                        Part(root.transform, PrimitiveType.Cube, new Vector3(x * 1.04f, 2.42f, 0.35f), new Vector3(0.09f, 0.1f, 4.72f), paint);
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 0.3f, -3.18f), new Vector3(6.35f, 0.1f, 1.62f), Steel);
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 0.36f, -3.18f), new Vector3(5.55f, 0.05f, 1.38f), Dark);
                    // Three front doors at the same x offsets as the roof bays, each with a team
                    // frame, three dark slats and a ramp.
                    for (int i = 0; i < 3; i++)
                    {
                        float x = (i - 1) * 2.08f;
                        Part(root.transform, PrimitiveType.Cube, new Vector3(x, 0.92f, -2.08f), new Vector3(1.78f, 1.48f, 0.12f), Dark);
                        Part(root.transform, PrimitiveType.Cube, new Vector3(x - 0.88f, 0.94f, -2.15f), new Vector3(0.14f, 1.62f, 0.16f), team);
                        Part(root.transform, PrimitiveType.Cube, new Vector3(x + 0.88f, 0.94f, -2.15f), new Vector3(0.14f, 1.62f, 0.16f), team);
                        Part(root.transform, PrimitiveType.Cube, new Vector3(x, 1.72f, -2.15f), new Vector3(1.92f, 0.14f, 0.16f), team);
                        for (int cell = -1; cell <= 1; cell++)
                            Part(root.transform, PrimitiveType.Cube, new Vector3(x + cell * 0.48f, 0.93f, -2.22f), new Vector3(0.08f, 1.08f, 0.035f), new Color(0.22f, 0.3f, 0.31f));
                        Part(root.transform, PrimitiveType.Cube, new Vector3(x, 0.43f, -2.86f), new Vector3(1.52f, 0.07f, 0.58f), Steel);
                        Part(root.transform, PrimitiveType.Cube, new Vector3(x, 0.48f, -3.08f), new Vector3(1.22f, 0.05f, 0.1f), team);
                    }
                    // side takes only -1 and 1, which places one silo on each flank at x = ±3.48.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        float x = side * 3.48f;
                        Part(root.transform, PrimitiveType.Cylinder, new Vector3(x, 1.23f, 0.92f), new Vector3(0.52f, 1.65f, 0.52f), Dark);
                        Part(root.transform, PrimitiveType.Cylinder, new Vector3(x, 2.08f, 0.92f), new Vector3(0.34f, 0.13f, 0.34f), OreColor);
                        Part(root.transform, PrimitiveType.Cube, new Vector3(x, 1.2f, 0.92f), new Vector3(0.1f, 1.2f, 0.62f), team);
                    }
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 2.88f, 0.92f), new Vector3(5.35f, 0.26f, 0.28f), Dark);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Part(root.transform, PrimitiveType.Cube, new Vector3(side * 2.25f, 2.58f, 0.92f), new Vector3(0.16f, 0.62f, 0.18f), Dark);
                        Part(root.transform, PrimitiveType.Cube, new Vector3(side * 2.25f, 3.05f, 0.92f), new Vector3(0.34f, 0.12f, 0.28f), team);
                    }
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0.65f, 2.7f, 0.92f), new Vector3(0.42f, 0.16f, 0.36f), team);
                    Part(root.transform, PrimitiveType.Cylinder, new Vector3(0.65f, 2.38f, 0.92f), new Vector3(0.07f, 0.32f, 0.07f), Dark);
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0.65f, 2.18f, 0.92f), new Vector3(0.22f, 0.08f, 0.22f), OreColor);
                    // door takes -1, 0 and 1, which gives three roof vents at x = -1.65, 0 and
                    // 1.65, each topped with a glowing team cap.
                    for (int door = -1; door <= 1; door++)
                    {
                        Part(root.transform, PrimitiveType.Cube, new Vector3(door * 1.65f, 2.38f, 0.08f), new Vector3(0.82f, 0.16f, 0.68f), Dark);
                        Part(root.transform, PrimitiveType.Cylinder, new Vector3(door * 1.65f, 2.6f, 0.08f), new Vector3(0.19f, 0.3f, 0.19f), Steel);
                        EmissivePart(root.transform, PrimitiveType.Cube, new Vector3(door * 1.65f, 2.76f, 0.08f), new Vector3(0.18f, 0.04f, 0.18f), team);
                    }
                    break;
                case "missile_factory":
                    // On success the imported factory gets its beacon and returns. Otherwise the
                    // primitive factory with two bays and three missile racks is built.
                    if (TankFactoryModel.TryCreate(root.transform, e.team))
                    {
                        AddBeacon(root.transform, e);
                        return root;
                    }
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 0.14f, 0.18f), new Vector3(7.35f, 0.28f, 6.05f), Dark);
                    BeveledBox(root.transform, new Vector3(0f, 1.02f, 0.25f), new Vector3(6.55f, 1.78f, 4.72f), Steel, 0.16f);
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 2.08f, 0.25f), new Vector3(6.75f, 0.24f, 4.9f), paint);
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 2.25f, 0.25f), new Vector3(5.8f, 0.1f, 3.9f), team);
                    for (int bay = -1; bay <= 1; bay += 2)
                    {
                        float x = bay * 2.15f;
                        Part(root.transform, PrimitiveType.Cube, new Vector3(x, 0.92f, -2.12f), new Vector3(1.7f, 1.48f, 0.12f), Dark);
                        Part(root.transform, PrimitiveType.Cube, new Vector3(x - 0.82f, 0.94f, -2.18f), new Vector3(0.12f, 1.6f, 0.15f), team);
                        Part(root.transform, PrimitiveType.Cube, new Vector3(x + 0.82f, 0.94f, -2.18f), new Vector3(0.12f, 1.6f, 0.15f), team);
                        Part(root.transform, PrimitiveType.Cube, new Vector3(x, 0.42f, -2.92f), new Vector3(1.5f, 0.08f, 0.65f), Steel);
                    }
                    // Three racks of three rails each; every rail is tilted 18 degrees back and
                    // tipped with a glowing team cap.
                    for (int rack = -1; rack <= 1; rack++)
                    {
                        float x = rack * 1.45f;
                        Part(root.transform, PrimitiveType.Cube, new Vector3(x, 2.45f, 0.62f), new Vector3(0.72f, 0.14f, 1.28f), Dark);
                        for (int rail = -1; rail <= 1; rail++)
                        {
                            Part(root.transform, PrimitiveType.Cylinder, new Vector3(x + rail * 0.22f, 2.75f, 0.62f), new Vector3(0.1f, 0.62f, 0.1f), Steel, new Vector3(-18f, 0f, 0f));
                            EmissivePart(root.transform, PrimitiveType.Cube, new Vector3(x + rail * 0.22f, 3.08f, 0.62f), new Vector3(0.12f, 0.05f, 0.12f), team);
                        }
                    }
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 2.68f, -0.92f), new Vector3(3.8f, 0.18f, 0.24f), Dark);
                    AddBeacon(root.transform, e);
                    break;
                case "relay":
                    // ResearchCenterModel is expected to add a ResearchDishAnimator to root
                    // itself. GetComponent does not search children, and a missing component makes
                    // this line throw.
                    ResearchCenterModel.Build(this, root, e.team);
                    root.GetComponent<ResearchDishAnimator>().Entity = e;
                    return root;
                case "turret":
                    // The primitive turret is built only when a loaded part is missing; both paths
                    // receive the end beacon.
                    if (!BuildExternalDefenseTurret(root.transform, team))
                    {
                    Part(root.transform, PrimitiveType.Cylinder, new Vector3(0f, 0.6f, 0f), new Vector3(1.7f, 0.6f, 1.7f), Steel);
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 1.4f, 0f), new Vector3(1.5f, 0.5f, 1.1f), paint);
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 1.45f, 1f), new Vector3(0.24f, 0.22f, 1.9f), Dark);
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 1.73f, 0f), new Vector3(0.7f, 0.08f, 0.6f), team);
                    }
                    break;
                case "airfield":
                    AirfieldModel.Build(this, root, e.team);
                    return root;
                case "aircraft_factory":
                    AircraftFactoryModel.Build(this, root, e.team);
                    return root;
                case "construction_yard":
                    // The yard animator is looked up anywhere under root and given the entity. On
                    // failure the primitive yard is built and receives the end beacon.
                    if (DeploymentYardModel.TryCreate(root.transform, e.team))
                    {
                        root.GetComponentInChildren<DeploymentYardAnimator>().Entity = e;
                        return root;
                    }
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 0.65f, 0f), new Vector3(3.8f, 1.2f, 3.5f), Steel);
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 1.35f, 0f), new Vector3(4.1f, 0.18f, 3.8f), paint);
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 1.5f, -1.8f), new Vector3(3.2f, 0.9f, 0.12f), Dark);
                    for (int i = -1; i <= 1; i++) Part(root.transform, PrimitiveType.Cube, new Vector3(i * 1.35f, 1.55f, 0.25f), new Vector3(0.16f, 0.16f, 3.1f), team);
                    Part(root.transform, PrimitiveType.Cylinder, new Vector3(0f, 2.1f, 0.25f), new Vector3(0.55f, 0.18f, 0.55f), OreColor);
                    break;
                case "resource_hub":
                    // Unlike the other builders, this one receives the whole entity rather than
                    // only its team.
                    AlloySupplyModel.Build(this, root, e);
                    return root;
                // Air units return straight after their builders without a beacon, and three of
                // these builders are not given this Art instance.
                case "helicopter": HelicopterModel.Build(root, e.team); return root;
                case "bomber": BomberModel.Build(root, e.team); return root;
                case "fighter": FighterModel.Build(this, root, e.team); return root;
                case "spectre": SpectreModel.Build(root, e.team); return root;
                case "missile_truck":
                {
                    // Generated missile truck, built when the import is missing or incomplete: a
                    // tracked hull, a sloped cab, a turntable launcher and stabilizers, with
                    // colors mixed from the theme.
                    Color chassisBlack = new Color(0.055f, 0.075f, 0.08f);
                    Color graphiteTeal = new Color(0.035f, 0.12f, 0.14f);
                    Color graphiteAccent = new Color(0.18f, 0.25f, 0.27f);
                    Color teamLow = e.team == 0
                        ? Color.Lerp(Ivory, Dark, 0.1f) : Color.Lerp(Coral, Dark, 0.3f);
                    Color teamPanel = e.team == 0
                        ? Color.Lerp(Dark, Steel, 0.12f) : Color.Lerp(Dark, Coral, 0.16f);
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 0.48f, 0f), new Vector3(1.9f, 0.55f, 2.55f), teamPanel);
                    // One dark track block per side with three road wheels. Each wheel is a
                    // cylinder turned 90 degrees about Z so its axis points sideways, with a
                    // smaller dark hub just outside it.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Part(root.transform, PrimitiveType.Cube, new Vector3(side * 0.88f, 0.47f, 0f), new Vector3(0.38f, 0.62f, 2.38f), Dark);
                        for (int tread = -1; tread <= 1; tread++)
                        {
                            Part(root.transform, PrimitiveType.Cylinder, new Vector3(side * 0.98f, 0.43f, tread * 0.78f), new Vector3(0.32f, 0.13f, 0.32f), Steel, new Vector3(0f, 0f, 90f));
                            Part(root.transform, PrimitiveType.Cylinder, new Vector3(side * 1.055f, 0.43f, tread * 0.78f), new Vector3(0.15f, 0.035f, 0.15f), chassisBlack, new Vector3(0f, 0f, 90f));
                        }
                    }
                    BeveledBox(root.transform, new Vector3(0f, 0.78f, 0.35f), new Vector3(1.65f, 0.28f, 1.65f), teamLow, 0.13f);
                    BeveledBox(root.transform, new Vector3(0f, 1.03f, -0.72f), new Vector3(1.42f, 0.72f, 0.92f), teamLow, 0.12f, new Vector3(-8f, 0f, 0f));
                    BeveledBox(root.transform, new Vector3(0f, 0.72f, -1.18f), new Vector3(1.55f, 0.18f, 0.22f), teamPanel, 0.06f, new Vector3(-12f, 0f, 0f));
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 1.1f, -1.2f), new Vector3(1.12f, 0.18f, 0.08f), graphiteTeal, new Vector3(-12f, 0f, 0f));
                    Part(root.transform, PrimitiveType.Cube, new Vector3(-0.74f, 1.01f, -0.72f), new Vector3(0.08f, 0.45f, 0.72f), team, new Vector3(0f, 0f, -8f));
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0.74f, 1.01f, -0.72f), new Vector3(0.08f, 0.45f, 0.72f), team, new Vector3(0f, 0f, 8f));
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 0.72f, -1.27f), new Vector3(1.65f, 0.16f, 0.12f), Dark);
                    Part(root.transform, PrimitiveType.Cube, new Vector3(-0.84f, 1.16f, -1.02f), new Vector3(0.1f, 0.12f, 0.38f), teamPanel, new Vector3(0f, 0f, -16f));
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0.84f, 1.16f, -1.02f), new Vector3(0.1f, 0.12f, 0.38f), teamPanel, new Vector3(0f, 0f, 16f));
                    EmissivePart(root.transform, PrimitiveType.Cube, new Vector3(-0.43f, 0.84f, -1.31f), new Vector3(0.16f, 0.1f, 0.05f), new Color(1f, 0.72f, 0.18f));
                    EmissivePart(root.transform, PrimitiveType.Cube, new Vector3(0.43f, 0.84f, -1.31f), new Vector3(0.16f, 0.1f, 0.05f), new Color(1f, 0.72f, 0.18f));
                    for (int skid = -1; skid <= 1; skid++)
                        Part(root.transform, PrimitiveType.Cube, new Vector3(skid * 0.22f, 0.72f, -1.34f), new Vector3(0.08f, 0.11f, 0.035f), Steel);

                    // Generated launcher: a turntable carrying two rows of three tubes.
                    Part(root.transform, PrimitiveType.Cylinder, new Vector3(0f, 1.12f, 0.55f), new Vector3(0.82f, 0.16f, 0.82f), Dark);
                    Part(root.transform, PrimitiveType.Cylinder, new Vector3(0f, 1.24f, 0.55f), new Vector3(0.66f, 0.12f, 0.66f), team);
                    // The launcher and stabilizer parts are grouped under children with the two
                    // names that TryCreateImportedMissileTruck checks for, so each group can be
                    // moved as one object.
                    GameObject launcher = new GameObject("Missile Launcher"); launcher.transform.SetParent(root.transform, false);
                    launcher.transform.localPosition = new Vector3(0f, 1.42f, 0.55f);
                    Part(launcher.transform, PrimitiveType.Cube, Vector3.zero, new Vector3(1.28f, 0.18f, 1.18f), graphiteAccent, new Vector3(-10f, 0f, 0f));
                    Vector3 tube = new Vector3(90f, 0f, 0f);
                    // A Unity cylinder is two units tall along its local Y, and this rotation
                    // turns local Y to +Z. With the tube's height scale of 0.62, its front end
                    // lies 0.62 along that axis, which is where the ore-colored cap is placed.
                    Vector3 tubeAxis = Quaternion.Euler(tube) * Vector3.up;
                    // Two rows of three tubes, at x = -0.34, 0 and 0.34 and at z = -0.11 and 0.25
                    // relative to the launcher.
                    for (int row = 0; row < 2; row++)
                        for (int column = -1; column <= 1; column++)
                        {
                            float x = column * 0.34f;
                            float z = 0.44f + row * 0.36f;
                            Vector3 at = new Vector3(x, 0.33f, z - 0.55f);
                            Part(launcher.transform, PrimitiveType.Cylinder, at, new Vector3(0.16f, 0.62f, 0.16f), Dark, tube);
                            Part(launcher.transform, PrimitiveType.Cylinder, at + tubeAxis * 0.62f, new Vector3(0.11f, 0.07f, 0.11f), OreColor, tube);
                        }
                    Part(launcher.transform, PrimitiveType.Cube, new Vector3(-0.68f, 0.05f, 0f), new Vector3(0.1f, 0.14f, 1.22f), team, new Vector3(-10f, 0f, 0f));
                    Part(launcher.transform, PrimitiveType.Cube, new Vector3(0.68f, 0.05f, 0f), new Vector3(0.1f, 0.14f, 1.22f), team, new Vector3(-10f, 0f, 0f));
                    Part(launcher.transform, PrimitiveType.Cube, new Vector3(0f, 0.16f, 0.62f), new Vector3(1.05f, 0.08f, 0.08f), Ivory, new Vector3(-10f, 0f, 0f));
                    Part(root.transform, PrimitiveType.Cylinder, new Vector3(-0.55f, 1.15f, -1.12f), new Vector3(0.1f, 0.3f, 0.1f), Steel);
                    Part(root.transform, PrimitiveType.Cube, new Vector3(-0.55f, 1.4f, -1.12f), new Vector3(0.42f, 0.06f, 0.06f), team, new Vector3(0f, 0f, 90f));
                    for (int outrigger = -1; outrigger <= 1; outrigger += 2)
                    {
                        Part(root.transform, PrimitiveType.Cylinder, new Vector3(outrigger * 0.7f, 1.03f, 0.98f), new Vector3(0.12f, 0.3f, 0.12f), Dark);
                        Part(root.transform, PrimitiveType.Cylinder, new Vector3(outrigger * 0.7f, 1.3f, 0.98f), new Vector3(0.08f, 0.08f, 0.08f), Steel);
                    }

                    GameObject stabilizers = new GameObject("Missile Stabilizers"); stabilizers.transform.SetParent(root.transform, false);
                    for (int outrigger = -1; outrigger <= 1; outrigger += 2)
                    {
                        Part(stabilizers.transform, PrimitiveType.Cube, new Vector3(outrigger * 0.72f, 0.28f, 0.15f), new Vector3(0.1f, 0.55f, 0.75f), Steel, new Vector3(0f, 0f, outrigger * 18f));
                        Part(stabilizers.transform, PrimitiveType.Cube, new Vector3(outrigger * 0.86f, 0.05f, 0.15f), new Vector3(0.48f, 0.08f, 0.58f), Dark);
                    }
                    // Like the imported path, the generated truck gets the rig and the collected
                    // meshes. Because it breaks out of the switch, it also receives the end
                    // beacon.
                    SkyguardRig.Create(root.transform, this, MissileTruckMaterial(e.team, false));
                    root.AddComponent<SkyguardGeometry>().CollectGeneratedMeshes();
                    break;
                }
                case "ranger":
                    ArmoredCarModel.Build(this, root, e.team);
                    return root;
                default:
                {
                    // An imported heavy tank gets its beacon and returns. When both of its sources
                    // fail, the procedural tank below is built for it instead.
                    if (e.definition.id == "bulwark" && TryCreateImportedBulwark(root.transform, e))
                    {
                        AddBeacon(root.transform, e);
                        return root;
                    }
                    // slab selects the heavy variant: longer, wider, with a larger turret and a
                    // thicker barrel, and the whole root is scaled up by 12 percent instead of 8.
                    bool slab = e.definition.id == "bulwark";
                    float length = slab ? 2.35f : 1.8f;
                    float width = slab ? 1.62f : 1.32f;
                    Color trackBlack = new Color(0.045f, 0.06f, 0.065f);
                    Color trackPanel = new Color(0.07f, 0.085f, 0.09f);
                    Color teamHull = e.team == 0
                        ? Color.Lerp(Ivory, Dark, 0.08f) : Color.Lerp(Coral, Dark, 0.28f);
                    Color teamPanel = e.team == 0
                        ? Color.Lerp(Dark, Steel, 0.12f) : Color.Lerp(Dark, Coral, 0.16f);
                    root.transform.localScale = Vector3.one * (slab ? 1.12f : 1.08f);

                    // Rounded track belt with five road wheels on each side.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // Each belt sits at x = ±0.52 of the width; for the light tank that is
                        // ±0.686, with a belt length of 1.836.
                        RoundedTrack(root.transform, new Vector3(side * width * 0.52f, 0.34f, 0f), 0.34f, 0.56f, length * 1.02f, trackBlack);
                        for (int wheel = -2; wheel <= 2; wheel++)
                        {
                            // Five road wheels per side, spaced 22 percent of the length apart;
                            // for length 1.8 they sit at z = -0.792, -0.396, 0, 0.396 and 0.792.
                            float wheelZ = wheel * length * 0.22f;
                            Part(root.transform, PrimitiveType.Cylinder, new Vector3(side * width * 0.57f, 0.34f, wheelZ), new Vector3(0.31f, 0.1f, 0.31f), trackPanel, new Vector3(0f, 0f, 90f));
                            Part(root.transform, PrimitiveType.Cylinder, new Vector3(side * (width * 0.575f + 0.012f), 0.34f, wheelZ), new Vector3(0.14f, 0.035f, 0.14f), Steel, new Vector3(0f, 0f, 90f));
                        }
                    }
                    // Three sloped panels make up the hull: the main body, a raised front plate
                    // and a rear deck, each tilted a few degrees about X.
                    BeveledBox(root.transform, new Vector3(0f, 0.57f, 0.02f), new Vector3(width * 0.86f, 0.58f, length * 0.86f), teamHull, 0.16f, new Vector3(-4f, 0f, 0f));
                    BeveledBox(root.transform, new Vector3(0f, 0.84f, length * 0.24f), new Vector3(width * 0.77f, 0.25f, length * 0.43f), teamHull, 0.1f, new Vector3(-10f, 0f, 0f));
                    BeveledBox(root.transform, new Vector3(0f, 0.78f, -length * 0.34f), new Vector3(width * 0.82f, 0.2f, length * 0.2f), teamPanel, 0.06f, new Vector3(8f, 0f, 0f));
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Part(root.transform, PrimitiveType.Cube, new Vector3(side * width * 0.48f, 0.68f, 0.02f), new Vector3(0.1f, 0.34f, length * 0.6f), teamPanel, new Vector3(0f, 0f, side * 8f));
                        Part(root.transform, PrimitiveType.Cube, new Vector3(side * width * 0.48f, 0.83f, length * 0.22f), new Vector3(0.12f, 0.18f, length * 0.28f), teamHull, new Vector3(0f, 0f, side * 12f));
                    }

                    // Turret with a recoiling barrel child; both are handed to
                    // TankGun, which rotates and fires them.
                    Transform turret = new GameObject("Turret").transform; turret.SetParent(root.transform, false);
                    // The turret pivot is 1.03 above the root's origin. Every turret piece is its
                    // child, so rotating this transform turns them all together.
                    turret.localPosition = new Vector3(0f, 1.03f, 0.02f);
                    float radius = slab ? 1.02f : 0.76f;
                    Part(turret, PrimitiveType.Cylinder, Vector3.zero, new Vector3(radius, 0.2f, radius), Steel);
                    BeveledBox(turret, new Vector3(0f, 0.17f, 0.06f), new Vector3(radius * 0.78f, 0.28f, radius * 0.82f), teamHull, 0.1f, new Vector3(-8f, 0f, 0f));
                    Part(turret, PrimitiveType.Cube, new Vector3(0f, 0.25f, -radius * 0.3f), new Vector3(radius * 0.78f, 0.13f, 0.14f), team, new Vector3(8f, 0f, 0f));
                    Part(turret, PrimitiveType.Cylinder, new Vector3(0f, 0.38f, -0.05f), new Vector3(radius * 0.34f, 0.06f, radius * 0.34f), teamPanel);
                    // The barrel group starts at the turret's origin, so moving it along its local
                    // Z carries both barrel pieces while the turret stays put.
                    Transform barrel = new GameObject("Recoiling barrel").transform; barrel.SetParent(turret, false);
                    Part(barrel, PrimitiveType.Cube, new Vector3(0f, 0f, 0.72f), new Vector3(slab ? 0.24f : 0.14f, 0.16f, 1.25f), Dark, new Vector3(-4f, 0f, 0f));
                    Part(barrel, PrimitiveType.Cylinder, new Vector3(0f, 0f, 1.3f), new Vector3(slab ? 0.3f : 0.2f, 0.12f, slab ? 0.3f : 0.2f), Steel, new Vector3(90f, 0f, 0f));
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Part(turret, PrimitiveType.Cylinder, new Vector3(side * radius * 0.42f, 0.34f, -0.18f), new Vector3(0.1f, 0.18f, 0.1f), Steel);
                        Part(turret, PrimitiveType.Cylinder, new Vector3(side * radius * 0.42f, 0.48f, -0.18f), new Vector3(0.065f, 0.07f, 0.065f), Dark);
                    }
                    Part(turret, PrimitiveType.Cylinder, new Vector3(radius * 0.34f, 0.48f, -0.08f), new Vector3(0.035f, 0.32f, 0.035f), Steel);
                    Part(turret, PrimitiveType.Cube, new Vector3(radius * 0.34f, 0.8f, -0.08f), new Vector3(0.12f, 0.04f, 0.12f), team, new Vector3(0f, 45f, 0f));
                    EmissivePart(root.transform, PrimitiveType.Cube, new Vector3(-width * 0.28f, 0.77f, length * 0.46f), new Vector3(0.11f, 0.1f, 0.05f), new Color(1f, 0.72f, 0.22f));
                    EmissivePart(root.transform, PrimitiveType.Cube, new Vector3(width * 0.28f, 0.77f, length * 0.46f), new Vector3(0.11f, 0.1f, 0.05f), new Color(1f, 0.72f, 0.22f));
                    Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 0.84f, -length * 0.48f), new Vector3(width * 0.66f, 0.13f, 0.08f), team);
                    for (int side = -1; side <= 1; side++) Part(root.transform, PrimitiveType.Cube, new Vector3(side * width * 0.22f, 0.88f, -length * 0.42f), new Vector3(0.1f, 0.08f, 0.24f), Dark, new Vector3(10f, 0f, 0f));
                    // TankGun receives the turret and barrel transforms, and Heavy follows the
                    // slab choice; no muzzle is assigned on this path.
                    TankGun gun = root.AddComponent<TankGun>(); gun.Turret = turret; gun.Barrel = barrel; gun.Heavy = slab;
                    break;
                }
            }
            // Shared beacon for every case that breaks out of the switch, including the default
            // tank and the generated missile truck.
            AddBeacon(root.transform, e);
            return root;
        }
        /// <summary>
        /// Places a tree of three primitives at the point's x and z. Each variant step raises the
        /// height by 0.3 and shifts the canopy greens slightly. The tree object is not returned.
        /// </summary>
        public void Tree(Transform parent, Point position, int variant)
        {
            // For variant 2 the height is 2.7. The trunk cylinder, two units tall at unit scale,
            // is scaled to 0.8 of the height and centered at 0.4 of it, so it runs from the ground
            // to 2.16. The two canopy spheres sit at 2.295 and 3.024.
            float height = 2.1f + variant * 0.3f;
            GameObject t=new GameObject("Basin tree"); t.transform.SetParent(parent,false); t.transform.localPosition=new Vector3(position.x,0f,position.z);
            Part(t.transform, PrimitiveType.Cylinder, new Vector3(0f, height * 0.4f, 0f), new Vector3(0.22f, height * 0.4f, 0.22f), new Color(0.28f, 0.21f, 0.12f));
            Part(t.transform, PrimitiveType.Sphere, new Vector3(0f, height * 0.85f, 0f), new Vector3(1.7f, 1.45f, 1.6f), new Color(0.18f + variant * 0.02f, 0.34f, 0.12f));
            Part(t.transform, PrimitiveType.Sphere, new Vector3(0.25f, height * 1.12f, 0.08f), new Vector3(1.3f, 1.2f, 1.25f), new Color(0.26f, 0.43f + variant * 0.015f, 0.16f));
        }

        /// <summary>Creates a thin flat ring just above the ground.</summary>
        public GameObject Ring(Transform parent, float radius, Color color)
        {
            // Builds a flat ring at y 0.06 from 64 segments, with an inner radius equal to radius
            // and an outer edge 0.065 further out.
            GameObject g = new GameObject("Selection ring"); g.transform.SetParent(parent, false);
            Mesh mesh = new Mesh();
            const int segments = 64, ringSlices = 4;
            Vector3[] vertices = new Vector3[segments * ringSlices];
            int[] triangles = new int[segments * 3 * 2];
            // Each segment has its own four vertices, two on each bounding angle, and no vertices
            // are shared: 256 vertices and 384 indices in total.
            for (int s = 0; s < segments; s++)
            {
                float a0 = s * Mathf.PI * 2f / segments, a1 = (s + 1) * Mathf.PI * 2f / segments;
                int v = s * ringSlices;
                vertices[v] = new Vector3(Mathf.Cos(a0) * radius, 0.06f, Mathf.Sin(a0) * radius);
                vertices[v + 1] = new Vector3(Mathf.Cos(a0) * (radius + 0.065f), 0.06f, Mathf.Sin(a0) * (radius + 0.065f));
                vertices[v + 2] = new Vector3(Mathf.Cos(a1) * radius, 0.06f, Mathf.Sin(a1) * radius);
                vertices[v + 3] = new Vector3(Mathf.Cos(a1) * (radius + 0.065f), 0.06f, Mathf.Sin(a1) * (radius + 0.065f));
                // Two triangles per segment split its quad along the diagonal from the outer point
                // at a0 to the inner point at a1.
                int t = s * 6; triangles[t]=v; triangles[t+1]=v+2; triangles[t+2]=v+1; triangles[t+3]=v+1; triangles[t+4]=v+2; triangles[t+5]=v+3;
            }
            mesh.vertices = vertices; mesh.triangles = triangles; mesh.RecalculateNormals();
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>().sharedMaterial = Material(color); return g;
        }

        /// <summary>
        /// Reuses Ring, then swaps in the cached emissive material for the color with alpha forced
        /// to 1, so translucent and opaque requests for one color share a material. Queue 3105
        /// draws it after Unity's default transparent queue of 3000. Because that material is
        /// cached, the queue applies to every renderer using the emissive material of that color.
        /// </summary>
        public GameObject RangeRing(Transform parent, float radius, Color color)
        {
            GameObject ring = Ring(parent, radius, color);
            Renderer renderer = ring.GetComponent<Renderer>();
            Color opaque = new Color(color.r, color.g, color.b, 1f);
            Material material = EmissiveMaterial(opaque); material.renderQueue = 3105;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return ring;
        }

        /// <summary>Creates a compact corner frame that leaves the structure fully visible.</summary>
        public GameObject SelectionFrame(Transform parent, float radius, Color color)
        {
            // Draws four corner brackets and four diamonds around a building's footprint, all
            // emissive and 0.45 outside its radius.
            GameObject frame = new GameObject("Building selection frame");
            frame.transform.SetParent(parent, false);
            // For radius 2, outset is 2.45. Each X bar is centered at 2.09 and spans 1.73 to 2.45,
            // where it meets a Z bar of the same length at the corner.
            float corner = 0.72f, thickness = 0.09f, outset = radius + 0.45f;
            for (int sx = -1; sx <= 1; sx += 2)
            for (int sz = -1; sz <= 1; sz += 2)
            {
                EmissivePart(frame.transform, PrimitiveType.Cube, new Vector3(sx * (outset - corner * 0.5f), 0.085f, sz * outset), new Vector3(corner, thickness, thickness), color);
                EmissivePart(frame.transform, PrimitiveType.Cube, new Vector3(sx * outset, 0.085f, sz * (outset - corner * 0.5f)), new Vector3(thickness, thickness, corner), color);
            }
            // Four quarter-turn diamond markers establish a structure as selected.
            for (int i = 0; i < 4; i++)
            {
                // The angles 0, 90, 180 and 270 degrees place the diamonds at the middle of each
                // side, on the axes at ±outset. The 45 degree turn about Y makes the cubes read as
                // diamonds.
                float a = i * Mathf.PI * 0.5f;
                EmissivePart(frame.transform, PrimitiveType.Cube, new Vector3(Mathf.Cos(a) * outset, 0.09f, Mathf.Sin(a) * outset), new Vector3(0.18f, 0.07f, 0.18f), color, new Vector3(0f, 45f, 0f));
            }
            return frame;
        }

        /// <summary>
        /// Destroys every cached material and empties the caches, so any later call builds fresh
        /// materials. Object.Destroy takes effect at the end of the frame. The meshes built by this
        /// class are not tracked here and are not released.
        /// </summary>
        public void Dispose()
        {
            foreach (Material material in materials.Values) Object.Destroy(material);
            foreach (Material material in emissiveMaterials.Values) Object.Destroy(material);
            foreach (Material material in missileTruckMaterials.Values) Object.Destroy(material);
            if (contactShadowMaterial != null) Object.Destroy(contactShadowMaterial);
            materials.Clear(); emissiveMaterials.Clear(); missileTruckMaterials.Clear(); contactShadowMaterial = null;
        }
    }
}
