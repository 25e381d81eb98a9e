/*
 * Drives two particle smoke plumes from outside calls: Awake builds both systems stopped, and
 * SetProducing starts or stops them only when the requested state changes. An invisible request,
 * an inactive object or OnDisable clears every particle at once.
 */
using UnityEngine;

namespace Ember.Presentation {
    // Two smoke stacks that emit only while production is active and visible.
    public sealed class TankFactorySmoke : MonoBehaviour {
        Material material;
        readonly ParticleSystem[] stacks = new ParticleSystem[2];
        bool emitting;
        void Awake() {
            // Without the shader nothing is built; the stack slots stay null and every later loop
            // skips them.
            var shader = Resources.Load<Shader>("FactorySmoke"); if (!shader) return;
            material = new Material(shader);
            for (int index = 0; index < stacks.Length; index++) {
                var stackObject = new GameObject("Production exhaust " + index); stackObject.transform.SetParent(transform, false);
                stackObject.transform.localPosition = new Vector3(-3.05f, 3.20f, .55f + index * 1.06f);
                // Stopped and cleared as soon as it is added, so no smoke appears before
                // SetProducing asks for it.
                var system = stackObject.AddComponent<ParticleSystem>(); system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                // Start speed is zero, so all motion comes from the velocity module. At 7 per
                // second and at most 2.7 s each, about 19 particles live at once, under the cap of
                // 32.
                var main = system.main; main.playOnAwake=false; main.loop=true; main.startLifetime=new ParticleSystem.MinMaxCurve(2.0f,2.7f); main.startSpeed=0; main.startSize=new ParticleSystem.MinMaxCurve(.48f,.68f); main.startRotation=new ParticleSystem.MinMaxCurve(0,Mathf.PI*2); main.startColor=new Color(.96f,.97f,.98f,.28f); main.maxParticles=32; main.simulationSpace=ParticleSystemSimulationSpace.Local; main.scalingMode=ParticleSystemScalingMode.Hierarchy; main.cullingMode=ParticleSystemCullingMode.Pause;
                var emission = system.emission; emission.rateOverTime=7; var shape=system.shape; shape.shapeType=ParticleSystemShapeType.Sphere; shape.radius=.12f;
                var velocity=system.velocityOverLifetime; velocity.enabled=true; velocity.space=ParticleSystemSimulationSpace.Local; velocity.x=new ParticleSystem.MinMaxCurve(.10f,.22f); velocity.y=new ParticleSystem.MinMaxCurve(.8f,1.05f); velocity.z=new ParticleSystem.MinMaxCurve(.04f,.13f);
                // Particles grow from 0.7 to 2.8 times their start size over their lifetime.
                var size=system.sizeOverLifetime; size.enabled=true; size.size=new ParticleSystem.MinMaxCurve(1,new AnimationCurve(new Keyframe(0,.7f), new Keyframe(.4f,1.6f), new Keyframe(1,2.8f)));
                // Alpha rises from 0 to full by 10% of life, falls to 0.45 at half and fades out,
                // all scaled by the 0.28 start alpha.
                var color=system.colorOverLifetime; color.enabled=true; var gradient=new Gradient(); gradient.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},new[]{new GradientAlphaKey(0,0),new GradientAlphaKey(1,.10f),new GradientAlphaKey(.45f,.5f),new GradientAlphaKey(0,1)}); color.color=gradient;
                var renderer=system.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial=material; renderer.renderMode=ParticleSystemRenderMode.Billboard; renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows=false;
                stacks[index]=system;
            }
        }
        public void SetProducing(bool producing, bool visible) {
            // An invisible or inactive state always clears, even if the stacks are already
            // stopped.
            if (!visible || !isActiveAndEnabled) {Clear(); return;}
            // Only a change in the requested state touches the systems; stopping keeps live puffs
            // so they drift out naturally.
            if (producing == emitting) return; emitting=producing;
            foreach (var system in stacks) if (system) {if(producing)system.Play();else system.Stop(true,ParticleSystemStopBehavior.StopEmitting);}
        }
        void Clear(){emitting=false;foreach (var system in stacks) if (system) system.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);}
        void OnDisable(){Clear();}
        /// <summary>
        /// Destroys the material created in Awake.
        /// </summary>
        void OnDestroy(){if(material)Object.Destroy(material);}
    }
}
