/*
 * Turns a turret toward a world point or a flat direction, snaps it for each shot, and plays
 * muzzle flash and barrel recoil. TrackTarget, TrackDirection and StopTracking only set the aim
 * state. LateUpdate then calls UpdateAim while aiming is set. Fire locks the turret onto the point
 * and records firedAt, and that time drives how long the flash shows and the shape of the recoil
 * curve. When an AnimationController is assigned, barrel recoil is left to it.
 */
using UnityEngine;

namespace Ember.Presentation
{
    public sealed class TankGun : MonoBehaviour
    {
        public Transform Turret, Barrel, Muzzle;
        public bool Heavy, MachineGun;
        public GameObject MuzzleFlash;
        public RTSTankA01Controller AnimationController;
        /// <summary>
        /// Starting ten seconds in the past keeps the flash hidden and the barrel at rest until the
        /// first shot.
        /// </summary>
        private float firedAt = -10f;
        private Vector3 aim;
        private Vector3 aimDirection;
        private bool aiming;
        private bool aimingDirection;
        private float turretYawVelocity;

        public void TrackTarget(Vector3 destination)
        {
            aim = destination;
            aimingDirection = false;
            // Without a Turret, aiming stays false, so LateUpdate never calls UpdateAim.
            aiming = Turret != null;
        }

        public void TrackDirection(Vector3 direction)
        {
            direction.y = 0f;
            // A near-zero flat direction cannot be normalized, so it stops tracking instead.
            if (direction.sqrMagnitude <= 0.001f)
            {
                StopTracking();
                return;
            }
            aimDirection = direction.normalized;
            aimingDirection = true;
            aiming = Turret != null;
        }

        public void StopTracking()
        {
            aiming = false;
            aimingDirection = false;
        }

        public Vector3 Fire(Vector3 destination)
        {
            TrackTarget(destination);
            LockForShot();
            // With no Muzzle, the fallback is a point 1.22 units along the turret's local forward
            // axis.
            Vector3 p = Muzzle != null ? Muzzle.position : Turret != null ? Turret.TransformPoint(new Vector3(0, 0, 1.22f)) : transform.position;
            firedAt = Time.time;
            if (MuzzleFlash != null) MuzzleFlash.SetActive(true);
            if (AnimationController != null) AnimationController.Fire();
            return p;
        }

        private void LockForShot()
        {
            if (Turret == null) return;
            Vector3 d = aim - Turret.position; d.y = 0;
            if (d.sqrMagnitude <= 0.001f) return;
            Turret.rotation = Quaternion.LookRotation(d, Vector3.up);
            // Clearing the smoothing velocity keeps SmoothDampAngle from swinging on past the
            // snapped angle.
            turretYawVelocity = 0f;
        }

        public void UpdateAim(float deltaTime)
        {
            if (Turret == null) return;
            Vector3 d = aimingDirection ? aimDirection : aim - Turret.position; d.y = 0;
            if (d.sqrMagnitude <= 0.001f) return;
            // Yaw is measured from +z toward +x; for example, d = (1, 0, 0) gives 90 degrees.
            float target = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            float rate = Heavy ? 140f : 220f;
            float yaw = Mathf.SmoothDampAngle(
                Turret.eulerAngles.y, target, ref turretYawVelocity, 0.12f, rate,
                Mathf.Max(0.001f, deltaTime));
            Turret.rotation = Quaternion.Euler(0f, yaw, 0f);
        }

        private void LateUpdate()
        {
            if (MuzzleFlash != null) MuzzleFlash.SetActive(Time.time - firedAt < 0.055f);
            if (aiming) UpdateAim(Time.deltaTime);
            if (Barrel == null || AnimationController != null) return;
            float age = Time.time - firedAt;
            // Kick ramps from 0 to 1 over 0.045 s, then eases back to 0 by 0.30 s; for example, at
            // age 0.02 it is 0.44.
            float kick = age < 0.045f ? Mathf.Clamp01(age / 0.045f) : 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.045f, 0.30f, age));
            Barrel.localPosition = new Vector3(0, 0, -kick * (MachineGun ? 0.025f : Heavy ? 0.28f : 0.18f));
        }
    }
}
