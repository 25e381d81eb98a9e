/*
 * Replaces a vehicle's stabilizer child with four generated outrigger legs and animates them from
 * one progress value. Create swaps out the old child and adds a SkyguardRig to the root. It builds
 * each leg from the supplied Art helpers and records the moving parts in four parallel arrays
 * indexed by leg. SetDeployment repositions and rescales those parts, so it only works on a rig
 * that Create has filled. Create ends with SetDeployment(0), so every leg starts stowed.
 */
using UnityEngine;

namespace Ember.Presentation
{
    /// Four telescoped struts with individual hydraulic cylinders
    /// and wide load shoes. Deploy extends both cylinders and
    /// the outrigger length. Retracting raises the whole leg and
    /// folds its cylinder, so no two members need to cross.
    public sealed class SkyguardRig : MonoBehaviour
    {
        /// <summary>
        /// All four arrays share the leg index 0 to 3: legs 0 and 1 sit on the -x side, 2 and 3 on
        /// +x, even legs at z -0.72 and odd legs at +0.72.
        /// </summary>
        private readonly Transform[] arms = new Transform[4];
        private readonly Transform[] jacks = new Transform[4];
        private readonly Transform[] feet = new Transform[4];
        private readonly Transform[] pistons = new Transform[4];
        /// <summary>
        /// root must already have a child named "Missile Stabilizers". That child is discarded and
        /// a new child with the same name takes its place.
        /// </summary>
        public static void Create(Transform root, Art art, Material paint)
        {
            var original = root.Find("Missile Stabilizers");
            // Renaming and hiding first matters in play mode, where Destroy takes effect only at
            // the end of the frame. Until then the old child would still render and could still be
            // found under the name the new root takes.
            original.name = "Original stabilizers (removed)";
            original.gameObject.SetActive(false);
            if (Application.isPlaying)
                Destroy(original.gameObject);
            else
                DestroyImmediate(original.gameObject);
            Transform rigRoot = new GameObject("Missile Stabilizers").transform;
            rigRoot.SetParent(root, false);
            // The component goes on the vehicle root, while the parts it moves are built under
            // rigRoot.
            SkyguardRig rig = root.gameObject.AddComponent<SkyguardRig>();
            Color steel = new Color(0.47f, 0.56f, 0.57f),
                  dark = new Color(0.13f, 0.19f, 0.21f),
                  bright = new Color(0.84f, 0.86f, 0.79f),
                  safety = new Color(0.92f, 0.61f, 0.22f);
            for (int i = 0; i < 4; i++)
            {
                // SetDeployment recomputes this same side and forward pair, so the two places must
                // stay in step.
                int side = i < 2 ? -1 : 1;
                float forward = i % 2 == 0 ? -0.72f : 0.72f;
                GameObject mount = art.BeveledBox(rigRoot,
                    new Vector3(side * 0.78f, 0.65f, forward),
                    new Vector3(0.34f, 0.25f, 0.30f), bright, 0.035f);
                mount.name = "Outrigger housing";
                GameObject beam = art.Part(rigRoot, PrimitiveType.Cube,
                    new Vector3(side * 0.99f, 0.64f, forward),
                    new Vector3(0.42f, 0.13f, 0.15f), steel);
                beam.name = "Telescopic outrigger beam";
                // The beam's placement here is provisional; SetDeployment(0) overwrites its
                // position and scale.
                rig.arms[i] = beam.transform;

                // The assembly moves sideways as a whole; inside it the housing, panel and cap
                // stay fixed while the piston and shoe move vertically.
                Transform assembly = new GameObject(
                    "Hydraulic jack " + i).transform;
                assembly.SetParent(rigRoot, false);
                rig.jacks[i] = assembly;
                GameObject cylinderHousing = art.BeveledBox(assembly,
                    new Vector3(0, 0.53f, 0), new Vector3(0.17f, 0.30f, 0.22f),
                    bright, 0.025f);
                cylinderHousing.name = "Jack cylinder housing";
                GameObject paintPanel = art.Part(assembly,
                    PrimitiveType.Cube, new Vector3(side * 0.09f, 0.54f, 0),
                    new Vector3(0.025f, 0.17f, 0.17f), Color.white);
                // The paint material replaces whatever material Art.Part gave the panel.
                paintPanel.GetComponent<Renderer>()
                    .sharedMaterial = paint;
                GameObject rod = art.Part(assembly, PrimitiveType.Cylinder,
                    Vector3.zero, new Vector3(0.07f, 0.15f, 0.07f), steel);
                rod.name = "Extending hydraulic piston";
                rig.pistons[i] = rod.transform;

                GameObject shoe = art.BeveledBox(assembly,
                    Vector3.zero, new Vector3(0.39f, 0.09f, 0.42f),
                    dark, 0.06f);
                shoe.name = "Wide grounded stabilizer shoe";
                // The shoe starts at the assembly origin and is lifted to y 0.39 by
                // SetDeployment(0).
                rig.feet[i] = shoe.transform;
                // Three stripes at x -0.11, 0 and 0.11 are parented to the shoe, so they travel
                // with it.
                for (int step = 0; step < 3; step++)
                    art.Part(shoe.transform, PrimitiveType.Cube,
                        new Vector3(-0.11f + step * 0.11f, 0.047f, 0),
                        new Vector3(0.055f, 0.010f, 0.28f), safety);
                art.Part(assembly, PrimitiveType.Cylinder,
                    new Vector3(0, 0.67f, 0),
                    new Vector3(0.21f, 0.035f, 0.21f), dark);
            }
            rig.SetDeployment(0);
        }
        /// <summary>
        /// Progress 0 is stowed and 1 fully deployed; the first half drives the legs outward and
        /// the second half grounds them, each eased by SmoothStep. Example: at 0.25, outward is
        /// SmoothStep(0,1,0.5) = 0.5 and grounding stays 0. At 0.75, outward is 1 and grounding
        /// 0.5.
        /// </summary>
        public void SetDeployment(float progress)
        {
            // First the feet form a stable wide platform, then
            // the cylinders drive down to ride load.
            float outward = Mathf.SmoothStep(0, 1,
                Mathf.Clamp01(progress * 2));
            float grounding = Mathf.SmoothStep(0, 1,
                Mathf.Clamp01((progress - 0.5f) * 2));
            for (int i = 0; i < 4; i++)
            {
                int side = i < 2 ? -1 : 1;
                float forward = i % 2 == 0 ? -0.72f : 0.72f;
                // x is the jack's distance from the centreline, 0.91 stowed to 1.38 deployed;
                // rootY is the shoe height inside the jack, 0.39 down to 0.045 (0.2175 at progress
                // 0.75).
                float x = Mathf.Lerp(0.91f, 1.38f, outward);
                float rootY = Mathf.Lerp(0.39f, 0.045f, grounding);
                jacks[i].localPosition = new Vector3(side * x, 0, forward);
                feet[i].localPosition = new Vector3(0, rootY, 0);
                // Arm and rod span from the root up to the cylinder.
                arms[i].localPosition =
                    new Vector3(side * (0.78f + x) * 0.5f, 0.64f, forward);
                arms[i].localScale =
                    new Vector3(x - 0.78f, 0.13f, 0.15f);
                // The piston spans from the shoe up to 0.44. Unity's cylinder primitive is two
                // units tall, so the y scale is half the gap: 0.05 gives 0.025 when stowed, and
                // 0.395 gives about 0.198 when deployed.
                pistons[i].localPosition = new Vector3(0,
                    (rootY + 0.44f) * 0.5f, 0);
                pistons[i].localScale = new Vector3(0.07f,
                    Mathf.Max(0.025f, (0.44f - rootY) * 0.5f), 0.07f);
            }
        }
    }
}
