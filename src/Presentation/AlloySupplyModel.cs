/*
 * Builds the fixed and moving geometry of an alloy station under a root object, with accents in
 * the entity's team colour. A nested builder collects flat-shaded polygons into one vertex and
 * triangle batch per colour. Each Flush turns every batch into its own mesh and child renderer
 * under the builder's parent transform. Build flushes the fixed architecture under the root, then
 * builds a carriage and three billets on their own transforms, and hands those transforms and
 * every mesh it created to an AlloySupplyAnimator, which it evaluates once at time zero.
 */
using System.Collections.Generic;
using Ember.Simulation;
using UnityEngine;

namespace Ember.Presentation {
    // Permanent machinery around the station entity: twin storage drums,
    // processing vessel, crane carriage and three alloy billets.
    public static class AlloySupplyModel {
        /// <summary>
        /// Gathers geometry for one parent transform. Build makes a fresh builder for each parent,
        /// so each builder is flushed once.
        /// </summary>
        private sealed class Builder {
            /// <summary>
            /// Geometry for one colour; triangle indices point into this batch's own vertex list.
            /// </summary>
            private sealed class Batch {
                public readonly List<Vector3> Vertices = new List<Vector3>();
                public readonly List<int> Triangles = new List<int>();
            }

            private readonly Art art;
            private readonly Transform parent;
            /// <summary>
            /// Shared across builders, so it ends up holding every mesh that Build creates.
            /// </summary>
            private readonly List<Mesh> meshes;
            /// <summary>
            /// Keyed by colour, so all parts of one colour merge into one mesh and one renderer
            /// whatever order they were added in.
            /// </summary>
            private readonly Dictionary<Color, Batch> batches = new Dictionary<Color, Batch>();

            public Builder(Art art, Transform parent, List<Mesh> meshes) {
                this.art = art; this.parent = parent; this.meshes = meshes;
            }

            /// <summary>
            /// Adds a convex polygon as a triangle fan from its first point, so n points give n-2
            /// triangles. For example, a quad added at origin 8 becomes (8,9,10) and (8,10,11).
            /// Faces never share vertices, so RecalculateNormals gives each face one flat normal.
            /// With fewer than three points, vertices are added but no triangle.
            /// </summary>
            private void Face(Color color, params Vector3[] points) {
                if (!batches.TryGetValue(color, out Batch batch)) {
                    batch = new Batch(); batches.Add(color, batch);
                }
                // Indices cover the whole batch, so the new face's indices must start after the
                // vertices already stored.
                int origin = batch.Vertices.Count;
                batch.Vertices.AddRange(points);
                for (int i = 1; i < points.Length - 1; i++)
                    batch.Triangles.AddRange(new[] { origin, origin + i, origin + i + 1 });
            }

            /// <summary>
            /// Builds an upright octagonal prism. (x, z) is the footprint centre and y the vertical
            /// centre; w and d are the X and Z extents, h is the height, and bevel is the cut taken
            /// off each corner.
            /// </summary>
            public void Box(float x, float y, float z, float w, float h, float d, Color color, float bevel) {
                float hw = w * 0.5f, hd = d * 0.5f;
                // Keeps opposite corner cuts from meeting. For example, w 0.20, d 0.035 and bevel
                // 0.025 give hd 0.0175 and a limit of 0.014, so b is 0.014.
                float b = Mathf.Min(bevel, Mathf.Min(hw, hd) * 0.8f);
                // Eight outline points, two per side, walk around the footprint with each corner
                // cut back by b.
                Vector3[] p = {
                    new Vector3(-hw + b, 0f, -hd), new Vector3(hw - b, 0f, -hd),
                    new Vector3(hw, 0f, -hd + b), new Vector3(hw, 0f, hd - b),
                    new Vector3(hw - b, 0f, hd), new Vector3(-hw + b, 0f, hd),
                    new Vector3(-hw, 0f, hd - b), new Vector3(-hw, 0f, -hd + b)
                };
                Vector3 bottom = new Vector3(x, y - h * 0.5f, z), top = bottom + Vector3.up * h;
                // Each outline edge adds one side quad and one slice each of the top and bottom
                // caps, fanned from the centre points. The two slices use opposite vertex orders,
                // so one faces up and the other down.
                for (int i = 0; i < p.Length; i++) {
                    Vector3 a = p[i], c = p[(i + 1) % p.Length];
                    Face(color, bottom + a, top + a, top + c, bottom + c);
                    Face(color, top, top + c, top + a);
                    Face(color, bottom, bottom + a, bottom + c);
                }
            }

