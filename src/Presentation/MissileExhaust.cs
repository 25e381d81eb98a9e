using UnityEngine;
using UnityEngine.Rendering;

namespace Ember.Presentation
{
    /// <summary>
    /// Exhaust of one gun-round missile: a short flame glued to the motor plus a world-space smoke
    /// trail. It sits beside the capsule, not under it, so the smoke can outlive the missile.
    /// </summary>
    public sealed class MissileExhaust : MonoBehaviour
    {
        public enum Profile { Missile, Heavy }
        // Shared by every missile for the life of the program; a missile is too short-lived to own
        // its materials.
        static Material flameMaterial, smokeMaterial;
        ParticleSystem flame, smoke;
        float smokeLife, fading = -1;

        /// <summary>
        /// Heavy is the larger, longer plume of the heavy missile. Nothing emits until the first
        /// Follow has placed the exhaust.
        /// </summary>
        public static MissileExhaust Create(Transform parent, Profile profile)
        {
            bool heavy = profile == Profile.Heavy;
            if (!flameMaterial) flameMaterial = new Material(Resources.Load<Shader>("JetExhaust"));
            if (!smokeMaterial) smokeMaterial = new Material(Resources.Load<Shader>("FactorySmoke"));
            var exhaust = new GameObject("Missile exhaust").AddComponent<MissileExhaust>();
            exhaust.transform.SetParent(parent, false);
            exhaust.smokeLife = heavy ? 1.6f : .9f;

            // Local space keeps the flame on the nozzle; the cone points along +Z, which Follow
            // turns to face backwards.
            var ps = exhaust.flame = exhaust.Emitter("Missile flame", flameMaterial, ParticleSystemSimulationSpace.Local);
            var main = ps.main;
            main.startLifetime = heavy ? new ParticleSystem.MinMaxCurve(.14f, .24f) : new ParticleSystem.MinMaxCurve(.08f, .14f);
            main.startSpeed = heavy ? 7 : 5; main.startSize = heavy ? new ParticleSystem.MinMaxCurve(.3f, .42f) : new ParticleSystem.MinMaxCurve(.16f, .24f);
            main.maxParticles = heavy ? 40 : 24;
            var emission = ps.emission; emission.rateOverTime = heavy ? 130 : 100;
            var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Cone; shape.radius = heavy ? .07f : .04f; shape.angle = 3f;
            var color = ps.colorOverLifetime; color.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(new(1, .85f, .4f), 0), new GradientColorKey(new(1, .42f, .05f), .3f), new GradientColorKey(new(.6f, .08f, .01f), .75f) },
                new[] { new GradientAlphaKey(.95f, 0), new GradientAlphaKey(.7f, .45f), new GradientAlphaKey(0, 1) });
            color.color = grad;
            var sizeLife = ps.sizeOverLifetime; sizeLife.enabled = true;
            sizeLife.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, 1, 1, .15f));

            // World space leaves the puffs where they were emitted, so they draw the flight path.
            var cloud = exhaust.smoke = exhaust.Emitter("Missile smoke", smokeMaterial, ParticleSystemSimulationSpace.World);
            var cmain = cloud.main;
            cmain.startLifetime = new ParticleSystem.MinMaxCurve(exhaust.smokeLife * .65f, exhaust.smokeLife);
            cmain.startSpeed = new ParticleSystem.MinMaxCurve(.2f, .6f);
            cmain.startSize = heavy ? new ParticleSystem.MinMaxCurve(.32f, .5f) : new ParticleSystem.MinMaxCurve(.18f, .3f);
            cmain.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2); cmain.maxParticles = heavy ? 128 : 64;
            var cemission = cloud.emission; cemission.rateOverTime = heavy ? 60 : 45;
            var cshape = cloud.shape; cshape.shapeType = ParticleSystemShapeType.Cone; cshape.angle = 12; cshape.radius = heavy ? .08f : .05f;
            var ccolor = cloud.colorOverLifetime; ccolor.enabled = true;
            var smokeGrad = new Gradient();
            smokeGrad.SetKeys(new[] { new GradientColorKey(new(.95f, .93f, .9f), 0), new GradientColorKey(new(.7f, .71f, .7f), 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(.55f, .1f), new GradientAlphaKey(.3f, .5f), new GradientAlphaKey(0, 1) });
            ccolor.color = smokeGrad;
            var csize = cloud.sizeOverLifetime; csize.enabled = true;
            csize.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, .6f, 1, 2.2f));
            return exhaust;
        }
        ParticleSystem Emitter(string name, Material material, ParticleSystemSimulationSpace space)
        {
            var ps = new GameObject(name).AddComponent<ParticleSystem>();
            ps.transform.SetParent(transform, false);
            // A freshly added system may start playing; stop and clear it before configuring.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main; main.playOnAwake = false; main.loop = true; main.simulationSpace = space;
            var psr = ps.GetComponent<ParticleSystemRenderer>();
            psr.sharedMaterial = material; psr.renderMode = ParticleSystemRenderMode.Billboard;
            psr.shadowCastingMode = ShadowCastingMode.Off; psr.receiveShadows = false;
            return ps;
        }

        /// <summary>
        /// Called every frame while the missile flies: position is the motor, direction points out
        /// of the tail. A hidden missile drops its particles, so no trail shows through the fog.
        /// </summary>
        public void Follow(Vector3 position, Vector3 direction, bool visible)
        {
            transform.position = position;
            if (direction.sqrMagnitude > .000001f) transform.rotation = Quaternion.LookRotation(direction);
            if (visible) { if (!flame.isPlaying) flame.Play(); if (!smoke.isPlaying) smoke.Play(); }
            else { flame.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
        }

        /// <summary>
        /// The missile is gone: emission stops, the live particles fade out over their lifetime,
        /// then the exhaust destroys itself.
        /// </summary>
        public void Finish()
        {
            flame.Stop(true, ParticleSystemStopBehavior.StopEmitting); smoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            fading = smokeLife;
        }
        void Update()
        {
            if (fading >= 0 && (fading -= Time.deltaTime) < 0) Destroy(gameObject);
        }
    }
}
