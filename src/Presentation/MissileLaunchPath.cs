/*
 * Computes where a missile model is drawn and how fast it moves at a given age. A path is built
 * once per launch with FromLauncher, which finds the muzzle of the chosen tube on the launcher,
 * and Evaluate is then called each frame. Early in flight, Evaluate blends from the muzzle into
 * the projectile's ballistic arc. After that it returns the arc itself, which Ballistic computes
 * from the projectile's origin, aim, arc height and flight time.
 */
using Ember.Simulation;
using UnityEngine;

namespace Ember.Presentation
{
    //Leaves the launcher tube along its forward axis, then blends into the projectile's ballistic arc.
    public sealed class MissileLaunchPath
    {
        private readonly Vector3 muzzle;
        private readonly Vector3 forward;

        private MissileLaunchPath(Vector3 muzzle, Vector3 forward)
        {
            this.muzzle = muzzle;
            // Normalized, so the launch velocity built from it has exactly the speed chosen in
            // Evaluate.
            this.forward = forward.normalized;
        }

        public static MissileLaunchPath FromLauncher(Transform launcher, int tube)
        {
            // Tubes form two rows of three. Tube 4 gives row 1 and column 1, so the marker is
            // named "Muzzle 11"; without that marker the fallback point is x 0, y .33, z .51 + .36
            // = .87 in launcher space.
            tube = Mathf.Clamp(tube, 0, 5);
            int row = tube / 3, column = tube % 3;
            Transform marker = launcher.Find("Muzzle " + row + column);
            Vector3 start = marker != null ? marker.position
                : launcher.TransformPoint(new Vector3((column - 1) * .34f, .33f, .51f + row * .36f));
            return new MissileLaunchPath(start, launcher.forward);
        }

        public void Evaluate(Projectile projectile, float age, float impactHeight, out Vector3 position, out Vector3 velocity)
        {
            // A floor of .1 keeps the division in Ballistic finite when flightTime is zero or
            // negative.
            float flight = Mathf.Max(.1f, projectile.flightTime);
            // The launch phase lasts .22 seconds or 35% of the flight, whichever is shorter; a .5
            // second flight gives .175.
            float launch = Mathf.Min(.22f, flight * .35f);
            if (age >= launch)
            {
                Ballistic(projectile, age, impactHeight, out position, out velocity);
            }
            else
            {
                //Cubic Hermite segment from the muzzle to the point where the arc takes over.
                Vector3 joinPosition, joinVelocity;
                Ballistic(projectile, launch, impactHeight, out joinPosition, out joinVelocity);
                // Leaves the tube at the arc's speed at the join point, but never slower than 8.
                Vector3 launchVelocity = forward * Mathf.Max(8f, joinVelocity.magnitude);
                // Both endpoint velocities are multiplied by launch because the curve is
                // parameterized by s from 0 to 1, not by seconds.
                float s = Mathf.Clamp01(age / launch);
                float s2 = s * s;
                float s3 = s2 * s;
                position = (2f * s3 - 3f * s2 + 1f) * muzzle + (s3 - 2f * s2 + s) * launch * launchVelocity
                         + (-2f * s3 + 3f * s2) * joinPosition + (s3 - s2) * launch * joinVelocity;
                // The derivative of the Hermite basis with respect to s, divided by launch by the
                // chain rule. At s = 1 it equals joinVelocity, so there is no kink where Ballistic
                // takes over.
                velocity = ((6f * s2 - 6f * s) * muzzle + (3f * s2 - 4f * s + 1f) * launch * launchVelocity
                         + (-6f * s2 + 6f * s) * joinPosition + (3f * s2 - 2f * s) * launch * joinVelocity) / launch;
            }
        }

        private static void Ballistic(Projectile projectile, float age, float impactHeight, out Vector3 position, out Vector3 velocity)
        {
            float flight = Mathf.Max(.1f, projectile.flightTime);
            // Past the flight time, t stays at 1, so the position holds at the impact point.
            float t = Mathf.Clamp01(age / flight);
            Vector3 start = new Vector3(projectile.origin.x, projectile.originHeight, projectile.origin.z);
            Vector3 end = new Vector3(projectile.aim.x, impactHeight, projectile.aim.z);
            // A straight line plus a sine bump, which is zero at both ends and reaches arcHeight
            // at t = .5.
            position = Vector3.Lerp(start, end, t) + Vector3.up * (Mathf.Sin(Mathf.PI * t) * projectile.arcHeight);
            // The exact time derivative of the position: the straight-line rate plus pi times
            // cos(pi t) times arcHeight, all divided by flight.
            velocity = (end - start + Vector3.up * (Mathf.PI * Mathf.Cos(Mathf.PI * t) * projectile.arcHeight)) / flight;
        }
    }
}