            /// <summary>
            /// Builds a 12-sided frustum along Y from low to high around (x, z), with radius r0 at
            /// the bottom and r1 at the top. Equal radii give a cylinder; r0 0.61 and r1 0.46 taper
            /// inwards.
            /// </summary>
            public void Drum(float x, float z, float low, float high, float r0, float r1, Color color) {
                const int n = 12; // twelve flat-shaded sectors read as a machined vessel
                Vector3 bottom = new Vector3(x, low, z), top = new Vector3(x, high, z);
                for (int i = 0; i < n; i++) {
                    // Each sector spans 30 degrees. Sine feeds X and cosine feeds Z, so sector 0
                    // starts on +Z.
                    float a0 = i * Mathf.PI * 2 / n, a1 = (i + 1) * Mathf.PI * 2 / n;
                    Vector3 c0 = new Vector3(Mathf.Sin(a0), 0, Mathf.Cos(a0)), c1 = new Vector3(Mathf.Sin(a1), 0, Mathf.Cos(a1));
                    Face(color, bottom + c0 * r0, bottom + c1 * r0, top + c1 * r1, top + c0 * r1);
                    Face(color, top, top + c0 * r1, top + c1 * r1);
                    Face(color, bottom, bottom + c1 * r0, bottom + c0 * r0);
                }
            }

            /// <summary>
            /// Makes one mesh per colour batch, each on its own child with that colour's material.
            /// The child is attached without keeping its world position, so vertices are read in
            /// the parent's local space.
            /// </summary>
            public void Flush(string name) {
                foreach (var batch in batches) {
                    var mesh = new Mesh { name = name };
                    mesh.SetVertices(batch.Value.Vertices);
                    mesh.SetTriangles(batch.Value.Triangles, 0);
                    mesh.RecalculateNormals(); mesh.RecalculateBounds();
                    meshes.Add(mesh);
                    var child = new GameObject(name); child.transform.SetParent(parent, false);
                    child.AddComponent<MeshFilter>().sharedMesh = mesh;
                    child.AddComponent<MeshRenderer>().sharedMaterial = art.Material(batch.Key);
                }
            }
        }

