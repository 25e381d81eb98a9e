/*
 * Merges every active mesh under a given transform into one vertex-colored mesh, and destroys the
 * meshes it has collected or created when it is destroyed itself. CollectGeneratedMeshes has to
 * run before Bake, because Bake destroys the source objects.
 */
using System.Collections.Generic; using UnityEngine;
namespace Ember.Presentation{
/// <summary>Owns and batches generated SkyGuard meshes into a few low-cost meshes.</summary>
public sealed class SkyguardGeometry:MonoBehaviour{
/// <summary>
/// The meshes that OnDestroy destroys; as a set, it holds a mesh added twice only once.
/// </summary>
readonly HashSet<Mesh> owned=new HashSet<Mesh>();
public void CollectGeneratedMeshes(){foreach(var f in GetComponentsInChildren<MeshFilter>(true))if(f.sharedMesh.name=="Faceted armor mesh")owned.Add(f.sharedMesh);}
public void Bake(Transform parent,Art art){
 var vertices=new List<Vector3>();var normals=new List<Vector3>();var colors=new List<Color>();var triangles=new List<int>();
 // toParent maps a part's vertices into parent space, and its inverse transpose keeps normals
 // perpendicular under non-uniform scale. offset is the number of vertices gathered so far.
 foreach(var filter in parent.GetComponentsInChildren<MeshFilter>()){var m=filter.sharedMesh;var rend=filter.GetComponent<MeshRenderer>();var toParent=parent.worldToLocalMatrix*filter.transform.localToWorldMatrix;var nm=(toParent.inverse).transpose;var mv=m.vertices;var mn=m.normals;int offset=vertices.Count;var c=rend.sharedMaterial.color;
  for(int i=0;i<mv.Length;i++){vertices.Add(toParent.MultiplyPoint3x4(mv[i]));normals.Add(nm.MultiplyVector(mn[i]).normalized);colors.Add(c);}
  // Indices are shifted by offset, so index 0 of a second 24-vertex cube becomes 24. Sources are
  // also deactivated, because Destroy takes effect only at the end of the frame.
  foreach(int t in m.triangles)triangles.Add(t+offset);filter.gameObject.SetActive(false);if(Application.isPlaying)Destroy(filter.gameObject);else DestroyImmediate(filter.gameObject);
 }
 var mesh=new Mesh();mesh.name="Skyguard baked assembly";mesh.SetVertices(vertices);mesh.SetNormals(normals);mesh.SetColors(colors);mesh.SetTriangles(triangles,0);mesh.RecalculateBounds();owned.Add(mesh);
 // The batched renderer gets a white material, so part colors come only from the vertex colors
 // written above.
 var go=new GameObject("Batched geometry");go.transform.SetParent(parent,false);go.AddComponent<MeshFilter>().sharedMesh=mesh;go.AddComponent<MeshRenderer>().sharedMaterial=art.Material(Color.white);
}
void OnDestroy(){foreach(var mesh in owned)if(mesh!=null){if(Application.isPlaying)Destroy(mesh);else DestroyImmediate(mesh);}}
}
}
