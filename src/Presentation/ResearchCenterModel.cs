/*
 * Builds a team-colored research center entirely from procedural meshes under a given root object.
 * Build creates many child parts: chamfered boxes, tapered drums and a flat light ring. Each part
 * gets its own mesh and a material from Art through MeshPart, and all of these parts are then
 * merged into one mesh per material. BuildDish runs after that merge, so the satellite dish stays
 * on its own transform that can rotate; it merges its own parts under that transform. It then
 * attaches a ResearchDishAnimator, which turns the dish while the session and building allow it
 * and destroys the collected meshes when it is destroyed.
 */
using System;
using System.Collections.Generic;
using Ember.Simulation;
using UnityEngine;

namespace Ember.Presentation
{
    //Team-colored, baked architectural model. Every solid is chamfered or arranged as a multi-gon cylinder.
    public static class ResearchCenterModel
    {
        public static void Build(Art art, GameObject root, int team)
        {
            Transform m = root.transform;
            // Team 0 is teal; every other team value is coral.
            Color faction = team == 0 ? Art.Teal : Art.Coral;
            Color ivory = Art.Ivory, facet = Color.Lerp(Art.Dark, faction, .28f), steel = Art.Steel;
            //Stepped foundation, a service deck, a continuous glazed belt, window piers, cooling banks and an inset antenna crown.
            Box(art, m, "Chamfered foundation", 0, .12f, 0, 3.16f, .24f, 3.16f, Art.Dark, .46f);
            Box(art, m, "Raised service deck", 0, .27f, 0, 2.94f, .13f, 2.94f, steel, .42f);
            Box(art, m, "Lower armor", 0, .51f, .08f, 2.64f, .42f, 2.42f, ivory, .38f);
            Box(art, m, "Continuous observation glazing", 0, .88f, .08f, 2.53f, .34f, 2.31f, facet, .36f);
            Box(art, m, "Overhanging roof rim", 0, 1.1f, .08f, 2.78f, .16f, 2.56f, ivory, .40f);
            Box(art, m, "Roof inset", 0, 1.2f, .08f, 2.51f, .10f, 2.29f, Art.Dark, .36f);
            // x and z each take only -1 and 1, so the inner loop places four corner pieces, and
            // the parts after it are built once per side.
            for (int x = -1; x <= 1; x += 2)
            {
                for (int z = -1; z <= 1; z += 2)
                {
                    Box(art, m, "Window pier", x * 1.04f, .85f, z * .8f + .08f, .2f, .55f, .28f, ivory, .04f);
                    Box(art, m, "Deck corner inlay", x * 1.19f, .346f, z * 1.19f, .3f, .025f, .11f, faction, .025f);
                }
                Box(art, m, "Window reflection", x * .79f, .94f, -1.082f, .28f, .045f, .018f, faction, .005f);
                Box(art, m, "Cooling bank shell", x * 1.02f, 1.38f, .16f, .46f, .3f, 1.46f, ivory, .09f);
                Box(art, m, "Recessed heat exchanger", x * 1.02f, 1.538f, .16f, .32f, .025f, 1.17f, Art.Dark, .035f);
                // Seven fins .16 apart run from z = -.33 to z = .63 along the cooling bank.
                for (int i = 0; i < 7; i++)
                    Box(art, m, "Cooling fin", x * 1.02f, 1.563f, -.33f + i * .16f, .29f, .028f, .044f, steel, .006f);
                Box(art, m, "Cooling bank end cap", x * 1.02f, 1.44f, -.53f, .34f, .16f, .12f, faction, .025f);
            }
            Drum(art, m, "Laboratory plinth", 1.23f, 1.37f, .91f, .85f, 8, steel);
            Drum(art, m, "Lower light gasket", 1.37f, 1.415f, .855f, .855f, 8, faction, true);
            Drum(art, m, "Dark optical chamber", 1.415f, 1.95f, .79f, .79f, 8, facet);
            for (int i = 0; i < 8; i++)
            {
                // These are the same angles at which the 8-sided Drum puts its vertices, so each
                // mullion sits on a vertical edge of the optical chamber, just outside its .79
                // radius.
                float a = (22.5f + i * 45f) * Mathf.Deg2Rad;
                Vector3 rib = new Vector3(Mathf.Sin(a) * .795f, 1.7f, Mathf.Cos(a) * .795f);
                Box(art, m, "Chamber mullion", rib.x, rib.y, rib.z, .075f, .58f, .075f, ivory, .012f);
            }
            Drum(art, m, "Crown shadow seam", 1.95f, 2.015f, .92f, .92f, 8, Art.Dark);
            Drum(art, m, "Sloped crown armor", 2.015f, 2.23f, .96f, .67f, 8, ivory);
            Drum(art, m, "Crown inset", 2.23f, 2.26f, .60f, .60f, 8, Art.Dark);
            Drum(art, m, "Antenna mounting flange", 2.26f, 2.33f, .43f, .43f, 16, steel);
            Drum(art, m, "Antenna drive pedestal", 2.33f, 2.51f, .29f, .23f, 16, Art.Dark);
            // Placed .005 above the pedestal top at 2.51, as a flat glowing annulus from radius
            // .23 to .29.
            Ring(art, m, 2.515f, .23f, .29f, faction);
            for (int i = 0; i < 4; i++)
            {
                float a = i * 90f;
                // Box first centers the seam on the axis; the next two lines move it onto the
                // crown at radius .77 and tilt it 36 degrees before turning it to its quarter
                // angle.
                GameObject seam = Box(art, m, "Crown radial seam", 0, 2.137f, 0, .045f, .025f, .33f, steel, .005f);
                seam.transform.localPosition = new Vector3(Mathf.Sin(a * Mathf.Deg2Rad) * .77f, 2.137f, Mathf.Cos(a * Mathf.Deg2Rad) * .77f);
                seam.transform.localRotation = Quaternion.Euler(36, a, 0);
            }
            //Coplanar entrance: its cutout reveals a panel slightly behind the foundation, not a hole to the interior.
            Box(art, m, "Entrance surround", 0, .70f, -1.13f, .88f, .83f, .29f, ivory, .09f);
            Box(art, m, "Recessed entrance", 0, .69f, -1.285f, .61f, .65f, .035f, Art.Dark, .035f);
            for (int i = -1; i <= 1; i += 2)
            {
                Box(art, m, "Entrance door", i * .145f, .69f, -1.31f, .267f, .57f, .025f, steel, .015f);
                Box(art, m, "Door glazing", i * .145f, .81f, -1.328f, .19f, .19f, .016f, facet, .018f);
                Box(art, m, "Entrance guide light", i * .42f, .47f, -1.34f, .07f, .17f, .08f, faction, .015f);
            }
            Box(art, m, "Entrance canopy", 0, 1.16f, -1.18f, 1.07f, .12f, .49f, ivory, .10f);
            GameObject entranceLamp = Box(art, m, "Entrance illuminated lintel", 0, 1.153f, -1.433f, .66f, .045f, .02f, faction, .01f);
            // Box always assigns the plain material, so glowing box parts swap theirs afterward,
            // before the merge groups parts by material.
            entranceLamp.GetComponent<Renderer>().sharedMaterial = art.EmissiveMaterial(faction);
            Box(art, m, "Entry lower step", 0, .21f, -1.45f, .98f, .10f, .25f, steel, .05f);
            Box(art, m, "Entry upper step", 0, .31f, -1.33f, .87f, .10f, .24f, ivory, .04f);
            Box(art, m, "Sensor pedestal", .6f, 1.36f, 1.02f, .28f, .27f, .25f, ivory, .04f);
            Box(art, m, "Sensor mast", .6f, 1.79f, 1.02f, .035f, .64f, .035f, steel, .008f);
            {
                GameObject beacon = Box(art, m, "Sensor beacon", .6f, 2.12f, 1.02f, .08f, .09f, .08f, faction, .02f);
                beacon.GetComponent<Renderer>().sharedMaterial = art.EmissiveMaterial(faction);
            }
            // Merging here, before BuildDish, keeps the dish out of the static mesh so its
            // transform can still rotate.
            CombineByMaterial(root);
            BuildDish(art, root, ivory, faction);
        }

