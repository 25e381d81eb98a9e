/*
 * Builds a procedural attack helicopter under a given GameObject. Build lazily creates and caches
 * the meshes and material in static fields: one hull per team slot, a main rotor, a tail rotor and
 * one vertex-colour material. It then attaches child objects that share them, plus a
 * HelicopterRotors component. Every mesh is assembled by the nested Geometry class, which collects
 * unshared, outward-wound, per-vertex-coloured triangles from panels, boxes, tubes, lofts and
 * windows before Finish turns them into a Mesh. Model space has +z towards the nose and y up, and
 * each side is mirrored through a side factor of -1 or +1.
 */
using UnityEngine;

namespace Ember.Presentation
{
    // A compact attack helicopter built from code, with its own builder and
    // shared mesh cache.
    public static class HelicopterModel
    {
        /// <summary>
        /// Hull cache indexed by slot: team 0 uses slot 0 and every other team value uses slot 1,
        /// so at most two hull meshes ever exist.
        /// </summary>
        static readonly Mesh[] hulls = new Mesh[2];
        static Mesh mainBlades;
        static Mesh tailBlades;
        /// <summary>
        /// Created on the first Build call and shared by every part; colour comes from the meshes'
        /// vertex colours, so one material serves both teams.
        /// </summary>
        static Material paint;

        public static void Build(GameObject root, int team)
        {
            // Any team other than 0, including negative values, maps to slot 1.
            int index = team == 0 ? 0 : 1;
            // Must run before Add, which assigns paint to each renderer.
            if (paint == null)
            {
                paint = new Material(Resources.Load<Shader>("AircraftFactory")) { name = "Helicopter vertex paint" };
            }
            if (hulls[index] == null) hulls[index] = CreateHull(index);
            if (mainBlades == null) mainBlades = CreateRotor(false);
            if (tailBlades == null) tailBlades = CreateRotor(true);

            // The rotor and tail positions match the hull: the mast top sits at y 1.47 and z
            // -0.25, and the tail shaft ends at x 0.23, y 0.92, z -2.02.
            Add(root.transform, "Attack helicopter airframe", hulls[index], Vector3.zero);
            Transform rotor = Add(root.transform, "Rotor", mainBlades, V(0f, 1.48f, -0.25f));
            Transform tail = Add(root.transform, "Tail rotor", tailBlades, V(0.23f, 0.92f, -2.02f));
            // Rotor meshes lie flat in the XZ plane; rolling 90° about Z stands the tail disc
            // upright. HelicopterRotors later reapplies this same roll every frame.
            tail.localRotation = Quaternion.Euler(0f, 0f, 90f);
            rotor.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tail.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The component only derives the tail's rotation from Main's yaw; it does not turn
            // Main itself.
            HelicopterRotors spin = root.AddComponent<HelicopterRotors>();
            spin.Main = rotor; spin.Tail = tail;
        }

        static Transform Add(Transform root, string name, Mesh mesh, Vector3 position)
        {
            GameObject child = new GameObject(name);
            // Passing false keeps the child's transform local, so the position below is relative
            // to root.
            child.transform.SetParent(root, false);
            child.transform.localPosition = position;
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            child.AddComponent<MeshRenderer>().sharedMaterial = paint;
            return child.transform;
        }

