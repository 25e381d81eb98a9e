// Stand-in for the Unity engine (not Unity's code): particle systems, trails, lines, gradients and
// curves. Nothing is simulated or drawn; settings are kept so that they read back.

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere, Cone }
    public enum ParticleSystemRenderMode { Billboard }
    public enum ParticleSystemScalingMode { Hierarchy }
    public enum ParticleSystemCullingMode { Pause }
    public enum ParticleSystemNoiseQuality { Low }
    public enum LineAlignment { View }
    public enum LineTextureMode { Stretch }

    public struct GradientColorKey
    {
        public GradientColorKey(Color color, float time) { }
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { }
    }

    public class Gradient
    {
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { }
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value) { }
    }

    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    // Modules are plain objects owned by their system, so a copy taken with `var main = ps.main`
    // changes the system, as Unity's module proxies do.
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float min, float max) { }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, constant);
        }

        public struct MinMaxGradient
        {
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient();
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient();
        }

        public class MainModule
        {
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; }
            public ParticleSystemCullingMode cullingMode { get; set; }
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxCurve startRotation { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white;
            public int maxParticles { get; set; } = 1000;
        }

        public class EmissionModule { public MinMaxCurve rateOverTime { get; set; } = 10f; }

        public class ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public float angle { get; set; } = 25f;
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; }
        }

        public class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; }
        }

        public class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        public class NoiseModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve strength { get; set; } = 1f;
            public float frequency { get; set; } = .5f;
            public ParticleSystemNoiseQuality quality { get; set; }
        }

        MainModule mainModule;
        EmissionModule emissionModule;
        ShapeModule shapeModule;
        ColorOverLifetimeModule colorModule;
        SizeOverLifetimeModule sizeModule;
        VelocityOverLifetimeModule velocityModule;
        NoiseModule noiseModule;

        public bool isPlaying { get; private set; }
        public MainModule main => Module(ref mainModule);
        public EmissionModule emission => Module(ref emissionModule);
        public ShapeModule shape => Module(ref shapeModule);
        public ColorOverLifetimeModule colorOverLifetime => Module(ref colorModule);
        public SizeOverLifetimeModule sizeOverLifetime => Module(ref sizeModule);
        public VelocityOverLifetimeModule velocityOverLifetime => Module(ref velocityModule);
        public NoiseModule noise => Module(ref noiseModule);

        public void Play() => SetPlaying(true, true);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => SetPlaying(false, withChildren);

        void SetPlaying(bool playing, bool withChildren)
        {
            AddRenderer();
            foreach (ParticleSystem system in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) system.isPlaying = playing;
        }

        T Module<T>(ref T module) where T : class, new()
        {
            AddRenderer();
            return module ??= new T();
        }

        // Unity gives every particle system its renderer; here it is added on first use.
        void AddRenderer()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = .1f;
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public Gradient colorGradient { get; set; } = new Gradient();
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public bool emitting { get; set; } = true;
        public void AddPosition(Vector3 position) { }
        public void Clear() { }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public int positionCount { get => positions.Length; set => System.Array.Resize(ref positions, value); }
        public void SetPositions(Vector3[] positions) => System.Array.Copy(positions, this.positions, System.Math.Min(positions.Length, this.positions.Length));
    }
}