        private static void BuildDish(Art art, GameObject root, Color armor, Color accent)
        {
            //A continuous reflector cannot be assembled from flat boxes. Bake a dish on
            //a gimbal: azimuth turns about Y, the fixed elevation tilts about X.
            Transform gimbal = new GameObject("Satellite dish azimuth").transform;
            gimbal.SetParent(root.transform, false);
            // The azimuth pivot sits on top of the antenna drive pedestal, which ends at 2.51.
            gimbal.localPosition = new Vector3(0, 2.51f, 0);
            Drum(art, gimbal, "Azimuth bearing", 0, .09f, .25f, .25f, 16, Art.Steel);
            Box(art, gimbal, "Elevation support", 0, .14f, 0, .24f, .14f, .27f, Art.Dark, .04f);

            Transform elevation = new GameObject("Satellite dish fixed elevation").transform;
            elevation.SetParent(gimbal, false);
            elevation.localPosition = new Vector3(0, .34f, 0);
            // Within the gimbal, the -35 degree turn about X tips the dish axis toward -Z; the
            // azimuth rotation then carries that tilt around.
            elevation.localRotation = Quaternion.Euler(-35, 0, 0);
            Drum(art, elevation, "Elevation hub", -.17f, -.035f, .12f, .12f, 12, Art.Dark);
            //Back-face culling on this material would show only the outside or only the
            //cavity from a given camera angle. Render opposite windings as two shells instead.
            DishSkin(art, elevation, "Ivory reflector interior", armor, false);
            DishSkin(art, elevation, "Reflector outer shell", armor, true);
            DishRim(art, elevation);
            const int radialDivisions = 8, circumferentialDivisions = 8;
            // Each of the 8 spokes is split into 8 straight beams, so the ribs follow the curved
            // reflector from radius .1 to .81.
            for (int spoke = 0; spoke < circumferentialDivisions; spoke++)
            {
                float a = spoke * Mathf.PI * 2f / circumferentialDivisions;
                for (int step = 0; step < radialDivisions; step++)
                {
                    float r0 = .1f + .71f * step / radialDivisions;
                    float r1 = .1f + .71f * (step + 1) / radialDivisions;
                    Beam(art, elevation, "Reflector radial rib",
                        DishPoint(r0, a) + Vector3.up * .009f,
                        DishPoint(r1, a) + Vector3.up * .009f, .019f, Art.Steel);
                }
            }
            Drum(art, elevation, "Reflector center cap", .008f, .045f, .105f, .095f, 12, Art.Steel);
            for (int i = 0; i < 3; i++)
            {
                // Three struts 120 degrees apart run from near the rim to the feed point at height
                // .87, just above where the receiver housing starts at .84.
                float a = (i * 120f + 30f) * Mathf.Deg2Rad;
                Beam(art, elevation, "Feed support strut",
                    DishPoint(.76f, a), new Vector3(0f, .87f, 0f), .032f, Art.Steel);
            }
            Drum(art, elevation, "Receiver housing", .84f, .98f, .075f, .06f, 12, Art.Dark);
            Drum(art, elevation, "Receiver illuminated tip", .98f, 1.025f, .062f, .047f, 12, accent, true);
            CombineByMaterial(gimbal.gameObject);

            // Entity is not set here, so the animator skips its liveness and fog checks unless
            // someone assigns it later.
            ResearchDishAnimator tracking = root.AddComponent<ResearchDishAnimator>();
            tracking.Azimuth = gimbal;
            tracking.Session = root.GetComponentInParent<BattleSession>();
            // After both merges, the source parts are inactive and excluded from this search, so
            // only the merged meshes are collected and later destroyed by the animator.
            MeshFilter[] meshes = root.GetComponentsInChildren<MeshFilter>();
            tracking.Meshes = new Mesh[meshes.Length];
            for (int i = 0; i < meshes.Length; i++) tracking.Meshes[i] = meshes[i].sharedMesh;
            // Sets the starting azimuth to 0 degrees before the first Update.
            tracking.Evaluate(0f);
        }
        private static Vector3 DishPoint(float radius, float angle)
        {
            // The points lie on a sphere of radius about .94 centered .94 above the origin, so the
            // bowl is at height 0 on the axis and about .48 at radius .82. The radius must stay
            // below about .94, or the square root goes negative.
            float height = .94041663f - Mathf.Sqrt(.88438344f - radius * radius);
            return new Vector3(Mathf.Sin(angle) * radius, height, Mathf.Cos(angle) * radius);
        }
        private static void DishSkin(Art art, Transform parent, string name, Color color, bool outside)
        {
            var v = new List<Vector3>(); var t = new List<int>();
            // This makes 11 rings of 48 vertices. Ring 0 has radius 0, so its 48 vertices coincide
            // and the first band closes the center as a fan.
            const int rings = 10, segments = 48;
            for (int ring = 0; ring <= rings; ring++)
                for (int seg = 0; seg < segments; seg++)
                    v.Add(DishPoint(.82f * ring / rings, seg * Mathf.PI * 2f / segments)
                        - Vector3.up * (outside ? .035f : 0f));
            for (int ring = 0; ring < rings; ring++)
            {
                for (int seg = 0; seg < segments; seg++)
                {
                    int a = ring * segments + seg, b = a + segments;
                    int c = (ring + 1) * segments + (seg + 1) % segments, d = ring * segments + (seg + 1) % segments;
                    // The reversed winding flips the normals that RecalculateNormals derives, so
                    // this shell faces away from the cavity.
                    if (outside) t.AddRange(new[] { a, c, b, a, d, c });
                    else t.AddRange(new[] { a, b, c, a, c, d });
                }
            }
            MeshPart(art, parent, name, v, t, color, false);
        }
        private static void DishRim(Art art, Transform parent)
        {
            var v = new List<Vector3>(); var t = new List<int>();
            // A torus with 48 steps around the rim and 8 around the tube. The tube has a
            // horizontal radius of .022 and a vertical radius of .027 around a .82 circle.
            const int ring = 48, tube = 8;
            for (int seg = 0; seg < ring; seg++)
            {
                for (int tubeSeg = 0; tubeSeg < tube; tubeSeg++)
                {
                    float angle = seg * Mathf.PI * 2f / ring, offset = tubeSeg * Mathf.PI * 2f / tube;
                    float major = .82f + .022f * Mathf.Cos(offset);
                    v.Add(new Vector3(Mathf.Sin(angle) * major, .463f + .027f * Mathf.Sin(offset), Mathf.Cos(angle) * major));
                    // The modulo on both indices wraps the last segment back to the first, closing
                    // the torus in both directions.
                    int a = seg * tube + tubeSeg, b = ((seg + 1) % ring) * tube + tubeSeg;
                    int c = seg * tube + (tubeSeg + 1) % tube, d = ((seg + 1) % ring) * tube + (tubeSeg + 1) % tube;
                    t.AddRange(new[] { a, b, d, a, d, c });
                }
            }
            MeshPart(art, parent, "Continuous reflector rim", v, t, Art.Steel, false);
        }
        private static void Beam(Art art, Transform parent, string name, Vector3 start, Vector3 end, float width, Color color)
        {
            Vector3 mid = (start + end) * .5f;
            // The box's height becomes the beam length. Box centers its height on its position, so
            // placing it at the midpoint makes the beam span start to end.
            GameObject beam = Box(art, parent, name, mid.x, mid.y, mid.z, width, Vector3.Distance(start, end), width, color, width * .2f);
            // Turns the box's local Y axis onto the start-to-end direction.
            beam.transform.localRotation = Quaternion.FromToRotation(Vector3.up, end - start);
        }
        private static GameObject Box(Art art, Transform t, string name, float x, float y, float z, float w, float h, float d, Color color, float bevel)
        {
            // The chamfer is capped at 80% of the smaller half-size. An entrance door that is .025
            // deep with a requested bevel of .015 gets .0125 * .8 = .01.
            float hx = w * .5f, hz = d * .5f, b = Mathf.Min(bevel, Mathf.Min(hx, hz) * .8f);
            //An octagonal prism: the four vertical corners are chamfered by the bevel.
            var outline = new[]
            {
                new Vector3(-hx + b, 0, -hz), new Vector3(hx - b, 0, -hz), new Vector3(hx, 0, -hz + b),
                new Vector3(hx, 0, hz - b), new Vector3(hx - b, 0, hz), new Vector3(-hx + b, 0, hz),
                new Vector3(-hx, 0, hz - b), new Vector3(-hx, 0, -hz + b)
            };
            var v = new List<Vector3>(); var tr = new List<int>();
            for (int i = 0; i < outline.Length; i++)
            {
                Vector3 a = outline[i], c = outline[(i + 1) % outline.Length];
                // Each side gets its own four vertices, and no vertices are shared, so
                // RecalculateNormals gives flat faces with hard edges.
                int sideStart = v.Count;
                v.Add(a - Vector3.up * h * .5f); v.Add(c - Vector3.up * h * .5f);
                v.Add(c + Vector3.up * h * .5f); v.Add(a + Vector3.up * h * .5f);
                tr.AddRange(new[] { sideStart, sideStart + 2, sideStart + 1, sideStart, sideStart + 3, sideStart + 2 });
                int cap = v.Count;
                // The top and bottom caps are fans from the center axis, with opposite vertex
                // order so that each faces outward.
                v.Add(Vector3.up * h * .5f); v.Add(c + Vector3.up * h * .5f); v.Add(a + Vector3.up * h * .5f);
                tr.AddRange(new[] { cap, cap + 1, cap + 2 });
                cap = v.Count;
                v.Add(-Vector3.up * h * .5f); v.Add(a - Vector3.up * h * .5f); v.Add(c - Vector3.up * h * .5f);
                tr.AddRange(new[] { cap, cap + 1, cap + 2 });
            }
            var obj = MeshPart(art, t, name, v, tr, color, false);
            obj.transform.localPosition = new Vector3(x, y, z);
            return obj;
        }
        private static void Drum(Art art, Transform t, string name, float bottom, float top, float bottomRadius, float topRadius, int sides, Color color, bool glow = false)
        {
            var v = new List<Vector3>(); var tr = new List<int>();
            for (int i = 0; i < sides; i++)
            {
                // With 8 sides, the 22.5 degree offset puts flat faces along the X and Z axes
                // instead of corners.
                float a = (i * 360f / sides + 22.5f) * Mathf.Deg2Rad, c = ((i + 1) * 360f / sides + 22.5f) * Mathf.Deg2Rad;
                Vector3 p = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
                Vector3 n = new Vector3(Mathf.Sin(c), 0, Mathf.Cos(c));
                int s = v.Count;
                v.Add(p * bottomRadius + Vector3.up * bottom); v.Add(n * bottomRadius + Vector3.up * bottom);
                v.Add(n * topRadius + Vector3.up * top); v.Add(p * topRadius + Vector3.up * top);
                tr.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
                s = v.Count;
                // Only a top cap is built; the bottom of every drum is open.
                v.Add(Vector3.up * top); v.Add(p * topRadius + Vector3.up * top); v.Add(n * topRadius + Vector3.up * top);
                tr.AddRange(new[] { s, s + 1, s + 2 });
            }
            MeshPart(art, t, name, v, tr, color, glow);
        }
        private static void Ring(Art art, Transform t, float y, float inner, float outer, Color color)
        {
            var v = new List<Vector3>(); var tr = new List<int>();
            const int steps = 32;
            for (int i = 0; i < steps; i++)
            {
                // 32 steps of pi/16 cover the full circle, making a flat upward-facing annulus
                // with no thickness.
                float a = i * Mathf.PI / 16, c = (i + 1) * Mathf.PI / 16;
                Vector3 p = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)), n = new Vector3(Mathf.Sin(c), 0, Mathf.Cos(c));
                int s = v.Count;
                v.Add(p * inner + Vector3.up * y); v.Add(p * outer + Vector3.up * y);
                v.Add(n * outer + Vector3.up * y); v.Add(n * inner + Vector3.up * y);
                tr.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
            }
            MeshPart(art, t, "Antenna pedestal light ring", v, tr, color, true);
        }
        private static GameObject MeshPart(Art art, Transform t, string name, List<Vector3> vertices, List<int> triangles, Color color, bool glow)
        {
            var o = new GameObject(name); o.transform.SetParent(t, false);
            Mesh m = new Mesh { name = name };
            // No UVs are set; only positions, triangles, derived normals and bounds.
            m.SetVertices(vertices); m.SetTriangles(triangles, 0); m.RecalculateNormals(); m.RecalculateBounds();
            o.AddComponent<MeshFilter>().sharedMesh = m;
            o.AddComponent<MeshRenderer>().sharedMaterial = glow ? art.EmissiveMaterial(color) : art.Material(color);
            return o;
        }

        //Merges every part under root into one mesh per material, then deactivates and destroys the source parts.
        private static void CombineByMaterial(GameObject root)
        {
            // Parts share a group only when Art returns the same Material object for them.
            Dictionary<Material, List<CombineInstance>> groups = new Dictionary<Material, List<CombineInstance>>();
            MeshFilter[] sources = root.GetComponentsInChildren<MeshFilter>();
            foreach (MeshFilter source in sources)
            {
                Material material = source.GetComponent<MeshRenderer>().sharedMaterial;
                List<CombineInstance> instances;
                if (!groups.TryGetValue(material, out instances))
                {
                    instances = new List<CombineInstance>();
                    groups.Add(material, instances);
                }
                instances.Add(new CombineInstance
                {
                    mesh = source.sharedMesh,
                    transform = root.transform.worldToLocalMatrix * source.transform.localToWorldMatrix
                });
            }
            foreach (KeyValuePair<Material, List<CombineInstance>> group in groups)
            {
                Mesh mesh = new Mesh { name = "Research center architecture" };
                mesh.CombineMeshes(group.Value.ToArray());
                GameObject part = new GameObject("Research center surface");
                part.transform.SetParent(root.transform, false);
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                part.AddComponent<MeshRenderer>().sharedMaterial = group.Key;
            }
            // The sources array was captured before the merged parts were added, so those new
            // parts are never destroyed here.
            foreach (MeshFilter source in sources)
            {
                // In play mode, Destroy takes effect only later, so deactivating first hides the
                // source at once and keeps it out of later GetComponentsInChildren calls.
                source.gameObject.SetActive(false);
                // Outside play mode Destroy cannot be used, so edit-time builds remove parts
                // immediately.
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(source.sharedMesh);
                    UnityEngine.Object.Destroy(source.gameObject);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(source.sharedMesh);
                    UnityEngine.Object.DestroyImmediate(source.gameObject);
                }
            }
        }
    }

    /// <summary>
    /// Spins the dish's azimuth transform at 12 degrees per second and owns the meshes it was
    /// handed.
    /// </summary>
    public sealed class ResearchDishAnimator : MonoBehaviour
    {
        public Transform Azimuth;
        public BattleSession Session;
        /// <summary>
        /// When null, the liveness and fog checks in CanAnimate are skipped.
        /// </summary>
        public Entity Entity;
        public Mesh[] Meshes;
        private float elapsed;

        //The visual loop pauses for dead or unready buildings, pause, menus, help,
        //a decided match and enemy buildings the player cannot see.
        public bool CanAnimate
        {
            get
            {
                // A dead or unready building stops first, even without a session; with no session,
                // the dish always turns.
                if (Entity != null && (!Entity.Alive || !Entity.Ready)) return false;
                if (Session == null) return true;
                if (!Session.Playing || Session.Paused || Session.ShowHelp ||
                    Session.ShowMatchSettings || Session.World == null || Session.World.Winner >= 0) return false;
                // Only other teams' buildings are hidden by fog; team 0 dishes always turn.
                return Entity == null || Entity.team == 0 || Session.World.CanSee(0, Entity.position);
            }
        }
        private void Update()
        {
            if (!CanAnimate) return;
            // 30 seconds at 12 degrees per second is exactly 360 degrees, so the wrap causes no
            // jump in the angle.
            elapsed = Mathf.Repeat(elapsed + Time.deltaTime, 30f);
            Evaluate(elapsed);
        }

        public void Evaluate(float seconds)
        {

            // seconds * 12 gives degrees; 45 seconds gives 540, which wraps to 180.
            if (Azimuth != null) Azimuth.localRotation = Quaternion.Euler(0, Mathf.Repeat(seconds * 12, 360), 0);
        }
        private void OnDestroy()
        {
            // These meshes were created at runtime and belong to no asset, so they are released
            // here together with the building.
            if (Meshes == null) return;
            foreach (var mesh in Meshes)
            {
                if (mesh == null) continue;
                if (Application.isPlaying) Destroy(mesh);
                else DestroyImmediate(mesh);
            }
        }
    }
}
