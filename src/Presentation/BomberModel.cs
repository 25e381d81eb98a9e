/*
 * Builds a procedural flying-wing aircraft mesh with per-vertex colors and attaches it under a
 * given root object, along with an exhaust effect. Build creates, on first use, one mesh per team
 * slot and one material shared by both slots, then reuses them on later calls. Create samples the
 * wing skin through Surface over a span-by-chord grid for each mirrored half, then adds fixed
 * detail panels and lines. All geometry goes into a Geometry accumulator, which orients each
 * triangle against a hint normal and produces the finished Mesh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Ember.Presentation
{
    public static class BomberModel
    {
        /// <summary>
        /// Cache indexed by slot: 0 for team 0 and 1 for every other team, each built at most once.
        /// </summary>
        private static readonly Mesh[] meshes = new Mesh[2];
        /// <summary>
        /// Spanwise stations for one half, from the centerline out to the 2.85 tip; front and rear
        /// give the leading and trailing edge z at the same stations, so all three arrays must keep
        /// the same length.
        /// </summary>
        private static readonly float[] span = { 0f, .32f, .72f, 1.12f, 1.52f, 2.12f, 2.85f };
        private static readonly float[] front = { 1.48f, 1.24f, .92f, .6f, .28f, -.20f, -.79f };
        private static readonly float[] rear = { -.67f, -.96f, -1.32f, -.96f, -1.3f, -.82f, -.83f };
        /// <summary>
        /// Chord fractions from leading edge (0) to trailing edge (1): six entries give five
        /// chordwise strips.
        /// </summary>
        private static readonly float[] chord = { 0f, .12f, .34f, .62f, .86f, 1f };
        private static Material material;
        public static void Build(GameObject root, int team)
        {
            root.transform.localScale = Vector3.one * 1.08f;
            // Any nonzero team, e.g. 3, shares slot 1.
            int side = team == 0 ? 0 : 1;
            if (meshes[side] == null) meshes[side] = Create(side);
            if (material == null)
            {
                material = new Material(Resources.Load<Shader>("AircraftFactory")) { name = "Bomber graphite paint" };
            }

            GameObject body = new GameObject("Flying wing airframe");
            body.transform.SetParent(root.transform, false);
            body.AddComponent<MeshFilter>().sharedMesh = meshes[side];
            body.AddComponent<MeshRenderer>().sharedMaterial = material;
            FighterExhaust.Build(root, true, team);
        }

        private static Vector3 Surface(float x, float t, bool top = true)
        {
            float ax = Mathf.Abs(x); int segment = 0;
            while (segment < span.Length - 2 && ax > span[segment + 1]) segment++;
            float lateral = Mathf.InverseLerp(span[segment], span[segment + 1], ax);
            float z = Mathf.Lerp(Mathf.Lerp(front[segment], front[segment + 1], lateral), Mathf.Lerp(rear[segment], rear[segment + 1], lateral), t);
            // Thickness falls from .24 at the centerline to .012 at the tip.
            float thickness = Mathf.Lerp(.24f, .012f, Mathf.Pow(ax / 2.85f, .65f));
            // The sine is zero at both edges and peaks at mid-chord; the lower skin bulges to 48%
            // of the upper depth.
            float y = .23f + Mathf.Sin(t * Mathf.PI) * (top ? thickness : -thickness * .48f);
            return new Vector3(x, y, z);
        }

        private static Mesh Create(int slot)
        {
            Geometry g = new Geometry();
            Color graphite = new Color(.245f, .265f, .285f), charcoal = new Color(.12f, .14f, .16f), edge = new Color(.31f, .33f, .35f);
            Color dark = new Color(.035f, .045f, .055f), accent = slot == 0 ? Art.Teal : Art.Coral;
            // side runs -1 then +1, mirroring every part across x=0.
            for (int side = -1; side <= 1; side += 2)
            {
                for (int s = 0; s < span.Length - 1; s++)
                    for (int c = 0; c < chord.Length - 1; c++)
                    {
                        float rootX = side * span[s], tipX = side * span[s + 1], inner = chord[c], outer = chord[c + 1];
                        // The leading strip (c==0) gets the edge color; top skins face up, bottom
                        // skins face down.
                        g.Quad(Surface(rootX, inner), Surface(tipX, inner), Surface(tipX, outer), Surface(rootX, outer), c == 0 ? edge : graphite, Vector3.up);
                        g.Quad(Surface(rootX, inner, false), Surface(tipX, inner, false), Surface(tipX, outer, false), Surface(rootX, outer, false), charcoal, Vector3.down);
                    }
                // Panel lines sit on the inner stations 1 to 5, so s+1 stays within span.
                for (int s = 1; s < span.Length - 1; s++)
                {
                    g.Line(Surface(side * span[s], .7f), Surface(side * span[s], .96f), .009f, charcoal);
                    g.Line(Surface(side * span[s], .86f), Surface(side * span[s + 1], .86f), .009f, charcoal);
                }
                // Lifted .006 so the accent panel sits just above the skin it covers rather than
                // sharing its plane.
                g.Quad(Surface(side * 1.72f, .46f) + Vector3.up * .006f, Surface(side * 2.13f, .46f) + Vector3.up * .006f, Surface(side * 2.13f, .52f) + Vector3.up * .006f, Surface(side * 1.72f, .52f) + Vector3.up * .006f, accent, Vector3.up);
                float nx = side * .53f;
                g.Quad(new Vector3(nx - .18f, .438f, .47f), new Vector3(nx + .18f, .438f, .47f), new Vector3(nx + .2f, .49f, .12f), new Vector3(nx - .2f, .49f, .12f), edge, Vector3.up);
                g.Quad(new Vector3(nx - .145f, .447f, .44f), new Vector3(nx + .145f, .447f, .44f), new Vector3(nx + .145f, .493f, .22f), new Vector3(nx - .145f, .493f, .22f), dark, Vector3.up);
                g.Quad(new Vector3(nx - .2f, .49f, .12f), new Vector3(nx + .2f, .49f, .12f), new Vector3(nx + .17f, .285f, -.98f), new Vector3(nx - .17f, .285f, -.98f), graphite, Vector3.up);
                // Side walls of the raised structure at nx, each hinted outward with (wing, 1, 0).
                for (int wing = -1; wing <= 1; wing += 2)
                    g.Quad(new Vector3(nx + wing * .2f, .49f, .12f), new Vector3(nx + wing * .17f, .285f, -.98f), new Vector3(nx + wing * .24f, .27f, -.98f), new Vector3(nx + wing * .27f, .36f, .12f), graphite, new Vector3(wing, 1, 0));
                g.Quad(new Vector3(nx - .17f, .285f, -.98f), new Vector3(nx + .17f, .285f, -.98f), new Vector3(nx + .17f, .21f, -1.145f), new Vector3(nx - .17f, .21f, -1.145f), dark, Vector3.up);
                g.Line(new Vector3(nx - .17f, .218f, -1.145f), new Vector3(nx + .17f, .218f, -1.145f), .019f, edge);
                g.Quad(new Vector3(side * .025f, .389f, 1.04f), new Vector3(side * .18f, .362f, .94f), new Vector3(side * .255f, .462f, .65f), new Vector3(side * .025f, .502f, .69f), new Color(.065f, .15f, .19f), Vector3.up);
                g.Line(new Vector3(side * .025f, .506f, .69f), new Vector3(side * .255f, .466f, .65f), .012f, edge);
                g.Line(new Vector3(side * .29f, .113f, .25f), new Vector3(side * .29f, .137f, -.49f), .012f, dark);
            }
            // The slot number in the name keeps the two cached meshes distinct.
            return g.Finish("Shared flying wing bomber " + slot);
        }

        /// <summary>
        /// Every triangle gets its own three vertices, so no vertex is shared; RecalculateNormals
        /// therefore yields one normal per face and colors never blend between faces.
        /// </summary>
        private sealed class Geometry
        {
            private readonly List<Vector3> vertices = new List<Vector3>();
            private readonly List<int> triangles = new List<int>();
            private readonly List<Color> colors = new List<Color>();
            private void Tri(Vector3 a, Vector3 b, Vector3 c, Color color, Vector3 normal)
            {
                // Swaps b and c when the winding's cross product points against the hint normal; a
                // degenerate triangle (dot 0) is left as is.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), normal) < 0) { Vector3 t = b; b = c; c = t; }
                int i = vertices.Count; vertices.Add(a); vertices.Add(b); vertices.Add(c); colors.Add(color); colors.Add(color); colors.Add(color);
                triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2);
            }
            /// <summary>
            /// Split along the a-c diagonal; each half is oriented on its own.
            /// </summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color, Vector3 normal) { Tri(a, b, c, color, normal); Tri(a, c, d, color, normal); }
            public void Line(Vector3 a, Vector3 b, float width, Color color)
            {
                // The offset is horizontal and perpendicular to a-b, giving the full requested
                // width, and both ends rise .004 to sit above the surface.
                Vector3 side = Vector3.Cross(b - a, Vector3.up).normalized * width * .5f; a += Vector3.up * .004f; b += Vector3.up * .004f;
                Quad(a - side, a + side, b + side, b - side, color, Vector3.up);
            }
            public Mesh Finish(string name)
            {
                Mesh mesh = new Mesh { name = name };
                // Vertices go in before triangles, since triangle indices must refer to existing
                // vertices.
                mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.SetColors(colors);
                mesh.RecalculateNormals(); mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
