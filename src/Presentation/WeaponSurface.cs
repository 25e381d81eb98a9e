/*
 * Computes where a weapon shot should aim on a target and where it actually strikes, using the
 * target's enabled mesh renderers instead of colliders. Aim builds one bounding box around those
 * renderers and picks a point inside it, shifted sideways by a hash of the shooter and target ids.
 * Impact then casts a ray toward that point against the meshes' triangles. Triangle data is cached
 * per mesh in a static dictionary that is emptied at subsystem registration.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Ember.Presentation
{
    public static class WeaponSurface
    {
        sealed class Geometry { public Vector3[] vertices; public int[] triangles; }
        /// <summary>
        /// Holds copies of vertex and index arrays so each readable mesh is read only once; entries
        /// are keyed by the shared Mesh.
        /// </summary>
        static readonly Dictionary<Mesh, Geometry> geometry = new();
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void Reset() { geometry.Clear(); }
        /// <summary>
        /// Only enabled MeshRenderers that have a MeshFilter count, so skinned or other renderer
        /// types are ignored.
        /// </summary>
        static bool Solid(Renderer r) => r.enabled && r is MeshRenderer && r.GetComponent<MeshFilter>() != null;
        public static Vector3 Aim(Vector3 from, Vector3 fallback, GameObject target, bool building,
            int source, int targetId, List<Renderer> surfaces)
        {
            // The caller's list is cleared and refilled with active child renderers, so whatever
            // it held before is lost.
            surfaces.Clear(); target.GetComponentsInChildren(false, surfaces);
            Bounds targetBounds = default; bool found = false;
            foreach (var r in surfaces) if (Solid(r))
            { if (!found) targetBounds = r.bounds; else targetBounds.Encapsulate(r.bounds); found = true; }
            if (!found) return fallback;
            Vector3 facing = targetBounds.center - from; facing.y = 0f;
            facing = facing.normalized; Vector3 sideways = new(-facing.z, 0, facing.x);
            // The two ids are multiplied by fixed constants and XORed; int overflow wraps, and the
            // cast keeps the raw bits.
            uint stable = (uint)(source * 73856093 ^ targetId * 19349663);
            // Maps the hash to -1..1: remainder 0 gives -1, 498 gives 0, 996 gives +1, so a given
            // shooter and target pair always picks the same side.
            float side = (stable % 997u / 996f - .5f) * 2f;
            // Example: extents of 2 and 3 on a building allow up to 2 * 0.48 = 0.96 units either
            // way; if the source sits straight above the center, facing becomes zero and there is
            // no offset.
            Vector3 offset = sideways * (side * Mathf.Min(targetBounds.extents.x,
                targetBounds.extents.z) * (building ? .48f : .28f));
            return new Vector3(targetBounds.center.x + offset.x, targetBounds.min.y +
                targetBounds.size.y * (building ? .25f : .42f), targetBounds.center.z + offset.z);
        }

        /// Returns where a shot from `from` toward `aim` first strikes the
        /// target's visible meshes, stopping a little short of the surface.
        /// Unreadable meshes are hit at their bounds; with no hit the aim
        /// point is returned.
        public static Vector3 Impact(Vector3 from, Vector3 aim, GameObject target,
            List<Renderer> surfaces)
        {
            Vector3 direction = aim - from; float distance = direction.magnitude;
            // When aim and from almost coincide there is no usable direction.
            if (distance < .001f) return aim;
            Ray ray = new(from, direction / distance);
            float nearest = float.PositiveInfinity;
            surfaces.Clear(); target.GetComponentsInChildren(false, surfaces);
            foreach (var renderer in surfaces)
            {
                // Skips renderers whose bounds miss the ray or are entered beyond a hit already
                // found.
                if (!Solid(renderer) || !renderer.bounds.IntersectRay(ray,
                    out float entered) || entered > nearest) continue;
                Mesh mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
                if (mesh == null) continue;
                // An entry distance of 0 means the ray starts inside the box, so it is not counted
                // as a hit.
                if (!mesh.isReadable) { if (entered > .001f) nearest = Mathf.Min(nearest, entered); continue; }
                if (!geometry.TryGetValue(mesh, out Geometry cached))
                    geometry[mesh] = cached = new Geometry
                    { vertices = mesh.vertices, triangles = mesh.triangles };
                Matrix4x4 toMesh = renderer.transform.worldToLocalMatrix;
                Vector3 localStart = toMesh.MultiplyPoint3x4(from);
                Vector3 localDirection = toMesh.MultiplyVector(ray.direction);
                for (int index = 0; index < cached.triangles.Length; index += 3)
                {
                    Vector3 a = cached.vertices[cached.triangles[index]];
                    Vector3 edge01 = cached.vertices[cached.triangles[index + 1]] - a;
                    Vector3 edge02 = cached.vertices[cached.triangles[index + 2]] - a;
                    // Möller–Trumbore ray-triangle test in mesh-local space; taking the absolute
                    // determinant accepts back faces, and a near-zero value means the ray runs
                    // parallel to the triangle.
                    Vector3 p = Vector3.Cross(localDirection, edge02);
                    float determinant = Vector3.Dot(edge01, p);
                    if (Mathf.Abs(determinant) < .0000001f) continue;
                    float inverse = 1f / determinant;
                    Vector3 start = localStart - a;
                    float u = Vector3.Dot(start, p) * inverse;
                    if (u < 0f || u > 1f) continue;
                    Vector3 q = Vector3.Cross(start, edge01);
                    float v = Vector3.Dot(localDirection, q) * inverse;
                    if (v < 0f || u + v > 1f) continue;
                    float t = Vector3.Dot(edge02, q) * inverse;
                    if (t > .001f && t < nearest) nearest = t;
                }
            }
            // Backs off 0.12 along the ray, clamped so the result never falls behind from.
            return float.IsPositiveInfinity(nearest) ? aim : ray.GetPoint(Mathf.Max(0f, nearest - .12f));
        }
    }
}
