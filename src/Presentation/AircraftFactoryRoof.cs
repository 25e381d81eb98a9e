/*
 * Builds and animates the visual pieces of three buildings in Unity. AirfieldModel.Build creates
 * dozens of chamfered box meshes under a root. Combine then merges them into one mesh per material
 * and gives the merged meshes to an AirfieldMeshOwner on the root, which frees them when the root
 * is destroyed. AircraftFactoryRoof places its roof leaves and lift from one clamped opening
 * fraction. AlloySupplyAnimator loops a carriage and ingots on a 12-second cycle whenever its gate
 * allows.
 */
using UnityEngine;

namespace Ember.Presentation
{
    [ExecuteAlways]
    public sealed class AircraftFactoryRoof : MonoBehaviour
    {
        public Transform[] Leaves;
        public Vector3[] ClosedPositions;
        public Transform Lift;
        public Mesh[] OwnedMeshes;
        public float Opening { get; private set; }

        /// <summary>
        /// Leaves 0–2 swing to the left (side -1) and later ones to the right, with row = i % 3
        /// staggering each open pose. For example, i = 4 gives side 1 and row 1, so the open pose
        /// is (2.2, 1.64, 0) and the turn is 100°. At opening 0.5 that leaf sits halfway from its
        /// closed position and is turned 50°. ClosedPositions needs at least as many entries as
        /// Leaves.
        /// </summary>
        public void SetOpening(float opening)
        {
            // The clamped value is stored even when the arrays are missing, so Opening always
            // stays within 0..1.
            Opening = Mathf.Clamp01(opening);
            if (Leaves == null || ClosedPositions == null) return;
            for (int i = 0; i < Leaves.Length; i++)
            {
                var side = i < 3 ? -1 : 1;
                var row = i % 3;
                var openPosition = new Vector3(side * (2.16f + row * 0.04f), 1.72f - row * 0.08f, 0);
                Leaves[i].localPosition = Vector3.Lerp(ClosedPositions[i], openPosition, Opening);
                Leaves[i].localRotation = Quaternion.Euler(0, 0, side * 100 * Opening);
            }
            // The lift rises from 0.08 below its rest height when closed to 0 when fully open.
            if (Lift != null) Lift.localPosition = Vector3.up * Mathf.Lerp(-0.08f, 0, Opening);
        }

        /// <summary>
        /// Destroy is deferred and meant for play mode. Because of ExecuteAlways this also runs in
        /// the editor, where DestroyImmediate is used instead.
        /// </summary>
        void OnDestroy()
        {
            if (OwnedMeshes == null) return;
            foreach (var mesh in OwnedMeshes) if (mesh != null)
                    if (Application.isPlaying) Destroy(mesh); else DestroyImmediate(mesh);
        }
    }

    [ExecuteAlways]
    public sealed class AirfieldMeshOwner : MonoBehaviour
    {
        public Mesh[] Meshes;
        void OnDestroy()
        {
            if (Meshes == null) return;
            foreach (var mesh in Meshes) if (mesh != null) { if (Application.isPlaying) Destroy(mesh); else DestroyImmediate(mesh); }
        }
    }

