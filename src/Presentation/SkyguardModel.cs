/*
 * Replaces the launcher of an existing vehicle with a six-canister missile pod assembly and a
 * rotating search radar, then merges the pod parts and the radar parts into one mesh each. The old
 * "Missile Launcher" child must exist, because it is looked up and removed before anything is
 * built. Parts under the weapon and radar transforms are baked, while the bearing, mast and IFF
 * antenna are parented to root and stay as separate objects. SkyguardRadar spins the radar
 * transform, and the batched mesh turns with it because it becomes the radar's child.
 */
using UnityEngine;

namespace Ember.Presentation
{
    public static class SkyguardModel
    {
        public static void Convert(Transform root, Art art, Material paint)
        {
            // Delete the whole old mounting before the new launcher is built.
            var launcher = root.Find("Missile Launcher");
            // In play mode Destroy waits until the end of the frame, so the rename makes a later
            // Find for "Missile Launcher" return the new transform. A root without that child
            // leaves launcher null and throws here.
            launcher.name = "Original launcher (removed)";
            launcher.gameObject.SetActive(false);
            if (Application.isPlaying) UnityEngine.Object.Destroy(launcher.gameObject);
            else UnityEngine.Object.DestroyImmediate(launcher.gameObject);

            var weapon = new GameObject("Missile Launcher").transform;
            weapon.SetParent(root, false);
            // The pod sits 1.42 high and .35 forward, directly above the azimuth bearing placed at
            // the same z.
            weapon.localPosition = new Vector3(0,1.42F,.35F);
            Color paintColor=new Color(.72F,.77F,.74F), dark=new Color(.12F,.18F,.20F), steel=new Color(.39F,.49F,.51F), ivory=new Color(.84F,.86F,.79F), lamp=new Color(.92F,.61F,.22F);

            Part(art,root,"Azimuth bearing",PrimitiveType.Cylinder,new Vector3(0,1.3F,.35F),new Vector3(1.05F,.09F,1.05F),dark);
            Part(art,weapon,"Central trunnion",PrimitiveType.Cube,Vector3.zero,new Vector3(.42F,.34F,.62F),steel);
            Part(art,weapon,"Elevation axle",PrimitiveType.Cylinder,Vector3.zero,new Vector3(.26F,.8F,.26F),dark,new Vector3(0,0,90));
            for (int side=-1;side<=1;side+=2)
            {
                // inset is ±.58, the center of each pod; the spine sits a further .22 outward.
                float inset=side*.58F;
                Part(art,weapon,"Pod armored spine",PrimitiveType.Cube,new Vector3(inset+side*.22F,.22F,-.04F),new Vector3(.12F,.7F,1.25F),dark);
                for (int tube=0; tube<3; tube++)
                {
                    // Each pod holds three canisters at y=-.03, .22 and .47, spaced .25 apart.
                    float y=-.03F+tube*.25F;
                    Part(art,weapon,"Sealed SAM canister",PrimitiveType.Cube,new Vector3(inset,y,0),new Vector3(.51F,.21F,1.38F),paintColor);
                    Part(art,weapon,"Recessed launch aperture",PrimitiveType.Cylinder,new Vector3(inset,y,.705F),new Vector3(.18F,.015F,.18F),dark,new Vector3(90,0,0));
                    Part(art,weapon,"Inner missile cap",PrimitiveType.Cylinder,new Vector3(inset,y,.725F),new Vector3(.09F,.007F,.09F),steel,new Vector3(90,0,0));
                    Part(art,weapon,"Rear closure",PrimitiveType.Cube,new Vector3(inset,y,-.71F),new Vector3(.43F,.16F,.05F),steel);
                    for(int band=-1;band<=1;band+=2)Part(art,weapon,"Canister reinforcement",PrimitiveType.Cube,new Vector3(inset,y,band*.43F),new Vector3(.54F,.23F,.045F),ivory);
                }
                // The stripe is created white and then given the paint material; Bake later keeps
                // only that material's color, as vertex color.
                var panel=Part(art,weapon,"Pod identification stripe",PrimitiveType.Cube,new Vector3(inset+side*.327F,.22F,0),new Vector3(.025F,.57F,.62F),Color.white);panel.GetComponent<Renderer>().sharedMaterial=paint;
                Part(art,weapon,"Warning stripe",PrimitiveType.Cube,new Vector3(inset,.60F,.48F),new Vector3(.52F,.028F,.08F),lamp);
                for(int fastener=0;fastener<3;fastener++)Part(art,weapon,"Pod fastener",PrimitiveType.Cylinder,new Vector3(inset+side*.347F,.04F+fastener*.19F,-.24F),new Vector3(.044F,.012F,.044F),steel,new Vector3(0,0,90));
            }

            // Mast-mounted phased-array radar face, raised over the canister assembly and rotating.
            Part(art,root,"Radar mast",PrimitiveType.Cylinder,new Vector3(0,1.66F,-.67F),new Vector3(.14F,.32F,.14F),steel);
            var radar=new GameObject("Search radar").transform;radar.SetParent(root,false);radar.localPosition=new Vector3(0,2.1F,-.67F);
            Part(art,radar,"Radar armored frame",PrimitiveType.Cube,Vector3.zero,new Vector3(.73F,.43F,.14F),ivory,new Vector3(-12,0,0));
            Part(art,radar,"Phased array face",PrimitiveType.Cube,new Vector3(0,0,-.087F),new Vector3(.63F,.33F,.026F),dark,new Vector3(-12,0,0));
            // This builds a 6 by 3 grid of elements spaced .1 apart, with x from -.25 to .25 and y
            // from -.1 to .1, just in front of the face at z=-.087.
            for(int y=0;y<3;y++)for(int x=0;x<6;x++)Part(art,radar,"Radar element",PrimitiveType.Cube,new Vector3(-.25F+x*.1F,-.1F+y*.1F,-.11F),new Vector3(.065F,.055F,.013F),steel);
            Part(art,root,"IFF antenna",PrimitiveType.Cylinder,new Vector3(.57F,1.8F,-.86F),new Vector3(.025F,.4F,.025F),dark);
            root.gameObject.AddComponent<SkyguardRadar>().Radar=radar;
            SkyguardRig.Create(root,art,paint);

            // The component is added after SkyguardRig.Create, so collection scans everything
            // under root at this point, including the objects the rig created.
            var geometry=root.gameObject.AddComponent<SkyguardGeometry>();
            geometry.CollectGeneratedMeshes();geometry.Bake(weapon,art);geometry.Bake(radar,art);
        }
        static GameObject Part(Art art,Transform parent,string name,PrimitiveType type,Vector3 position,Vector3 scale,Color color,Vector3 rotation=default){
            var part=art.Part(parent,type,position,scale,color,rotation);part.name=name;return part;
        }
    }

    public sealed class SkyguardRadar:MonoBehaviour
    {
        public Transform Radar;
        /// <summary>
        /// Turns 65 degrees per second about the radar's own y axis regardless of frame rate, and
        /// does nothing while Radar is null.
        /// </summary>
        void Update(){ if(Radar!=null) Radar.Rotate(0,65*Time.deltaTime,0,Space.Self); }
    }
}
