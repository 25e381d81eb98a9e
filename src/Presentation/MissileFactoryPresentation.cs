/*
 * Restyles an imported missile-factory model at runtime and adds generated detail to it. Materials
 * are looked up by name from a prefab resource and swapped into each renderer slot by keyword
 * rules, and team colours go on through per-slot property blocks so shared materials stay
 * unchanged. Initialize runs once: it recolours, caches door and radar nodes, hides some nodes,
 * flattens the foundation, scales and recentres the model, then builds roof armour and a
 * stencilled badge. After that, Update spins the radar and SetProductionAnimation moves the cached
 * doors. OnDestroy destroys the generated meshes it tracked.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Ember.Presentation {
    public static class MissileFactoryPalette {
        /// <summary>
        /// Team 0 gets the teal signal colour; every other team value gets the same orange.
        /// </summary>
        public static Color Signal(int team) => team == 0 ? new Color(.19f, .84f, .79f) : new Color(1f, .57f, .35f);
        public static readonly Color ColdWhite = new Color(.84f, .86f, .79f);

        /// <summary>
        /// Builds a name-to-material map from every renderer under the TankFactory prefab, inactive
        /// ones included. A later material with the same name overwrites an earlier one. If the
        /// prefab fails to load, the map is empty. The prefab is looked up again on each call.
        /// </summary>
        public static Dictionary<string, Material> Materials() {
            var map = new Dictionary<string, Material>();
            var prefab = Resources.Load<GameObject>("TankFactory/TankFactory");
            if (prefab) foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true)) foreach (var material in renderer.sharedMaterials) if (material) map[material.name] = material;
            return map;
        }

        /// <summary>
        /// Each slot gets a palette name from keywords in its material name, then the mesh name can
        /// override it. The slot is replaced only if the map holds that name, so a missing entry
        /// keeps the original material. For example, "Steel_Light" contains "light", so it falls
        /// through to AshSteel.
        /// </summary>
        public static void Apply(GameObject model, List<Material> ownedMaterials, int team = 0) {
            if (!model) return;
            var source = Materials();
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true)) {
                // Edits go into this local array and only reach the renderer through the
                // assignment after the loop.
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++) {
                    if (!materials[i]) continue;
                    // Lower-casing makes each keyword test case-insensitive.
                    string materialName = materials[i].name.ToLowerInvariant();
                    string meshName = renderer.name.ToLowerInvariant();
                    string paletteName = "AshSteel";
                    // In this chain the first keyword that matches wins, so a material named
                    // "black_cyan" becomes Recess, not Signal.
                    if (materialName.Contains("black") || materialName.Contains("interior")) paletteName = "Recess";
                    else if (materialName.Contains("graphite") || materialName.Contains("olivedark")) paletteName = "Frame";
                    else if (materialName.Contains("cyan")) paletteName = "Signal";
                    else if (materialName.Contains("amber") || materialName.Contains("yellow")) paletteName = "Ochre";
                    else if (materialName.Contains("steel") && !materialName.Contains("light")) paletteName = "Machinery";
                    // Mesh-name overrides run after the material rules, and the centerpanel check
                    // comes last. A mesh whose name matches both foundation and centerpanel
                    // therefore ends up as TeamPaint.
                    if (meshName.Contains("foundation") || meshName.Contains("ramp")) paletteName = "Frame";
                    if (meshName.Contains("centerpanel")) paletteName = "TeamPaint";
                    if (source.TryGetValue(paletteName, out var material)) materials[i] = material;
                }
                renderer.sharedMaterials = materials;
                ApplyTeam(renderer, team);
            }
        }

        /// <summary>
        /// Team 0 keeps the shared colours untouched. For any other team, slots whose material is
        /// named exactly TeamPaint or Signal get their own property block that overrides _Color.
        /// TeamPaint gets a fixed red-brown and Signal gets Signal(team).
        /// </summary>
        public static void ApplyTeam(Renderer renderer, int team) {
            if (team == 0) return;
            for (int i = 0; i < renderer.sharedMaterials.Length; i++) {
                var material = renderer.sharedMaterials[i];
                if (!material || (material.name != "TeamPaint" && material.name != "Signal")) continue;
                // A fresh block per slot replaces any block already set on that slot.
                var block = new MaterialPropertyBlock();
                block.SetColor("_Color", material.name == "TeamPaint" ? new Color(.64f,.25f,.19f) : Signal(team));
                renderer.SetPropertyBlock(block, i);
            }
        }
    }

    /// <summary>
    /// Drives a factory building's look: palette, door motion, radar spin and production exit
    /// point, all against the child hierarchy it was spawned with.
    /// </summary>
    public sealed class MissileFactoryPresentation : MonoBehaviour {
        /// <summary>
        /// doorPanels, doorClosed and doorOpen are parallel lists filled together, so index i
        /// refers to the same door in each.
        /// </summary>
        readonly List<Transform> doorPanels = new List<Transform>();
        readonly List<Vector3> doorClosed = new List<Vector3>();
        readonly List<Vector3> doorOpen = new List<Vector3>();
        /// <summary>
        /// Meshes generated here, for the roof armour and the stencils, are collected so OnDestroy
        /// can destroy them.
        /// </summary>
        readonly List<Mesh> roofMeshes = new List<Mesh>();
        readonly List<Material> paletteMaterials = new List<Material>();
        Art art; bool radarRotationEnabled = true; float radarRotationDegreesPerSecond = 32f; Transform radarAssembly;
        Transform authoredDoorLeft, authoredDoorRight, authoredDoorTop;
        bool initialized;
        /// <summary>
        /// Used both as the model's growth factor and as how far each door rises when open.
        /// </summary>
        const float VisibleCoreScale = 1.25f;
        /// <summary>
        /// The flag makes repeat calls no-ops, which matters because the scaling steps multiply the
        /// current scale. Hiding nodes and trimming the foundation come before EnlargeVisibleCore,
        /// since it measures only enabled renderers. The roof is built last because it reads the
        /// roof panel's bounds after scaling and recentring.
        /// </summary>
        public void Initialize(int team) {
            if (initialized) return; initialized = true;
            art = new Art(); MissileFactoryPalette.Apply(ImportedModel(), paletteMaterials, team);
            CacheAuthoredDoorNodes(); HideAuthoredSideForks(); TrimConcreteFoundation(); EnlargeVisibleCore(); BuildRoofArmour(team);
        }
        void OnDestroy() {
            for (int i=0;i<paletteMaterials.Count;i++) if (paletteMaterials[i]) Destroy(paletteMaterials[i]);
            paletteMaterials.Clear();
            foreach(var mesh in roofMeshes) if(mesh) Destroy(mesh);
            roofMeshes.Clear(); art?.Dispose();
        }
        /// <summary>
        /// Rotates about the radar's own up axis. At the default 32 degrees per second and 60
        /// frames per second, that is about 0.53 degrees per frame.
        /// </summary>
        void Update() { if (radarAssembly && radarRotationEnabled) radarAssembly.Rotate(Vector3.up, radarRotationDegreesPerSecond * Time.deltaTime, Space.Self); }
        public void SetRadarRotationEnabled(bool enabled) => radarRotationEnabled = enabled;
        /// <summary>
        /// Negative speeds are clamped to zero rather than reversing the spin.
        /// </summary>
        public void SetRadarRotationSpeed(float degreesPerSecond) => radarRotationDegreesPerSecond = Mathf.Max(0f, degreesPerSecond);
        /// <summary>
        /// Opening is clamped to 0..1, then eased with SmoothStep. For example, 0.25 becomes
        /// 3(0.0625) - 2(0.015625) = 0.156, so doors start and stop slowly.
        /// </summary>
        public void SetProductionAnimation(float doorOpening, float exitProgress) {
            float eased = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(doorOpening));
            for (int i=0;i<doorPanels.Count;i++) {
                var door=doorPanels[i];
                if (!door) continue;
                door.localPosition = Vector3.Lerp(doorClosed[i], doorOpen[i], eased);
            }
        }
        /// <summary>
        /// Fallback order: midpoint of the left and right door rigs, then the top door rig, then
        /// the first cached door, then two units in front of the building.
        /// </summary>
        public Vector3 GetProductionExitPosition() {
            if (authoredDoorLeft && authoredDoorRight) return (authoredDoorLeft.position + authoredDoorRight.position) * .5f;
            if (authoredDoorTop) return authoredDoorTop.position;
            if (doorPanels.Count > 0 && doorPanels[0]) return doorPanels[0].position;
            return transform.position + transform.forward * 2f;
        }

        /// <summary>
        /// Combines the world bounds of all child renderers and expresses their centre and corner
        /// span in this transform's local space. With no renderers, it returns a fixed 5.8 by 3.2
        /// by 5.5 box at the origin.
        /// </summary>
        Bounds ImportedBounds() { var renderers=GetComponentsInChildren<Renderer>(true); if(renderers.Length==0) return new Bounds(Vector3.zero,new Vector3(5.8f,3.2f,5.5f)); var bounds=new Bounds(renderers[0].bounds.center,renderers[0].bounds.size); for(int i=1;i<renderers.Length;i++) bounds.Encapsulate(renderers[i].bounds); var c=transform.InverseTransformPoint(bounds.center); var min=transform.InverseTransformPoint(bounds.min); var max=transform.InverseTransformPoint(bounds.max); return new Bounds(c,max-min); }
        void BuildExteriorRocketRacks(int team,Bounds bounds) {
            var signal=team==0?Art.Teal:Art.Coral; var amber=new Color(.92f,.57f,.08f); var dark=Art.Dark; var steel=Art.Steel;
            // Racks sit at least 2.75 units out on each side and just past the bounds' minimum-z
            // face.
            float side=Mathf.Max(2.75f,bounds.extents.x+.42f), z=bounds.center.z-bounds.extents.z-.45f;
            for(int s=-1;s<=1;s+=2){ var rack=new GameObject(s<0?"Left exterior rocket rack":"Right exterior rocket rack"); rack.transform.SetParent(transform,false); rack.transform.localPosition=new Vector3(s*side,.28f,z+.78f);
                Part(rack.transform,"Rocket rack base",new Vector3(0,.08f,0),new Vector3(.82f,.16f,2.25f),dark,.04f);
                Part(rack.transform,"Rocket rack upper rail",new Vector3(0,1.45f,0),new Vector3(.78f,.12f,2.25f),steel,.025f);
                // Three missiles per rack, at z offsets of -0.7, 0 and 0.7.
                for(int i=-1;i<=1;i++){ float offset=i*.7f; Cylinder(rack.transform,"Exterior missile canister",new Vector3(0,.82f,offset),.17f,1.14f,dark); Cylinder(rack.transform,"Missile team band",new Vector3(0,1.12f,offset),.18f,.10f,signal); Cylinder(rack.transform,"Missile warning cap",new Vector3(0,1.48f,offset),.125f,.16f,amber); Part(rack.transform,"Missile left fin",new Vector3(-.21f,.53f,offset),new Vector3(.12f,.32f,.10f),steel,.015f); Part(rack.transform,"Missile right fin",new Vector3(.21f,.53f,offset),new Vector3(.12f,.32f,.10f),steel,.015f); Emissive(rack.transform,"Missile recognition light",new Vector3(0,.79f,offset-.175f),new Vector3(.055f,.18f,.035f),signal); }
            }
        }
        /// <summary>
        /// The radar's x is 1.55, clamped to stay 0.65 inside the bounds. With extents.x = 2.9, the
        /// range is -2.25..2.25, so x stays 1.55. Storing radarAssembly is what lets Update spin
        /// it.
        /// </summary>
        void BuildRadar(int team,Bounds bounds) {
            Color signal=MissileFactoryPalette.Signal(team), cold=MissileFactoryPalette.ColdWhite;
            float roof=bounds.max.y+.05f;
            float px=Mathf.Clamp(1.55f,-bounds.extents.x+.65f,bounds.extents.x-.65f);
            float z=bounds.center.z+Mathf.Max(.85f,bounds.extents.z*.32f);
            var assembly=new GameObject("Rotating radar assembly"); assembly.transform.SetParent(transform,false); assembly.transform.localPosition=new Vector3(px,roof,z); radarAssembly=assembly.transform;
            Cylinder(radarAssembly,"Radar stem",new Vector3(0,.51f,0),.055f,.92f,Art.Steel);
            Part(radarAssembly,"Radar dish",new Vector3(0,.91f,-.08f),new Vector3(.86f,.08f,.36f),signal,.04f,new Vector3(-18f,0,0));
            Emissive(radarAssembly,"Radar beacon",new Vector3(0,1.03f,-.08f),new Vector3(.12f,.06f,.12f),cold);
        }
        /// <summary>
        /// Matches the exact node name, skips the root, and falls back to this object itself when
        /// no such node exists.
        /// </summary>
        GameObject ImportedModel() { foreach (var transform in GetComponentsInChildren<Transform>(true)) if (transform != this.transform && transform.name == "MissileFactory_HQ_FIXED") return transform.gameObject; return gameObject; }
        /// <summary>
        /// Names are lower-cased before matching. The rig_ nodes are stored for the exit position,
        /// and they are also door panels because their names contain "door". Any node whose name
        /// contains door, gate, shutter or rollup is cached with an open position 1.25 units above
        /// its closed one, in its parent's local space.
        /// </summary>
        void CacheAuthoredDoorNodes() {
            foreach (var transform in GetComponentsInChildren<Transform>(true)) {
                string name = transform.name.ToLowerInvariant();
                if (name == "rig_radar") radarAssembly = transform;
                if (name == "rig_doorleft") authoredDoorLeft = transform; else if (name == "rig_doorright") authoredDoorRight = transform; else if (name == "rig_doortop") authoredDoorTop = transform;
                if (transform == this.transform || (!name.Contains("door") && !name.Contains("gate") && !name.Contains("shutter") && !name.Contains("rollup"))) continue;
                doorPanels.Add(transform); doorClosed.Add(transform.localPosition); doorOpen.Add(transform.localPosition + Vector3.up * VisibleCoreScale);
            }
        }
        /// <summary>
        /// Hides by disabling renderers on the matched node and all its descendants. The objects
        /// stay active. Prefixes match case-insensitively; the two accent names must match exactly.
        /// </summary>
        void HideAuthoredSideForks() {
            foreach (var transform in GetComponentsInChildren<Transform>(true)) {
                if (!transform.name.StartsWith("Wing", System.StringComparison.OrdinalIgnoreCase) && !transform.name.StartsWith("SiloSupport", System.StringComparison.OrdinalIgnoreCase) && transform.name != "CyanAccent_2" && transform.name != "CyanAccent_3") continue;
                foreach (var renderer in transform.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            }
        }
        /// <summary>
        /// Foundation shrinks to 88% in x and z, FoundationInset to 94%, and both drop to 38%
        /// height. The scaling multiplies the current scale each time.
        /// </summary>
        void TrimConcreteFoundation() {
            foreach (var transform in GetComponentsInChildren<Transform>(true)) {
                if (!string.Equals(transform.name, "Foundation", System.StringComparison.OrdinalIgnoreCase) && !string.Equals(transform.name, "FoundationInset", System.StringComparison.OrdinalIgnoreCase)) continue;
                var scale = transform.localScale;
                float inset = string.Equals(transform.name, "Foundation", System.StringComparison.OrdinalIgnoreCase) ? .88f : .94f;
                transform.localScale = new Vector3(scale.x * inset, scale.y * .38f, scale.z * inset);
            }
        }
        /// <summary>
        /// Enlarges the model, then measures its enabled renderers. It shifts the model so the
        /// combined centre sits over this transform's origin in x and z and the lowest point is
        /// 0.26 units up locally.
        /// </summary>
        void EnlargeVisibleCore() {
            var model = ImportedModel(); if (!model) return;
            model.transform.localScale *= VisibleCoreScale;
            var renderers = model.GetComponentsInChildren<Renderer>(true); Bounds bounds = default; bool found = false;
            foreach (var renderer in renderers) { if (!renderer || !renderer.enabled) continue; if (!found) { bounds = renderer.bounds; found = true; } else bounds.Encapsulate(renderer.bounds); }
            if (!found) return;
            var localCenter = transform.InverseTransformPoint(bounds.center);
            var floor = transform.InverseTransformPoint(new Vector3(bounds.center.x, bounds.min.y, bounds.center.z));
            model.transform.localPosition += new Vector3(-localCenter.x, .26f - floor.y, -localCenter.z);
        }

        /// <summary>
        /// Needs a Roof_CenterPanel renderer and an AshSteel material, otherwise it adds nothing.
        /// Width and depth turn the panel's world size into local units by dividing by lossyScale,
        /// then widen it by 1.42 and 1.18.
        /// </summary>
        void BuildRoofArmour(int team) {
            var palette = MissileFactoryPalette.Materials(); Renderer top = null;
            foreach (var renderer in ImportedModel().GetComponentsInChildren<Renderer>()) if (renderer.name == "Roof_CenterPanel") top = renderer;
            if (!top || !palette.ContainsKey("AshSteel")) return;
            var center = transform.InverseTransformPoint(top.bounds.center);
            float y = transform.InverseTransformPoint(top.bounds.max).y;
            float width = top.bounds.size.x / transform.lossyScale.x * 1.42f;
            float depth = top.bounds.size.z / transform.lossyScale.z * 1.18f;
            foreach (var renderer in ImportedModel().GetComponentsInChildren<Renderer>()) if (renderer.name == "Roof_CenterInset") renderer.enabled = false;
            // Four rows at (i - 1.5) * 0.24 of the depth, that is -0.36, -0.12, 0.12 and 0.36.
            // Each row has two plates at plus and minus 0.27 of the width and a rib just behind
            // them.
            for (int i = 0; i < 4; i++) {
                float z = center.z + (i - 1.5f) * depth * .24f;
                for (int side = -1; side <= 1; side += 2) Armour("Roof armour", new Vector3(center.x + side * width * .27f, y + .055f, z), new Vector3(width * .40f, .10f, depth * .20f), palette["AshSteel"], team);
                Armour("Roof rib", new Vector3(center.x, y + .12f, z - depth * .115f), new Vector3(width * 1.06f, .09f, .055f), palette["Frame"], team);
            }
            Armour("Teal roof spine", new Vector3(center.x, y + .12f, center.z), new Vector3(.17f, .10f, depth*.95f), palette["TeamPaint"], team);
            // The badge is sized by whichever is tighter, 38% of the width or 19% of the depth.
            float badgeSize = Mathf.Min(width * .38f, depth * .19f);
            Vector3 badgeCenter = new Vector3(center.x + width * .27f, y + .12f, center.z - depth * .12f);
            // Each ink index becomes its own mesh and material, raised 0.012 per layer so the
            // layers do not share a plane.
            for (int layer = 0; layer < 3; layer++) {
                var vertices = new List<Vector3>(); var triangles = new List<int>();
                // The callback runs once per rectangle. It keeps only rectangles of the current
                // layer's ink and scales their position and size by badgeSize around badgeCenter.
                WorkshopRoofInsignia.Draw(WorkshopRoofInsignia.Kind.Launcher, (x,z,w,d,angle,ink) => {
                    if (ink != layer) return;
                    int offset = vertices.Count; Quaternion rotation = Quaternion.Euler(0, angle, 0); Vector3 at = badgeCenter + new Vector3(x * badgeSize, layer * .012f, z * badgeSize);
                    // Four corners of the rotated rectangle, then two triangles (0,1,2) and
                    // (0,2,3) that cover it.
                    vertices.Add(at + rotation * new Vector3(-w*badgeSize*.5f,0,-d*badgeSize*.5f));
                    vertices.Add(at + rotation * new Vector3(-w*badgeSize*.5f,0, d*badgeSize*.5f));
                    vertices.Add(at + rotation * new Vector3( w*badgeSize*.5f,0, d*badgeSize*.5f));
                    vertices.Add(at + rotation * new Vector3( w*badgeSize*.5f,0,-d*badgeSize*.5f));
                    triangles.AddRange(new[] {offset,offset+1,offset+2, offset,offset+2,offset+3});
                });
                // The mesh is registered in roofMeshes so OnDestroy destroys it.
                var mesh = new Mesh { name = "Launcher roof stencil " + layer }; mesh.SetVertices(vertices); mesh.SetTriangles(triangles,0); mesh.RecalculateNormals(); mesh.RecalculateBounds(); roofMeshes.Add(mesh);
                var marking = new GameObject(mesh.name); marking.transform.SetParent(transform,false);
                marking.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = marking.AddComponent<MeshRenderer>();
                // Layer 0 gets Frame, layer 1 TeamPaint and layer 2 AshSteel, then team tinting is
                // applied per slot.
                renderer.sharedMaterial = palette[layer == 0 ? "Frame" : layer == 1 ? "TeamPaint" : "AshSteel"];
                MissileFactoryPalette.ApplyTeam(renderer, team);
            }
        }
        /// <summary>
        /// Builds a bevelled part, swaps in the palette material, and tracks its mesh for
        /// destruction in OnDestroy.
        /// </summary>
        void Armour(string name, Vector3 at, Vector3 size, Material material, int team) {
            var part = Part(transform, name, at, size, Color.white, .025f); roofMeshes.Add(part.GetComponent<MeshFilter>().sharedMesh); var renderer = part.GetComponent<Renderer>(); renderer.sharedMaterial = material; MissileFactoryPalette.ApplyTeam(renderer, team);
        }

        /// <summary>
        /// A positive bevel selects the bevelled box; otherwise it uses a plain cube primitive.
        /// </summary>
        GameObject Part(Transform parent,string name,Vector3 at,Vector3 scale,Color color,float bevel=0f,Vector3 rotation=default) { var part=bevel>0f?art.BeveledBox(parent,at,scale,color,bevel,rotation):art.Part(parent,PrimitiveType.Cube,at,scale,color,rotation); part.name=name; return part; }
        /// <summary>
        /// The y scale is half the height, matching Unity's built-in cylinder, which is two units
        /// tall.
        /// </summary>
        GameObject Cylinder(Transform parent,string name,Vector3 at,float radius,float height,Color color) { var part=art.Part(parent,PrimitiveType.Cylinder,at,new Vector3(radius,height*.5f,radius),color); part.name=name; return part; }
        GameObject Emissive(Transform parent,string name,Vector3 at,Vector3 scale,Color color) { var part=art.EmissivePart(parent,PrimitiveType.Cube,at,scale,color); part.name=name; return part; }
    }
}
