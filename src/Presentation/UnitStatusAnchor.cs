using UnityEngine;

namespace Ember.Presentation
{
    /// <summary>
    /// Anchors unit status above its complete generated body.  Every mesh contributes its real
    /// local bounds projected through the hierarchy.
    /// Rotor, flame, exhaust, muzzle, beacon, radar and antenna bodies are excluded so moving and firing
    /// parts do not make icons twitch; the resulting highest point is cached on this component.
    /// </summary>
    public sealed class UnitStatusAnchor : MonoBehaviour
    {
        public Vector3 ScreenPosition(Camera camera, bool building)
        {
            Initialize();
            // Buildings use 82% of body height kept within 1.10 to 4.20; units use 85% kept within
            // 0.65 to 1.65. A 3.0 tall unit gives 2.55, clamped to 1.65.
            float height = building ? Mathf.Clamp(bodyHeight * 0.82f, 1.10f, 4.20f)
                                    : Mathf.Clamp(bodyHeight * 0.85f, 0.65f, 1.65f);
            return camera.WorldToScreenPoint(transform.position + Vector3.up * height);
        }

        private bool initialized;
        private float bodyHeight = 1f;

        private void Initialize()
        {
            // Measured once on first request; later changes to the hierarchy do not move the
            // anchor.
            if (initialized) return;
            initialized = true;
            float measured = 0f;
            foreach (MeshFilter filter in GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                bool ephemeral = false;
                // The walk stops at this component's transform, so only names between the mesh and
                // the unit root can exclude it.
                for (Transform current = filter.transform; current != null && current != transform; current = current.parent)
                {
                    string name = current.name.ToLowerInvariant();
                    if (name.Contains("rotor") || name.Contains("flame") || name.Contains("exhaust") ||
                        name.Contains("muzzle") || name.Contains("beacon") || name.Contains("radar") ||
                        name.Contains("antenna"))
                    { ephemeral = true; break; }
                }
                if (ephemeral) continue;
                Bounds bounds = filter.sharedMesh.bounds;
                // Maps mesh space into this object's local space, so the height is measured from
                // the unit's own origin whatever its world position.
                Matrix4x4 local = transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                // All eight box corners are checked because a rotated child can put any corner
                // highest.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    measured = Mathf.Max(measured, local.MultiplyPoint3x4(corner).y);
                }
            }
            // Height is scaled by the root's vertical world scale and kept at least 0.5, so an
            // empty or flat hierarchy still gets a usable anchor.
            bodyHeight = Mathf.Max(0.5f, measured * transform.lossyScale.y);
        }
    }
}
