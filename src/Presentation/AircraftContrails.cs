/*
 * Draws two white trails behind an aircraft and drives them from its smoothed ground speed. Build
 * attaches the component and its two TrailRenderers, which share one lazily created material.
 * SetFlight stores the airborne and revealed flags, and each LateUpdate passes them through
 * UpdateFlight to decide whether the trails show, emit or clear, and how long their points last.
 */
using UnityEngine;

namespace Ember.Presentation
{
    public sealed class AircraftContrails : MonoBehaviour
    {
        /// <summary>
        /// One material for every instance, created on the first Build call and reused after that.
        /// </summary>
        static Material material;
        readonly TrailRenderer[] trails = new TrailRenderer[2];
        bool flying, visible;
        Vector3 previousPosition;
        /// <summary>
        /// While false, previousPosition is stale, so the next update only records the position and
        /// measures no speed.
        /// </summary>
        bool hasPosition;
        /// <summary>
        /// Smoothed horizontal speed in units per second; it drops to zero whenever the position
        /// history can't be used.
        /// </summary>
        float flightSpeed;

        public static void Build(GameObject root, bool bomber)
        {
            AircraftContrails component = root.AddComponent<AircraftContrails>();
            if (material == null)
            {
                material = new Material(Resources.Load<Shader>("AircraftContrail"));
                material.name = "Soft white aircraft contrails";
            }
            for (int side = 0; side < 2; side++)
            {
                GameObject line = new GameObject(side == 0 ? "White contrail L" : "White contrail R");
                line.transform.SetParent(root.transform, false);
                // The x offset flips sign per side, so the two trails mirror across the aircraft's
                // centre line.
                line.transform.localPosition = new Vector3(
                    (side == 0 ? -1f : 1f) * (bomber ? 0.53f : 0.34f), bomber ? 0.22f : 0.29f,
                    bomber ? -1.25f : -1.58f);
                TrailRenderer r = line.AddComponent<TrailRenderer>();
                r.sharedMaterial = material;
                r.time = 0.35f;
                r.minVertexDistance = 0.08f;
                r.widthMultiplier = bomber ? 0.44f : 0.38f;
                r.widthCurve = new AnimationCurve(new Keyframe(0f, 0.7f), new Keyframe(0.2f, 1f),
                                                  new Keyframe(0.75f, 0.85f), new Keyframe(1f, 0.35f));
                Gradient g = new Gradient();
                g.SetKeys(new[] {
                    new GradientColorKey(new Color(1f, 1f, 0.97f), 0f),
                    new GradientColorKey(new Color(0.88f, 0.95f, 1f), 1f)
                }, new[] {
                    new GradientAlphaKey(0.88f, 0f), new GradientAlphaKey(0.76f, 0.15f),
                    new GradientAlphaKey(0.4f, 0.5f), new GradientAlphaKey(0f, 1f)
                });
                r.colorGradient = g;
                r.alignment = LineAlignment.View;
                r.textureMode = LineTextureMode.Stretch;
                r.numCornerVertices = 2;
                r.numCapVertices = 2;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                // Trails start idle, and UpdateFlight alone turns emission on.
                r.emitting = false;
                component.trails[side] = r;
            }
        }

        public void SetFlight(bool airborne, bool revealed)
        {
            flying = airborne;
            visible = revealed;
        }

        void LateUpdate() { UpdateFlight(Time.deltaTime); }

        public void UpdateFlight(float delta)
        {
            Vector3 current = transform.position;
            // A jump of more than 10 units in one frame (squared length above 100) counts as a
            // teleport, so no trail is drawn across the gap and the speed doesn't spike.
            bool teleported = hasPosition && (current - previousPosition).sqrMagnitude > 100f;
            if (!visible || teleported || !hasPosition) flightSpeed = 0f;
            else if (delta > 0f)
            {
                Vector3 travel = current - previousPosition;
                // Vertical motion is dropped, so climbing or descending adds nothing to the speed.
                travel.y = 0f;
                float measured = travel.magnitude / delta;
                // This is exponential smoothing with a 0.18 s time constant, so it doesn't depend
                // on frame rate. At delta 0.02 the new sample weighs 1 - e^-0.111 ≈ 0.105. A zero
                // delta leaves the speed unchanged.
                flightSpeed = Mathf.Lerp(flightSpeed, measured,
                    1f - Mathf.Exp(-delta / 0.18f));
            }
            // Lifetime scales from 0.25 s at rest to 0.8 s at 10 units/s or faster. At speed 5 it
            // is 0.525 s.
            float lifetime = Mathf.Lerp(0.25f, 0.8f, Mathf.Clamp01(flightSpeed / 10f));
            foreach (TrailRenderer r in trails)
            {
                if (!visible || teleported) r.Clear();
                // This replaces the 0.35 s set in Build, starting with the first update.
                r.time = lifetime;
                r.enabled = visible;
                // Speeds of 0.25 or less count as standing still, so hovering or taxiing leaves no
                // trail.
                r.emitting = visible && flying && !teleported && flightSpeed > 0.25f;
            }
            previousPosition = current;
            hasPosition = true;
        }

        void OnDisable()
        {
            // Stopping and clearing here keeps a re-enabled aircraft from drawing a line back to
            // where it was.
            foreach (TrailRenderer r in trails) if (r != null) { r.emitting = false; r.Clear(); }
            hasPosition = false;
            flightSpeed = 0f;
        }
    }
}
