/*
 * Builds a faceted fighter airframe from colored slabs and six-sided lofts. Each team slot gets
 * one mesh, built on first use and cached statically; every aircraft of that slot shares it, along
 * with one vertex-colour material. Geometry collects triangles with their own vertices and colors,
 * orients each one outward against an inside point, and Finish turns the lists into a Mesh. Build
 * then adds the exhaust to the same root.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Ember.Presentation
{
    public static class FighterModel
    {
        /// <summary>
        /// Slot 0 is team 0 and slot 1 covers every other team. Meshes stay cached for the life of
        /// the static class and are shared.
        /// </summary>
        static readonly Mesh[] meshes = new Mesh[2];
        static Material paintMaterial;

        public static void Build(Art art, GameObject root, int team)
        {
            // The 0.78 scale also shrinks the exhaust children that are added later.
            root.transform.localScale = Vector3.one * 0.78f;
            int index = team == 0 ? 0 : 1;
            if (meshes[index] == null) meshes[index] = Create(index);
            if (paintMaterial == null)
                paintMaterial = new Material(Resources.Load<Shader>("AircraftFactory")) { name = "Fighter vertex paint" };
            var model = new GameObject("Modern fighter airframe");
            model.transform.SetParent(root.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = meshes[index];
            model.AddComponent<MeshRenderer>().sharedMaterial = paintMaterial;
            // The airframe always uses the fighter nozzle layout, since bomber is left false.
            FighterExhaust.Build(root, team: team);
        }

        /// <summary>
        /// Coordinates put the nose at +Z (tip at z 2.02) and the tail toward -Z, with Y up and X
        /// mirrored left and right.
        /// </summary>
        static Mesh Create(int slot)
        {
            var g = new Geometry();
            Color ivory = Art.Ivory, inlay = Color.Lerp(ivory, Art.Steel, .55f);
            Color graphite = Art.Dark;
            // Only the team band and fin marking change between slots.
            Color markColor = slot == 0 ? Color.Lerp(Art.Teal, Art.Dark, .18f) : Art.Coral;
            Color glazing = new(.055f, .19f, .23f);

            // Fuselage, nose band, canopy frame and glazing.
            g.Loft(new[] { 2.02f, 1.36f, .6f, -.35f, -1.38f }, new[] { .015f, .2f, .43f, .61f, .49f },
                new[] { .29f, .42f, .5f, .46f, .38f }, new[] { .27f, .15f, .09f, .08f, .15f }, ivory);
            // A short inlay band wraps the nose between z 1.96 and 1.62.
            g.Loft(new[] { 1.96f, 1.62f }, new[] { .025f, .12f }, new[] { .3f, .355f }, new[] { .265f, .21f }, inlay);
            // The glazing loft after this frame is slightly shorter and narrower, so the graphite
            // frame shows around its edges.
            g.Loft(new[] { 1.22f, .91f, .4f, .17f }, new[] { .045f, .19f, .22f, .13f },
                new[] { .43f, .69f, .72f, .48f }, new[] { .4f, .445f, .46f, .44f }, graphite);
            g.Loft(new[] { 1.13f, .87f, .43f, .24f }, new[] { .035f, .16f, .18f, .1f },
                new[] { .455f, .685f, .705f, .51f }, new[] { .44f, .48f, .49f, .47f }, glazing);
            // Dorsal strip behind the canopy.
            g.Panel(new[] { V(-.027f, .711f, .44f), V(.027f, .711f, .44f), V(.023f, .692f, .86f), V(-.023f, .692f, .86f) },
                Vector3.up * .008f, inlay);

            // Two passes, at -1 then +1, mirror every part across x = 0.
            for (int direction = -1; direction <= 1; direction += 2)
            {
                // Main wing with its team band and flap strip.
                g.Panel(new[] { V(direction * .35f, .28f, .85f), V(direction * 1.66f, .23f, -.47f),
                    V(direction * 1.59f, .23f, -.88f), V(direction * .52f, .28f, -.66f) },
                    Vector3.up * .075f, ivory);
                // The thin 0.009 band lies on the wing as the team marking.
                g.Panel(new[] { V(direction * .86f, .347f, .26f), V(direction * 1.57f, .32f, -.46f),
                    V(direction * 1.53f, .321f, -.64f), V(direction * 1.02f, .341f, -.2f) },
                    Vector3.up * .009f, markColor);
                g.Panel(new[] { V(direction * .67f, .364f, -.53f), V(direction * 1.48f, .309f, -.73f),
                    V(direction * 1.46f, .309f, -.78f), V(direction * .69f, .364f, -.59f) },
                    Vector3.up * .008f, inlay);
                // Tailplane.
                g.Panel(new[] { V(direction * .4f, .3f, -.88f), V(direction * .98f, .28f, -1.19f),
                    V(direction * 1.1f, .28f, -1.56f), V(direction * .42f, .3f, -1.42f) },
                    Vector3.up * .055f, ivory);

                // Side intake duct with its front opening and rear nozzle face.
                g.Loft(new[] { .67f, .3f, -1.25f, -1.46f }, new[] { .15f, .22f, .2f, .15f },
                    new[] { .37f, .46f, .4f, .36f }, new[] { .12f, .09f, .1f, .17f }, inlay, direction * .34f);
                // At z 0.681 and 0.009 thick toward +Z, this plate sits just ahead of the duct
                // front at z 0.67, so it shows as the dark intake mouth.
                g.Panel(new[] { V(direction * .24f, .14f, .681f), V(direction * .48f, .14f, .681f),
                    V(direction * .47f, .34f, .681f), V(direction * .25f, .35f, .681f) },
                    Vector3.forward * .009f, graphite);
                // The face spans x 0.21 to 0.47 and y 0.19 to 0.35 at z -1.473, extending back.
                // FighterExhaust places the fighter's flame at (±0.34, 0.29, -1.48), which lands
                // on this face.
                g.Panel(new[] { V(direction * .21f, .19f, -1.473f), V(direction * .47f, .19f, -1.473f),
                    V(direction * .47f, .35f, -1.473f), V(direction * .21f, .35f, -1.473f) },
                    Vector3.back * .009f, graphite);

                // Canted fin with a team marking.
                g.Panel(new[] { V(direction * .41f, .39f, -.67f), V(direction * .66f, 1.03f, -1.02f),
                    V(direction * .69f, 1.02f, -1.33f), V(direction * .44f, .39f, -1.35f) },
                    Vector3.right * (direction * .055f), ivory);
                // The marking is 0.061 thick against the fin's 0.055, so it stands proud of the
                // fin on its outer side.
                g.Panel(new[] { V(direction * .61f, .88f, -1f), V(direction * .665f, 1.035f, -1.09f),
                    V(direction * .68f, 1.025f, -1.27f), V(direction * .625f, .88f, -1.24f) },
                    Vector3.right * (direction * .061f), markColor);

                // Ribs on the aft fuselage.
                for (int rib = 0; rib < 4; rib++)
                    g.Panel(new[] { V(direction * .23f, .474f, -.42f - rib * .12f), V(direction * .45f, .474f, -.42f - rib * .12f),
                        V(direction * .45f, .474f, -.455f - rib * .12f), V(direction * .23f, .474f, -.455f - rib * .12f) },
                        Vector3.up * .008f, graphite);
            }
            // The slot number in the name tells the two cached meshes apart.
            return g.Finish("Shared modern fighter " + slot);
        }

        static Vector3 V(float x, float y, float z) { return new(x, y, z); }

        /// <summary>
        /// Gathers parallel vertex, index and colour lists; every triangle adds three new vertices.
        /// </summary>
        sealed class Geometry
        {
            readonly List<Vector3> vertices = new();
            readonly List<int> indices = new();
            readonly List<Color> colors = new();

            /// <summary>
            /// If the face normal points toward the inside point, b and c are swapped so the
            /// triangle faces outward. For a flat triangle with the inside point below it, this
            /// yields an upward normal.
            /// </summary>
            void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 inside, Color color)
            {
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), (a + b + c) / 3 - inside) < 0)
                { var t = b; b = c; c = t; }
                // With unshared vertices, each face keeps a single flat colour and its own normal.
                int first = vertices.Count; vertices.Add(a); vertices.Add(b); vertices.Add(c);
                indices.Add(first); indices.Add(first + 1); indices.Add(first + 2);
                colors.Add(color); colors.Add(color); colors.Add(color);
            }

            /// <summary>
            /// Extrudes a convex ring along thickness into a closed slab; the fan triangulation
            /// assumes convexity. A four-point ring gives 4 cap triangles and 8 side triangles.
            /// </summary>
            public void Panel(Vector3[] ring, Vector3 thickness, Color color)
            {
                Vector3 inside = Vector3.zero;
                // The centroid is moved half the thickness along it, which puts the inside point
                // at the slab's centre.
                foreach (var p in ring) inside += p; inside = inside / ring.Length + thickness * .5f;
                for (int i = 1; i < ring.Length - 1; i++)
                {
                    Tri(ring[0], ring[i], ring[i + 1], inside, color);
                    Tri(ring[0] + thickness, ring[i] + thickness, ring[i + 1] + thickness, inside, color);
                }
                for (int i = 0; i < ring.Length; i++)
                {
                    // j wraps to 0, so the last side joins the final point back to the first.
                    int j = (i + 1) % ring.Length;
                    Tri(ring[i], ring[j], ring[j] + thickness, inside, color);
                    Tri(ring[i], ring[j] + thickness, ring[i] + thickness, inside, color);
                }
            }

            /// <summary>
            /// Each z station becomes a hexagon built from width, top and bottom. All arrays need
            /// z.Length entries, and at least two stations are required before any surface appears.
            /// For example, width 0.2, top 0.42 and bottom 0.15 give corners at x ±0.11 and side
            /// points at x ±0.2, y 0.29.
            /// </summary>
            public void Loft(float[] z, float[] width, float[] top, float[] bottom, Color color, float x = 0)
            {
                // {top-left, top-right, right, bottom-right, bottom-left, left}
                const int slots = 6;
                var rings = new Vector3[z.Length][];
                for (int s = 0; s < z.Length; s++)
                {
                    float w = width[s], t = top[s], bt = bottom[s];
                    // The side points sit 52% of the way from bottom to top.
                    float mid = Mathf.Lerp(bt, t, .52f);
                    rings[s] = new[]
                    {
                        V(x - w * .55f, t, z[s]), V(x + w * .55f, t, z[s]), V(x + w, mid, z[s]),
                        V(x + w * .55f, bt, z[s]), V(x - w * .55f, bt, z[s]), V(x - w, mid, z[s])
                    };
                }
                for (int loft = 0; loft < z.Length - 1; loft++)
                {
                    var r0 = rings[loft]; var r1 = rings[loft + 1];
                    // The inside point is the segment's centre on the loft axis, used only to
                    // orient its triangles.
                    var inside = V(x, (top[loft] + bottom[loft] + top[loft + 1] + bottom[loft + 1]) * .25f, (z[loft] + z[loft + 1]) * .5f);
                    for (int edge = 0; edge < slots; edge++)
                    {
                        int next = (edge + 1) % slots;
                        Tri(r0[edge], r0[next], r1[next], inside, color);
                        Tri(r0[edge], r1[next], r1[edge], inside, color);
                    }
                    // End caps close the first and the last ring.
                    if (loft == 0)
                        for (int edge = 1; edge < slots - 1; edge++)
                            Tri(r0[0], r0[edge], r0[edge + 1], inside, color);
                    // With exactly two stations, both caps come from the same single segment.
                    if (loft == z.Length - 2)
                        for (int edge = 1; edge < slots - 1; edge++)
                            Tri(r1[0], r1[edge], r1[edge + 1], inside, color);
                }
            }

            public Mesh Finish(string name)
            {
                var mesh = new Mesh { name = name };
                mesh.SetVertices(vertices); mesh.SetTriangles(indices, 0); mesh.SetColors(colors);
                // Because no vertex is shared, RecalculateNormals yields one normal per face,
                // which gives the faceted look.
                mesh.RecalculateNormals(); mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
