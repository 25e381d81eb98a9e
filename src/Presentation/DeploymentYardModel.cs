/*
 * Builds one team-colored deployment workshop model at runtime, out of procedurally generated
 * low-poly meshes placed under a given parent. TryCreate makes eight materials from one shader,
 * then has a private Geometry builder collect boxes, tapers and cylinders into per-material vertex
 * and triangle lists. Each builder's Finish turns those lists into one mesh and child renderer per
 * used material. The main body, the radar and the supply pallet each get their own group transform
 * and builder, so the animator component can move the radar and pallets independently. The
 * animator receives the materials, the moving groups and the session before Evaluate(0) is called.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Ember.Presentation
{
    public static class DeploymentYardModel
    {
        /// <summary>
        /// Material slot indices, shared by the colour table, the material array and each Geometry
        /// builder's eight list pairs, so every value must stay within 0 to 7.
        /// </summary>
        private const int Frame = 0, Steel = 1, Ivory = 2, Recess = 3;
        private const int Paint = 4, Amber = 5, Signal = 6, Glass = 7;

        /// <summary>
        /// Returns false and creates nothing when the shader cannot be loaded; otherwise it builds
        /// the whole hierarchy under parent and returns true.
        /// </summary>
        public static bool TryCreate(Transform parent, int team)
        {
            Shader shader = Resources.Load<Shader>("DeploymentYard");
            if (shader == null) return false;

            var root = Group(parent, "Deployment Workshop - Concept A", Vector3.zero);
            var animator = root.gameObject.AddComponent<DeploymentYardAnimator>();
            // Team 0 gets teal; any other team value gets coral.
            Color stripe = team == 0 ? Art.Teal : Art.Coral;
            // Ordered to match the slot constants; Paint is a dark teal pulled 42% of the way
            // toward the team stripe colour, and Signal is the stripe colour itself.
            Color[] bases = {
                new(0.18f, 0.23f, 0.25f), new(0.43f, 0.50f, 0.51f), new(0.84f, 0.86f, 0.79f),
                new(0.055f, 0.083f, 0.092f), Color.Lerp(new(0.12f, 0.22f, 0.25f), stripe, 0.42f),
                new(0.92f, 0.61f, 0.22f), stripe, new(0.10f, 0.26f, 0.29f)
            };
            var materials = new Material[bases.Length];
            for (int m = 0; m < materials.Length; m++)
            {
                // The material name is reused by Finish as the name of each child renderer object,
                // for example "Deployment yard 6" for the Signal slot.
                materials[m] = new Material(shader) { name = "Deployment yard " + m, color = bases[m] };
                // Only slot 6 (Signal) emits light.
                materials[m].SetFloat("_Emission", m == Signal ? 0.7f : 0f);
            }
            animator.Materials = materials;

            // Everything added through this builder lands in meshes under root, so it stays fixed
            // while the separately grouped radar and pallets move.
            var geometry = new Geometry(root, materials, animator);
            // Dark shadow plinth and adjacent inspection level.
            geometry.Box(Frame, 0, .12f, 0, 4.55f, .24f, 4.5f, .14f);
            geometry.Box(Steel, 0, .275f, 0, 4.34f, .12f, 4.3f, .05f);
            geometry.Box(Frame, 0, .355f, 0, 4.1f, .08f, 4.08f, .03f);

            // One simple low console, with an isolated worn side.
            geometry.Box(Ivory, -.18f, .405f, -1.76f, 2.55f, .15f, .77f, .07f);
            geometry.Box(Steel, -.18f, .49f, -1.76f, 2.16f, .025f, .64f, .01f);

            // Four cylindrical structural vents.
            for (int vx = -1; vx <= 1; vx += 2)
            {
                for (int vz = -1; vz <= 1; vz += 2)
                {
                    // The loops place one vent at each corner, at x = ±1.86 and z = ±1.8.
                    float x = vx * 1.86f, z = vz * 1.8f;
                    geometry.Box(Frame, x, .4f, z, .63f, .31f, .73f, .09f);
                    geometry.Box(Ivory, x, .58f, z, .57f, .17f, .65f, .06f);
                    geometry.Taper(Frame, x, .89f, z, .28f, .55f, .34f, .76f, .76f);
                    geometry.Box(Steel, x, .87f, z - .09f, .095f, .46f, .09f, .018f);
                    // Support bracket and subtle top lamp rather than a glowing ring.
                    geometry.Box(Recess, x, .5f, z + vz * .372f, .35f, .16f, .02f, .005f);
                    // Multiplying the offset by vz pushes the bracket and lamp toward the outer
                    // face of each vent, whichever side of z it sits on.
                    geometry.Box(Signal, x, .51f, z + vz * .386f, .23f, .047f, .025f, .009f);
                }
                // Placed once per vx pass, so this gives one amber mark on each side at z = -1.33.
                geometry.Box(Amber, vx * 1.93f, .44f, -1.33f, .18f, .025f, .25f, .01f);
            }

            // Inset apron + open-door shadow well.
            geometry.Box(Recess, -.2f, .49f, -.59f, 2.35f, .12f, 1.9f, .035f);

            // Octagonal production control hall and two side halls.
            geometry.Box(Frame, -.2f, 1.03f, .38f, 2.9f, 1.28f, 1.49f, .08f);
            geometry.Box(Frame, -1.42f, 1.02f, -.62f, .4f, 1.28f, 1.62f, .055f);
            geometry.Box(Frame, 1f, 1.02f, -.62f, .4f, 1.28f, 1.62f, .055f);
            geometry.Box(Recess, -.2f, 1.03f, -.39f, 1.82f, .99f, .045f, .01f);
            geometry.Box(Frame, -.2f, 1.58f, -1.22f, 2.42f, .26f, .33f, .035f);
            geometry.Taper(Ivory, -.2f, 1.7f, 0f, 3.02f, .46f, 2.91f, .83f, .88f);
            geometry.Box(Ivory, -.2f, 1.955f, .06f, 2.51f, .1f, 2.45f, .042f);

            // Three battery-charge contacts, laid flat; sparse louver apron below.
            for (int bar = 0; bar < 3; bar++)
                geometry.Box(Paint, -.24f, 2.013f, -.76f + bar * .82f, .61f, .021f, .79f, .008f);
            // The -24 degree rotation about x tilts this plate; rotation is applied about the box
            // centre before translation.
            geometry.Box(Paint, -.24f, 1.7f, -1.441f, .61f, .4f, .026f, .010f, new(-24, 0, 0));

            // Low slant-sided mast frings at the garage side.
            for (int s = -1; s <= 1; s += 2)
            {
                // The two masts sit at x = -1.48 and 1.08, mirrored about the hall centre line at
                // -0.2.
                float x = -.2f + s * 1.28f;
                geometry.Taper(Ivory, x, 1.07f, -1.22f, .55f, 1.22f, .62f, .81f, .85f);
                geometry.Box(Paint, x, 1.14f, -1.557f, .34f, .53f, .036f, .015f);
                geometry.Box(Recess, x, 1.55f, -1.4f, .34f, .18f, .05f, .013f, new(-22, 0, 0));
                // Three steel louver bars stacked 0.05 apart, from y = 1.51 to 1.61; bevel 0 makes
                // them plain boxes.
                for (int lv = 0; lv < 3; lv++)
                    geometry.Box(Steel, x, 1.51f + lv * .05f, -1.444f, .25f, .017f, .021f, 0f);
                // Side door openings and their small signal bars.
                geometry.Box(Frame, x + s * .2f, .85f, -1.43f, .15f, .71f, .19f, .025f);
                geometry.Box(Amber, x + s * .2f, 1.13f, -1.541f, .062f, .075f, .027f, .009f);
                geometry.Box(Signal, x + s * .2f, 1.28f, -1.5f, .062f, .061f, .027f, .009f);
                // Short tray from console to each vehicle door.
                geometry.Box(Steel, -.2f + s * .91f, .98f, -1.365f, .11f, .92f, .13f, .02f);
                geometry.Box(Amber, -.2f + s * .84f, .99f, -1.442f, .04f, .59f, .025f, .005f);
                geometry.Box(Recess, -.2f + s * .47f, 1.57f, -1.407f, .49f, .14f, .05f, .018f);
                geometry.Box(Signal, -.2f + s * .47f, 1.575f, -1.439f, .35f, .045f, .016f, .006f);
            }

            // Sparse command-level lighting bars, not lit dots.
            for (int l = 0; l < 7; l++) geometry.Box(Steel, -.22f, .66f + l * .11f, -.424f, 1.7f, .065f, .035f, .008f);
            // Squared lateral-load bridge aligned with the inner mast wall.
            geometry.Box(Frame, -.23f, .48f, -1.43f, 1.73f, .042f, .18f, .01f);
            // Eight amber bars from x = -1 to 0.54 in steps of 0.22, each turned -27 degrees about
            // y.
            for (int g = 0; g < 8; g++)
                geometry.Box(Amber, -1f + g * .22f, .506f, -1.44f, .105f, .018f, .15f, 0f, new(0, -27, 0));
            geometry.Box(Frame, -.76f, .513f, -1.28f, .51f, .025f, 1.22f, .008f);
            geometry.Box(Frame, .36f, .513f, -1.28f, .51f, .025f, 1.22f, .008f);
            geometry.Box(Frame, -.2f, .513f, -1.8f, 1.55f, .025f, .49f, .009f);
            for (int ag = 0; ag < 9; ag++) geometry.Box(Steel, -.88f + ag * .17f, .531f, -1.8f, .045f, .012f, .4f, .003f);
            // Grating slats and angled markers on both apron sides.
            for (int side = -1; side <= 1; side += 2)
            {
                float gx = -.2f + side * .56f;
                for (int slat = 0; slat < 5; slat++)
                    geometry.Box(Steel, gx, .531f, -1.54f + slat * .17f, .4f, .012f, .045f, .003f);
                // The marker angle is mark * side * 42, so the pair on each side splays in
                // opposite directions and the two sides mirror each other.
                for (int mark = -1; mark <= 1; mark += 2)
                    geometry.Box(Amber, gx + mark * .057f, .542f, -1.4f, .025f, .012f, .16f, .003f, new(0, mark * side * 42, 0));
            }

            // Hatch rings are low and recessed; wide warning bars replace greenhouse louvers.
            RoofHatch(geometry, -.91f, .72f, .49f, .57f);
            RoofHatch(geometry, .62f, -.6f, .66f, .65f);
            RoofHatch(geometry, .54f, .38f, .47f, .45f);
            // Construction insignia inset on the roof.
            WorkshopRoofInsignia.Draw(WorkshopRoofInsignia.Kind.Construction, (x, z, w, d, angle, layer) =>
                geometry.Box(layer == 0 ? Frame : (layer == 1 ? Paint : Ivory),
                    -.87f + x * .61f, 2.027f + layer * .013f, -.22f + z * .61f,
                    w * .61f, .012f, d * .61f, 0, new(0, angle, 0)));

            // Two roof intakes on the side bays with slatted covers.
            for (int u = -1; u <= 1; u += 2)
            {
                float ux = -.2f + u * 1.12f;
                geometry.Box(Frame, ux, 2.014f, -.49f, .24f, .065f, .64f, .018f);
                for (int t = 0; t < 5; t++) geometry.Box(Recess, ux, 2.053f, -.72f + t * .115f, .16f, .016f, .051f, .005f);
                for (int a = 0; a < 3; a++) geometry.Box(Steel, -.2f + u * .8f, 2.014f, -.8f + a * .77f, .10f, .026f, .04f, .006f);
            }

            // Minimal railing, low doors and counterweight on the side walls.
            geometry.Box(Paint, -1.635f, 1.17f, .05f, .04f, .58f, 1.18f, .015f);
            geometry.Box(Paint, 1.235f, 1.19f, -.06f, .035f, .58f, 1.23f, .01f);
            for (int d = 0; d < 6; d++)
                geometry.Box(Recess, 1.255f, .74f, -.34f + d * .12f, .045f, .19f, .048f, .008f);
            geometry.Box(Frame, -1.685f, .9f, .89f, .17f, .69f, .47f, .025f);
            for (int s = 0; s < 6; s++) geometry.Box(Steel, -1.783f, .66f + s * .09f, .89f, .02f, .025f, .32f, 0);

            // Three-bay rear repair hall and finish/light-studio hall with
            // stepped roof mass, vents and corner fixtures.
            geometry.Box(Frame, 1.64f, .49f, 0, .73f, .22f, 2.46f, .045f);
            // Three bays centred at z = -0.78, -0.06 and 0.66, each built from the same stack of
            // parts.
            for (int bay = 0; bay < 3; bay++)
            {
                float bz = -.78f + bay * .72f;
                geometry.Box(Frame, 1.63f, .97f, bz, .38f, .94f, .65f, .04f);
                geometry.Box(Ivory, 1.67f, 1.01f, bz, .28f, .91f, .58f, .046f);
                geometry.Box(Steel, 1.823f, 1.02f, bz, .032f, .62f, .43f, .01f);
                geometry.Box(Ivory, 1.849f, 1.02f, bz, .023f, .54f, .35f, .01f);
                geometry.Box(Amber, 1.872f, 1.03f, bz - .22f, .024f, .72f, .051f, .006f);
                geometry.Box(Frame, 1.65f, 1.35f, bz, .43f, .13f, .11f, .019f);
                geometry.Box(Amber, 1.99f, .43f, bz, .09f, .05f, .29f, .007f);
            }
            geometry.Box(Frame, 1.98f, .8f, 0, .1f, .12f, 2.47f, .016f);
            // Three uprights at z = -1.1, 0 and 1.1 along the rear rail.
            for (int n = -1; n <= 1; n++) geometry.Box(Frame, 1.97f, .68f, n * 1.1f, .1f, .45f, .1f, .014f);

            geometry.Box(Frame, .79f, .73f, 1.42f, 1.33f, .69f, .99f, .09f);
            geometry.Box(Frame, .79f, 2.11f, 1.24f, .87f, 1.84f, .78f, .08f);
            geometry.Taper(Ivory, .79f, 2.93f, 1.24f, 1.04f, .32f, .98f, .78f, .79f);
            geometry.Box(Paint, 1.251f, 2.29f, 1.24f, .032f, 1.03f, .51f, .011f);
            geometry.Box(Recess, .79f, 2.39f, .82f, .58f, .88f, .055f, .021f);
            for (int l = 0; l < 8; l++) geometry.Box(Steel, .79f, 2.03f + l * .097f, .777f, .41f, .036f, .049f, .008f);
            geometry.Box(Ivory, .35f, 2.28f, .97f, .095f, 1.2f, .1f, .022f);
            geometry.Box(Ivory, 1.23f, 2.28f, .97f, .095f, 1.2f, .1f, .022f);
            geometry.Box(Amber, 1.12f, 2.68f, .768f, .074f, .105f, .03f, .012f);
            // Three 12-sided cylinders stacked on the tower axis (0.79, 1.24); the radar group
            // origin is placed at this same x and z so it sits on top of the stack.
            geometry.Cylinder(Frame, new(.79f, 3.135f, 1.24f), .36f, .13f, 12);
            geometry.Cylinder(Steel, new(.79f, 3.23f, 1.24f), .25f, .1f, 12);
            geometry.Cylinder(Frame, new(.79f, 3.34f, 1.24f), .16f, .17f, 12);
            for (int f = -1; f <= 1; f += 2)
            {
                float x = .79f + f * .67f;
                geometry.Box(Frame, x, 2.57f, 1.24f, .19f, .3f, .2f, .024f);
                geometry.Box(Frame, x, 2.96f, 1.24f, .065f, .67f, .065f, .012f);
                geometry.Box(Signal, x, 3.24f, 1.24f, .077f, .078f, .077f, .013f);
                geometry.Box(Steel, x, 3.33f, 1.24f, .032f, .12f, .032f, .006f);
                geometry.Box(Steel, .79f + f * .52f, 2.52f, 1.24f, .26f, .075f, .095f, .012f);
            }

            // Exactly two triangular warning plates, one on each large end.
            Chevron(geometry, -1.48f, 1.15f, -1.582f, .13f);
            Chevron(geometry, .82f, 2.85f, .736f, .075f);
            geometry.Finish();

            // Rotating communications radar, with the pivot and mast separate.
            animator.Radar = Group(root, "Rotating coverage radar", new(.79f, 3.39f, 1.24f));
            // Coordinates here are local to the radar group, so the mast base at the origin is
            // where any rotation of the group pivots.
            var radar = new Geometry(animator.Radar, materials, animator);
            radar.Box(Frame, 0, .13f, 0, .19f, .33f, .19f, .028f);
            radar.Box(Frame, 0, .46f, 0, 1.67f, .56f, .17f, .055f);
            radar.Box(Ivory, 0, .47f, -.095f, 1.51f, .48f, .09f, .033f);
            radar.Box(Frame, 0, .47f, -.15f, .16f, .56f, .1f, .019f);
            radar.Box(Steel, 0, .47f, -.206f, .075f, .34f, .023f, .008f);
            // The loop mirrors the end panels, struts and amber lamps to both ends of the dish.
            for (int s = -1; s <= 1; s += 2)
            {
                radar.Box(Paint, s * .79f, .47f, 0, .13f, .55f, .25f, .031f);
                radar.Box(Steel, s * .42f, .47f, -.147f, .56f, .012f, .012f);
                radar.Box(Steel, s * .43f, .47f, .106f, .12f, .37f, .09f, .017f);
                radar.Box(Amber, s * .79f, .27f, -.141f, .044f, .04f, .02f, .007f);
            }
            radar.Finish();

            // One full construction pallet on the workshop's right.
            animator.Pallet = Group(root, "Construction supply shuttle", new(-.2f, 0, -1.48f));
            // Built around the pallet group origin at (-0.2, 0, -1.48), so moving that group
            // carries every part with it.
            var pallet = new Geometry(animator.Pallet, materials, animator);
            pallet.Box(Frame, 0, .56f, 0, .73f, .10f, .62f, .026f);
            pallet.Box(Amber, 0, .62f, 0, .61f, .035f, .51f, .01f);
            pallet.Box(Steel, 0, .82f, 0, .5f, .39f, .42f, .038f);
            pallet.Box(Ivory, 0, .83f, -.224f, .4f, .28f, .033f, .013f);
            pallet.Box(Ivory, 0, 1.028f, 0, .42f, .025f, .34f, .01f);
            for (int side = -1; side <= 1; side += 2)
            {
                pallet.Box(Amber, side * .16f, .83f, -.248f, .052f, .38f, .025f, .008f);
                pallet.Box(Amber, side * .16f, 1.048f, 0, .052f, .025f, .42f, .008f);
                pallet.Box(Frame, side * .29f, .55f, -.24f, .13f, .09f, .07f, .01f);
            }
            pallet.Finish();
            // Scale is set on the group after Finish, so the generated vertex data stays unscaled
            // and only the transform shrinks x and z to 70%.
            animator.Pallet.localScale = new(.7f, 1, .7f);
            // Cloned after Finish so the copy already contains the mesh children, whose filters
            // point at the same meshes; the copy starts with the same local position and scale as
            // the first pallet.
            animator.SecondPallet = Object.Instantiate(animator.Pallet, root);
            animator.SecondPallet.name = "Construction supply return";

            // GetComponentInParent returns null when no BattleSession exists on parent or its
            // ancestors, so Session can be null here.
            animator.Session = parent.GetComponentInParent<BattleSession>();
            // Called last, after Materials, Radar, Pallet, SecondPallet and Session have all been
            // assigned.
            animator.Evaluate(0);
            return true;
        }

        /// <summary>
        /// Three layers at roof height shrink to 84% and then about 66% of the footprint, with two
        /// ivory studs at ±36% of the width near the front edge.
        /// </summary>
        private static void RoofHatch(Geometry g, float x, float z, float w, float d)
        {
            g.Box(Frame, x, 2.036f, z, w, .09f, d, .025f);
            g.Box(Steel, x, 2.094f, z, w * .84f, .045f, d * .84f, .013f);
            g.Box(Frame, x, 2.121f, z, w * .67f, .018f, d * .65f, .006f);
            for (int b = -1; b <= 1; b += 2)
                g.Box(Ivory, x + b * w * .36f, 2.086f, z - d * .42f, .045f, .045f, .063f, .009f);
        }

        /// <summary>
        /// Two thin ivory bars offset by ±40% of size and tilted ±32 degrees about z form a
        /// V-shaped warning mark; each bar is 24% of size wide and 1.3 times size tall.
        /// </summary>
        private static void Chevron(Geometry g, float x, float y, float z, float size)
        {
            g.Box(Ivory, x - size * .4f, y, z, size * .24f, size * 1.3f, .018f, 0, new(0, 0, -32));
            g.Box(Ivory, x + size * .4f, y, z, size * .24f, size * 1.3f, .018f, 0, new(0, 0, 32));
        }

        /// <summary>
        /// SetParent with worldPositionStays false, followed by localPosition, places the new
        /// object at position relative to p.
        /// </summary>
        private static Transform Group(Transform p, string name, Vector3 position)
        {
            var t = new GameObject(name).transform;
            t.SetParent(p, false); t.localPosition = position; return t;
        }

        /// <summary>
        /// Collects geometry per material slot and flushes it into meshes once Finish is called;
        /// each instance belongs to one group transform.
        /// </summary>
        private sealed class Geometry
        {
            private readonly Transform parent;
            private readonly Material[] materials;
            private readonly DeploymentYardAnimator owner;
            /// <summary>
            /// One vertex list and one triangle list per material slot, indexed by the slot
            /// constants.
            /// </summary>
            private readonly List<Vector3>[] vertices = new List<Vector3>[8];
            private readonly List<int>[] triangles = new List<int>[8];

            public Geometry(Transform p, Material[] m, DeploymentYardAnimator o)
            {
                parent = p; materials = m; owner = o;
                for (int i = 0; i < 8; i++) { vertices[i] = new(); triangles[i] = new(); }
            }

            /// <summary>
            /// Returns eight points of a rectangle with half-extents x and z whose corners are cut
            /// by corner, at height y, in a fixed order around the outline so consecutive rings can
            /// be joined point by point.
            /// </summary>
            private static Vector3[] Ring(float x, float z, float corner, float y) => new[] {
                new Vector3(-x+corner,y,-z), new Vector3(x-corner,y,-z), new Vector3(x,y,-z+corner),
                new Vector3(x,y,z-corner), new Vector3(x-corner,y,z), new Vector3(-x+corner,y,z),
                new Vector3(-x,y,z-corner), new Vector3(-x,y,-z+corner)
            };

            /// <summary>
            /// Adds a box of full size w, h and d centred at (x, y, z), rotated by Euler degrees,
            /// with edges bevelled when bevel is large enough.
            /// </summary>
            public void Box(int m, float x, float y, float z, float w, float h, float d,
                            float bevel = 0, Vector3 rotation = default)
            {
                Vector3 c = new(x, y, z);
                Quaternion q = Quaternion.Euler(rotation);
                float hw = w * .5f, hd = d * .5f, hh = h * .5f;
                // The bevel is capped at 80% of the smallest half-extent; for example w = .63, h =
                // .31, d = .73 with bevel .09 gives a cap of .124, so r = .09.
                float r = Mathf.Min(bevel, Mathf.Min(hw, Mathf.Min(hd, hh)) * .8f);
                // A bevel below 0.0001, including the default 0, falls back to a plain box made of
                // two four-corner rings.
                if (r < .0001f)
                {
                    var bottom = new[] { new Vector3(-hw, -hh, -hd), new Vector3(hw, -hh, -hd),
                        new Vector3(hw, -hh, hd), new Vector3(-hw, -hh, hd) };
                    var top = new[] { new Vector3(-hw, hh, -hd), new Vector3(hw, hh, -hd),
                        new Vector3(hw, hh, hd), new Vector3(-hw, hh, hd) };
                    Solid(m, new[] { bottom, top }, c, q);
                }
                else
                {
                    // Four octagonal rings: the bottom and top caps are inset by r with small
                    // corners, while the two middle rings hold the full footprint r away from each
                    // cap, which gives chamfered edges all round.
                    Solid(m, new[] {
                        Ring(hw-r,hd-r,r*.35f,-hh), Ring(hw,hd,r,-hh+r),
                        Ring(hw,hd,r,hh-r), Ring(hw-r,hd-r,r*.35f,hh)
                    }, c, q);
                }
            }

            /// <summary>
            /// Joins a full-size octagon at the bottom to one scaled by topWidth and topDepth at
            /// the top; the corner cut is 17% of the smaller half-extent and is not scaled at the
            /// top.
            /// </summary>
            public void Taper(int m, float x, float y, float z, float w, float h, float d,
                              float topWidth, float topDepth)
            {
                float hw = w * .5f, hd = d * .5f, r = Mathf.Min(hw, hd) * .17f;
                Solid(m, new[] { Ring(hw, hd, r, -h * .5f), Ring(hw * topWidth, hd * topDepth, r, h * .5f) },
                    new(x, y, z), Quaternion.identity);
            }

            /// <summary>
            /// Approximates a cylinder with two sides-point polygons; the top ring is the bottom
            /// ring raised by height, so both are centred on center.
            /// </summary>
            public void Cylinder(int m, Vector3 center, float radius, float height, int sides)
            {
                var bottom = new Vector3[sides]; var top = new Vector3[sides];
                for (int i = 0; i < sides; i++)
                {
                    float a = i * Mathf.PI * 2 / sides;
                    bottom[i] = new(Mathf.Cos(a) * radius, -height * .5f, Mathf.Sin(a) * radius);
                    top[i] = bottom[i] + Vector3.up * height;
                }
                Solid(m, new[] { bottom, top }, center, Quaternion.identity);
            }

            /// <summary>
            /// Requires every ring to have the same point count and matching point order, because
            /// side faces join point i of one ring to point i of the next.
            /// </summary>
            private void Solid(int m, Vector3[][] rings, Vector3 center, Quaternion rotation)
            {
                // The ring arrays are overwritten in place with rotated and translated points, so
                // callers pass fresh arrays on each call.
                foreach (var ring in rings)
                    for (int i = 0; i < ring.Length; i++) ring[i] = center + rotation * ring[i];
                Face(m, rings[0], center);
                Face(m, rings[rings.Length - 1], center);
                // The modulo wraps the last point back to the first, closing each band of side
                // quads.
                for (int r = 0; r < rings.Length - 1; r++)
                    for (int i = 0; i < rings[r].Length; i++)
                    {
                        int j = (i + 1) % rings[r].Length;
                        Face(m, new[] { rings[r][i], rings[r][j], rings[r + 1][j], rings[r + 1][i] }, center);
                    }
            }

            /// <summary>
            /// Triangulates a convex polygon as a fan from its first point and turns the winding so
            /// it faces away from center.
            /// </summary>
            private void Face(int m, Vector3[] points, Vector3 center)
            {
                Vector3 n = Vector3.Cross(points[1] - points[0], points[2] - points[0]);
                Vector3 centroid = Vector3.zero;
                foreach (var p in points) centroid += p / points.Length;
                // If the first triangle's normal points toward the solid's centre, the winding is
                // reversed; this relies on center lying inside a convex solid.
                bool flip = Vector3.Dot(n, centroid - center) < 0;
                int start = vertices[m].Count;
                // Every face gets its own copy of its corners, so RecalculateNormals later cannot
                // average across faces and edges stay hard.
                vertices[m].AddRange(points);
                for (int i = 1; i < points.Length - 1; i++)
                {
                    // Near-zero-area fan triangles, such as those from coincident points, are
                    // skipped, although their vertices were already added.
                    if (Vector3.Cross(points[i] - points[0], points[i + 1] - points[0]).sqrMagnitude < 1e-14f) continue;
                    triangles[m].Add(start);
                    triangles[m].Add(start + (flip ? i + 1 : i));
                    triangles[m].Add(start + (flip ? i : i + 1));
                }
            }

            /// <summary>
            /// Builds one mesh per non-empty slot; the lists are never cleared, so a second call
            /// would add a duplicate set of children.
            /// </summary>
            public void Finish()
            {
                for (int m = 0; m < 8; m++)
                {
                    // Slots with no geometry produce no mesh and no child object.
                    if (vertices[m].Count == 0) continue;
                    var mesh = new Mesh { name = parent.name + " " + m };
                    mesh.SetVertices(vertices[m]);
                    mesh.SetTriangles(triangles[m], 0);
                    mesh.RecalculateNormals();
                    mesh.RecalculateBounds();
                    // Each generated mesh is recorded on the animator, whose Meshes list must
                    // already exist.
                    owner.Meshes.Add(mesh);
                    var child = new GameObject(materials[m].name);
                    child.transform.SetParent(parent, false);
                    child.AddComponent<MeshFilter>().sharedMesh = mesh;
                    // The material is assigned as a shared material, so every child using a slot
                    // renders with the same instance created in TryCreate.
                    child.AddComponent<MeshRenderer>().sharedMaterial = materials[m];
                }
            }
        }
    }
}