        /// <summary>
        /// slot is the cache slot, 0 or 1, not the game's team number.
        /// </summary>
        static Mesh CreateHull(int slot)
        {
            // Coordinates are local to the airframe, and each side detail is mirrored by
            // multiplying x with side.
            Geometry g = new Geometry();
            Color ivory = Art.Ivory, dark = new Color(.105f, .150f, .170f);
            Color panel = Color.Lerp(ivory, Art.Steel, .58f), glass = new Color(.045f, .230f, .290f), glare = new Color(.200f, .490f, .560f);
            // Only the team-coloured parts differ between the two cached hulls.
            Color teamColor = slot == 0 ? Art.Teal : Art.Coral;

            // Cabin and sensor prow.
            g.Loft(new[] {1.45f, 1.13f, .50f, -.35f, -.88f, -1.12f}, new[] {.13f, .32f, .47f, .45f, .29f, .16f}, new[] {.43f, .64f, .85f, .83f, .62f, .58f}, new[] {.25f, .10f, .02f, .08f, .26f, .37f}, ivory, 0f);
            g.Loft(new[] {1.30f, .75f, -.48f, -.90f}, new[] {.16f, .34f, .34f, .16f}, new[] {.24f, .19f, .20f, .34f}, new[] {.12f, -.02f, .01f, .27f}, dark, 0f);
            // Elevated cockpit windows over the two pilot seats.
            float[] wz = {1.17f, .70f, .14f, -.14f};
            float[] wi = {.20f, .32f, .29f, .18f};
            float[] wt = {.59f, 1.01f, 1.10f, .88f};
            float[] wb = {.48f, .66f, .76f, .77f};
            // The same section arrays drive both this canopy loft and the window corners below, so
            // the glass lines up with the loft's hexagon vertices.
            g.Loft(wz, wi, wt, wb, dark, 0f);
            for (int side = -1; side <= 1; side += 2)
            {
                // Edges 0 and 1 pair sections 0–1 and 1–2; section 3 only shapes the canopy loft.
                for (int edge = 0; edge < 2; edge++)
                {
                    int next = edge + 1;
                    // ti and ni use the loft's top-corner width (.55 of the half-width), and nb
                    // and b0 use its full width at 52% height. Together they are exactly one upper
                    // side face of the loft.
                    Vector3 ti = V(side * wi[edge] * .55f, wt[edge], wz[edge]);
                    Vector3 ni = V(side * wi[next] * .55f, wt[next], wz[next]);
                    Vector3 nb = V(side * wi[next], Mathf.Lerp(wb[next], wt[next], .52f), wz[next]);
                    Vector3 b0 = V(side * wi[edge], Mathf.Lerp(wb[edge], wt[edge], .52f), wz[edge]);
                    // Upper side pane; the small outward offset lifts it just off the canopy.
                    g.Window(new[] {ti, ni, nb, b0}, V(side * .007f, .005f, 0f), glass);
                    // Roof strip from near the centreline (x ±.012) out to the top corners, tinted
                    // 25% towards glare.
                    g.Window(new[] {V(side * .012f, wt[edge], wz[edge]), V(side * .012f, wt[next], wz[next]), ni, ti}, V(0f, .009f, 0f), Color.Lerp(glass, glare, .25f));
                    // Lower side pane, from the widest point down to the loft's bottom corner.
                    g.Window(new[] {b0, nb, V(side * wi[next] * .55f, wb[next], wz[next]), V(side * wi[edge] * .55f, wb[edge], wz[edge])}, V(side * .007f, 0f, 0f), glass);
                    g.Beam(Vector3.Lerp(ti, ni, .15f) + V(side * .015f, -.01f, 0f), Vector3.Lerp(ti, ni, .7f) + V(side * .015f, -.01f, 0f), .014f, glare);
                }
                // A lower flank panel with a team-coloured stripe above it.
                g.Panel(new[] { V(side * .31f, .25f, 1.02f), V(side * .458f, .240f, .38f), V(side * .464f, .51f, .36f), V(side * .326f, .52f, .99f) }, V(side * .035f, 0f, 0f), panel);
                // Sits just above the flank panel and is pushed slightly further out (.038 against
                // .035), so the stripe stays visible.
                g.Panel(new[] { V(side * .34f, .47f, .94f), V(side * .469f, .46f, .37f), V(side * .46f, .56f, .37f), V(side * .332f, .56f, .94f) }, V(side * .038f, 0f, 0f), teamColor);

                // Side fairing with its intake and drum housing.
                g.Loft(new[] { .03f, -.22f, -.76f, -1.02f }, new[] { .155f, .19f, .17f, .12f }, new[] { .93f, 1.08f, .96f, .77f }, new[] { .64f, .59f, .54f, .57f }, panel, side * .400f);
                g.Tube(V(side * .400f, .79f, .046f), V(side * .400f, .79f, -.010f), .105f, .105f, dark, 8);
                g.Beam(V(side * .400f, .69f, .061f), V(side * .400f, .88f, .061f), .022f, panel);
                g.Tube(V(side * .400f, .67f, -.90f), V(side * .400f, .67f, -1.130f), .115f, .100f, dark, 8);
                g.Tube(V(side * .400f, .67f, -1.136f), V(side * .400f, .67f, -1.144f), .072f, .072f, new Color(.025f, .035f, .040f), 8);
                // Each slat steps down .02 and back .12; slat 3 sits at y 0.992 and z -0.63.
                for (int slat = 0; slat < 4; slat++)
                    g.Box(V(side * .400f, 1.052f - slat * .020f, -.270f - slat * .12f), V(.19f, .018f, .047f), dark);
                // Stub wing with a team-coloured marking and a hanging pod.
                g.Panel(new[] { V(side * .34f, .47f, .08f), V(side * 1.13f, .34f, -.14f), V(side * 1.13f, .34f, -.51f), V(side * .34f, .47f, -.39f) }, V(0f, .095f, 0f), ivory);
                g.Panel(new[] { V(side * .760f, .503f, -.080f), V(side * 1.08f, .447f, -.180f), V(side * 1.08f, .447f, -.320f), V(side * .760f, .503f, -.240f) }, V(0f, .007f, 0f), teamColor);
                g.Box(V(side * .91f, .29f, -.29f), V(.075f, .24f, .25f), dark);

                // Two launch tubes under each wing.
                for (int i = 0; i < 2; i++)
                {
                    // i = 0 gives |x| 0.80 and i = 1 gives |x| 1.02.
                    float x = side * (.80f + i * .22f);
                    g.Tube(V(x, .17f, -.69f), V(x, .17f, .34f), .072f, .072f, panel, 8);
                    // The tip cone tapers to a .008 radius at z .52.
                    g.Tube(V(x, .17f, .34f), V(x, .17f, .52f), .072f, .008f, dark, 8);
                    // Radius .075 is slightly more than the body's .072, so the coloured band
                    // wraps outside the body.
                    g.Tube(V(x, .17f, .20f), V(x, .17f, .27f), .075f, .075f, teamColor, 8);
                    // Horizontal then vertical tail fins at the rear of each launch tube.
                    g.Panel(new[] { V(x - .140f, .17f, -.630f), V(x + .140f, .17f, -.630f), V(x + .060f, .17f, -.390f), V(x - .060f, .17f, -.390f) }, V(0f, .015f, 0f), dark);
                    g.Panel(new[] { V(x, .040f, -.630f), V(x, .300f, -.630f), V(x, .230f, -.400f), V(x, .110f, -.400f) }, V(.015f, 0f, 0f), dark);
                }

                // Raked struts and the long landing skid.
                g.Beam(V(side * .30f, .22f, .53f), V(side * .57f, -.16f, .47f), .065f, panel);
                g.Beam(V(side * .32f, .27f, -.57f), V(side * .57f, -.16f, -.54f), .065f, panel);
                // Skid rail along z, with the next beam turning its front end upwards.
                g.Beam(V(side * .57f, -.16f, -.86f), V(side * .57f, -.16f, .81f), .078f, dark);
                g.Beam(V(side * .57f, -.16f, .81f), V(side * .57f, -.05f, 1.02f), .078f, dark);
                g.Box(V(side * .57f, -.15f, .25f), V(.085f, .035f, .25f), panel);
            }

            // Tail boom and fin.
            g.Loft(new[] {-.83f, -1.39f, -2.18f}, new[] {.22f, .115f, .075f}, new[] {.67f, .71f, .83f}, new[] {.36f, .48f, .64f}, ivory, 0f);
            // Extruded .09 in +x from x = -.045, so the fin is centred on x = 0.
            g.Panel(new[] { V(-.045f, .68f, -1.77f), V(-.045f, 1.34f, -2.14f), V(-.045f, 1.30f, -2.39f), V(-.045f, .53f, -2.20f) }, V(.09f, 0f, 0f), ivory);
            for (int side = -1; side <= 1; side += 2)
            {
                // A fin-tip emblem and horizontal tailplane markings keep the
                // team colour readable on the tail.
                g.Panel(new[] { V(side * .052f, 1.10f, -2.055f), V(side * .052f, 1.30f, -2.160f), V(side * .052f, 1.27f, -2.330f), V(side * .052f, 1.08f, -2.290f) }, V(side * .008f, 0f, 0f), teamColor);
                g.Panel(new[] { V(side * .060f, .650f, -1.580f), V(side * .650f, .660f, -1.910f), V(side * .650f, .660f, -2.080f), V(side * .060f, .650f, -1.930f) }, V(0f, .05f, 0f), panel);
                g.Box(V(side * .490f, .712f, -1.946f), V(.170f, .013f, .140f), teamColor);
            }
            // Tail rotor shaft; its end at x 0.23 is where Build places the tail rotor.
            g.Tube(V(0f, .92f, -2.02f), V(.23f, .92f, -2.02f), .10f, .075f, dark, 8);
            g.Loft(new[] {.10f, -.12f, -.54f, -.70f}, new[] {.12f, .25f, .23f, .09f}, new[] {.92f, 1.13f, 1.06f, .80f}, new[] {.76f, .77f, .73f, .68f}, ivory, 0f);

            // Rotor mast and hub on the cabin roof.
            g.Tube(V(0f, 1.00f, -.25f), V(0f, 1.24f, -.25f), .18f, .13f, dark, 8);
            g.Tube(V(0f, 1.22f, -.25f), V(0f, 1.47f, -.25f), .057f, .057f, panel, 8);
            g.Tube(V(0f, 1.34f, -.25f), V(0f, 1.38f, -.25f), .13f, .13f, dark, 8);

            // Nose sensor turret with its lenses.
            g.Loft(new[] {1.48f, 1.58f}, new[] {.120f, .100f}, new[] {.41f, .38f}, new[] {.23f, .24f}, dark, 0f);
            g.Tube(V(-.055f, .32f, 1.586f), V(-.055f, .32f, 1.590f), .039f, .039f, glare, 8);
            g.Tube(V(.052f, .32f, 1.586f), V(.052f, .32f, 1.590f), .023f, .023f, Art.OreColor, 8);

            // Chin gun under the nose and a rear brace.
            g.Box(V(0f, .08f, 1.02f), V(.18f, .13f, .22f), dark);
            g.Tube(V(0f, .07f, 1.07f), V(0f, .07f, 1.48f), .033f, .027f, dark, 8);
            g.Beam(V(0f, .68f, -1.12f), V(0f, .98f, -1.31f), .021f, dark);

            // The slot is in the name, so the two hull meshes can be told apart.
            return g.Finish("Shared attack helicopter airframe " + slot);
        }

