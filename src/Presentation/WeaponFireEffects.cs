/*
 * Draws pooled muzzle flashes, tracers and impacts, each shot as one dynamic mesh of quads facing
 * the camera. Fire takes an inactive shot from the pool. If none is free, it grows the pool up to
 * Capacity, and past that it reuses the shot that is furthest through its lifetime. It then sets
 * the shot's timing and draws it at once. Each LateUpdate redraws every active shot from its own
 * clock, and Evaluate retires a shot once its duration has passed. Draw rebuilds all quads from
 * scratch in world space and converts them into the shot root's local space. ViewCamera must be
 * set, because the quads take their basis from its axes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Ember.Presentation
{
    /// <summary>
    /// Fixed-pool, screen-space battle VFX.  Each shot has its own dynamic mesh of camera-facing
    /// billboards; muzzle discharges, tracers, and impacts are drawn as layered quads.
    /// </summary>
    public sealed class WeaponFireEffects : MonoBehaviour
    {
        /// <summary>
        /// The pool never grows beyond this size; after that, Fire recycles a busy shot.
        /// </summary>
        public const int Capacity = 64;
        /// <summary>
        /// This is the most quads per shot; Quad drops any beyond it.
        /// </summary>
        private const int QuadCount = 40;
        public Camera ViewCamera;
        public BattleScars GroundScars;
        private sealed class Shot
        {
            public GameObject root;
            public Mesh mesh;
            public MeshRenderer renderer;
            /// <summary>
            /// 160 is QuadCount * 4 vertices. Styles go to uv2 as (mode, seed) for every vertex.
            /// </summary>
            public readonly Vector3[] vertices = new Vector3[160];
            public readonly Color[] colors = new Color[160];
            public readonly Vector2[] styles = new Vector2[160];
            public readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
            public Vector3 from, to, direction;
            public float started, duration, flight, seed;
            /// <summary>
            /// The active flag and the root GameObject's active state are kept in step by Fire,
            /// Evaluate and Clear.
            /// </summary>
            public bool heavy, muzzle, impact, active;
            public int quads;
        }
        private readonly List<Shot> pool = new List<Shot>(Capacity);
        private Material material;
        /// <summary>
        /// This counter only feeds each shot's seed.
        /// </summary>
        private int sequence;
        public int PoolCount => pool.Count;
        /// <summary>
        /// The count is found by scanning the whole pool on each read.
        /// </summary>
        public int ActiveCount { get { int active = 0; foreach(Shot item in pool) if(item.active) active++; return active; } }
        /// <summary>
        /// The material is built once from the WeaponFire shader resource. Twelve shots are
        /// pre-created, and more are added later on demand.
        /// </summary>
        public void Warm(Camera camera) { ViewCamera = camera; if(material == null) { material = new Material(Resources.Load<Shader>("WeaponFire")) { name = "Pooled weapon flame and smoke" }; } while(pool.Count < 12) CreateShot(); }
        private Shot CreateShot()
        {
            Shot shot = new Shot(); shot.root = new GameObject("Pooled weapon discharge"); shot.root.transform.SetParent(transform, false);
            shot.mesh = new Mesh { name = "Dynamic discharge billboards" }; shot.mesh.MarkDynamic(); shot.root.AddComponent<MeshFilter>().sharedMesh = shot.mesh;
            shot.renderer = shot.root.AddComponent<MeshRenderer>(); shot.renderer.sharedMaterial = material; shot.renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; shot.renderer.receiveShadows = false;
            Vector2[] uv = new Vector2[QuadCount * 4]; int[] triangles = new int[QuadCount * 6];
            // Each quad gets fixed UV corners and two triangles, (v, v+1, v+2) and (v, v+2, v+3).
            // Later frames change only positions, colours and styles.
            for (int q = 0; q < QuadCount; q++) { int v = q * 4, t = q * 6; uv[v] = new Vector2(0, 0); uv[v + 1] = new Vector2(1, 0); uv[v + 2] = new Vector2(1, 1); uv[v + 3] = new Vector2(0, 1); triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2; triangles[t + 3] = v; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3; }
            // The root starts inactive and is turned on only when Fire assigns the shot.
            shot.mesh.vertices = shot.vertices; shot.mesh.uv = uv; shot.mesh.triangles = triangles; shot.root.SetActive(false); pool.Add(shot); return shot;
        }
        public void Fire(Vector3 from, Vector3 to, bool heavy, bool showMuzzle, bool showImpact)
        {
            // Nothing is drawn without a camera, or when neither the muzzle nor the impact is
            // requested.
            if(ViewCamera == null || (!showMuzzle && !showImpact)) return;
            if(material == null) Warm(ViewCamera);
            Shot shot = null;
            foreach(Shot candidate in pool) if(!candidate.active) { shot = candidate; break; }
            if(shot == null && pool.Count < Capacity) shot = CreateShot();
            // With the pool full and every shot active, the shot with the largest age/duration is
            // reused. For example, 0.3/0.6 = 0.5 beats 0.5/1.47 ≈ 0.34.
            if(shot == null) { float oldestAge = -1f; foreach(Shot candidate in pool) { float age = (Time.time - candidate.started) / candidate.duration; if(age > oldestAge) { oldestAge = age; shot = candidate; } } }
            // When from equals to, the normalized vector is zero, so the direction falls back to
            // world forward.
            shot.from = from; shot.to = to; shot.direction = (to - from).normalized; if(shot.direction.sqrMagnitude < .01f) shot.direction = Vector3.forward;
            // Flight time is distance over speed, clamped. A light shot over 10 units gives 10/145
            // ≈ 0.069 s, and a heavy shot over 3 units gives 0.032 s, clamped up to 0.065 s.
            shot.heavy = heavy; shot.muzzle = showMuzzle; shot.impact = showImpact; shot.started = Time.time; shot.flight = Mathf.Clamp(Vector3.Distance(from, to) / (heavy ? 95f : 145f), heavy ? .065f : .045f, .16f);
            // With an impact, duration is flight plus 1.15 s (heavy) or 0.32 s (light), matching
            // the impact windows in Draw. The seed cycles through 97 values; for example, sequence
            // 98 gives 1 * 0.73.
            shot.duration = showImpact ? shot.flight + (heavy ? 1.15f : .32f) : (heavy ? .72f : .24f); shot.seed = ++sequence % 97 * .73f; shot.active = true; shot.root.SetActive(true);
            // The scar is stamped at fire time, with the flight time passed along.
            if(showImpact && GroundScars != null) GroundScars.Stamp(to, heavy ? 1.55f : .48f, shot.flight);
            // Drawing at age zero right away replaces whatever quads the reused mesh last held.
            Draw(shot, 0f);
        }
        private void LateUpdate()
        {
            // Draw needs the camera's axes, so nothing updates without one.
            if(ViewCamera == null) return;
            foreach(Shot shot in pool) if(shot.active) Evaluate(shot, Time.time - shot.started);
        }
        private void Evaluate(Shot shot, float age)
        {
            if(age >= shot.duration) { shot.active = false; shot.root.SetActive(false); return; }
            // Max guards against a negative age, such as one passed in through PreviewAge.
            Draw(shot, Mathf.Max(0f, age));
        }
        /// <summary>
        /// Every active shot is shown at the same given age instead of its own clock. An age at or
        /// past a shot's duration retires it.
        /// </summary>
        public void PreviewAge(float age)
        {
            foreach(Shot shot in pool) if(shot.active) Evaluate(shot, age);
        }
        public void Clear()
        {
            foreach(Shot shot in pool) { shot.active = false; shot.root.SetActive(false); }
        }
        private void Draw(Shot shot, float age)
        {
            // Quads are rebuilt from zero on every call, so each frame starts from an empty mesh.
            shot.quads = 0;
            Vector3 right = ViewCamera.transform.right, up = ViewCamera.transform.up;
            // The axis is the shot direction flattened onto the screen plane. A shot pointing
            // straight along the view falls back to camera up.
            Vector3 axis = Vector3.ProjectOnPlane(shot.direction, ViewCamera.transform.forward).normalized;
            if(axis.sqrMagnitude < .01f) axis = up;
            // This is the width direction across the on-screen streak.
            Vector3 orthogonal = Vector3.Cross(ViewCamera.transform.forward, axis).normalized;
            float scale = shot.heavy ? 1f : .26f;
            float chargeLength = shot.heavy ? .14f : .065f;
            // Glow holds at 1 until 24% of the charge length, then eases to 0 at the full length;
            // for a heavy shot, that is from 0.034 s to 0.14 s.
            float glow = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(chargeLength * .24f, chargeLength, age));
            // Flame quads grow from 40% to full size over 0.045 s (heavy) or 0.016 s (light).
            float overshoot = Mathf.Lerp(.4f, 1f, Mathf.Clamp01(age / (shot.heavy ? .045f : .016f)));
            if(shot.muzzle)
            {
                // Smoke fades in over 0.075 s and fades out by 0.62 s (heavy) or 0.24 s (light).
                float fade = Mathf.SmoothStep(0f, 1f, age / .075f) * (1f - Mathf.SmoothStep(0f, 1f, age / (shot.heavy ? .62f : .24f)));
                int smokeCount = shot.heavy ? 3 : 1;
                for(int i = 0; i < smokeCount; i++)
                {
                    // Puffs are spread by steps of 2.399 rad plus the shot seed, and drift outward
                    // as age grows.
                    float angle = i * 2.399f + shot.seed; Vector3 offset = (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * (.08f + age * (shot.heavy ? .22f : .3f)) * scale;
                    Vector3 center = shot.from + shot.direction * ((shot.heavy ? .32f + age * .8f : .6f + age * 1.45f) * scale) + offset + Vector3.up * age * .65f;
                    float size = (shot.heavy ? .38f : .7f) + age * (shot.heavy ? 1f : 1.7f);
                    Quad(shot, center, right * size, up * size, new Color(.39f, .37f, .33f, fade * (shot.heavy ? .27f : .15f)), 1f, i);
                }
                if(glow > 0f)
                {
                    if(shot.heavy)
                    {
                        Vector3 flame = shot.from + shot.direction * (.22f * overshoot);
                        Quad(shot, flame, axis * (2.1f * overshoot), orthogonal * (1.15f * overshoot), new Color(1.8f, .48f, .045f, .64f * glow), 2f, 0f);
                        Quad(shot, flame + shot.direction * .1f, axis * (1.3f * overshoot), orthogonal * (.38f * overshoot), new Color(1f, 1f, 1f, glow), 0f, 2f);
                        Quad(shot, flame, axis * (.94f * overshoot), orthogonal * (.25f * overshoot), new Color(1f, 1f, 1f, glow), 2f, 3f);
                        float sparkFade = 1f - Mathf.Clamp01(age / .18f);
                        for(int i = 0; i < 9; i++)
                        {
                            // Steps of 0.698 rad (40 degrees) spread the nine sparks around a full
                            // circle.
                            float angle = i * .69813174f + shot.seed;
                            Vector3 lateral = right * Mathf.Cos(angle) + up * Mathf.Sin(angle);
                            Vector3 velocity = lateral * (2.4f + (i % 3) * .55f) + shot.direction * .7f + Vector3.up * .25f;
                            // The age-squared downward term bends the sparks into falling arcs.
                            Vector3 center = flame + velocity * age + Vector3.down * (age * age * 2.2f);
                            // Each spark is stretched along its current velocity, and the cross
                            // product gives its screen-facing width.
                            Vector3 trail = (velocity + Vector3.down * age * 4f).normalized;
                            Vector3 cross = Vector3.Cross(ViewCamera.transform.forward, trail).normalized;
                            Quad(shot, center, trail * (.25f * sparkFade + .055f), cross * (.055f * sparkFade + .018f), new Color(2.2f, .76f, .12f, sparkFade * glow), 3f, i + 31);
                        }
                    }
                    else
                    {
                        Vector3 flame = shot.from + shot.direction * (.82f * scale * overshoot);
                        Quad(shot, flame, right * (3.8f * scale), up * (3.8f * scale), new Color(1.5f, .4f, .035f, .36f * glow), 2f, 0f);
                        Quad(shot, flame, axis * (.65f * overshoot), orthogonal * (.22f * overshoot), new Color(1f, 1f, 1f, glow), 0f, 2f);
                        Quad(shot, flame, axis * (.2f * overshoot), orthogonal * (.32f * overshoot), new Color(1f, 1f, 1f, glow * .75f), 4f, 5f);
                    }
                    // A core streak is drawn for both heavy and light shots while glow lasts.
                    Quad(shot, shot.from + shot.direction * (shot.heavy ? .28f : .82f * scale), axis * (shot.heavy ? 1.25f : 2f * scale), orthogonal * (shot.heavy ? .18f : .32f * scale), new Color(1.8f, .82f, .2f, glow), 3f, 0f);
                }
            }
            // The tracer exists only while the shot is in flight.
            if(age < shot.flight)
            {
                // The head moves linearly from from to to. Length is capped by the distance
                // already travelled, so an early streak does not reach behind the muzzle.
                float t = Mathf.Clamp01(age / shot.flight); Vector3 head = Vector3.Lerp(shot.from, shot.to, t); float length = Mathf.Min(shot.heavy ? 1.25f : .65f, Vector3.Distance(shot.from, head));
                // The quad is centred half a length behind the head, so it spans from the head
                // back by that length.
                Vector3 tail = head - shot.direction * length * .5f;
                Quad(shot, tail, axis * length, orthogonal * (shot.heavy ? .16f : .085f), new Color(1.45f, .4f, .045f, 1f), 3f, 0f);
                Quad(shot, head, right * (shot.heavy ? .27f : .13f), up * (shot.heavy ? .27f : .13f), new Color(2.4f, 1.3f, .35f, .75f), 2f, 0f);
            }
            float impactAge = age - shot.flight;
            // Impact effects start when flight ends. Their windows of 1.15 s and 0.32 s match the
            // extra duration set in Fire.
            if(shot.impact && shot.heavy && impactAge >= 0f && impactAge < 1.15f) DrawTankImpact(shot, impactAge, right, up);
            else if(shot.impact && !shot.heavy && impactAge >= 0f && impactAge < .32f)
            {
                // In the light impact, the flash fades over 0.24 s, and the dust fades in over
                // 0.03 s and out by 0.32 s.
                float fast = .24f, fadeFlash = 1f - Mathf.Clamp01(impactAge / fast), dust = .38f * (.65f + impactAge * 3f), dustFade = Mathf.Clamp01(impactAge / .03f) * (1f - Mathf.Clamp01(impactAge / .32f));
                Quad(shot, shot.to + Vector3.up * impactAge * .8f, right * (.35f + impactAge * 1.8f), up * (.32f + impactAge * 2f), new Color(.38f, .35f, .29f, dustFade * .4f), 1f, 6f);
                Quad(shot, shot.to, right * dust, up * dust, new Color(1f, 1f, 1f, fadeFlash), 0f, 4f);
                for(int i = 0; i < 4; i++)
                {
                    float angle = i * 2.4f + shot.seed; Vector3 velocity = right * Mathf.Cos(angle) + up * (.4f + Mathf.Abs(Mathf.Sin(angle))); Vector3 center = shot.to + velocity * impactAge * 3f + Vector3.down * (impactAge * impactAge * 5f);
                    Quad(shot, center, velocity.normalized * .11f, Vector3.Cross(ViewCamera.transform.forward, velocity).normalized * .045f, new Color(1.8f, .65f, .06f, fadeFlash), 3f, i);
                }
            }
            // Unused vertices collapse onto the from point with clear colour, so quads left over
            // from a busier earlier frame vanish.
            Vector3 hidden = shot.root.transform.InverseTransformPoint(shot.from);
            for(int i = shot.quads * 4; i < shot.vertices.Length; i++) { shot.vertices[i] = hidden; shot.colors[i] = Color.clear; }
            // Bounds are recalculated because the vertices move every frame. Age reaches the
            // shader through this renderer's property block.
            shot.mesh.vertices = shot.vertices; shot.mesh.colors = shot.colors; shot.mesh.uv2 = shot.styles; shot.mesh.RecalculateBounds(); shot.properties.SetFloat("_Age", age); shot.renderer.SetPropertyBlock(shot.properties);
        }
        private void DrawTankImpact(Shot shot, float age, Vector3 right, Vector3 up)
        {
            // The contact point sits 0.14 units above the target. The flash starts at 28% size and
            // reaches full size by 0.09 s, then fades between 0.075 s and 0.38 s.
            Vector3 contact = shot.to + Vector3.up * .14f; float flashIn = Mathf.SmoothStep(.28f, 1f, Mathf.Clamp01(age / .09f)), flashFade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.075f, .38f, age));
            float dustAge = Mathf.SmoothStep(0f, 1f, age / .09f) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.35f, 1.15f, age)));
            float scarFade = (1f - Mathf.Clamp01(age / .42f)) * .3f, scarSize = 1f + age * 7f;
            // A flat scar quad near ground height is drawn only when the target is below y = 2.8.
            // It grows from 1 unit at 7 units per second and fades by 0.42 s.
            if(shot.to.y < 2.8f) Quad(shot, new Vector3(shot.to.x, .06f, shot.to.z), Vector3.right * scarSize, Vector3.forward * scarSize, new Color(.54f, .43f, .26f, scarFade), 5f, 1f);
            for(int i = 0; i < 5; i++)
            {
                float angle = i * 2.399f + shot.seed; Vector3 lateral = right * Mathf.Cos(angle) * (.23f + age * .35f) + Vector3.forward * Mathf.Sin(angle) * .2f;
                Vector3 center = contact + lateral + Vector3.up * (.2f + age * (.75f + i * .13f)); float size = .65f + age * (1f + i * .1f);
                Quad(shot, center, right * size, up * (size * 1.1f), new Color(.29f, .27f, .23f, dustAge * .5f), 1f, i + 16);
            }
            // Flash, fireball and smoke layers are drawn only while flashFade is above zero, which
            // means before 0.38 s.
            if(flashFade > 0f)
            {
                float flashOpen = 1f - Mathf.Clamp01(age / .1f); Quad(shot, contact, right * (2.8f * flashIn), up * (2.8f * flashIn), new Color(2.2f, 1.6f, .7f, flashOpen * .8f), 2f, 3f);
                Quad(shot, contact, right * (3.5f * flashIn), up * (3.5f * flashIn), new Color(1.6f, .43f, .055f, .6f * flashFade), 2f, 0f);
                const int smokeLayers = 5;
                for(int i = 0; i < smokeLayers; i++)
                {
                    float angle = i * 2.399f + shot.seed * .3f, phase = .5f + .5f * Mathf.Sin(i * 4.7f + shot.seed);
                    Vector3 center = contact + (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * (.3f + phase * .38f) * flashIn + Vector3.up * age * (.3f + phase * .4f);
                    float size = (.7f + phase * .37f) * flashIn;
                    Quad(shot, center, right * size, up * (size * (1.02f + phase * .25f)), new Color(1f, 1f, 1f, flashFade * (.68f + phase * .22f)), 4f, i + 24);
                }
                Quad(shot, contact + Vector3.up * age * .35f, right * (1.55f * flashIn), up * (1.65f * flashIn), new Color(1f, 1f, 1f, flashFade), 0f, 21f);
            }
            // Sparks shrink and fade to nothing over 0.48 s.
            float fadeSpark = 1f - Mathf.Clamp01(age / .48f);
            if(fadeSpark > 0f)
            {
                const int sparkCount = 6;
                for(int i = 0; i < sparkCount; i++)
                {
                    float angle = i * 2.399f + shot.seed; Vector3 throwVector = right * (Mathf.Cos(angle) * (2.5f + i * .24f)) + up * (.8f + Mathf.Abs(Mathf.Sin(angle)) * 3.3f);
                    Vector3 center = contact + throwVector * age + Vector3.down * (age * age * 4.5f), trail = (throwVector + Vector3.down * age * 9f).normalized;
                    Quad(shot, center, trail * (.2f * fadeSpark + .035f), Vector3.Cross(ViewCamera.transform.forward, trail).normalized * (.05f * fadeSpark), new Color(2f, .67f, .08f, fadeSpark), 3f, i);
                }
            }
        }
        private static void Quad(Shot shot, Vector3 centre, Vector3 horizontal, Vector3 vertical, Color color, float mode, float seed)
        {
            // Past QuadCount the call does nothing. The extents are halved because callers pass
            // full width and height.
            if(shot.quads >= QuadCount) return; int first = shot.quads++ * 4; horizontal *= .5f; vertical *= .5f; Transform owner = shot.root.transform;
            // Corners are converted into root-local space, so the mesh lands at the intended world
            // position under the root's transform.
            shot.vertices[first] = owner.InverseTransformPoint(centre - horizontal - vertical); shot.vertices[first + 1] = owner.InverseTransformPoint(centre + horizontal - vertical);
            shot.vertices[first + 2] = owner.InverseTransformPoint(centre + horizontal + vertical); shot.vertices[first + 3] = owner.InverseTransformPoint(centre - horizontal + vertical);
            // All four vertices carry the same style: the mode, and the quad seed plus the shot
            // seed.
            for(int i = 0; i < 4; i++) { shot.colors[first + i] = color; shot.styles[first + i] = new Vector2(mode, seed + shot.seed); }
        }
        /// <summary>
        /// The meshes and material are made at runtime, so they are destroyed here. The shot roots
        /// are child objects and are destroyed with this one.
        /// </summary>
        private void OnDestroy() { foreach(Shot shot in pool) if(shot.mesh != null) Destroy(shot.mesh); if(material != null) Destroy(material); }
    }
}