    public static class AirfieldModel
    {
        /// <summary>
        /// Team 0 gets teal paint and every other team gets coral. Combine gathers every MeshFilter
        /// under root, so it must run after all the boxes exist, and anything already under root
        /// with a MeshFilter is merged and destroyed too.
        /// </summary>
        public static void Build(Art art, GameObject root, int team)
        {
            var t = root.transform;
            var ivory = Art.Ivory; var steel = Art.Dark; var shadow = new Color(0.19f, 0.24f, 0.26f);
            var paint = team == 0 ? Art.Teal : Art.Coral; var amber = new Color(0.94f, 0.65f, 0.19f);
            Box("Armored foundation", 0, 0.16f, 0, 6.38f, 0.32f, 6.38f, steel, 0.38f);
            Box("Continuous deck fascia", 0, 0.52f, 0, 6.3f, 0.4f, 6.3f, ivory, 0.34f);
            Box("Deck shadow reveal", 0, 0.72f, 0, 6.34f, 0.1f, 6.34f, steel, 0.34f);
            Box("Single flight deck", 0, 0.805f, 0, 6.22f, 0.09f, 6.22f, shadow, 0.32f);
            // w takes only the values -1 and 1, so each step is mirrored on both sides of the
            // deck.
            for (var w = -1; w <= 1; w += 2)
            {
                Box("Side identity panel", w * 3.157f, 0.52f, 0, 0.025f, 0.18f, 1.18f, paint);
                Box("Front identity panel", w * 1.65f, 0.52f, -3.157f, 1.08f, 0.18f, 0.025f, paint);
                for (var r = -2; r <= 2; r++)
                {
                    Box("Side cooling recess", w * 3.157f, 0.51f, r * 1.08f, 0.025f, 0.14f, 0.46f, steel);
                    Box("Foundation rib", w * 3.03f, 0.27f, r * 1.08f, 0.23f, 0.38f, 0.13f, ivory);
                }
                Mark(w * 3f, 0, 0.055f, 5.62f);
                Mark(0, w * 3f, 5.62f, 0.055f);
                for (var r = -2; r <= 2; r++)
                {
                    Box("Inset edge light", w * 3.015f, 0.876f, r * 1.24f, 0.065f, 0.035f, 0.19f, paint);
                    Box("Approach threshold lamp", r * 1.24f, 0.876f, w * 3.015f, 0.19f, 0.035f, 0.065f, paint);
                }
            }
            // Lifts 0–3 sit at the quadrant centres (-1.65,-1.65), (1.65,-1.65), (-1.65,1.65) and
            // (1.65,1.65).
            for (var lift = 0; lift < 4; lift++)
            {
                var x = lift % 2 == 0 ? -1.65f : 1.65f;
                var z = lift < 2 ? -1.65f : 1.65f;
                // At each of the four corners, two short strips form an L-shaped bracket around
                // the lift.
                for (var a = -1; a <= 1; a += 2) for (var b = -1; b <= 1; b += 2)
                    {
                        Mark(x + a * 1.21f, z + b * 1.02f, 0.045f, 0.4f);
                        Mark(x + a * 1.02f, z + b * 1.21f, 0.4f, 0.045f);
                    }
                Mark(x, z, 0.052f, 1.45f, amber);
                Mark(x, z - 0.52f, 0.66f, 0.055f, amber);
                for (var b = -2; b <= 2; b++) Mark(x + b * 0.18f, z - 1.11f, 0.09f, 0.27f);
                for (var a = -1; a <= 1; a += 2) { var chevron = BeveledBox(art, t, new Vector3(x + a * 0.12f, 0.859f, z + 0.68f), new Vector3(0.045f, 0.012f, 0.35f), amber, 0.002f, new Vector3(0, a * 45, 0)); chevron.name = "Launch direction chevron"; }
                // Each letter of the string chosen for this lift draws one bar of a small figure
                // next to the lift.
                foreach (var c in new[] { "bc", "abged", "abgcd", "fgbc" }[lift])
                    {
                        var xo = 0f; var zo = 0f; var xs = 0.2f; var zs = 0.034f;
                        // Letters a, g and d are horizontal bars at z offsets 0.25, 0 and -0.25.
                        // Any other letter is a vertical bar. For example, 'b' gives xo 0.1, zo
                        // 0.125 and a size of 0.034 × 0.22.
                        if (c == 'a') zo = 0.25f; else if (c == 'g') zo = 0; else if (c == 'd') zo = -0.25f;
                        else { xs = 0.034f; zs = 0.22f; xo = c is 'b' or 'c' ? 0.1f : -0.1f; zo = c is 'b' or 'f' ? 0.125f : -0.125f; }
                        // The figure sits one unit further out from the deck centre than the lift,
                        // on the lift's x side.
                        Mark(x + (x < 0 ? -1f : 1f) + xo, z + zo, xs, zs);
                    }
            }
            Mark(-0.25f, 0, 0.045f, 5.7f, amber); Mark(0.25f, 0, 0.045f, 5.7f, amber);
            // Nine dashes run along the centre line, at z from -2.7 to 1.7 in steps of 0.55.
            for (var i = 0; i < 9; i++) Mark(0, -2.7f + i * 0.55f, 0.07f, 0.23f);
            Box("Control tower footing", 0, 0.98f, 2.66f, 0.62f, 0.26f, 0.76f, steel, 0.1f);
            Box("Control tower shaft", 0, 1.47f, 2.71f, 0.42f, 0.8f, 0.5f, ivory, 0.06f);
            Box("Control tower team band", 0, 1.51f, 2.444f, 0.27f, 0.28f, 0.025f, paint);
            Box("Observation sill", 0, 1.91f, 2.69f, 0.73f, 0.12f, 0.78f, steel, 0.12f);
            Box("Observation glazing", 0, 2.1f, 2.69f, 0.65f, 0.28f, 0.69f, paint, 0.11f);
            for (var bar = -1; bar <= 1; bar += 2) Box("Cabin mullion", bar * 0.23f, 2.1f, 2.349f, 0.05f, 0.3f, 0.05f, ivory);
            Box("Control cabin roof", 0, 2.29f, 2.69f, 0.77f, 0.12f, 0.82f, ivory, 0.14f);
            Box("Roof equipment", 0, 2.4f, 2.71f, 0.28f, 0.1f, 0.3f, steel);
            Box("Radio aerial", 0, 2.69f, 2.71f, 0.035f, 0.5f, 0.035f, ivory, 0.005f);
            Box("Radio beacon", 0, 2.95f, 2.71f, 0.085f, 0.065f, 0.085f, amber);
            Combine(root);

            // Every part gets a descriptive name in place of BeveledBox's generic one. The bevel
            // defaults to 0.025.
            void Box(string name, float x, float y, float z, float w, float h, float d, Color c, float bevel = .025f)
            { var box = BeveledBox(art, t, new Vector3(x, y, z), new Vector3(w, h, d), c, bevel); box.name = name; }
            // Marks are 0.012 thick and centred at 0.858. The deck top is at 0.805 + 0.045 = 0.85,
            // so each mark spans 0.852–0.864 and sits just above the deck.
            void Mark(float x, float z, float w, float d, Color? c = null) => Box("Flight deck marking", x, 0.858f, z, w, 0.012f, d, c ?? Art.Ivory, 0.002f);
        }

