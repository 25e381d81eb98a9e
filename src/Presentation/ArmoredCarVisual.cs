/*
 * Builds an armoured car from primitive and bevelled parts under a root object, with team-coloured
 * accents, and attaches the components that animate it. Build places six road-wheel transforms and
 * hands them to ArmoredCarWheels, which rolls them each LateUpdate by how far the car moved
 * forward since the previous frame. Build also nests a barrel under a turret and a muzzle under
 * the barrel, adds a hidden flash, and passes this chain to a TankGun flagged as a machine gun.
 */
using Ember.Simulation;
using UnityEngine;

namespace Ember.Presentation {
    public static class ArmoredCarModel {
        public static void Build(Art art, GameObject root, int team) {
            Transform t = root.transform;
            // Team 0 uses teal accents and any other team coral. The rubber tone is used only for
            // the tyres.
            Color ivory = Art.Ivory, accent = team == 0 ? Art.Teal : Art.Coral, rubber = new Color(0.045f, 0.055f, 0.06f);
            art.BeveledBox(t, new Vector3(0, 0.37f, 0), new Vector3(1.10f, 0.24f, 1.98f), Art.Dark, 0.16f); // lower hull
            art.BeveledBox(t, new Vector3(0, 0.64f, 0), new Vector3(1.25f, 0.38f, 2.10f), ivory, 0.24f); // upper armour
            art.BeveledBox(t, new Vector3(0, 0.88f, -0.18f), new Vector3(1.06f, 0.30f, 1.35f), ivory, 0.19f);// cabin
            art.BeveledBox(t, new Vector3(0, 0.79f, 0.72f), new Vector3(1.08f, 0.13f, 0.57f), ivory, 0.14f, new Vector3(16, 0, 0));// sloped hood
            // side -1 and then 1 mirrors each part across the centre line. This covers the vents,
            // side accents, skirts, the lamps at z 1.055 and the coral rear lights at z -1.055.
            for (int side = -1; side <= 1; side += 2) {
                art.Part(t, PrimitiveType.Cube, new Vector3(side * 0.245f, 0.993f, 0.40f), new Vector3(0.40f, 0.025f, 0.22f), Art.Dark, new Vector3(24, 0, 0));
                art.Part(t, PrimitiveType.Cube, new Vector3(side * 0.245f, 1.006f, 0.40f), new Vector3(0.32f, 0.014f, 0.055f), accent, new Vector3(24, 0, 0));
                art.BeveledBox(t, new Vector3(side * 0.59f, 0.74f, -0.30f), new Vector3(0.10f, 0.23f, 0.78f), accent, 0.025f);
                art.Part(t, PrimitiveType.Cube, new Vector3(side * 0.60f, 0.66f, 0), new Vector3(0.15f, 0.09f, 1.95f), ivory);
                art.EmissivePart(t, PrimitiveType.Cube, new Vector3(side * 0.43f, 0.68f, 1.055f), new Vector3(0.19f, 0.085f, 0.03f), new Color(1f, 0.87f, 0.57f));
                art.Part(t, PrimitiveType.Cube, new Vector3(side * 0.43f, 0.57f, -1.055f), new Vector3(0.15f, 0.075f, 0.03f), Art.Coral);
            }
            art.Part(t, PrimitiveType.Cube, new Vector3(0, 0.43f, 1.10f), new Vector3(0.96f, 0.11f, 0.13f), Art.Dark);
            art.BeveledBox(t, new Vector3(0, 1.055f, -0.63f), new Vector3(0.65f, 0.055f, 0.37f), Art.Dark, 0.05f); // engine cowl
            for (int i = 0; i < 4; i++) // exhaust louvres
                art.Part(t, PrimitiveType.Cube, new Vector3(0, 1.087f, -0.75f + i * 0.08f), new Vector3(0.54f, 0.018f, 0.026f), Art.Steel);
            art.Part(t, PrimitiveType.Cylinder, new Vector3(-0.44f, 1.21f, -0.77f), new Vector3(0.025f, 0.28f, 0.025f), Art.Dark);

            // Six road wheels, three per side.
            var car = root.AddComponent<ArmoredCarWheels>();
            car.Wheels = new Transform[6];
            int index = 0;
            for (int side = -1; side <= 1; side += 2)
                for (int i = -1; i <= 1; i++) {
                    Transform wheel = new GameObject($"Road wheel {index}").transform;
                    wheel.SetParent(t, false);
                    wheel.localPosition = new Vector3(side * 0.68f, 0.31f, i * 0.72f);
                    // Unity's cylinder is 1 across and 2 tall along Y. Scale 0.60/0.115 with a 90
                    // degree Z turn gives a tyre of radius 0.30 and width 0.23 lying along X;
                    // ArmoredCarWheels divides by this 0.30 radius.
                    art.Part(wheel, PrimitiveType.Cylinder, Vector3.zero, new Vector3(0.60f, 0.115f, 0.60f), rubber, new Vector3(0, 0, 90));
                    // The offset follows side, so the hub and spoke plate sit just past the outer
                    // face of the tyre (half-width 0.115).
                    art.Part(wheel, PrimitiveType.Cylinder, new Vector3(side * 0.122f, 0, 0), new Vector3(0.32f, 0.018f, 0.32f),
                        Art.Steel, new Vector3(0, 0, 90));
                    art.Part(wheel, PrimitiveType.Cube, new Vector3(side * 0.146f, 0, 0), new Vector3(0.022f, 0.22f, 0.075f), Art.Dark);
                    car.Wheels[index++] = wheel;
                }

            // Turret, barrel and muzzle are nested, so turning the turret carries the barrel, and
            // moving the barrel carries the muzzle and flash.
            Transform turret = new GameObject("Remote machine gun station").transform;
            turret.SetParent(t, false);
            turret.localPosition = new Vector3(0, 1.10f, -0.05f);
            art.Part(turret, PrimitiveType.Cylinder, Vector3.zero, new Vector3(0.52f, 0.065f, 0.52f), Art.Dark);
            art.BeveledBox(turret, new Vector3(0, 0.13f, 0), new Vector3(0.42f, 0.20f, 0.40f), ivory, 0.07f);
            art.Part(turret, PrimitiveType.Cube, new Vector3(-0.27f, 0.15f, -0.03f), new Vector3(0.19f, 0.18f, 0.26f), accent);
            art.EmissivePart(turret, PrimitiveType.Cube, new Vector3(0.13f, 0.25f, 0.17f), new Vector3(0.10f, 0.06f, 0.03f), accent);
            Transform barrel = new GameObject("Machine gun recoil").transform;
            barrel.SetParent(turret, false);
            art.Part(barrel, PrimitiveType.Cube, new Vector3(0, 0.18f, 0.29f), new Vector3(0.12f, 0.12f, 0.30f), Art.Dark);
            // Turned 90 degrees about X so the barrel points along +Z.
            art.Part(barrel, PrimitiveType.Cylinder, new Vector3(0, 0.18f, 0.59f), new Vector3(0.062f, 0.21f, 0.062f),
                Art.Dark, new Vector3(90, 0, 0));
            art.Part(barrel, PrimitiveType.Cylinder, new Vector3(0, 0.18f, 0.78f), new Vector3(0.095f, 0.045f, 0.095f),
                Art.Steel, new Vector3(90, 0, 0));
            Transform muzzle = new GameObject("Machine gun muzzle").transform;
            muzzle.SetParent(barrel, false);
            muzzle.localPosition = new Vector3(0, 0.18f, 0.84f);
            GameObject flash = art.EmissivePart(muzzle, PrimitiveType.Sphere, new Vector3(0, 0, 0.075f),
                new Vector3(0.12f, 0.12f, 0.24f), new Color(1f, 0.65f, 0.12f));
            // The flash starts inactive.
            flash.name = "Machine gun flash"; flash.SetActive(false);
            TankGun gun = root.AddComponent<TankGun>();
            gun.Turret = turret; gun.Barrel = barrel; gun.Muzzle = muzzle;
            gun.MachineGun = true; gun.MuzzleFlash = flash;
        }
    }

    // Rolls every road wheel by the distance the car has driven forward.
    public sealed class ArmoredCarWheels : MonoBehaviour {
        /// <summary>
        /// Set by ArmoredCarModel.Build to the six road-wheel transforms.
        /// </summary>
        public Transform[] Wheels;
        private Vector3 previous;
        private bool initialized;
        /// <summary>
        /// The first call only records the position, so there is a valid previous position before
        /// any rolling.
        /// </summary>
        private void LateUpdate() {
            Vector3 now = transform.position;
            if (initialized) {
                // Height change is dropped, so climbing or falling does not roll the wheels.
                Vector3 delta = now - previous; delta.y = 0;
                // A horizontal step of 2 units or more is skipped instead of rolled.
                if (delta.sqrMagnitude < 4) {
                    // Forward distance divided by the 0.30 radius gives radians, and multiplying
                    // by 57.2957795 gives degrees. Moving 0.10 forward gives about 19.1 degrees;
                    // reversing gives a negative angle, so the wheels roll back.
                    float d = Vector3.Dot(delta, transform.forward) / 0.30f * 57.2957795f;
                    foreach (Transform w in Wheels) w.Rotate(Vector3.right, d, Space.Self);
                }
            }
            previous = now; initialized = true;
        }
    }
}
