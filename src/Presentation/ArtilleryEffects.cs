/*
 * Keeps a fixed pool of 64 hidden renderers that share one shader material and one mesh of 40
 * quads, and uses them to show artillery bursts. Warm builds the shared assets and the pool once.
 * Burst takes the next slot in turn, writes that burst's parameters into the slot's property
 * block, shows it and sets when it expires. LateUpdate hides each slot whose expiry time has
 * passed, and PreviewAge shifts the start time of the bursts that are showing.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Ember.Presentation
{
    public sealed class ArtilleryEffects : MonoBehaviour
    {
        public const int Capacity = 64;
        const int Quads = 40;
        readonly MeshRenderer[] slots = new MeshRenderer[Capacity];
        readonly float[] expiry = new float[Capacity];
        MaterialPropertyBlock properties;
        Material material;
        Mesh mesh;
        int next;

        public void Warm()
        {
            // A non-null material means the pool already exists, so repeated calls do nothing.
            if (material != null) return;
            properties = new MaterialPropertyBlock();
            material = new Material(Resources.Load<Shader>("ArtilleryBurst"));
            mesh = new Mesh { name = "Static GPU artillery billboards" };
            var vertices = new Vector3[Quads * 4]; // corners are modulated analytically in the shader
            var uv = new Vector2[Quads * 4];
            var burst = new Vector2[Quads * 4];
            var triangles = new int[Quads * 6];
            for (int q = 0; q < Quads; q++) {
                int v = q * 4, t = q * 6;
                uv[v] = new Vector2(0, 0);
                uv[v + 1] = new Vector2(1, 0);
                uv[v + 2] = new Vector2(1, 1);
                uv[v + 3] = new Vector2(0, 1);
                // UV2.x stores the quad's index (0 to 39), so the shader can tell the quads apart.
                for (int k = 0; k < 4; k++) burst[v + k] = new Vector2(q, 0);
                triangles[t] = v;
                triangles[t + 1] = v + 1;
                triangles[t + 2] = v + 2;
                triangles[t + 3] = v;
                triangles[t + 4] = v + 2;
                triangles[t + 5] = v + 3;
            }
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.uv2 = burst;
            mesh.triangles = triangles;
            // The vertices are all zero, so bounds set by hand are needed to keep the renderer
            // from being culled: centre (0,2,0) and size 22 cover -11 to 11 on x and z and -9 to
            // 13 on y.
            mesh.bounds = new Bounds(Vector3.up * 2f, Vector3.one * 22f);
            // Passing true frees the CPU copy, so the mesh can't be read or edited after this.
            mesh.UploadMeshData(true);
            for (int i = 0; i < Capacity; i++) {
                var go = new GameObject("Pooled GPU HE burst");
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.enabled = false;
                slots[i] = renderer;
            }
        }

        public void Burst(Vector3 point, bool impact, float scale = 1f)
        {
            Warm();
            // Round-robin: the 65th burst reuses slot 0 even if that burst is still showing.
            int i = next++ % Capacity;
            slots[i].transform.position = point;
            properties.Clear();
            properties.SetFloat("_Started", Time.time);
            properties.SetFloat("_Impact", impact ? 1 : 0);
            properties.SetFloat("_Scale", scale);
            // The seed uses next after the increment, so each burst gets a different value.
            properties.SetFloat("_Seed", next * 0.713f);
            // Points below 2.8 count as near the ground, and _GroundY gives the ground's offset
            // from the burst, e.g. y=1 gives -0.92.
            properties.SetFloat("_Ground", point.y < 2.8f ? 1 : 0);
            properties.SetFloat("_GroundY", 0.08f - point.y);
            slots[i].SetPropertyBlock(properties);
            slots[i].enabled = true;
            // Impact bursts last 2.6 s and the others 1.1 s.
            expiry[i] = Time.time + (impact ? 2.6f : 1.1f);
        }

        public void PreviewAge(float age)
        {
            foreach (var renderer in slots)
                if (renderer != null && renderer.enabled) {
                    // Reads the slot's current block first so that every value except _Started is
                    // kept; expiry is not changed.
                    renderer.GetPropertyBlock(properties);
                    properties.SetFloat("_Started", Time.time - age);
                    renderer.SetPropertyBlock(properties);
                }
        }

        void LateUpdate()
        {
            for (int i = 0; i < Capacity; i++)
                if (slots[i] != null && slots[i].enabled && Time.time >= expiry[i]) slots[i].enabled = false;
        }

        void OnDestroy()
        {
            if (material != null) Destroy(material);
            if (mesh != null) Destroy(mesh);
        }
    }
}
