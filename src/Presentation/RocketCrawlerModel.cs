/*
 * Builds a team-colored tracked rocket vehicle from primitive and beveled-box parts under two
 * transforms, a hull and a "Missile Launcher" weapon. It then merges each of them into one mesh
 * through a SkyguardGeometry component added to the root. Baking must come before the hull is
 * scaled, because the scale is worked out from the merged hull mesh's bounds. The weapon's final
 * position and scale are set after baking, so they move the whole batch.
 * RocketCrawlerTrackResources destroys the meshes and materials under the optional shared
 * undercarriage when that object is destroyed.
 */
using System.Collections.Generic; using UnityEngine;
namespace Ember.Presentation{
public static class RocketCrawlerModel{
public static void Build(Art art,GameObject root,int team){
 // accent is teal for team 0 and coral for any other team value; all the other colors are the same
 // for both teams.
 Color paint=Art.Ivory,accent=team==0?Art.Teal:Art.Coral,graphite=Art.Dark,steel=Art.Steel,bore=new Color(.045f,.055f,.06f),glass=new Color(.66f,.72f,.70f),lamp=new Color(.94f,.64f,.22f);
 // SetParent with false keeps the hull at the root's origin, so every hull coordinate below is in
 // root space until the hull is scaled after baking.
 Transform hull=new GameObject("Tracked armored hull").transform;hull.SetParent(root.transform,false);
 Box(art,hull,"Graphite chassis",new Vector3(0,.40f,0),new Vector3(1.65f,.38f,2.25f),graphite,.18f);
 Box(art,hull,"Ivory glacis",new Vector3(0,.67f,.06f),new Vector3(1.67f,.38f,2.20f),paint,.24f);
 Box(art,hull,"Upper deck seam",new Vector3(0,.874f,.10f),new Vector3(1.42f,.038f,1.90f),graphite,.15f);
 Box(art,hull,"Upper deck armor",new Vector3(0,.91f,.10f),new Vector3(1.35f,.06f,1.84f),paint,.14f);
 // side takes -1 and then 1 to mirror the parts across x=0; x=±.96 places the track guards at the
 // outer edges of the 1.65-wide chassis.
 for(int side=-1;side<=1;side+=2){float x=side*.96f;Box(art,hull,"Track guard backing",new Vector3(x,.76f,0),new Vector3(.48f,.28f,2.08f),graphite,.09f);
  // The three armor segments sit at z=-.67, 0 and .67. The inlay and the two bolts (z±.2) are
  // pushed outward by side*.253 and side*.266, so they stand proud of the segment's outer face on
  // either side.
  for(int s=0;s<3;s++){float z=-.67f+s*.67f;Box(art,hull,"Segmented track armor",new Vector3(x,.81f,z),new Vector3(.49f,.26f,.61f),paint,.065f);Part(art,hull,"Skirt inlay",PrimitiveType.Cube,new Vector3(x+side*.253f,.82f,z),new Vector3(.018f,.065f,.44f),accent,Vector3.zero);for(int b=-1;b<=1;b+=2)Part(art,hull,"Skirt bolt",PrimitiveType.Cube,new Vector3(x+side*.266f,.90f,z+b*.2f),new Vector3(.022f,.036f,.036f),steel,Vector3.zero);}
  Part(art,hull,"Track shoulder stripe",PrimitiveType.Cube,new Vector3(x,.946f,-.02f),new Vector3(.12f,.015f,1.69f),accent,Vector3.zero);
  Box(art,hull,"Headlamp bezel",new Vector3(side*.62f,.66f,1.145f),new Vector3(.27f,.16f,.08f),graphite,.022f);
  Part(art,hull,"Headlamp",PrimitiveType.Cube,new Vector3(side*.62f,.675f,1.19f),new Vector3(.17f,.06f,.018f),new Color(.94f,.94f,.77f));
  Part(art,hull,"Recovery lug",PrimitiveType.Cube,new Vector3(side*.44f,.43f,1.18f),new Vector3(.14f,.10f,.10f),steel);
  Part(art,hull,"Rear warning lamp",PrimitiveType.Cube,new Vector3(side*.59f,.65f,-1.085f),new Vector3(.15f,.06f,.025f),lamp);
 }
 Box(art,hull,"Forward service hatch",new Vector3(0,.96f,.78f),new Vector3(.68f,.065f,.35f),glass,.045f);Part(art,hull,"Hatch inset",PrimitiveType.Cube,new Vector3(0,1.0f,.76f),new Vector3(.40f,.018f,.17f),graphite);
 // Four slats step .04 apart, from z=.70 to .82, over the hatch inset.
 for(int i=0;i<4;i++)Part(art,hull,"Hatch cooling slat",PrimitiveType.Cube,new Vector3(0,1.014f,.70f+i*.04f),new Vector3(.34f,.016f,.015f),steel);
 // There are two mirrored radiator wells at x=±.43, and each has five fins stepping .068 from
 // z=-.88 to -.608.
 for(int side=-1;side<=1;side+=2){Box(art,hull,"Rear radiator well",new Vector3(side*.43f,.954f,-.74f),new Vector3(.39f,.055f,.40f),graphite,.025f);for(int i=0;i<5;i++)Part(art,hull,"Radiator fin",PrimitiveType.Cube,new Vector3(side*.43f,.99f,-.88f+i*.068f),new Vector3(.31f,.016f,.025f),steel);}
 Part(art,hull,"Azimuth bearing",PrimitiveType.Cylinder,new Vector3(0,1.0f,0),new Vector3(1.2f,.07f,1.2f),graphite);Part(art,hull,"Bearing collar",PrimitiveType.Cylinder,new Vector3(0,1.067f,0),new Vector3(1.08f,.028f,1.08f),steel);
 // weapon is a sibling of hull rather than its child, so the hull scale applied after baking does
 // not stretch the launcher; 1.1 is only the build height and is replaced after baking.
 Transform weapon=new GameObject("Missile Launcher").transform;weapon.SetParent(root.transform,false);weapon.localPosition=new Vector3(0,1.1f,0);
 Box(art,weapon,"Launcher cradle",new Vector3(0,.11f,-.02f),new Vector3(1.43f,.23f,1.2f),graphite,.20f);Box(art,weapon,"Armored traverse shell",new Vector3(0,.24f,-.12f),new Vector3(1.4f,.27f,1.05f),paint,.20f);
 // There are three cassette bays at x=-.25, 0 and .25, spaced to match the .245-wide gaskets.
 for(int by=0;by<3;by++){float x=(by-1)*.25f;
  Box(art,weapon,"Cassette graphite gasket",new Vector3(x,.455f,.16f),new Vector3(.245f,.57f,1.23f),graphite,.025f);
  Box(art,weapon,"Ivory cassette roof",new Vector3(x,.731f,.14f),new Vector3(.232f,.065f,1.12f),paint,.025f);
  Part(art,weapon,"Cassette longitudinal rib",PrimitiveType.Cube,new Vector3(x,.774f,.10f),new Vector3(.045f,.022f,.79f),steel);
  for(int b=-1;b<=1;b+=2)Part(art,weapon,"Cassette retaining band",PrimitiveType.Cube,new Vector3(x,.776f,b*.31f+.14f),new Vector3(.238f,.027f,.070f),glass);
  // Each bay has two launch rows, at heights .33 and .58, which gives six apertures in all.
  for(int r=0;r<2;r++){Vector3 p=new Vector3(x,.33f+r*.25f,.78f);
   Part(art,weapon,"Launch aperture rim",PrimitiveType.Cylinder,p,new Vector3(.215f,.027f,.215f),steel,new Vector3(90,0,0));
   Part(art,weapon,"Recessed launch bore",PrimitiveType.Cylinder,p+Vector3.forward*.030f,new Vector3(.160f,.012f,.16f),bore,new Vector3(90,0,0));
   Part(art,weapon,"Rocket nose cap",PrimitiveType.Sphere,p+Vector3.forward*.035f,new Vector3(.073f,.073f,.040f),glass);
   // Muzzle markers are empty objects with no MeshFilter, so Bake leaves them in place. The name
   // joins row and then bay, so row 1 of bay 2 becomes "Muzzle 12".
   Transform muzzle=new GameObject("Muzzle "+r+by).transform;muzzle.SetParent(weapon,false);muzzle.localPosition=p+Vector3.forward*.05f;
  }
 }
 // The feed shoulders mirror at x=±.55. The seam, access panel and slots step outward to .709,
 // .722 and .738, so each layer shows on the outer face.
 for(int side=-1;side<=1;side+=2){Box(art,weapon,"Armored feed shoulder",new Vector3(side*.55f,.43f,-.045f),new Vector3(.30f,.43f,1.05f),paint,.065f);
  Part(art,weapon,"Feed shoulder roof stripe",PrimitiveType.Cube,new Vector3(side*.55f,.65f,-.03f),new Vector3(.12f,.018f,.76f),accent);
  Part(art,weapon,"Feed shoulder panel seam",PrimitiveType.Cube,new Vector3(side*.709f,.40f,-.08f),new Vector3(.017f,.22f,.68f),graphite);
  Box(art,weapon,"Feed shoulder access panel",new Vector3(side*.722f,.41f,-.09f),new Vector3(.025f,.16f,.52f),glass,.016f);
  for(int i=0;i<4;i++)Part(art,weapon,"Feed cooling slot",PrimitiveType.Cube,new Vector3(side*.738f,.42f,-.26f+i*.11f),new Vector3(.012f,.075f,.034f),graphite);
  Part(art,weapon,"Launcher warning tab",PrimitiveType.Cube,new Vector3(side*.55f,.51f,.488f),new Vector3(.16f,.075f,.017f),lamp);
 }
 Box(art,weapon,"Rear fire control module",new Vector3(0,.45f,-.54f),new Vector3(.44f,.37f,.24f),glass,.045f);Box(art,weapon,"Targeting sensor",new Vector3(0,.81f,-.36f),new Vector3(.29f,.12f,.21f),graphite,.025f);Part(art,weapon,"Optical sensor glass",PrimitiveType.Cube,new Vector3(0,.82f,-.247f),new Vector3(.19f,.045f,.015f),accent);
 Part(art,weapon,"Aerial mounting",PrimitiveType.Cylinder,new Vector3(-.56f,.70f,-.44f),new Vector3(.075f,.045f,.075f),steel);Part(art,weapon,"Communications aerial",PrimitiveType.Cylinder,new Vector3(-.56f,.90f,-.44f),new Vector3(.018f,.17f,.018f),graphite);
 // Collection runs first, while the meshes named "Faceted armor mesh" are still in the hierarchy,
 // so the component owns them. Each Bake then replaces the parts under hull and weapon with one
 // batched child.
 var baked=root.AddComponent<SkyguardGeometry>();baked.CollectGeneratedMeshes();baked.Bake(hull,art);baked.Bake(weapon,art);
 // After Bake the source filters are inactive, so GetComponentInChildren returns the batched mesh,
 // and its bounds give the size of the hull as built. Width and length are then fitted to a fixed
 // 2.08 by 2.74 footprint; for example, bounds 2.5 wide give an x scale of 2.08/2.5 = .832. The
 // height scale is a flat .80.
 var hullSize=hull.GetComponentInChildren<MeshFilter>().sharedMesh.bounds.size;hull.localScale=new Vector3(2.08f/hullSize.x,.80f,2.74f/hullSize.z);weapon.localPosition=new Vector3(0,.9f,0);weapon.localScale=new Vector3(.9f,.92f,1.08f);
 // The shared undercarriage is renamed and given RocketCrawlerTrackResources only when TryCreate
 // succeeds; otherwise the vehicle is left as built.
 if(TankA01Model.TryCreate(root.transform,team,out var shared,true)){shared.name="Bastion shared undercarriage";shared.AddComponent<RocketCrawlerTrackResources>();}
}
/// <summary>
/// Forwards the bevel size to Art.BeveledBox and names the returned object.
/// </summary>
static void Box(Art art,Transform parent,string name,Vector3 position,Vector3 scale,Color color,float bevel){art.BeveledBox(parent,position,scale,color,bevel).name=name;}
/// <summary>
/// rotation defaults to zero Euler angles, so a call that omits it leaves the part unrotated.
/// </summary>
static void Part(Art art,Transform parent,string name,PrimitiveType type,Vector3 position,Vector3 scale,Color color,Vector3 rotation=default){art.Part(parent,type,position,scale,color,rotation).name=name;}
}
/// <summary>
/// Covers every MeshFilter below this object, inactive ones included, and a missing renderer is
/// skipped for the material. DestroyImmediate is used outside play mode, where Destroy cannot be
/// called.
/// </summary>
public sealed class RocketCrawlerTrackResources:MonoBehaviour{void OnDestroy(){foreach(var filter in GetComponentsInChildren<MeshFilter>(true)){var r=filter.GetComponent<MeshRenderer>();if(Application.isPlaying){Destroy(filter.sharedMesh);if(r!=null)Destroy(r.sharedMaterial);}else{DestroyImmediate(filter.sharedMesh);if(r!=null)DestroyImmediate(r.sharedMaterial);}}}}
}
