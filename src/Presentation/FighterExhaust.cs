/*
 * Adds twin engine exhaust to an aircraft object. Build attaches this component and makes two
 * flame emitters at the nozzles and two takeoff smoke emitters, along with the two materials the
 * component owns. Each frame, LateUpdate hands off to UpdateFlight, which switches all four
 * emitters from the flags last given to SetFlight and from how far the root moved since the
 * previous frame. OnDisable clears the effects and forgets the last position. OnDestroy frees the
 * materials.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Ember.Presentation
{
    public sealed class FighterExhaust : MonoBehaviour
    {
        /// <summary>
        /// Index 0 is the left side and index 1 the right. Only Build fills these arrays, and
        /// UpdateFlight reads both entries without null checks.
        /// </summary>
        readonly Transform[] nozzles = new Transform[2];
        readonly ParticleSystem[] clouds = new ParticleSystem[2];
        Material flameMaterial, smokeMaterial;
        /// <summary>
        /// Set only through SetFlight. hasPosition says whether previousPosition holds a real
        /// sample yet.
        /// </summary>
        bool flying, visible, takingOff, hasPosition;
        Vector3 previousPosition;

        /// <summary>
        /// bomber selects the wider, shorter nozzle layout. team 0 gets a blue flame and any other
        /// value gets red-orange.
        /// </summary>
        public static void Build(GameObject root, bool bomber = false, int team = 0)
        {
            var exhaust = root.AddComponent<FighterExhaust>();
            exhaust.flameMaterial = new Material(Resources.Load<Shader>("JetExhaust"));
            exhaust.smokeMaterial = new Material(Resources.Load<Shader>("FactorySmoke"));
            AircraftContrails.Build(root, bomber);
            for (int n = 0; n < 2; n++)
            {
                var nozzle = new GameObject(n == 0 ? "Jet Flame L" : "Jet Flame R").transform;
                nozzle.SetParent(root.transform, false);
                // For example, a fighter's left nozzle sits at (-0.34, 0.29, -1.48) in root space,
                // and a bomber's right nozzle at (0.53, 0.22, -1.13).
                nozzle.localPosition = new Vector3((n == 0 ? -1 : 1) * (bomber ? 0.53f : 0.34f),
                    bomber ? 0.22f : 0.29f, bomber ? -1.13f : -1.48f);
                // The cone shape emits along local +Z, so turning it 180 degrees sends the flame
                // out of the tail.
                nozzle.localRotation = Quaternion.Euler(0, 180, 0);
                exhaust.nozzles[n] = nozzle;
                var ps = nozzle.gameObject.AddComponent<ParticleSystem>();
                // A fresh system plays on awake by default, so it is stopped and cleared before
                // any settings are changed.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                // Local simulation keeps particles fixed to the nozzle as the aircraft moves, so
                // the flame reads as a short jet and not a trail.
                main.playOnAwake = false; main.loop = true; main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.startLifetime = new ParticleSystem.MinMaxCurve(.12f, .2f);
                // A lifetime of 0.12 to 0.2 s at speed 6 gives a flame about 0.7 to 1.2 units
                // long.
                main.startSpeed = 6; main.startSize = new ParticleSystem.MinMaxCurve(.24f, .34f); main.maxParticles = 32;
                // At 110 per second with at most 0.2 s of life, about 22 particles are alive at
                // once, within the 32 cap.
                var emission = ps.emission; emission.rateOverTime = 110;
                var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Cone;
                shape.radius = 0.045f; shape.angle = 2f;   // point back, no spray
                var color = ps.colorOverLifetime; color.enabled = true;
                Color jetStart = team == 0 ? new(.08f, .48f, 1f) : new(1, .1f, .025f);
                Color jetMid = team == 0 ? new(.05f, .2f, .95f) : new(1, .34f, .025f);
                Color jetEnd = team == 0 ? new(.015f, .06f, .55f) : new(.62f, .025f, .005f);
                var grad = new Gradient();
                // Alpha falls from 0.95 to 0.72 by mid-life and to 0 at death, so the jet tip
                // fades out instead of cutting off.
                grad.SetKeys(new[] { new GradientColorKey(jetStart, 0), new GradientColorKey(jetMid, .3f), new GradientColorKey(jetEnd, .75f) },
                    new[] { new GradientAlphaKey(.95f, 0), new GradientAlphaKey(.72f, .45f), new GradientAlphaKey(0, 1) });
                color.color = grad;
                var sizeLife = ps.sizeOverLifetime; sizeLife.enabled = true;
                // Particles shrink linearly to 12% of their start size, which tapers the flame.
                sizeLife.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, 1, 1, .12f));
                var psr = ps.GetComponent<ParticleSystemRenderer>();
                psr.sharedMaterial = exhaust.flameMaterial;
                // Tail shadow belongs to the aircraft, not the discharge.
                psr.renderMode = ParticleSystemRenderMode.Billboard;
                psr.shadowCastingMode = ShadowCastingMode.Off;
                psr.receiveShadows = false;

                // The smoke copies the nozzle's pose but is parented to the root. Deactivating the
                // nozzle object therefore leaves it active, and UpdateFlight controls it only
                // through play, stop and emission rate.
                var smoke = new GameObject(n == 0 ? "Takeoff smoke L" : "Takeoff smoke R");
                smoke.transform.SetParent(root.transform, false);
                smoke.transform.localPosition = nozzle.localPosition;
                smoke.transform.localRotation = nozzle.localRotation;
                var cloud = smoke.AddComponent<ParticleSystem>();
                cloud.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var cmain = cloud.main;
                // World space leaves puffs where they were emitted, so they trail behind a rolling
                // aircraft.
                cmain.playOnAwake = false; cmain.loop = true; cmain.simulationSpace = ParticleSystemSimulationSpace.World;
                cmain.startLifetime = new ParticleSystem.MinMaxCurve(.7f, 1.15f);
                cmain.startSpeed = new ParticleSystem.MinMaxCurve(.8f, 1.6f);
                cmain.startSize = new ParticleSystem.MinMaxCurve(.35f, .6f);
                cmain.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2); cmain.maxParticles = 64;
                // Emission starts at zero; UpdateFlight raises it only during takeoff.
                var cemission = cloud.emission; cemission.rateOverTime = 0;
                var cshape = cloud.shape; cshape.shapeType = ParticleSystemShapeType.Cone; cshape.angle = 22; cshape.radius = .12f;
                var ccolor = cloud.colorOverLifetime; ccolor.enabled = true;
                var smokeGrad = new Gradient();
                smokeGrad.SetKeys(new[] { new GradientColorKey(new(1, 1, .96f), 0), new GradientColorKey(new(.88f, .9f, .89f), 1) },
                    new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(.62f, .12f), new GradientAlphaKey(.36f, .55f), new GradientAlphaKey(0, 1) });
                ccolor.color = smokeGrad;
                var csize = cloud.sizeOverLifetime; csize.enabled = true;
                // Puffs grow from 0.55 to 2.4 times their start size, so a 0.5 puff ends at 1.2.
                csize.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, .55f, 1, 2.4f));
                var noise = cloud.noise; noise.enabled = true; noise.strength = .16f; noise.frequency = 1.2f; noise.quality = ParticleSystemNoiseQuality.Low;
                var cpsr = cloud.GetComponent<ParticleSystemRenderer>();
                cpsr.sharedMaterial = exhaust.smokeMaterial;
                cpsr.shadowCastingMode = ShadowCastingMode.Off; cpsr.receiveShadows = false;
                exhaust.clouds[n] = cloud;

                // The nozzle starts hidden until the first UpdateFlight that finds the aircraft
                // flying and visible.
                nozzle.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Only stores the flags; nothing changes until the next UpdateFlight.
        /// </summary>
        public void SetFlight(bool airborne, bool revealed, bool takeoff = false)
        {
            flying = airborne; visible = revealed; takingOff = takeoff;
        }
        void LateUpdate() { UpdateFlight(Time.deltaTime); }
        /// <summary>
        /// Moving more than 10 units in one frame counts as a jump. For example, a 12-unit move
        /// stops and clears every emitter for that frame, and because previousPosition then takes
        /// the new spot, the exhaust resumes on the next frame.
        /// </summary>
        public void UpdateFlight(float delta)
        {
            Vector3 position = transform.position;
            // The first sample after Build or OnDisable counts as no movement.
            float moved = hasPosition ? Vector3.Distance(previousPosition, position) : 0;
            bool teleported = moved > 10;
            for (int n = 0; n < 2; n++)
            {
                bool active = flying && visible && !teleported;
                nozzles[n].gameObject.SetActive(active);
                var ps = nozzles[n].GetComponent<ParticleSystem>();
                // Checking isPlaying avoids restarting, and so clearing, a flame that is already
                // running.
                if (active && !ps.isPlaying) ps.Play();
                var emission = clouds[n].emission;
                // Only an active takeoff emits 38 puffs per second. Otherwise the cloud keeps
                // playing at rate zero, so puffs already in the air finish fading.
                emission.rateOverTime = active && takingOff ? 38 : 0;
                if (active && !clouds[n].isPlaying) clouds[n].Play();
                // When inactive, both systems are cleared at once, including world-space puffs
                // left behind.
                if (!active) { ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); clouds[n].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
            }
            previousPosition = position; hasPosition = true;
        }
        void OnDisable()
        {
            for (int n = 0; n < 2; n++)
            {
                // Unity's null test also catches objects that are already destroyed, for example
                // during teardown.
                if (clouds[n] != null) clouds[n].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                if (nozzles[n] != null)
                {
                    nozzles[n].GetComponent<ParticleSystem>().Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    nozzles[n].gameObject.SetActive(false);
                }
            }
            // Without a position, the first frame after re-enabling measures zero movement, so a
            // relocation while disabled does not hide the exhaust.
            hasPosition = false;
        }
        void OnDestroy()
        {
            // Destroy is deferred and only valid in play mode, so edit mode uses DestroyImmediate.
            foreach (var material in new[] { flameMaterial, smokeMaterial }) if (material)
                    if (Application.isPlaying) Destroy(material); else DestroyImmediate(material);
        }
    }
}