        /// <summary>
        /// Makes an octagonal prism: a w × d rectangle with its corners cut by `corner`, extruded
        /// to height h and centred on its own origin. The cut is limited to 80% of the smaller
        /// half-extent so opposite cuts never cross. For example, a side identity panel of width
        /// 0.025 with bevel 0.025 gets corner 0.0125 × 0.8 = 0.01.
        /// </summary>
        static GameObject BeveledBox(Art art, Transform t, Vector3 at, Vector3 size, Color color,
                                     float bevel, Vector3 rotation = default)
        {
            float w = size.x, h = size.y, d = size.z; float hw = w * .5f, hd = d * .5f;
            float corner = Mathf.Min(bevel, Mathf.Min(hw, hd) * .8f);
            var corners = new [] {
                new Vector3(-hw+corner,0,-hd), new Vector3(hw-corner,0,-hd), new Vector3(hw,0,-hd+corner),
                new Vector3(hw,0,hd-corner), new Vector3(hw-corner,0,hd), new Vector3(-hw+corner,0,hd),
                new Vector3(-hw,0,hd-corner), new Vector3(-hw,0,-hd+corner)
            };
            var vertices = new System.Collections.Generic.List<Vector3>(); var triangles = new System.Collections.Generic.List<int>();
            // For each of the 8 edges, this adds a side quad plus one top and one bottom fan
            // triangle from the centre. None of these share vertices, giving 80 vertices per box,
            // so RecalculateNormals produces hard faceted edges.
            for (var i = 0; i < 8; i++)
            {
                var a = corners[i]; var b = corners[(i + 1) % 8];
                var start = vertices.Count;
                vertices.Add(a - Vector3.up * h * .5f); vertices.Add(b - Vector3.up * h * .5f); vertices.Add(b + Vector3.up * h * .5f); vertices.Add(a + Vector3.up * h * .5f);
                triangles.AddRange(new [] { start, start + 2, start + 1, start, start + 3, start + 2 });
                start = vertices.Count;
                vertices.Add(Vector3.up * h * .5f); vertices.Add(b + Vector3.up * h * .5f); vertices.Add(a + Vector3.up * h * .5f);
                triangles.AddRange(new [] { start, start + 1, start + 2 });
                start = vertices.Count;
                vertices.Add(-Vector3.up * h * .5f); vertices.Add(a - Vector3.up * h * .5f); vertices.Add(b - Vector3.up * h * .5f);
                triangles.AddRange(new [] { start, start + 1, start + 2 });
            }
            // Each box gets its own new mesh. Combine later destroys it once its geometry has been
            // merged.
            var mesh = new Mesh { name = "Airfield chamfered panel" }; mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            var o = new GameObject("Airfield panel"); o.transform.SetParent(t, false); o.transform.localPosition = at; o.transform.localEulerAngles = rotation;
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Combine groups parts by Material reference, so parts merge only when art.Material
            // returns the same instance for their colour.
            o.AddComponent<MeshRenderer>().sharedMaterial = art.Material(color);
            return o;
        }

