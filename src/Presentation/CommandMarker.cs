/*
 * Spawns a short-lived ground marker for a move or attack order: a ring of lines that shrinks onto
 * a radius and then fades out. Initialize must run first because it creates the material, the
 * child lines and the starting pose. Update then advances an unscaled timer, Animate turns that
 * timer into scale and alpha, and the object destroys itself after 0.85 seconds.
 */
using UnityEngine;

namespace Ember.Presentation
{
    public sealed class CommandMarker : MonoBehaviour
    {
        Material material;
        Color tint;
        float age;
        float radius;

        public void Initialize(bool attack, float targetRadius, bool forcedMove = false)
        {
            // Attack rings follow the target's size: a target radius of 2 gives 1.1, and 0.5 gives
            // 0.275, which is raised to 0.65. Move markers use a fixed 0.45.
            radius = attack ? Mathf.Clamp(targetRadius * 0.55f, 0.65f, 1.6f) : 0.45f;
            // A forced move takes precedence over attack when both flags are set.
            tint = forcedMove ? new Color(1, .72f, .05f, 1) : attack ? new Color(1, .16f, .12f, 1) : Art.Teal;
            // One material instance is shared by every child line, so changing its colour in
            // Animate tints and fades the whole marker.
            material = new Material(Resources.Load<Shader>("CommandMarker")) { color = tint };
            var circle = new Vector3[64];
            // A unit circle of 64 points; the transform's scale sets the drawn radius.
            for (int i = 0; i < 64; i++) { float a = i * Mathf.PI * 2f / 64; circle[i] = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)); }
            Line(circle, true);
            for (int q = 0; q < 4; q++)
            {
                float a = q * Mathf.PI * .5f; var direction = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                // Attack orders add a crossbar and a longer spoke at each of the four compass
                // points. Moves get one short tick just outside the ring.
                if (attack)
                {
                    var side = new Vector3(-direction.z, 0, direction.x);
                    Line(new[] { direction * 1.3f - side * .25f, direction * 1.3f + side * .25f }, false);
                    Line(new[] { direction * 1.05f, direction * 1.5f }, false);
                }
                else Line(new[] { direction * 1.12f, direction * 1.38f }, false);
            }
            // Applies the t = 0 pose, so the enlarged, opaque ring is in place before the first
            // Update.
            Animate(0);
        }

        void Line(Vector3[] points, bool loop)
        {
            var child = new GameObject("Command pulse"); child.transform.SetParent(transform, false);
            // Points are in local space, so the parent's scale resizes every line together.
            var line = child.AddComponent<LineRenderer>(); line.useWorldSpace = false; line.loop = loop; line.sharedMaterial = material;
            line.widthMultiplier = .07f; line.positionCount = points.Length; line.SetPositions(points); line.numCapVertices = 3;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
        }

        void Animate(float t)
        {
            // For t below 0.55, the scale eases out cubically from radius+1.25 down to radius.
            // From t = 0.55 to 1, alpha falls smoothly to 0.
            float eased = 1 - Mathf.Pow(1 - Mathf.Clamp01(t / .55f), 3);
            transform.localScale = Vector3.one * Mathf.Lerp(radius + 1.25f, radius, eased);
            var color = tint; color.a = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.55f, 1, t)); material.color = color;
        }

        void Update()
        {
            // Unscaled time keeps the marker animating while game time is paused. t reaches 1 at
            // 0.85 s, so the shrinking ends at about 0.47 s.
            age += Time.unscaledDeltaTime; Animate(age / .85f);
            if (age >= .85f) Destroy(gameObject);
        }

        /// <summary>
        /// The material was created with new in Initialize, so it is destroyed here.
        /// </summary>
        void OnDestroy() { if (material != null) Destroy(material); }
    }
}
