/*
 * Keeps up to 256 blast marks as ground quads in a single dynamic mesh on this object. Stamp
 * writes a quad's corners, birth time, lifetime, seed and radius into shared arrays and sets a
 * dirty flag, and LateUpdate then uploads everything once per frame through Flush. Warm builds the
 * mesh, material and renderer once, and Stamp and PreviewAge call it first. Timing goes to the
 * mesh as uv2 and seed plus radius as uv3 for the shader.
 */
using UnityEngine;

namespace Ember.Presentation
{
    /// <summary>Batches persistent blast marks into one mesh without spending one renderer per scorch.</summary>
    public sealed class BattleScars : MonoBehaviour
    {
        public const int Capacity = 256;
        public const float Lifetime = 180f;
        private readonly Vector3[] vertices = new Vector3[Capacity * 4];
        private readonly Vector2[] uv = new Vector2[Capacity * 4];
        /// <summary>
        /// Per-vertex timing: x is birth time, y is lifetime; Warm's birth of -10000 keeps unused
        /// slots far in the past.
        /// </summary>
        private readonly Vector2[] timing = new Vector2[Capacity * 4];
        private readonly Vector2[] variation = new Vector2[Capacity * 4];
        private readonly Vector3[] centres = new Vector3[Capacity];
        private readonly float[] started = new float[Capacity];
        private Mesh mesh;
        private Material material;
        /// <summary>
        /// next counts every accepted stamp and wraps modulo Capacity, so the 257th stamp
        /// overwrites slot 0, while count stops at Capacity.
        /// </summary>
        private int next, count;
        private bool dirty;
        public int Count { get { return count; } }
        public void Warm()
        {
            // Returning early makes repeated calls harmless.
            if (mesh != null) return;
            material = new Material(Resources.Load<Shader>("BattleScars")) { name = "Scorched earth" };
            mesh = new Mesh { name = "Batched battlefield scars" };
            mesh.MarkDynamic();
            int[] triangles = new int[Capacity * 6];
            for (int i = 0; i < Capacity; i++)
            {
                int v = i * 4, t = i * 6;
                uv[v] = Vector2.zero; uv[v + 1] = Vector2.right; uv[v + 2] = Vector2.one; uv[v + 3] = Vector2.up;
                // Each quad is two triangles, (0,2,1) and (0,3,2), sharing the diagonal from
                // corner 0 to corner 2.
                triangles[t] = v; triangles[t + 1] = v + 2; triangles[t + 2] = v + 1;
                triangles[t + 3] = v; triangles[t + 4] = v + 3; triangles[t + 5] = v + 2;
                for (int q = 0; q < 4; q++) timing[v + q] = new Vector2(-10000f, 1f);
                started[i] = -10000f;
            }
            mesh.vertices = vertices; mesh.uv = uv; mesh.uv2 = timing; mesh.uv3 = variation; mesh.triangles = triangles;
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
        }
        public void Stamp(Vector3 point, float radius, float delay = 0f)
        {
            if (point.y > 2.8f) return;
            Warm();
            float birth = Time.time + Mathf.Max(0f, delay);
            point.y = 0.042f;
            // A new mark is dropped when an existing one began under 8 seconds earlier and lies
            // within about 0.45 radius; for radius 2 the squared limit is 0.8, about 0.89 units.
            for (int i = 0; i < count; i++) if (birth - started[i] < 8f && (centres[i] - point).sqrMagnitude < radius * radius * .2f) return;
            int index = next++ % Capacity; count = Mathf.Min(count + 1, Capacity); centres[index] = point; started[index] = birth;
            // t mixes slot index and total stamp count, so a reused slot gets a new rotation and
            // seed.
            float t = index * 1.618f + next * 0.713f, angle = t * 2.39996f;
            // The perpendicular half-width is 0.67 to 0.97 of the radius, making each quad
            // slightly oblong.
            Vector3 axis = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius, perpendicular = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * radius * (0.82f + 0.15f * Mathf.Sin(t));
            int v = index * 4;
            // World corners are converted into this object's local space because the mesh is drawn
            // through its transform.
            vertices[v] = transform.InverseTransformPoint(point - axis - perpendicular); vertices[v + 1] = transform.InverseTransformPoint(point + axis - perpendicular);
            vertices[v + 2] = transform.InverseTransformPoint(point + axis + perpendicular); vertices[v + 3] = transform.InverseTransformPoint(point - axis + perpendicular);
            for (int q = 0; q < 4; q++) { timing[v + q] = new Vector2(birth, Lifetime); variation[v + q] = new Vector2(t, radius); }
            dirty = true;
        }
        public void Flush()
        {
            if (!dirty) return;
            // Bounds are recalculated so culling includes newly stamped quads.
            mesh.vertices = vertices; mesh.uv2 = timing; mesh.uv3 = variation; mesh.RecalculateBounds(); dirty = false;
        }
        private void LateUpdate() { Flush(); }
        /// <summary>Ages the current scars in place so they show how they look after the given time.</summary>
        public void PreviewAge(float age)
        {
            Warm();
            // Only the mesh timing is rewritten; started keeps real birth times, so de-duplication
            // in Stamp is unaffected.
            for (int i = 0; i < count; i++) for (int q = 0; q < 4; q++) timing[i * 4 + q].x = Time.time - age;
            dirty = true; Flush();
        }
        private void OnDestroy() { if (mesh != null) Destroy(mesh); if (material != null) Destroy(material); }
    }
}