        /// <summary>
        /// Four blades lie in the XZ plane, 90° apart, around a hub tube. Every size, including
        /// thickness, is scaled by radius: a blade tip at x 2.27 gives a main rotor radius of about
        /// 2.27 and a tail radius of about 0.43.
        /// </summary>
        static Mesh CreateRotor(bool tail)
        {
            Geometry g = new Geometry();
            Color dark = new Color(.105f, .145f, .160f), light = new Color(.390f, .450f, .450f);
            float radius = tail ? .19f : 1f;
            for (int i = 0; i < 4; i++)
            {
                Quaternion q = Quaternion.Euler(0f, i * 90f, 0f);
                // Rotate changes the freshly created array in place; the thickness is scaled too,
                // so the tail blades stay proportionate.
                g.Panel(Rotate(new[] { V(.12f, 0f, -.07f), V(.62f, 0f, -.09f), V(2.17f, 0f, -.24f), V(2.27f, 0f, -.08f), V(.67f, 0f, .105f), V(.12f, 0f, .07f) }, q, radius), Vector3.up * (.025f * radius), dark);
                g.Panel(Rotate(new[] { V(1.96f, .026f, -.212f), V(2.12f, .026f, -.234f), V(2.20f, .026f, -.072f), V(2.045f, .026f, -.052f) }, q, radius), Vector3.up * (.008f * radius), light);
                g.Beam(q * V(.040f, .030f, 0f) * radius, q * V(.400f, .030f, 0f) * radius, .055f * radius, light);
            }
            g.Tube(V(0f, -.04f, 0f) * radius, V(0f, .09f, 0f) * radius, .16f * radius, .11f * radius, light, 8);
            return g.Finish(tail ? "Shared helicopter tail blades" : "Shared helicopter main blades");
        }

