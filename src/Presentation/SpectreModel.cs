/*
 * Builds a stylised fighter airframe under a given root, plus an exhaust core mesh and flame,
 * smoke and contrail placements for each engine. The airframe is a vertex-coloured mesh generated
 * once per team variant, drawn with one shared material. Meshes and material are cached in static
 * fields and shared by every aircraft, so later calls only add components. Generation goes through
 * the private Geometry builder, which collects unshared triangles with flat or looked-up smooth
 * normals. Hull must run before any SurfaceLine, which samples the hull it records, and Finish
 * turns the lists into a Mesh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Ember.Presentation
{
    public static class SpectreModel
    {
        /// <summary>
        /// Index 0 holds the team-0 mesh and index 1 the mesh for every other team; both are filled
        /// lazily by Build.
        /// </summary>
        private static readonly Mesh[] meshes = new Mesh[2];
        /// <summary>
        /// One material serves all airframes and all exhaust cores; it is created on the first
        /// Build.
        /// </summary>
        private static Material material;
        /// <summary>
        /// One exhaust core mesh is shared by both engines of every aircraft.
        /// </summary>
        private static Mesh exhaustMesh;
        /// <summary>
        /// Overwrites root's scale to 0.54. By the time the loop after FighterExhaust.Build runs,
        /// root must hold children named Jet Flame, Takeoff smoke and White contrail with suffix L
        /// and R, and the flames must carry a ParticleSystem.
        /// </summary>
        public static void Build(GameObject root, int team)
        {
            // The two variants differ only in the identity stripe colour.
            int variant = team == 0 ? 0 : 1;
            root.transform.localScale = Vector3.one * 0.54f;
            if (meshes[variant] == null)
                meshes[variant] = Create(variant);
            if (material == null)
            {
                material = new Material(
                    Resources.Load<Shader>("SpectreAirframe"));
                material.name =
                    "Spectre titanium and smoked glass";
            }
            var surface = new GameObject("Spectre airframe");
            surface.transform.SetParent(root.transform, false);
            surface.AddComponent<MeshFilter>().sharedMesh =
                meshes[variant];
            surface.AddComponent<MeshRenderer>()
                .sharedMaterial = material;
            FighterExhaust.Build(root, false, team);
            // The left engine sits at x -0.6 and the right at +0.6, matching the s * 0.6 nacelle
            // offset in Create.
            foreach (string side in new[] { "L", "R" })
            {
                float x = side == "L" ? -0.6f : 0.6f;
                Transform flameTransform = root.transform.Find(
                    "Jet Flame " + side);
                // Exhaust opening in the flattened engine belly.
                flameTransform.localPosition = V(x, 0.3f, -3.035f);
                if (exhaustMesh == null)
                {
                    exhaustMesh = new Mesh();
                    exhaustMesh.name =
                        "F-47 rectangular afterburner core";
                    exhaustMesh.vertices = new[]
                    {
                        V(-0.165f, -0.08f, 0.005f),
                        V(0.165f, -0.08f, 0.005f),
                        V(0.165f, 0.08f, 0.005f),
                        V(-0.165f, 0.08f, 0.005f)
                    };
                    exhaustMesh.triangles = new[] {
                        0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
                    // Colours run from orange on the lower edge (y -0.08) to blue on the upper.
                    // The alpha of 2.1 is stored as given, because Color does not clamp.
                    exhaustMesh.colors = new[]
                    {
                        new Color(1f, 0.36f, 0.035f, 2.1f),
                        new Color(1f, 0.36f, 0.035f, 2.1f),
                        new Color(0.28f, 0.28f, 1f, 2.1f),
                        new Color(0.28f, 0.28f, 1f, 2.1f)
                    };
                    // Both windings share the four vertices, so the normals are set to face aft
                    // (local +Z, as the nozzle is turned round) rather than recalculated, which
                    // would cancel them out.
                    exhaustMesh.normals = new[] { Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward };
                    exhaustMesh.RecalculateBounds();
                }
                // The flame object keeps its particle system and also gets the core mesh with the
                // airframe material.
                flameTransform.gameObject
                    .AddComponent<MeshFilter>().sharedMesh = exhaustMesh;
                flameTransform.gameObject
                    .AddComponent<MeshRenderer>().sharedMaterial = material;
                var flame = flameTransform
                    .GetComponent<ParticleSystem>();
                // The module is a handle onto the particle system, so assigning color.color below
                // takes effect without writing the module back.
                var color = flame.colorOverLifetime;
                var gradient = new Gradient();
                // Particles start bluish, turn orange by 40 percent of their lifetime and end deep
                // red, fading from 0.8 alpha to transparent.
                gradient.SetKeys(new[]
                {
                    new GradientColorKey(new Color(0.48f, 0.4f, 1f), 0),
                    new GradientColorKey(new Color(1f, 0.48f, 0.1f), 0.4f),
                    new GradientColorKey(new Color(1f, 0.18f, 0.02f), 1)
                }, new[]
                {
                    new GradientAlphaKey(0.8f, 0),
                    new GradientAlphaKey(0.5f, 0.35f),
                    new GradientAlphaKey(0, 1)
                });
                color.color = gradient;
                // Smoke sits at the flame origin; the contrail starts 0.095 further aft.
                root.transform.Find("Takeoff smoke " + side)
                    .localPosition = V(x, 0.3f, -3.035f);
                root.transform.Find("White contrail " + side)
                    .localPosition = V(x, 0.3f, -3.13f);
            }
        }
        private static Vector3 V(float x, float y, float z) =>
            new Vector3(x, y, z);
        /// <summary>
        /// Builds the whole airframe in one Geometry: the hull, the cockpit cavity, then for each
        /// side a nacelle, engine face, nozzle, tail and surface line work. The nose points to +z
        /// and the tail to -z, and each side's x values are mirrored by s. Each colour's alpha is
        /// baked into the vertex colours together with RGB.
        /// </summary>
        private static Mesh Create(int variant)
        {
            var g = new Geometry();
            Color glass = new Color(0.26f, 0.28f, 0.305f, 0.78f);
            Color edge = new Color(0.48f, 0.49f, 0.5f, 0.7f);
            Color glassDepth = new Color(0.016f, 0.022f, 0.03f, 0.3f);
            Color blackCockpit = new Color(0.055f, 0.047f, 0.042f, 1f);
            Color bright = new Color(0.38f, 0.395f, 0.415f, 0.6f);
            Color shade = new Color(0.12f, 0.14f, 0.17f, 0.72f);
            Color identity = variant == 0
                ? new Color(0.18f, 0.66f, 0.71f, 0.6f)
                : new Color(0.88f, 0.3f, 0.2f, 0.6f);

            // Ten stations run from the nose at z 4.15 to the tail at -3.03, each with a
            // half-span, a core half-width and a crown height. The first station's 0.005 span
            // narrows the nose almost to a point.
            g.Hull(
                new[] { 4.15f, 3.55f, 2.7f, 1.7f, 0.55f, -0.45f,
                -1.38f, -2.2f, -2.82f, -3.03f },
                new[] { 0.005f, 0.115f, 0.265f, 0.43f, 0.52f, 0.71f,
                1.44f, 1.73f, 1.2f, 0.57f },
                new[] { 0.012f, 0.08f, 0.18f, 0.29f, 0.35f, 0.4f,
                0.44f, 0.46f, 0.47f, 0.45f },
                new[] { 0.195f, 0.26f, 0.34f, 0.43f, 0.52f, 0.59f,
                0.62f, 0.58f, 0.48f, 0.38f }, glass);

            // An actual cavity lined with matte black; the
            // transparent canopy floats just above it.
            g.Loft(new[] { 2.65f, 2.43f, 2.13f, 1.8f, 1.48f },
                new[] { 0.008f, 0.062f, 0.088f, 0.082f, 0.012f },
                new[] { 0.355f, 0.4f, 0.457f, 0.491f, 0.47f },
                new[] { 0.34f, 0.37f, 0.4f, 0.43f, 0.44f }, glassDepth, 0, true);
            // This loft is narrower than the one above at every station and sits slightly higher
            // in both top and bottom.
            g.Loft(new[] { 2.6f, 2.41f, 2.13f, 1.81f, 1.53f },
                new[] { 0.004f, 0.048f, 0.072f, 0.065f, 0.007f },
                new[] { 0.37f, 0.418f, 0.475f, 0.509f, 0.487f },
                new[] { 0.359f, 0.395f, 0.43f, 0.45f, 0.46f }, blackCockpit, 0, true);

            // s is -1 for the left side and +1 for the right; every x in this loop is multiplied
            // by it.
            for (int side = -1; side <= 1; side += 2)
            {
                float s = side;
                // Smooth-shaded nacelle centred at x = s * 0.6, running from z -0.52 to -2.89.
                g.Loft(new[] { -0.52f, -0.87f, -1.31f,
                    -1.87f, -2.46f, -2.89f },
                    new[] { 0.005f, 0.105f, 0.18f, 0.215f,
                    0.215f, 0.19f },
                    new[] { 0.38f, 0.48f, 0.61f, 0.72f, 0.72f, 0.48f },
                    new[] { 0.28f, 0.29f, 0.28f, 0.25f, 0.225f, 0.21f },
                    shade, s * 0.6f, true);
                // Interior engine face plate.
                g.Solid(new[] {
                    V(s * 0.53f, 0.31f, -0.63f),
                    V(s * 0.69f, 0.31f, -0.79f),
                    V(s * 0.71f, 0.405f, -0.81f),
                    V(s * 0.56f, 0.412f, -0.66f)
                }, V(s * 0.006f, 0, 0), glassDepth);
                // A short nozzle section without smooth normals continues the nacelle to z -3.015.
                g.Loft(new[] { -2.77f, -3.015f },
                    new[] { 0.215f, 0.19f },
                    new[] { 0.46f, 0.4f },
                    new[] { 0.18f, 0.205f }, shade, s * 0.6f);
                // Exhaust nozzle face. The visible fire core is a
                // separate lit mesh emerging from this opening.
                g.Solid(new[] { V(s * 0.43f, 0.215f, -3.025f),
                    V(s * 0.77f, 0.215f, -3.025f),
                    V(s * 0.77f, 0.385f, -3.025f),
                    V(s * 0.43f, 0.385f, -3.025f) },
                    Vector3.back * 0.008f, glassDepth);
                // Raised titanium vertical tail with a real edge.
                g.Solid(new[] {
                    V(s * 0.59f, 0.64f, -1.92f),
                    V(s * 0.67f, 0.98f, -2.59f),
                    V(s * 0.71f, 0.86f, -2.78f),
                    V(s * 0.62f, 0.44f, -2.89f)
                }, V(s * 0.023f, 0, 0), shade);
                // Hull and wing edges. Each is intersecting
                // panel geometry, not a painted stripe.
                g.SurfaceLine(s * 0.29f, 2.42f, s * 0.44f, 0.59f,
                    0.009f, bright);
                // Each segment begins where the previous one ended, tracing one outline from
                // (0.29, 2.42) back to (1.12, -2.68).
                g.SurfaceLine(s * 0.44f, 0.59f, s * 0.59f, -0.40f,
                    0.009f, bright);
                g.SurfaceLine(s * 0.59f, -0.40f, s * 1.40f, -1.50f,
                    0.010f, edge);
                g.SurfaceLine(s * 1.40f, -1.50f, s * 1.61f, -2.17f,
                    0.010f, edge);
                g.SurfaceLine(s * 1.61f, -2.17f, s * 1.12f, -2.68f,
                    0.010f, bright);
                // A separate two-segment line runs from (0.73, -2.55) to (1.49, -2.12).
                g.SurfaceLine(s * 0.73f, -2.55f, s * 1.28f, -2.31f,
                    0.012f, glassDepth);
                g.SurfaceLine(s * 1.28f, -2.31f, s * 1.49f, -2.12f,
                    0.012f, glassDepth);
                // These four segments close a quadrilateral; the last one returns to (0.18, 0.05).
                g.SurfaceLine(s * 0.18f, 0.05f, s * 0.30f, -0.22f,
                    0.006f, bright);
                g.SurfaceLine(s * 0.30f, -0.22f, s * 0.28f, -0.66f,
                    0.006f, bright);
                g.SurfaceLine(s * 0.28f, -0.66f, s * 0.18f, -0.50f,
                    0.006f, bright);
                g.SurfaceLine(s * 0.18f, -0.50f, s * 0.18f, 0.05f,
                    0.006f, bright);
                // Sixteen chords of PI/8 each close a full circle of radius 0.046 around (1.28,
                // -2.03).
                for (int step = 0; step < 16; step++)
                {
                    float a0 = step * Mathf.PI / 8;
                    float a1 = (step + 1) * Mathf.PI / 8;
                    g.SurfaceLine(s * (1.28f + 0.046f * Mathf.Cos(a0)),
                        -2.03f + 0.046f * Mathf.Sin(a0),
                        s * (1.28f + 0.046f * Mathf.Cos(a1)),
                        -2.03f + 0.046f * Mathf.Sin(a1), 0.009f, bright);
                }
                // A short stripe, 0.13 long; it is the only geometry whose colour depends on the
                // variant.
                g.SurfaceLine(s * 0.21f, 1.15f, s * 0.21f, 1.02f,
                    0.013f, identity);
                // Red on the left wing and green on the right, as navigation lights go.
                Color navigation = s < 0
                    ? new Color(1.0f, 0.1f, 0.06f, 0.2f)
                    : new Color(0.13f, 1.0f, 0.37f, 0.2f);
                // A dab 0.06 long and 0.03 wide near the wing tip.
                g.SurfaceLine(s * 1.672f, -2.15f, s * 1.666f, -2.21f,
                    0.030f, navigation);
            }
            // The suffix 0 or 1 keeps the two cached meshes distinguishable by name.
            return g.Finish("F-47 arrowhead shared airframe faction " +
                variant);
        }

        /// <summary>
        /// Collects triangles into parallel vertex, normal, colour and index lists. Each triangle
        /// adds three new vertices, so no vertex is shared and flat faces keep hard edges. One
        /// instance builds one mesh, and Create makes a fresh one per variant.
        /// </summary>
        private sealed class Geometry
        {
            private readonly List<Vector3> vertices =
                new List<Vector3>();
            private readonly List<Vector3> normals =
                new List<Vector3>();
            private readonly List<int> indices = new List<int>();
            private readonly List<Color> colors = new List<Color>();
            /// <summary>
            /// Both fields are set by Hull and read by SurfaceHeight; they stay null until Hull
            /// runs.
            /// </summary>
            Vector3[][] hullRings;
            float[] hullZ;
            /// <summary>
            /// Smooth normals are keyed by exact vertex position. Hull and smooth Lofts fill the
            /// dictionary and Emit reads it; a later entry at the same position replaces an earlier
            /// one.
            /// </summary>
            private readonly Dictionary<Vector3, Vector3> surfaceNormals = new Dictionary<Vector3, Vector3>();

            /// <summary>
            /// Reorders the corners so the cross-product normal points away from inside: if it
            /// points toward inside, b and c swap. Example: for a triangle in the plane y = 0 with
            /// inside below it, the normal ends up pointing +y.
            /// </summary>
            private void Tri(Vector3 a, Vector3 b, Vector3 c,
                Vector3 inside, Color color, bool smooth = false)
            {
                if (Vector3.Dot(Vector3.Cross(b - a, c - a),
                    (a + b + c) / 3 - inside) < 0)
                {
                    Vector3 swap = b; b = c; c = swap;
                }
                Emit(a, b, c, color, smooth);
            }
            /// <summary>
            /// Emit keeps the winding as given. With smooth, each corner's normal must already be
            /// in surfaceNormals or the lookup throws; otherwise all three corners get the face
            /// normal.
            /// </summary>
            private void Emit(Vector3 a, Vector3 b, Vector3 c,
                Color color, bool smooth = false)
            {
                Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
                int first = vertices.Count;
                foreach (var vertex in new[] { a, b, c })
                {
                    vertices.Add(vertex);
                    colors.Add(color);
                    normals.Add(smooth
                        ? surfaceNormals[vertex]
                        : normal);
                }
                indices.Add(first);
                indices.Add(first + 1);
                indices.Add(first + 2);
            }
            /// <summary>
            /// Builds a slab extruded straight up by depth.
            /// </summary>
            public void Panel(Vector3[] ring, float depth, Color color)
            {
                Solid(ring, Vector3.up * depth, color);
            }
            /// <summary>
            /// Extrudes a flat ring along thickness into a closed slab. Caps are fanned from
            /// ring[0], which suits convex rings. The side walls are oriented against the ring
            /// centroid moved half the thickness.
            /// </summary>
            public void Solid(Vector3[] ring, Vector3 thickness,
                Color color)
            {
                Vector3 inside = Vector3.zero;
                foreach (var vertex in ring)
                    inside += vertex;
                inside = inside / ring.Length + thickness * 0.5f;
                // Independent unshared faces; quads retain explicit edges.
                for (int i = 1; i < ring.Length - 1; i++)
                {
                    Vector3 centre = (ring[0] + ring[i] + ring[i + 1])
                        / 3;
                    // Each cap's reference point lies half the thickness toward the other cap. As
                    // a result the first cap faces against thickness and the offset cap faces
                    // along it.
                    Tri(ring[0], ring[i], ring[i + 1],
                        centre + thickness * 0.5f, color);
                    Tri(ring[0] + thickness,
                        ring[i] + thickness,
                        ring[i + 1] + thickness,
                        centre + thickness * 0.5f, color);
                }
                for (int i = 0; i < ring.Length; i++)
                {
                    // Each ring edge becomes a wall quad of two triangles; next wraps to 0 for the
                    // closing edge.
                    int next = (i + 1) % ring.Length;
                    Tri(ring[i], ring[next],
                        ring[next] + thickness, inside, color);
                    Tri(ring[i], ring[next] + thickness,
                        ring[i] + thickness, inside, color);
                }
            }
            /// <summary>
            /// Builds a flat strip of the given width: the cross product with up gives the
            /// horizontal perpendicular, halved, and the quad is extruded 0.004 upward.
            /// </summary>
            public void Line(Vector3 a, Vector3 b, float width,
                Color color)
            {
                Vector3 normal = Vector3.Cross(
                    (b - a).normalized, Vector3.up) * width * 0.5f;
                Panel(new[] {
                    a - normal, a + normal, b + normal, b - normal
                }, 0.004f, color);
            }
            /// <summary>
            /// Builds a closed fuselage from one 14-point ring per station and stores the rings and
            /// z values for SurfaceHeight. It then surfaces the sides with smooth normals and caps
            /// both ends flat. All four arrays need the same length as z.
            /// </summary>
            public void Hull(float[] z, float[] width, float[] core,
                float[] top, Color color)
            {
                hullZ = z;
                hullRings = new Vector3[z.Length][];
                for (int frame = 0; frame < z.Length; frame++)
                {
                    float span = width[frame];
                    // coreHalf is capped at 70 percent of span, and section at 0.34 or 80 percent
                    // of span. Example at station 7 (span 1.73, core 0.46, top 0.58): coreHalf
                    // 0.46, section 0.34, shoulder 0.362, belly 0.24, tip 0.505, lower 1.095.
                    float coreHalf = Mathf.Min(core[frame], span * 0.7f);
                    float datum = top[frame];
                    float section = Mathf.Min(0.34f, span * 0.8f);
                    float shoulder = datum - section * 0.64f;
                    float belly = datum - section;
                    float tip = datum - section * 0.22f;
                    float lower = coreHalf
                        + (span - coreHalf) * 0.5f;
                    // Points run from the crown centre (0) across the right side to the wing tip
                    // (4) and the belly centre (7), then mirror up the left side. SurfaceHeight
                    // relies on points 0 to 4 being the upper right surface.
                    hullRings[frame] = new[] {
                        V(0, datum, z[frame]),
                        V(coreHalf * 0.55f, datum - section * 0.045f, z[frame]),
                        V(coreHalf, tip, z[frame]),
                        V(lower, shoulder + section * 0.1f, z[frame]),
                        V(span, shoulder, z[frame]),
                        V(span * 0.965f, shoulder - section * 0.12f, z[frame]),
                        V(coreHalf, belly + section * 0.12f, z[frame]),
                        V(0, belly, z[frame]),
                        V(-coreHalf, belly + section * 0.12f, z[frame]),
                        V(-span * 0.965f, shoulder - section * 0.12f, z[frame]),
                        V(-span, shoulder, z[frame]),
                        V(-lower, shoulder + section * 0.1f, z[frame]),
                        V(-coreHalf, tip, z[frame]),
                        V(-coreHalf * 0.55f, datum - section * 0.045f, z[frame])
                    };
                }
                // Shared-vertex surfacing gives every continuous facet a normal.
                for (int frame = 0; frame < z.Length; frame++)
                {
                    for (int point = 0; point < 14; point++)
                    {
                        // Normals use central differences: around the ring from the previous to
                        // the next point, and along the hull from the previous to the next
                        // station, one-sided at the end stations. Their cross product is stored
                        // under the vertex position.
                        int back = Mathf.Max(0, frame - 1);
                        int front = Mathf.Min(z.Length - 1, frame + 1);
                        Vector3 circumferential = hullRings[frame][(point + 1) % 14] - hullRings[frame][(point + 14 - 1) % 14];
                        Vector3 longitudinal = hullRings[front][point] - hullRings[back][point];
                        Vector3 normal = Vector3.Cross(circumferential, longitudinal).normalized;
                        surfaceNormals[hullRings[frame][point]] = normal;
                    }
                }
                for (int frame = 0; frame < z.Length - 1; frame++)
                {
                    for (int point = 0; point < 14; point++)
                    {
                        // Two triangles per quad join stations frame and frame+1; Emit is called
                        // directly, so the listed order sets the winding.
                        int next = (point + 1) % 14;
                        Emit(hullRings[frame][point], hullRings[frame][next], hullRings[frame + 1][next], color, true);
                        Emit(hullRings[frame][point], hullRings[frame + 1][next], hullRings[frame + 1][point], color, true);
                    }
                    // The end caps fan from point 0 over points 1 to 13, giving 12 triangles each.
                    // They have opposite winding at nose and tail and use flat normals.
                    if (frame == 0)
                        for (int point = 1; point < 13; point++)
                            Emit(hullRings[0][0], hullRings[0][point + 1], hullRings[0][point], color);
                    if (frame == z.Length - 2)
                        for (int point = 1; point < 13; point++)
                            Emit(hullRings[frame + 1][0], hullRings[frame + 1][point], hullRings[frame + 1][point + 1], color);
                }
            }
            /// <summary>
            /// Returns the height of the hull's upper surface at (x, z) plus 0.004, so line work
            /// sits just above the hull faces. x is mirrored, so both sides read the right half.
            /// </summary>
            private float SurfaceHeight(float x, float z)
            {
                x = Mathf.Abs(x);
                int frame = 0;
                // hullZ falls from nose to tail, so this finds the station pair bracketing z and
                // stops at the last pair. Example: z = 0.05 passes 3.55, 2.7, 1.7 and 0.55, then
                // stops at frame 4, between 0.55 and -0.45, with blend 0.5.
                while (frame < hullZ.Length - 2 && z < hullZ[frame + 1])
                    frame++;
                // InverseLerp clamps, so a z beyond the nose or tail takes the end station's
                // values.
                float blend = Mathf.InverseLerp(hullZ[frame],
                    hullZ[frame + 1], z);
                const int quarter = 4;
                // Ring order is crown centre -> core -> core tip -> outer shoulder -> wing tip.
                for (int node = 0; node < quarter; node++)
                {
                    // Interpolates consecutive upper ring points between the two stations and uses
                    // the first segment whose outer end reaches x. The last segment, out to the
                    // wing tip, also takes any x beyond it, where the clamped InverseLerp returns
                    // the tip height.
                    Vector3 near = Vector3.Lerp(
                        hullRings[frame][node],
                        hullRings[frame + 1][node], blend);
                    Vector3 far = Vector3.Lerp(
                        hullRings[frame][node + 1],
                        hullRings[frame + 1][node + 1], blend);
                    if (x <= far.x || node == quarter - 1)
                        return Mathf.Lerp(near.y, far.y,
                            Mathf.InverseLerp(near.x, far.x, x)) + 0.004f;
                }
                return 0;
            }
            /// <summary>
            /// Lays a strip of the given width over the hull from (ax, az) to (bx, bz), in pieces
            /// no longer than 0.12 and at most 24 pieces, each corner at its own sampled height.
            /// Example: (0.29, 2.42) to (0.44, 0.59) is about 1.84 long, giving 16 pieces.
            /// </summary>
            public void SurfaceLine(float ax, float az,
                float bx, float bz, float width, Color color)
            {
                int parts = Mathf.Clamp(Mathf.CeilToInt(
                    Vector2.Distance(new Vector2(ax, az),
                    new Vector2(bx, bz)) / 0.12f), 1, 24);
                // side is the horizontal perpendicular at half the width; x offsets use side.x and
                // z offsets use side.y.
                Vector2 side = new Vector2(-(bz - az), bx - ax).normalized
                    * width * 0.5f;
                for (int step = 0; step < parts; step++)
                {
                    float t0 = (float)step / parts;
                    float t1 = (float)(step + 1) / parts;
                    float x0 = Mathf.Lerp(ax, bx, t0),
                          z0 = Mathf.Lerp(az, bz, t0);
                    float x1 = Mathf.Lerp(ax, bx, t1),
                          z1 = Mathf.Lerp(az, bz, t1);
                    Vector3 a = V(x0 - side.x,
                        SurfaceHeight(x0 - side.x, z0 - side.y), z0 - side.y);
                    Vector3 b = V(x0 + side.x,
                        SurfaceHeight(x0 + side.x, z0 + side.y), z0 + side.y);
                    Vector3 c = V(x1 + side.x,
                        SurfaceHeight(x1 + side.x, z1 + side.y), z1 + side.y);
                    Vector3 d = V(x1 - side.x,
                        SurfaceHeight(x1 - side.x, z1 - side.y), z1 - side.y);
                    // A point one unit below the quad makes Tri turn every piece upward.
                    Vector3 inside = (a + b + c + d) * 0.25f
                        - Vector3.up;
                    Tri(a, b, c, inside, color);
                    Tri(a, c, d, inside, color);
                }
            }
            /// <summary>
            /// Builds a closed tube of 24-point elliptical sections centred at x. At each z, width
            /// is the half-width, and top and bottom are the section's y extent. With smooth, the
            /// end stations' z values must differ so the slope spans are not zero.
            /// </summary>
            public void Loft(float[] z, float[] width, float[] top,
                float[] bottom, Color color, float x = 0,
                bool smooth = false)
            {
                Vector3[][] rings = new Vector3[z.Length][];
                for (int i = 0; i < z.Length; i++)
                {
                    rings[i] = new Vector3[24];
                    for (int point = 0; point < 24; point++)
                    {
                        float angle = point * Mathf.PI * 2 / 24;
                        rings[i][point] = V(x + width[i] * Mathf.Cos(angle),
                            (top[i] + bottom[i]) * 0.5f
                                + (top[i] - bottom[i]) * 0.5f * Mathf.Sin(angle), z[i]);
                        if (!smooth) continue;
                        int back = Mathf.Max(0, i - 1);
                        int front = Mathf.Min(z.Length - 1, i + 1);
                        // Smooth normals are the cross product of the tangent around the section
                        // and the tangent along z, with slopes by central differences. topSlope
                        // holds the change of the section's centre height per unit z, and
                        // bottomSlope the change of its half-height.
                        float span = z[front] - z[back];
                        float widthSlope = (width[front] - width[back]) / span;
                        float topSlope = (top[front] + bottom[front] - (top[back] + bottom[back])) * 0.5f / span;
                        float bottomSlope = (top[front] - bottom[front] - (top[back] - bottom[back])) * 0.5f / span;
                        float s = Mathf.Sin(angle), c = Mathf.Cos(angle);
                        float sectionRadius = (top[i] - bottom[i]) * 0.5f;
                        surfaceNormals[rings[i][point]] = V(sectionRadius
                                * c, width[i] * s,
                            -width[i] * s
                                * (topSlope + bottomSlope * s)
                                - sectionRadius * widthSlope * c * c)
                            .normalized;
                    }
                }
                for (int i = 0; i < z.Length - 1; i++)
                {
                    // This axis point midway along the segment lets Tri turn each side face and
                    // cap outward.
                    Vector3 inside = V(x,
                        (top[i] + bottom[i] + top[i + 1] + bottom[i + 1])
                            * 0.25f,
                        (z[i] + z[i + 1]) * 0.5f);
                    for (int point = 0; point < 24; point++)
                    {
                        int next = (point + 1) % 24;
                        Tri(rings[i][point], rings[i][next],
                            rings[i + 1][next], inside, color, smooth);
                        Tri(rings[i][point], rings[i + 1][next],
                            rings[i + 1][point], inside, color, smooth);
                    }
                    // The caps fan from point 0 with flat normals, 22 triangles each.
                    if (i == 0)
                        for (int point = 1; point < 23; point++)
                            Tri(rings[0][0], rings[0][point],
                                rings[0][point + 1], inside, color);
                    if (i == z.Length - 2)
                        for (int point = 1; point < 23; point++)
                            Tri(rings[i + 1][0], rings[i + 1][point],
                                rings[i + 1][point + 1], inside, color);
                }
            }
            /// <summary>
            /// Copies the collected lists into a new Mesh with one submesh. The normals are the
            /// gathered ones, not recomputed; only the bounds are recalculated.
            /// </summary>
            public Mesh Finish(string name)
            {
                Mesh mesh = new Mesh();
                mesh.name = name;
                mesh.SetVertices(vertices);
                mesh.SetTriangles(indices, 0);
                mesh.SetColors(colors);
                mesh.SetNormals(normals);
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
