/*
 * Builds a team-coloured aircraft factory from bevelled boxes, roof-following arcs and tubes,
 * collected in Geometry buffers and emitted as flat-shaded meshes. Build first fills an armor
 * buffer and a glowing illumination buffer for the fixed hull. It then creates six roof leaves,
 * each with its own mesh under a transform placed at its hinge, and a lift platform under its own
 * transform. The leaf transforms, their rest positions, the lift and every created mesh are handed
 * to an AircraftFactoryRoof on the root, and SetOpening(0) runs only after all of them are
 * assigned. RoofHeight is the shared profile that the arcs, slats and leaves follow.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Ember.Presentation
{
public static class AircraftFactoryModel
{
    /// <summary>
    /// Shared by every factory built here; HullMaterial creates it on first use.
    /// </summary>
    static Material hullMaterial;

    public static void Build(Art art, GameObject root, int team)
    {
        Color ivory = new Color(0.84f, 0.86f, 0.79f);
        // Team 0 gets teal and any other team coral. The muted accent mixes 42% of that colour
        // into a dark blue-green, so hull trim stays subdued while the lights use the full colour.
        Color strongAccent = team == 0 ? Art.Teal : Art.Coral;
        Color accent = Color.Lerp(new Color(0.12f, 0.22f, 0.25f), strongAccent, 0.42f);
        Color dark = new Color(0.18f, 0.23f, 0.25f);
        Color shadow = new Color(0.43f, 0.5f, 0.51f);
        Color ochre = new Color(0.92f, 0.61f, 0.22f);
        // Armor and illumination are kept apart because they are emitted with different materials:
        // the hull paint and an emissive material tinted by the team colour.
        Geometry armor = new Geometry();
        Geometry illumination = new Geometry();

        armor.Box(new Vector3(0f, .12f, 0f), new Vector3(5.2f, .24f, 5.2f), dark, .32f);
        armor.Box(new Vector3(0f, .27f, 0f), new Vector3(5.02f, .12f, 5.02f), shadow, .30f);
        armor.Box(new Vector3(0f, .36f, 0f), new Vector3(4.3f, .12f, 4.45f), dark, .18f);

        // side takes only -1 and 1, so every part in this loop is mirrored across x = 0.
        for (int side = -1; side <= 1; side += 2)
        {
            armor.Box(new Vector3(side * 2.28f, .92f, 0f), new Vector3(.34f, 1.22f, 4.6f), dark, .07f);
            // The cap spans x -2.46 to -2.06 (mirrored on the right), which lies on the sloped
            // part of RoofHeight, from about 1.72 to 1.97 high.
            armor.Arc(side < 0 ? -2.46f : 2.06f, side < 0 ? -2.06f : 2.46f,
                      -2.23f, 2.23f, dark);
            armor.Box(new Vector3(side * 2.12f, 1.08f, 0f), new Vector3(.1f, 1.45f, 4.36f), shadow, .02f);
            illumination.Box(new Vector3(side * 2.055f, 1.45f, 0f), new Vector3(.035f, .055f, 3.86f),
                             Color.white, .01f);
            armor.Box(new Vector3(side * 2.39f, 1.01f, 0f), new Vector3(.19f, .33f, 2.35f), accent, .04f);
            // end takes -1 and 1, mirroring each corner piece across z = 0 as well.
            for (int end = -1; end <= 1; end += 2)
            {
                armor.Box(new Vector3(side * 2.21f, .49f, end * 2.15f),
                          new Vector3(.56f, .36f, .64f), dark, .13f);
                armor.Box(new Vector3(side * 2.23f, 1.06f, end * 2.18f),
                          new Vector3(.48f, 1.16f, .48f), ivory, .07f);
                illumination.Box(new Vector3(side * 2.23f, 1.13f, end * 2.382f),
                                 new Vector3(.1f, .18f, .025f), Color.white, .01f);
                armor.Box(new Vector3(side * 2.23f, 1.71f, end * 2.18f),
                          new Vector3(.43f, .13f, .46f), shadow, .06f);
                armor.Tube(new Vector3(side * 2.23f, 1.82f, end * 2.18f),
                           new Vector3(side * 2.23f, 1.93f, end * 2.18f), .062f, ochre);
                armor.Box(new Vector3(side * 1.64f, 1.05f, end * 2.31f),
                          new Vector3(.35f, 1.43f, .3f), ivory, .06f);
                armor.Box(new Vector3(side * 1.64f, .40f, end * 2.37f),
                          new Vector3(.52f, .18f, .40f), shadow, .08f);
                for (int rib = 0; rib < 3; rib++)
                    armor.Box(new Vector3(side * 1.64f, .52f + rib * .12f, end * 2.477f),
                              new Vector3(.27f, .045f, .018f), ochre, .008f);
            }
            for (int pillar = -1; pillar <= 1; pillar += 2)
            {
                float localZ = pillar * .82f;
                armor.Box(new Vector3(side * 2.37f, .80f, localZ),
                          new Vector3(.32f, .75f, .62f), ivory, .06f);
                armor.Box(new Vector3(side * 2.545f, .84f, localZ),
                          new Vector3(.035f, .48f, .44f), dark, .01f);
                for (int groove = 0; groove < 5; groove++)
                    armor.Box(new Vector3(side * 2.567f, .65f + groove * .09f, localZ),
                              new Vector3(.024f, .025f, .38f), shadow, .006f);
            }
            armor.Tube(new Vector3(side * 2.43f, .57f, 1.49f), new Vector3(side * 2.43f, 1.34f, 1.49f), .14f, ivory);
            armor.Tube(new Vector3(side * 2.43f, .87f, 1.49f), new Vector3(side * 2.43f, 1.03f, 1.49f), .148f, accent);
            armor.Tube(new Vector3(side * 2.43f, 1.38f, 1.49f), new Vector3(side * 2.43f, 1.38f, .92f), .05f, shadow);
            armor.Tube(new Vector3(side * 2.43f, 1.38f, .92f), new Vector3(side * 2.43f, 1.1f, .92f), .05f, shadow);
        }

        for (int end = -1; end <= 1; end += 2)
        {
            float z = end * 2.29f;
            armor.Box(new Vector3(0f, 1f, z), new Vector3(4.2f, 1.34f, .22f), dark, .08f);
            armor.Arc(-2.06f, 2.06f, z - .13f, z + .13f, dark);
            // Eleven slats .375 wide fill each gable from y 1.54 up to the roof. Each top is
            // sampled at |x| + .19, the slat's outer edge, minus .07, so it stays under the curve.
            // For x = 1.875: RoofHeight(2.065) ≈ 1.969, so the top is ≈ 1.899, the height ≈ .359
            // and the centre ≈ 1.719.
            for (int lamella = -5; lamella <= 5; lamella++)
            {
                float x = lamella * .375f;
                float slatTop = RoofHeight(Mathf.Abs(x) + .19f) - .07f;
                armor.Box(new Vector3(x, (1.54f + slatTop) * .5f, z),
                    new Vector3(.375f, slatTop - 1.54f, .2f), dark, .018f);
            }
            // There are three bays at x -1.16, 0 and 1.16. end * .13 pushes the panels to the
            // outer face of each end wall, and only the middle panel takes the accent colour.
            for (int bay = -1; bay <= 1; bay++)
            {
                armor.Box(new Vector3(bay * 1.16f, 1.5f, z + end * .13f),
                          new Vector3(.96f, .23f, .045f), dark, .035f);
                for (int slit = 0; slit < 5; slit++)
                    armor.Box(new Vector3(bay * 1.16f - .35f + slit * .175f, 1.5f, z + end * .16f),
                              new Vector3(.065f, .15f, .024f), shadow, .008f);
                armor.Box(new Vector3(bay * 1.16f, .92f, z + end * .13f), new Vector3(1.03f, .69f, .055f),
                          bay == 0 ? accent : ivory, .07f);
            }
            armor.Box(new Vector3(0f, 2.35f, z), new Vector3(1.18f, .13f, .32f), dark, .04f);
            illumination.Box(new Vector3(0f, 2.427f, z), new Vector3(.77f, .028f, .11f),
                             Color.white, .01f);
            for (int ember = -1; ember <= 1; ember++)
                armor.Box(new Vector3(ember * .26f, 2.18f, z - end * .16f), new Vector3(.13f, .04f, .12f), ochre, .01f);
        }

        // These parts are built once, on the z = -2.45 end wall only, and are not mirrored.
        armor.Box(new Vector3(.68f, .68f, -2.45f), new Vector3(.44f, .66f, .12f), dark, .035f);
        armor.Box(new Vector3(.68f, .67f, -2.521f), new Vector3(.30f, .53f, .025f), shadow, .025f);
        illumination.Box(new Vector3(.68f, 1.037f, -2.516f), new Vector3(.27f, .035f, .025f),
                         Color.white, .008f);
        armor.Box(new Vector3(.68f, .345f, -2.46f), new Vector3(.52f, .07f, .25f), shadow, .035f);

        for (int earSide = -1; earSide <= 1; earSide += 2)
        {
            armor.Box(new Vector3(earSide * 2.25f, 2.04f, 0f), new Vector3(.25f, .25f, 3.93f),
                      dark, .04f);
            armor.Tube(new Vector3(earSide * 2.25f, 2.20f, -1.68f),
                       new Vector3(earSide * 2.25f, 2.20f, 1.65f), .055f, shadow);
            for (int lamp = -1; lamp <= 1; lamp += 2)
            {
                armor.Box(new Vector3(earSide * 2.25f, 2.13f, lamp * 1.78f),
                          new Vector3(.35f, .33f, .45f), ivory, .055f);
                armor.Box(new Vector3(earSide * 1.05f, 2.05f, lamp * 2.425f),
                          new Vector3(.72f, .26f, .06f), ivory, .025f);
                armor.Box(new Vector3(earSide * 1.05f, 1.82f, lamp * 2.44f),
                          new Vector3(.72f, .09f, .05f), accent, .015f);
            }
        }

        // There is a single mast with a glowing tip at one corner; the tip goes into the
        // illumination buffer so it uses the emissive material.
        armor.Tube(new Vector3(-1.86f, 1.95f, 2.14f), new Vector3(-1.86f, 2.87f, 2.14f), .038f, shadow);
        illumination.Tube(new Vector3(-1.86f, 2.87f, 2.14f), new Vector3(-1.86f, 3.04f, 2.14f), .028f,
                          Color.white);

        // The roof component is added first so that its arrays can be filled as each leaf mesh is
        // emitted.
        AircraftFactoryRoof roof = root.AddComponent<AircraftFactoryRoof>();
        // Every mesh created here, leaves and lift included, ends up in roof.OwnedMeshes.
        List<Mesh> owned = new List<Mesh>();
        owned.Add(armor.Emit(root.transform, "Kestrel armored vault", HullMaterial()));
        owned.Add(illumination.Emit(root.transform, "Kestrel guide lights",
            art.EmissiveMaterial(strongAccent)));
        roof.Leaves = new Transform[6];
        roof.ClosedPositions = new Vector3[6];
        // There are two wings of three leaves each: wing 0 on negative x and wing 1 on positive x.
        for (int wing = 0; wing < 2; wing++)
        {
            int side = wing == 0 ? -1 : 1;
            GameObject assembly = new GameObject(wing == 0 ? "Factory Roof Door L" : "Factory Roof Door R");
            Transform roll = assembly.transform;
            roll.SetParent(root.transform, false);
            for (int leaf = 0; leaf < 3; leaf++)
            {
                // Leaf centres are .68 apart, starting .34 from the ridge: ±.34, ±1.02 and ±1.70.
                // Each panel arc is .674 wide, leaving a .006 gap between neighbours.
                float x = side * (leaf + .5f) * .68f;
                // The hinge is the leaf centre on the roof profile. For example, x = 1.70 gives y
                // = 2.42 - .34 × .64 ≈ 2.20.
                Vector3 hinge = new Vector3(x, RoofHeight(x), 0f);
                GameObject leafObject = new GameObject("Retracting vault leaf " + leaf);
                Transform t = leafObject.transform;
                t.SetParent(roll, false);
                t.localPosition = hinge;
                Geometry panel = new Geometry();
                panel.Arc(x - .337f, x + .337f, -2.135f, 2.135f, dark);
                for (int rib = 0; rib < 3; rib++)
                {
                    // Ribs start at z -2.04, -.67 and .70 and each runs 1.25 long. Arc raises them
                    // .035 so they sit on top of the panel.
                    float z0 = -2.04f + rib * 1.37f;
                    panel.Arc(x - .30f, x + .30f, z0, z0 + 1.25f, ivory, .035f);
                    // Only the leaf next to the ridge gets the accent stripe, on its inner part: x
                    // from -.30 to -.06 on the left, or .06 to .30 on the right.
                    if (leaf == 0)
                        panel.Arc(side < 0 ? -.30f : .06f, side < 0 ? -.06f : .30f,
                                  z0 + .05f, z0 + 1.20f, accent, .045f);
                }
                if (leaf == 1)
                {
                    panel.Box(new Vector3(x, RoofHeight(x) + .085f, .72f),
                              new Vector3(.40f, .10f, 1.38f), dark, .025f);
                    for (int channel = 0; channel < 9; channel++)
                        panel.Box(new Vector3(x, RoofHeight(x) + .143f, .14f + channel * .145f),
                                  new Vector3(.30f, .018f, .045f), shadow, .004f);
                }
                // Only the right-hand middle leaf carries the insignia. Each callback piece is
                // scaled by .57 around (x, -.89) and lifted .012 per layer so stacked layers don't
                // share a plane. It is painted dark for layer 0, accent for layer 1 and ivory for
                // anything higher.
                if (wing == 1 && leaf == 1)
                WorkshopRoofInsignia.Draw(WorkshopRoofInsignia.Kind.Fighter,
                    (ix, iz, w, d, angle, layer) => panel.Box(
                        new Vector3(x + ix * .57f,
                            RoofHeight(x) + .057f + layer * .012f, -.89f + iz * .57f),
                        new Vector3(w * .57f, .01f, d * .57f),
                        layer == 0 ? dark : layer == 1 ? accent : ivory, 0f,
                        new Vector3(0f, angle, 0f)));
                panel.Box(new Vector3(x, RoofHeight(x) + .086f, -1.69f),
                          new Vector3(.25f, .10f, .28f), shadow, .025f);
                panel.Box(new Vector3(x, RoofHeight(x) + .143f, -1.69f),
                          new Vector3(.12f, .018f, .13f), ochre, .006f);
                // The leaf was built in root coordinates. Shifting it by -hinge and placing its
                // transform at hinge keeps it in the same spot at rest, but moves the transform's
                // origin to the hinge, so moving or rotating that transform carries the leaf about
                // that point.
                panel.Offset(-hinge);
                owned.Add(panel.Emit(t, "Shutter armor and ribs", HullMaterial()));
                // Indices 0-2 are the left wing and 3-5 the right, each running from the ridge
                // outward. ClosedPositions holds each leaf's starting local position at the same
                // index.
                int index = wing * 3 + leaf;
                roof.Leaves[index] = t;
                roof.ClosedPositions[index] = hinge;
            }
        }
        // The platform mesh is parented to this transform, so moving roof.Lift carries the whole
        // platform with it.
        Transform lift = new GameObject("Vertical assembly lift").transform;
        lift.SetParent(root.transform, false);
        roof.Lift = lift;
        Geometry platform = new Geometry();
        platform.Box(new Vector3(0f, .405f, 0f), new Vector3(3.88f, .09f, 4.12f), shadow, .22f);
        platform.Box(new Vector3(0f, .456f, 0f), new Vector3(3.55f, .012f, 3.75f), dark, .20f);
        for (int side = -1; side <= 1; side += 2)
        {
            platform.Box(new Vector3(side * 1.61f, .468f, 0f), new Vector3(.075f, .018f, 3.22f), ivory, .01f);
            for (int lamp = 0; lamp < 7; lamp++)
                platform.Box(new Vector3(-1.4f + lamp * .46f, .468f, side * 1.83f),
                             new Vector3(.22f, .018f, .1f), ochre, .008f);
        }
        platform.Box(new Vector3(0f, .468f, 0f), new Vector3(.12f, .018f, 1.8f), accent, .02f);
        platform.Box(new Vector3(0f, .468f, .58f), new Vector3(1.1f, .018f, .12f), accent, .02f);
        owned.Add(platform.Emit(lift, "Lift platform", HullMaterial()));
        roof.OwnedMeshes = owned.ToArray();
        // This call comes last, after Leaves, ClosedPositions, Lift and OwnedMeshes are all set.
        roof.SetOpening(0f);
    }

    /// <summary>
    /// The roof is flat at 2.42 for |x| ≤ 1.36, then falls .64 per unit. x = 2.06 gives 1.972 and x
    /// = 2.46 gives 1.716.
    /// </summary>
    static float RoofHeight(float x) { return 2.42f - Mathf.Max(0f, Mathf.Abs(x) - 1.36f) * .64f; }

    static Material HullMaterial()
    {
        if (hullMaterial == null)
        {
            hullMaterial = new Material(Resources.Load<Shader>("AircraftFactory"));
            hullMaterial.name = "Aircraft factory workshop paint";
        }
        return hullMaterial;
    }

    /// <summary>
    /// Collects triangles with their own vertices and a colour per vertex. Faces share no vertices,
    /// so the normals recalculated in Emit give every face flat shading.
    /// </summary>
    sealed class Geometry
    {
        readonly List<Vector3> vertices = new List<Vector3>();
        readonly List<int> triangles = new List<int>();
        readonly List<Color> colors = new List<Color>();

        /// <summary>
        /// If the winding's cross product points away from the given direction, b and c swap to
        /// turn the face around. The hint only needs the right general direction, not unit length.
        /// </summary>
        void Triangle(Vector3 a, Vector3 b, Vector3 c, Color color, Vector3 normal)
        {
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), normal) < 0f)
            {
                Vector3 tmp = b;
                b = c;
                c = tmp;
            }
            int start = vertices.Count;
            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(c);
            for (int i = 0; i < 3; i++) colors.Add(color);
            triangles.Add(start);
            triangles.Add(start + 1);
            triangles.Add(start + 2);
        }

        /// <summary>
        /// Swapping b and d reverses both triangles (a,b,c) and (a,c,d). Only the first triangle is
        /// tested, so the four points must lie roughly in one plane.
        /// </summary>
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color, Vector3 normal)
        {
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), normal) < 0f)
            {
                Vector3 tmp = b; b = d; d = tmp;
            }
            int start = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
            for (int i = 0; i < 4; i++) colors.Add(color);
            triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
            triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
        }

        /// <summary>
        /// Builds an octagonal prism whose footprint corners are cut by inset. It has four rings
        /// (bottom, lower bevel, upper bevel, top), and the outer two are pulled inward so the
        /// edges slope. For size (.48, 1.16, .48) with bevel .07: hx = .24, inset = .07, vertical =
        /// .07, and the top ring is scaled by (.24 - .07) / .24 ≈ .71.
        /// </summary>
        public void Box(Vector3 p, Vector3 size, Color color, float bevel,
                        Vector3 rotation = default(Vector3))
        {
            float hx = size.x * .5f, hz = size.z * .5f, hy = size.y * .5f;
            // inset is capped at 70% of the smaller half-extent so chamfers can't cross. vertical
            // is capped at half the half-height so the upper and lower slopes never meet.
            float inset = Mathf.Min(bevel, Mathf.Min(hx, hz) * .7f);
            float vertical = Mathf.Min(inset, hy * .5f);
            Vector2[] footprint = {
                new Vector2(-hx+inset,-hz), new Vector2(hx-inset,-hz),
                new Vector2(hx,-hz+inset), new Vector2(hx,hz-inset),
                new Vector2(hx-inset,hz), new Vector2(-hx+inset,hz),
                new Vector2(-hx,hz-inset), new Vector2(-hx,-hz+inset)};
            Vector3[,] ring = new Vector3[4, 8];
            for (int v = 0; v < 4; v++)
                for (int i = 0; i < 8; i++)
                {
                    Vector2 q = footprint[i];
                    bool sloping = v == 0 || v == 3;
                    // The rotation is applied about p, so the default zero vector leaves the box
                    // axis-aligned.
                    ring[v, i] = p + Quaternion.Euler(rotation) * new Vector3(
                        q.x * (sloping ? (hx - vertical) / hx : 1f),
                        v == 0 ? -hy : v == 1 ? -hy + vertical : v == 2 ? hy - vertical : hy,
                        q.y * (sloping ? (hz - vertical) / hz : 1f));
                }
            for (int v = 0; v < 3; v++) for (int i = 0; i < 8; i++)
            {
                int n = (i + 1) % 8;
                // The midpoint of the face diagonal minus the centre points outward, which gives
                // the orientation hint for that side quad.
                Vector3 normal = (ring[v, i] + ring[v + 1, n]) * .5f - p;
                Quad(ring[v, i], ring[v, n], ring[v + 1, n], ring[v + 1, i], color, normal);
            }
            // Each cap is a fan of six triangles from ring vertex 0.
            for (int i = 1; i < 7; i++)
            {
                Triangle(ring[0, 0], ring[0, i], ring[0, i + 1], color, Vector3.down);
                Triangle(ring[3, 0], ring[3, i], ring[3, i + 1], color, Vector3.up);
            }
        }

        /// <summary>
        /// Lays a .09-thick strip over the roof profile from x0 to x1 and z0 to z1. Its top follows
        /// RoofHeight plus raised, and its underside is Art.Dark. steps = ceil(width / .24), at
        /// least 1, so a .4-wide span gives 2 segments and a .674-wide leaf gives 3.
        /// </summary>
        public void Arc(float x0, float x1, float z0, float z1, Color color, float raised = 0f)
        {
            int steps = Mathf.Max(1, Mathf.CeilToInt((x1 - x0) / .24f));
            for (int i = 0; i < steps; i++)
            {
                float a = Mathf.Lerp(x0, x1, i / (float)steps);
                float b = Mathf.Lerp(x0, x1, (i + 1) / (float)steps);
                Vector3 aTop = new Vector3(a, RoofHeight(a) + raised, z0);
                Vector3 bTop = new Vector3(b, RoofHeight(b) + raised, z0);
                Vector3 cTop = new Vector3(b, bTop.y, z1);
                Vector3 dTop = new Vector3(a, aTop.y, z1);
                Vector3 depth = Vector3.down * .09f;
                Quad(aTop, bTop, cTop, dTop, color, Vector3.up);
                Quad(aTop + depth, bTop + depth, cTop + depth, dTop + depth, Art.Dark, Vector3.down);
                Quad(aTop, bTop, bTop + depth, aTop + depth, color, Vector3.back);
                Quad(dTop, cTop, cTop + depth, dTop + depth, color, Vector3.forward);
                // Only the first and last segments get end faces on x, so no faces sit between
                // adjacent segments.
                if (i == 0) Quad(aTop, dTop, dTop + depth, aTop + depth, color, Vector3.left);
                if (i == steps - 1) Quad(bTop, cTop, cTop + depth, bTop + depth, color, Vector3.right);
            }
        }

        public void Tube(Vector3 a, Vector3 b, float radius, Color color)
        {
            Vector3 axis = (b - a).normalized;
            // The fallback reference avoids a near-parallel pair, which would make the cross
            // product near zero.
            Vector3 reference = Mathf.Abs(axis.y) > .9f ? Vector3.right : Vector3.up;
            Vector3 side = Vector3.Cross(axis, reference).normalized * radius;
            // axis is unit length and side is perpendicular to it, so third already has length
            // radius and completes the circle's frame.
            Vector3 third = Vector3.Cross(axis, side);
            const int sides = 10;
            for (int i = 0; i < sides; i++)
            {
                float t0 = i * Mathf.PI * 2f / sides;
                float t1 = (i + 1) * Mathf.PI * 2f / sides;
                Vector3 n0 = side * Mathf.Cos(t0) + third * Mathf.Sin(t0);
                Vector3 n1 = side * Mathf.Cos(t1) + third * Mathf.Sin(t1);
                // Each of the ten sides adds an outward-facing quad plus one fan triangle at each
                // end to close the tube.
                Quad(a + n0, a + n1, b + n1, b + n0, color, n0 + n1);
                Triangle(a, a + n1, a + n0, color, -axis);
                Triangle(b, b + n0, b + n1, color, axis);
            }
        }

        /// <summary>
        /// Moves every vertex collected so far; Build uses it to put each leaf's hinge at its
        /// transform origin.
        /// </summary>
        public void Offset(Vector3 delta)
        {
            for (int i = 0; i < vertices.Count; i++) vertices[i] += delta;
        }

        /// <summary>
        /// Creates a named child under parent with its own MeshFilter and MeshRenderer, assigning
        /// the material as sharedMaterial. It returns the mesh so the caller can keep track of it.
        /// </summary>
        public Mesh Emit(Transform parent, string name, Material material)
        {
            GameObject part = new GameObject(name);
            part.transform.SetParent(parent, false);
            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.SetColors(colors);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
            return mesh;
        }
    }
}
}