        public static void Build(Art art, GameObject root, Entity entity) {
            var meshes = new List<Mesh>();
            // Team 0 gets the teal accent and any other team gets coral.
            Color accent = entity.team == 0 ? Art.Teal : Art.Coral, ivory = Art.Ivory;
            var b = new Builder(art, root.transform, meshes);
            // Four stacked plinths, each thinner and narrower than the one beneath it.
            b.Box(0, 0.12f, 0, 3.86f, 0.24f, 3.86f, Art.Dark, 0.32f);
            b.Box(0, 0.29f, 0, 3.65f, 0.12f, 3.65f, Art.Steel, 0.30f);
            b.Box(0, 0.38f, 0.10f, 3.40f, 0.10f, 3.22f, ivory, 0.24f);
            b.Box(0, 0.445f, 0, 2.97f, 0.035f, 2.96f, Art.Dark, 0.20f);
            // Twin storage drums and their side gantries.
            for (int s = -1; s <= 1; s += 2) {
                // s is -1 and then 1, which mirrors each drum stack and its gantry to x -1.06 and
                // x 1.06.
                float x = s * 1.06f;
                // The drum sections stack from height 0.48 to 2.25. The dark and accent bands are
                // slightly wider drums that overlap the ivory body.
                b.Drum(x, 0.53f, 0.48f, 0.67f, 0.63f, 0.60f, Art.Steel);
                b.Drum(x, 0.53f, 0.67f, 1.91f, 0.56f, 0.56f, ivory);
                b.Drum(x, 0.53f, 0.83f, 0.96f, 0.575f, 0.575f, Art.Dark);
                b.Drum(x, 0.53f, 1.68f, 1.82f, 0.58f, 0.58f, accent);
                b.Drum(x, 0.53f, 1.91f, 2.10f, 0.61f, 0.46f, Art.Steel);
                b.Drum(x, 0.53f, 2.10f, 2.22f, 0.46f, 0.34f, ivory);
                b.Drum(x, 0.53f, 2.22f, 2.25f, 0.27f, 0.27f, Art.Dark);
                b.Box(x, 2.28f, 0.53f, 0.35f, 0.06f, 0.11f, accent, 0.025f);
                b.Box(x, 1.29f, -0.034f, 0.20f, 0.53f, 0.035f, Art.Dark, 0.025f);
                // Three accent markers at heights 1.10, 1.26 and 1.42.
                for (int i = 0; i < 3; i++) b.Box(x, 1.10f + i * 0.16f, -0.06f, 0.12f, 0.085f, 0.025f, accent, 0.008f);
                b.Box(x, 0.53f, -1.10f, 0.75f, 0.15f, 0.84f, Art.Steel, 0.07f);
                // A two-by-two grid at x offsets -0.15 and +0.15: the lower row at 0.67 is ivory
                // and the upper row at 0.83 is steel.
                for (int r = 0; r < 2; r++)
                    for (int k = 0; k < 2; k++)
                        b.Box(x + (r - 0.5f) * 0.30f, 0.67f + k * 0.16f, -1.10f, 0.24f, 0.14f, 0.58f, k == 0 ? ivory : Art.Steel, 0.055f);
                b.Box(s * 1.53f, 0.96f, -0.5f, 0.25f, 1.05f, 0.32f, Art.Steel, 0.045f);
                b.Box(s * 1.53f, 1.66f, -0.5f, 0.20f, 1.00f, 0.25f, ivory, 0.035f);
                b.Box(s * 1.53f, 1.69f, -0.638f, 0.075f, 0.65f, 0.03f, accent, 0.01f);
                b.Box(s * 1.72f, 0.40f, -1.45f, 0.14f, 0.06f, 0.39f, accent, 0.025f);
                b.Box(s * 1.72f, 0.40f, 1.45f, 0.14f, 0.06f, 0.39f, accent, 0.025f);
                b.Box(s * 0.60f, 1.17f, 1.10f, 0.76f, 0.14f, 0.14f, Art.Steel, 0.025f);
            }
            // Converter turret.
            b.Box(0, 0.95f, 0.57f, 0.93f, 1.0f, 1.63f, Art.Steel, 0.13f);
            b.Box(0, 1.51f, 0.57f, 1.02f, 0.18f, 1.70f, ivory, 0.14f);
            b.Box(0, 1.62f, 0.63f, 0.69f, 0.045f, 1.23f, Art.Dark, 0.055f);
            // Six slats from z 0.13 to 1.08 in steps of 0.19.
            for (int i = 0; i < 6; i++) b.Box(0f, 1.66f, 0.13f + i * 0.19f, 0.58f, 0.035f, 0.06f, Art.Steel, 0.010f);
            b.Box(0f, 0.88f, -0.30f, 0.81f, 0.69f, 0.14f, ivory, 0.08f);
            b.Box(0f, 0.83f, -0.381f, 0.61f, 0.43f, 0.035f, Art.Dark, 0.045f);
            b.Box(0f, 0.77f, -0.406f, 0.45f, 0.23f, 0.025f, Art.OreColor, 0.03f);
            b.Box(0, 0.51f, -0.82f, 0.82f, 0.18f, 0.93f, Art.Steel, 0.070f);
            b.Box(0f, 0.61f, -0.82f, 0.64f, 0.06f, 0.89f, Art.Dark, 0.03f);
            // The inclusive bound gives six bars, from z -0.48 down to -1.23.
            for (int i = 0; i <= 5; i++) b.Box(0f, 0.65f, -0.48f - i * 0.15f, 0.57f, 0.06f, 0.065f, Art.Steel, 0.025f);
            for (int side = -1; side <= 1; side += 2) {
                b.Box(0.39f * side, 0.69f, -0.85f, 0.09f, 0.12f, 0.91f, ivory, 0.025f);
                for (int i = 0; i < 3; i++) b.Box(0.39f * side, 0.758f, -0.53f - i * 0.300f, 0.095f, 0.016f, 0.14f, Art.OreColor, 0.005f);
            }
            // Drawing carriage.
            b.Box(0, 0.37f, -1.62f, 0.82f, 0.06f, 0.55f, Art.Dark, 0.035f);
            for (int side = -1; side <= 1; side += 2) {
                b.Box(0.39f * side, 0.55f, -1.62f, 0.12f, 0.36f, 0.58f, Art.Steel, 0.020f);
                b.Box(0.39f * side, 0.75f, -1.62f, 0.15f, 0.07f, 0.60f, ivory, 0.025f);
                b.Box(0.39f * side, 0.791f, -1.65f, 0.155f, 0.012f, 0.14f, Art.OreColor, 0.005f);
            }
            b.Box(0, 0.55f, -1.88f, 0.82f, 0.36f, 0.10f, Art.Steel, 0.025f);
            b.Box(0, 0.75f, -1.88f, 0.86f, 0.07f, 0.12f, ivory, 0.025f);
            // Crane bridge and its rails.
            b.Box(0, 2.19f, -0.5f, 3.32f, 0.30f, 0.40f, ivory, 0.08f);
            b.Box(0, 2.19f, -0.709f, 2.72f, 0.11f, 0.025f, accent, 0.018f);
            b.Box(0, 2.37f, -0.5f, 2.90f, 0.06f, 0.18f, Art.Dark, 0.025f);
            b.Box(0, 2.035f, -0.5f, 2.79f, 0.06f, 0.14f, Art.Steel, 0.02f);
            // Closes the fixed architecture. Each moving part after this gets its own transform
            // and builder, so it can be moved on its own.
            b.Flush("Alloy station architecture");

            // The carriage and all billets move in local station space; renderer-only.
            var carriage = new GameObject("Transfer carriage").transform;
            carriage.SetParent(root.transform, false);
            // Sits above the crane bridge. Its parts are built in carriage space, so moving this
            // transform carries them all.
            carriage.localPosition = new Vector3(0, 2.40f, -0.50f);
            b = new Builder(art, carriage, meshes);
            b.Box(0, 0.02f, 0, 0.47f, 0.16f, 0.48f, Art.Steel, 0.065f);
            b.Box(0, 0.13f, 0, 0.31f, 0.08f, 0.29f, accent, 0.04f);
            // A thin dark hanger below the carriage ends in an ore-coloured load.
            b.Box(0, -0.29f, 0.01f, 0.065f, 0.52f, 0.065f, Art.Dark, 0.01f);
            b.Box(0, -0.55f, 0.01f, 0.29f, 0.14f, 0.23f, Art.OreColor, 0.04f);
            b.Flush("Crane carriage");

            var ingots = new Transform[3];
            for (int i = 0; i < ingots.Length; i++) {
                // Each billet is built at its own origin on its own transform, so the three can be
                // placed independently.
                var billet = new GameObject($"Cast alloy billet {i}").transform;
                billet.SetParent(root.transform, false);
                b = new Builder(art, billet, meshes);
                b.Box(0, 0, 0, 0.39f, 0.13f, 0.25f, Art.OreColor, 0.05f);
                b.Flush("Alloy billet");
                ingots[i] = billet;
            }
            // The animator gets the entity, the first BattleSession in the scene (null if there is
            // none), the moving transforms and every mesh built above. Evaluate(0f) runs only
            // after all of these are assigned.
            var animator = root.AddComponent<AlloySupplyAnimator>();
            animator.Entity = entity; animator.Session = Object.FindFirstObjectByType<BattleSession>();
            animator.Carriage = carriage; animator.Ingots = ingots; animator.Meshes = meshes.ToArray();
            animator.Evaluate(0f);
        }
    }
}