        static void Combine(GameObject root)
        {
            // One CombineInstance list per material becomes one merged mesh and renderer for each
            // material.
            var groups = new System.Collections.Generic.Dictionary<Material, System.Collections.Generic.List<CombineInstance>>();
            var filters = root.GetComponentsInChildren<MeshFilter>();
            foreach (var filter in filters)
            {
                var material = filter.GetComponent<MeshRenderer>().sharedMaterial;
                if (!groups.TryGetValue(material, out var instances)) { instances = new System.Collections.Generic.List<CombineInstance>(); groups.Add(material, instances); }
                // Each matrix maps the part into root-local space, so the merged surface can sit
                // under root with an identity local transform.
                instances.Add(new CombineInstance { mesh = filter.sharedMesh, transform = root.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix });
            }
            var combined = new System.Collections.Generic.List<Mesh>();
            foreach (var group in groups)
            {
                var mesh = new Mesh { name = "Airfield combined surface" }; mesh.CombineMeshes(group.Value.ToArray()); combined.Add(mesh);
                var surface = new GameObject("Airfield surface"); surface.transform.SetParent(root.transform, false);
                surface.AddComponent<MeshFilter>().sharedMesh = mesh; surface.AddComponent<MeshRenderer>().sharedMaterial = group.Key;
            }
            // The merged meshes are not owned by any asset, so the owner component frees them when
            // the root is destroyed.
            root.AddComponent<AirfieldMeshOwner>().Meshes = combined.ToArray();
            // Parts are deactivated first because Destroy in play mode is deferred, and this keeps
            // them from drawing alongside the merged copy until then. Their source meshes are
            // destroyed as well.
            foreach (var filter in filters) { filter.gameObject.SetActive(false); if (Application.isPlaying) { Object.Destroy(filter.sharedMesh); Object.Destroy(filter.gameObject); } else { Object.DestroyImmediate(filter.sharedMesh); Object.DestroyImmediate(filter.gameObject); } }
        }

    }
    [ExecuteAlways]
    public sealed class AlloySupplyAnimator : MonoBehaviour
    {
        public Ember.Simulation.Entity Entity;
        public BattleSession Session;
        public Transform Carriage;
        public Transform[] Ingots;
        public Mesh[] Meshes;
        float elapsed;
        /// <summary>
        /// A null Entity or Session adds no condition. Otherwise the entity must be alive and
        /// ready, the session must be playing and unpaused with no help or settings shown, and
        /// World.Winner must be below zero. An entity not on team 0 also animates only while team 0
        /// can see its position.
        /// </summary>
        public bool CanAnimate => (Entity == null || (Entity.Alive && Entity.Ready)) && (Session == null || (Session.Playing && !Session.Paused && !Session.ShowHelp && !Session.ShowMatchSettings && Session.World != null && Session.World.Winner < 0 && (Entity == null || Entity.team == 0 || Session.World.CanSee(0, Entity.position))));
        /// <summary>
        /// Time advances only in play mode. In the editor, Evaluate can be called directly with any
        /// time. Wrapping at 12 s matches the carriage's period, so the loop has no jump.
        /// </summary>
        void Update() { if (Application.isPlaying && CanAnimate) { elapsed = Mathf.Repeat(elapsed + Time.deltaTime, 12f); Evaluate(elapsed); } }
        public void Evaluate(float seconds)
        {
            // sin(seconds·π/6) has a 12 s period, swinging the carriage ±0.91 along x.
            if (Carriage != null) Carriage.localPosition = new Vector3(Mathf.Sin(seconds * Mathf.PI / 6f) * .91f, 2.4f, -.5f);
            if (Ingots == null) return;
            for (var i = 0; i < Ingots.Length; i++)
            {
                // Each ingot's phase is offset by 4/N seconds on a 4 s cycle. With four ingots the
                // offsets are 0, 1, 2 and 3 s. Because 12 is a multiple of 4, the outer wrap
                // causes no jump.
                var u = Mathf.Repeat(seconds + (i * 4f / Ingots.Length), 4f); var ingot = Ingots[i];
                // Each ingot is hidden for the last 0.35 s of its cycle, before it reappears at
                // the start of the belt.
                var visible = u < 3.65f; if (ingot.gameObject.activeSelf != visible) ingot.gameObject.SetActive(visible);
                if (u < 3) { ingot.localPosition = new Vector3(0, .75f, Mathf.Lerp(-.22f, -1.43f, u / 3)); ingot.localRotation = Quaternion.identity; }
                else { var drop = Mathf.Clamp01((u - 3) / .65f); ingot.localPosition = new Vector3(0, .75f - .51f * drop * drop, -1.43f - .19f * (2 * drop - drop * drop)); ingot.localRotation = Quaternion.Euler(-55 * Mathf.SmoothStep(0, 1, drop), 0, 0); }
            }
        }
        void OnDestroy()
        {
            if (Meshes == null) return;
            foreach (var mesh in Meshes) if (mesh != null) { if (Application.isPlaying) Destroy(mesh); else DestroyImmediate(mesh); }
        }
    }
}