        /// <summary>
        /// Changes and returns the array it was given, so callers pass a new array each time.
        /// </summary>
        static Vector3[] Rotate(Vector3[] points, Quaternion rotation, float scale)
        {
            for (int i = 0; i < points.Length; i++) points[i] = rotation * points[i] * scale;
            return points;
        }
        static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z); }

        /// <summary>
        /// Every triangle gets its own three vertices. As a result, RecalculateNormals gives flat
        /// faceted shading and each face keeps a single colour.
        /// </summary>
        sealed class Geometry
        {
            readonly System.Collections.Generic.List<Vector3> vertices = new System.Collections.Generic.List<Vector3>();
            readonly System.Collections.Generic.List<int> indices = new System.Collections.Generic.List<int>();
            readonly System.Collections.Generic.List<Color> colors = new System.Collections.Generic.List<Color>();

            /// <summary>
            /// inside must be a point inside the shape. If the cross-product normal points back
            /// towards it from the triangle's centroid, b and c are swapped so the normal faces
            /// away. A zero dot product leaves the order unchanged.
            /// </summary>
            void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 inside, Color color)
            {
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), (a + b + c) / 3f - inside) < 0f)
                {
                    Vector3 swap = b; b = c; c = swap;
                }
                int start = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                indices.Add(start); indices.Add(start + 1); indices.Add(start + 2);
                colors.Add(color); colors.Add(color); colors.Add(color);
            }

            /// <summary>
            /// ring needs at least three points in order around its edge. The caps are fanned from
            /// ring[0], which is correct for convex rings. The second cap is the ring moved by
            /// thickness.
            /// </summary>
            public void Panel(Vector3[] ring, Vector3 thickness, Color color)
            {
                Vector3 inner = Vector3.zero;
                foreach (Vector3 point in ring) inner += point;
                // The centroid moved half the thickness lies between the two caps, so every face
                // of the slab winds away from it.
                inner = inner / ring.Length + thickness * .5f;
                for (int i = 1; i < ring.Length - 1; i++)
                {
                    Tri(ring[0], ring[i], ring[i + 1], inner, color);
                    Tri(ring[0] + thickness, ring[i] + thickness, ring[i + 1] + thickness, inner, color);
                }
                // Side walls: two triangles per edge, with n wrapping the last point back to
                // ring[0].
                for (int i = 0; i < ring.Length; i++)
                {
                    int n = (i + 1) % ring.Length;
                    Tri(ring[i], ring[n], ring[n] + thickness, inner, color);
                    Tri(ring[i], ring[n] + thickness, ring[i] + thickness, inner, color);
                }
            }
            public void Box(Vector3 at, Vector3 size, Color color)
            {
                Vector3 h = size * .5f;
                // The bottom face sits at at.y - size.y/2 and is extruded up by size.y, so the box
                // is centred on at.
                Panel(new[] { at + V(-h.x, -h.y, -h.z), at + V(h.x, -h.y, -h.z), at + V(h.x, -h.y, h.z), at + V(-h.x, -h.y, h.z) }, V(0f, size.y, 0f), color);
            }

            // Pulls the pane slightly towards its centre and moves it out by
            // the offset so it sits proud of the cabin surface.
            public void Window(Vector3[] corners, Vector3 offset, Color color)
            {
                // Only the first four corners form the centre, so windows are meant to be quads.
                // The loop below overwrites the caller's array.
                Vector3 c = (corners[0] + corners[1] + corners[2] + corners[3]) * .25f;
                for (int i = 0; i < corners.Length; i++)
                    corners[i] = Vector3.Lerp(corners[i], c, .10f) + offset;
                Panel(corners, offset * .15f, color);
            }

            public void Beam(Vector3 from, Vector3 to, float radius, Color color)
            {
                // The value passed acts as a width: .065 gives a hexagonal prism of radius .0325.
                Tube(from, to, radius * .5f, radius * .5f, color, 6);
            }

            public void Tube(Vector3 from, Vector3 to, float baseRadius, float topRadius, Color color, int sides = 8)
            {
                Vector3 axis = (to - from).normalized;
                // Near-vertical axes take forward as the reference, because crossing with up would
                // give a near-zero vector.
                Vector3 left = Vector3.Cross(axis, Mathf.Abs(axis.y) > .9f ? Vector3.forward : Vector3.up).normalized;
                Vector3 up = Vector3.Cross(axis, left);
                Vector3 inside = (from + to) * .5f;
                for (int i = 0; i < sides; i++)
                {
                    // With sides = 8, a and b step by 45°.
                    float a = i * Mathf.PI * 2f / sides, b = (i + 1) * Mathf.PI * 2f / sides;
                    Vector3 la = left * Mathf.Cos(a) + up * Mathf.Sin(a), lb = left * Mathf.Cos(b) + up * Mathf.Sin(b);
                    // Two triangles form each side quad, then one triangle of each end cap fans
                    // from the axis end points.
                    Tri(from + la * baseRadius, from + lb * baseRadius, to + lb * topRadius, inside, color);
                    Tri(from + la * baseRadius, to + lb * topRadius, to + la * topRadius, inside, color);
                    Tri(from, from + lb * baseRadius, from + la * baseRadius, inside, color);
                    Tri(to, to + la * topRadius, to + lb * topRadius, inside, color);
                }
            }

            /// <summary>
            /// All four arrays must be the same length and at least 2. Each section is a hexagon
            /// with top and bottom edges at ±.55 width and widest points at ±width, 52% of the way
            /// up. For z 1.45, width .13, top .43 and bottom .25, the widest points sit at x ±.13
            /// and y .3436.
            /// </summary>
            public void Loft(float[] z, float[] width, float[] top, float[] bottom, Color color, float x = 0f)
            {
                Vector3[][] rings = new Vector3[z.Length][];
                for (int i = 0; i < z.Length; i++)
                {
                    float w = width[i], t = top[i], b = bottom[i], mid = Mathf.Lerp(b, t, .52f);
                    rings[i] = new[] { V(x - w * .55f, t, z[i]), V(x + w * .55f, t, z[i]), V(x + w, mid, z[i]), V(x + w * .55f, b, z[i]), V(x - w * .55f, b, z[i]), V(x - w, mid, z[i]) };
                }
                for (int i = 0; i < z.Length - 1; i++)
                {
                    // The centre of the segment on the loft's centreline, used to orient that
                    // segment's faces.
                    Vector3 inside = V(x, (top[i] + bottom[i] + top[i + 1] + bottom[i + 1]) * .25f, (z[i] + z[i + 1]) * .5f);
                    for (int j = 0; j < 6; j++)
                    {
                        int k = (j + 1) % 6;
                        Tri(rings[i][j], rings[i][k], rings[i + 1][k], inside, color);
                        Tri(rings[i][j], rings[i + 1][k], rings[i + 1][j], inside, color);
                    }
                    // End caps go only on the first and last sections, fanned from vertex 0 into
                    // four triangles.
                    if (i == 0) for (int corner = 1; corner < 5; corner++) Tri(rings[i][0], rings[i][corner], rings[i][corner + 1], inside, color);
                    if (i == z.Length - 2) for (int corner = 1; corner < 5; corner++) Tri(rings[i + 1][0], rings[i + 1][corner], rings[i + 1][corner + 1], inside, color);
                }
            }

            /// <summary>
            /// Builds a single submesh; the lists are never cleared, so each Geometry instance
            /// produces one mesh.
            /// </summary>
            public Mesh Finish(string name)
            {
                Mesh mesh = new Mesh { name = name };
                mesh.SetVertices(vertices);
                mesh.SetTriangles(indices, 0);
                mesh.SetColors(colors);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }

    /// <summary>
    /// Drives only the tail rotor, deriving its rotation from Main's yaw.
    /// </summary>
    public sealed class HelicopterRotors : MonoBehaviour
    {
        public Transform Main, Tail;
        void LateUpdate()
        {
            // If either reference is missing, the tail keeps its last rotation. The tail turns
            // five times as fast as the main rotor, about parent X, which is the disc's axis after
            // the 90° roll. A yaw of 30° gives -150°. Because 5 × 360 is a whole number of turns,
            // the yaw wrapping from 360 to 0 causes no jump.
            if (Main != null && Tail != null) Tail.localRotation = Quaternion.AngleAxis(-Main.localEulerAngles.y * 5f, Vector3.right) * Quaternion.Euler(0f, 0f, 90f);
        }
    }
}
