/*
 * Builds a tower's visual hierarchy under a root object. It first creates four pivot transforms:
 * base, azimuth, launch cradle and search radar. It then loads a JSON mesh resource whose parts
 * are unindexed triangle lists, and attaches each part to a pivot chosen by its group name. Next
 * it adds team-coloured stripe cubes and hands each pivot to SkyguardGeometry.Bake in a fixed
 * reparenting order. Finally it attaches an AegisTowerRig holding the three moving pivots.
 */
using System;
using UnityEngine;
using Ember.Simulation;

namespace Ember.Presentation
{
    public static class AegisTowerModel
    {
        [Serializable] private sealed class Source { public Part[] parts; }
        [Serializable] private sealed class Part { public string group, material; public float[] vertices; }
        public static void Build(Art art, GameObject root, int team)
        {
            Transform body = Pivot(root.transform, "Base", Vector3.zero);
            Transform azimuth = Pivot(root.transform, "Azimuth", new Vector3(0, 4.272f, 0));
            Transform elevation = Pivot(azimuth, "Launch cradle", new Vector3(0, .378f, 0));
            Transform radar = Pivot(azimuth, "Search radar", new Vector3(0, 1.14f, 0));
            Source model = JsonUtility.FromJson<Source>(Resources.Load<TextAsset>("AegisTower/Sentinel").text);
            foreach (Part part in model.parts)
            {
                // Groups other than "Base", "Turret_Yaw" and "Radar_Yaw" fall through to the
                // launch cradle.
                Transform parent = part.group=="Base"?body:part.group=="Turret_Yaw"?azimuth:part.group=="Radar_Yaw"?radar:elevation;
                // The flat float array holds x,y,z triples, and every three consecutive vertices
                // form one triangle with no shared indices. For example, 18 floats give 6 vertices
                // and triangles [0..5]; extra floats beyond a multiple of 3 are dropped by the
                // integer division.
                Vector3[] vertices = new Vector3[part.vertices.Length/3]; int[] triangles=new int[vertices.Length];
                for(int i=0;i<vertices.Length;i++){vertices[i]=new Vector3(part.vertices[i*3],part.vertices[i*3+1],part.vertices[i*3+2]);triangles[i]=i;}
                // Because no vertex is shared between triangles, RecalculateNormals yields flat
                // per-face shading.
                Mesh mesh=new Mesh{name="Faceted armor mesh",vertices=vertices,triangles=triangles}; mesh.RecalculateNormals();mesh.RecalculateBounds();
                GameObject child=new GameObject(part.material); child.transform.SetParent(parent,false);child.AddComponent<MeshFilter>().sharedMesh=mesh;
                child.AddComponent<MeshRenderer>().sharedMaterial=art.Material(Palette(part.material,team));
            }
            Color teamColor=team==0?Art.Teal:Art.Coral;
            for(int side=-1;side<=1;side+=2){
                art.Part(elevation,PrimitiveType.Cube,new Vector3(side*.864f,.367f,0),new Vector3(.15f,.018f,.86f),teamColor).name="Pod roof team stripe";
                art.Part(elevation,PrimitiveType.Cube,new Vector3(side*1.207f,0,0),new Vector3(.018f,.27f,.68f),teamColor).name="Pod side team stripe";
                art.Part(body,PrimitiveType.Cube,new Vector3(0,3.06f,side*.417f),new Vector3(.16f,1.35f,.018f),teamColor,new Vector3(-side*6.67f,0,0)).name="Mast team stripe";
            }
            // The base is baked first, then the cradle. Cradle and radar are moved to the root,
            // keeping their world pose, so they sit outside the azimuth subtree while it is baked.
            SkyguardGeometry geometry=root.AddComponent<SkyguardGeometry>();geometry.CollectGeneratedMeshes();geometry.Bake(body,art);
            geometry.Bake(elevation,art);elevation.SetParent(root.transform,true);radar.SetParent(root.transform,true);geometry.Bake(azimuth,art);
            // Both are returned under the azimuth before the radar bake. The cradle's resting -28
            // degree tilt is applied only after every bake.
            elevation.SetParent(azimuth,true);radar.SetParent(azimuth,true);geometry.Bake(radar,art);elevation.localRotation=Quaternion.Euler(-28,0,0);
            AegisTowerRig rig=root.AddComponent<AegisTowerRig>();rig.Azimuth=azimuth;rig.Elevation=elevation;rig.Radar=radar;
        }
        /// <summary>
        /// "cyan" resolves to the team colour; unrecognised material names get the off-white
        /// fallback.
        /// </summary>
        private static Color Palette(string name,int team){return name=="armor"?new Color(.86f,.89f,.83f):name=="edge"?new Color(.64f,.71f,.69f):name=="dark"?new Color(.065f,.095f,.115f):name=="metal"?new Color(.32f,.4f,.42f):name=="cyan"?team==0?Art.Teal:Art.Coral:name=="orange"?new Color(.86f,.62f,.27f):new Color(.85f,.88f,.84f);}
        /// <summary>
        /// Creates an empty child at a local offset, leaving the parent's scale and rotation to
        /// apply.
        /// </summary>
        private static Transform Pivot(Transform parent,string name,Vector3 at){Transform t=new GameObject(name).transform;t.SetParent(parent,false);t.localPosition=at;return t;}
    }
}
