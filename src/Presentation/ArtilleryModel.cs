/*
 * Builds a team-coloured artillery vehicle out of parts and exposes a Turret → Elevation → Recoil
 * → Muzzle hierarchy. Each frame, Sync poses that hierarchy from a simulation entity: it raises
 * the barrel by deployment progress, turns the turret toward a target and pulls the barrel back
 * after a shot. Fire records the time of the shot that Sync's recoil uses and returns the muzzle's
 * world position.
 */
using UnityEngine;

namespace Ember.Presentation
{
    public sealed class ArtilleryModel : MonoBehaviour
    {
        public Transform Turret, Elevation, Recoil, Muzzle;
        /// <summary>
        /// Starts far in the past, so the recoil offset is zero until the first Fire.
        /// </summary>
        float firedAt = -10f;

        public static void Build(Art art, GameObject root, int team)
        {
            var model = root.AddComponent<ArtilleryModel>();
            var t = root.transform;
            // Team 0 uses ivory paint with teal trim, and every other team uses brown with coral
            // trim.
            var paint = team == 0 ? Art.Ivory : new Color(0.48f, 0.35f, 0.31f);
            var emblem = team == 0 ? Art.Teal : Art.Coral;
            art.BeveledBox(t, new Vector3(0, 0.65f, 0), new Vector3(1.7f, 0.6f, 2.65f), paint, 0.16f);
            art.BeveledBox(t, new Vector3(0, 1f, 0.68f), new Vector3(1.45f, 0.48f, 1.05f), paint, 0.12f);
            art.Part(t, PrimitiveType.Cube, new Vector3(0, 1.12f, 1.22f), new Vector3(0.95f, 0.18f, 0.035f), Art.Dark);
            for (int side = -1; side <= 1; side += 2) {
                art.BeveledBox(t, new Vector3(side * 0.94f, 0.4f, 0), new Vector3(0.38f, 0.55f, 2.8f), Art.Dark, 0.15f);
                for (int bolt = 0; bolt < 6; bolt++) art.Part(t, PrimitiveType.Sphere, new Vector3(side * 1.12f, 0.4f, -1.08f + bolt * 0.43f), new Vector3(0.38f, 0.04f, 0.38f), Art.Steel, new Vector3(0, 0, 90));
                art.Part(t, PrimitiveType.Cube, new Vector3(side * 0.91f, 0.78f, 0.2f), new Vector3(0.055f, 0.16f, 1.9f), emblem);
            }
            model.Turret = new GameObject("Artillery traverse").transform;
            model.Turret.SetParent(t, false);
            model.Turret.localPosition = new Vector3(0, 1.2f, 0);
            art.Part(model.Turret, PrimitiveType.Cylinder, Vector3.zero, new Vector3(1.2f, 0.12f, 1.2f), Art.Steel);
            art.BeveledBox(model.Turret, new Vector3(0, 0.15f, -0.35f), new Vector3(1.18f, 0.48f, 1.1f), paint, 0.1f);
            model.Elevation = new GameObject("Elevating cradle").transform;
            model.Elevation.SetParent(model.Turret, false);
            // The barrel parts are children of Recoil, so moving Recoil backward moves the barrel
            // and the muzzle together.
            model.Recoil = new GameObject("Recoiling HE barrel").transform;
            model.Recoil.SetParent(model.Elevation, false);
            art.Part(model.Recoil, PrimitiveType.Cylinder, new Vector3(0, 0, 1.18f), new Vector3(0.2f, 1.18f, 0.2f), Art.Steel, new Vector3(90, 0, 0));
            art.Part(model.Recoil, PrimitiveType.Cylinder, new Vector3(0, 0, 0.46f), new Vector3(0.32f, 0.45f, 0.32f), paint, new Vector3(90, 0, 0));
            art.BeveledBox(model.Recoil, new Vector3(0, 0, 2.36f), new Vector3(0.38f, 0.3f, 0.32f), Art.Dark, 0.035f);
            for (int side = -1; side <= 1; side += 2)
                art.Part(model.Recoil, PrimitiveType.Cube, new Vector3(side * 0.195f, 0, 2.36f), new Vector3(0.015f, 0.12f, 0.18f), Color.black);
            model.Muzzle = new GameObject("HE muzzle").transform;
            model.Muzzle.SetParent(model.Recoil, false);
            model.Muzzle.localPosition = new Vector3(0, 0, 2.52f);
            new GameObject("Missile Stabilizers").transform.SetParent(t, false);
            SkyguardRig.Create(t, art, art.Material(emblem));
            root.AddComponent<SkyguardGeometry>().CollectGeneratedMeshes();
        }

        public void Sync(Ember.Simulation.Entity entity, Ember.Simulation.Entity target)
        {
            // Gives deployment progress from 0 to 1. While retracting it is retractionStart scaled
            // by retractionClock/0.8, e.g. 1 × 0.4/0.8 = 0.5; otherwise it is 1 once deployed, or
            // the clamped deployment clock divided by the duration.
            float deployment = entity.retractionClock > 0f ? entity.retractionStart * entity.retractionClock / 0.8f :
                (entity.deployed ? 1f : Mathf.Clamp01(entity.deploymentClock / Ember.Simulation.World.DeploymentDuration(entity)));
            // Eases the pitch in: a negative X angle raises the barrel, e.g. deployment 0.5 gives
            // -17.15°.
            Elevation.localRotation = Quaternion.Euler(-34.3f * Mathf.SmoothStep(0, 1, deployment), 0, 0);
            if (target != null && deployment > 0 && entity.retractionClock <= 0) {
                // The target is flattened to y=0 and direction.y is cleared, so the turret only
                // turns in yaw.
                Vector3 direction = new Vector3(target.position.x, 0, target.position.z) - transform.position;
                direction.y = 0;
                // Skips a near-zero direction, which LookRotation can't turn into a facing.
                if (direction.sqrMagnitude > 0.001f) Turret.rotation = Quaternion.LookRotation(direction);
            } else Turret.localRotation = Quaternion.Slerp(Turret.localRotation, Quaternion.identity, 1f - deployment);
            float age = Time.time - firedAt;
            // The kick ramps up in a straight line over 0.055 s, then eases back to zero by 0.55
            // s. For example, at age 0.3 s it is about 0.51, which moves the barrel back about
            // 0.19.
            float kick = age < 0.055f ? Mathf.Clamp01(age / 0.055f) : 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.055f, 0.55f, age));
            Recoil.localPosition = Vector3.back * kick * 0.38f;
        }

        /// <summary>Starts one recoil impulse and returns the muzzle origin.</summary>
        public Vector3 Fire()
        {
            firedAt = Time.time;
            return Muzzle.position;
        }
    }
}
