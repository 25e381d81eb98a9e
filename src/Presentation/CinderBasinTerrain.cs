/*
 * Builds the static scenery for a square map of Size units from simulation World state. The
 * scenery is a painted ground texture and floor quad, rock ridges on blocked navigation cells,
 * trees, meadow tufts, and a shore, rim and sea around the edges. Build is the entry point: it
 * creates materials, caches a rock mask and distance field that later builders read, runs the
 * builders, then flushes the tile-keyed geometry dictionaries into meshes. Each mesh, material and
 * texture is registered through Own so OnDestroy can release it. All random draws come from one
 * fixed-seed generator, so adding, removing or reordering any call to R shifts every later
 * placement.
 */
using System.Collections.Generic;
using Ember.Simulation;
using UnityEngine;
using UnityEngine.Rendering;
namespace Ember.Presentation{public sealed class CinderBasinTerrain:MonoBehaviour{const int Tile=24;const float Size=144;World world;bool[] rockCells;float[] rockDistance;Material solidMaterial,leafMaterial,groundMaterial,waterMaterial;readonly List<Object> owned=new();readonly Dictionary<int,Geometry> stone=new(),foliage=new(),meadow=new();readonly System.Random random=new(240925);public int TriangleCount{get;private set;}public int BatchCount{get;private set;}float R(float a,float b)=>a+(b-a)*(float)random.NextDouble();static Color C(float r,float g,float b)=>new(r,g,b,1);T Own<T>(T value)where T:Object{owned.Add(value);return value;}Material Mat(string shader){var m=new Material(Resources.Load<Shader>(shader));m.name=shader;m.enableInstancing=true;return Own(m);}
/// <summary>
/// Order matters. CacheObstacles fills rockCells and rockDistance, which BuildRidges and
/// BuildMeadows read. The Flush calls come last because groves, meadows and coast all add geometry
/// to the shared stone, foliage and meadow batches. The solid and leaf materials share one shader
/// and differ only by _Wind set to 1 on the leaf one.
/// </summary>
public void Build(World state){world=state;solidMaterial=Mat("BasinNature");leafMaterial=Mat("BasinNature");leafMaterial.SetFloat("_Wind",1);groundMaterial=Mat("BasinGround");waterMaterial=Mat("BasinWater");waterMaterial.SetFloat("_MapSize",Size);CacheObstacles();BuildGround();BuildRidges();BuildGroves();BuildMeadows();BuildCoast();Flush(stone,solidMaterial,"Basalt & branches",true);Flush(foliage,leafMaterial,"Canopies",true);Flush(meadow,leafMaterial,"Meadow & petals",false);}
/// <summary>
/// Clones the navigation blocking mask so tree cells can be cleared without changing navigation,
/// which leaves only rock cells. Each cell then gets the Euclidean distance, in cells, to the
/// nearest rock within a 13 by 13 window, capped at 8. A rock cell gets 0, a cell offset (3, 4)
/// from one gets 5, and a cell with no rock within six cells on both axes keeps 8.
/// </summary>
void CacheObstacles(){rockCells=(bool[])world.Nav.Terrain.Clone();foreach(var t in world.Trees)rockCells[Navigation.Cell(t.z)*Navigation.Size+Navigation.Cell(t.x)]=false;rockDistance=new float[rockCells.Length];for(int z=0;z<Navigation.Size;z++)for(int x=0;x<Navigation.Size;x++){float best=8;for(int dz=-6;dz<=6;dz++)for(int dx=-6;dx<=6;dx++){int cx=x+dx,cz=z+dz;if(cx>=0&&cz>=0&&cx<Size&&cz<Size&&rockCells[cz*Navigation.Size+cx])best=Mathf.Min(best,Mathf.Sqrt(dx*dx+dz*dz));}rockDistance[z*Navigation.Size+x]=best;}}
float RockDistance(float x,float z)=>rockDistance[Navigation.Cell(z)*Navigation.Size+Navigation.Cell(x)];
/// <summary>
/// Bilinear blend of the distance field. Subtracting half a cell puts samples on cell centres: x =
/// 10.5 reads cell 10 alone, while x = 11.0 mixes cells 10 and 11 equally. Clamping makes the edge
/// rows repeat instead of indexing outside the array.
/// </summary>
float GroundRockDistance(float x,float z){float sampleX=Mathf.Clamp(x-.5f,0,143),sampleZ=Mathf.Clamp(z-.5f,0,143);int x0=Mathf.FloorToInt(sampleX),z0=Mathf.FloorToInt(sampleZ),x1=Mathf.Min(x0+1,143),z1=Mathf.Min(z0+1,143);float fx=sampleX-x0,fz=sampleZ-z0;float south=Mathf.Lerp(rockDistance[z0*Navigation.Size+x0],rockDistance[z0*Navigation.Size+x1],fx),north=Mathf.Lerp(rockDistance[z1*Navigation.Size+x0],rockDistance[z1*Navigation.Size+x1],fx);return Mathf.Lerp(south,north,fz);} 
/// <summary>
/// Smooth returns 0 at or below low, 1 at or above high, and an eased ramp between, because
/// InverseLerp clamps before SmoothStep.
/// </summary>
static float Noise(float x,float z)=>Mathf.PerlinNoise(x,z);static float Smooth(float low,float high,float value)=>Mathf.SmoothStep(0,1,Mathf.InverseLerp(low,high,value));
/// <summary>
/// A coarse ground colour for any world point. It uses the same patch noise and near-identical
/// grass and soil colours as BuildGround, but with a wider threshold band and no grain, paths or
/// tree shading.
/// </summary>
public static Color MapColor(float x,float z){var grass=Noise(x*.052f+27,z*.052f+13);return Color.Lerp(C(.73f,.56f,.29f),C(.36f,.51f,.17f),Smooth(.46f,.57f,grass));}
void BuildGround(){
// 1536 pixels over 144 units gives about 10.7 pixels per world unit.
const int Resolution=1536;var pixels=new Color32[Resolution*Resolution];
for(int y=0;y<Resolution;y++)for(int x=0;x<Resolution;x++){
float worldX=(x+.5f)*Size/Resolution,worldZ=(y+.5f)*Size/Resolution;
var patches=Noise(worldX*.052f+27,worldZ*.052f+13);var worn=Noise(worldX*.36f,worldZ*.36f);
// The meadow boundary is shaped from the same detail signal that wears the
// paths, so their edges follow one contour.
float grain=(worn-.5f)*.15f+(Noise(worldX*1.8f+17,worldZ*1.8f+9)-.5f)*.065f;
// Centre line of a winding north-south path near x = 23; at worldZ = 0 it sits exactly at 23.
float pathX=23+Mathf.Sin(worldZ*.054f)*7+Mathf.Sin(worldZ*.15f)*1.7f;
// Path weight is 1 within about 1.6 units of the centre line and 0 beyond 2.15, with the edge
// pushed in or out by the worn noise. A pixel one unit from the line at worn 0.5 gets full path.
float path=1-Smooth(1.6f,2.15f,Mathf.Abs(worldX-pathX)+(worn-.5f)*1.6f);
// The same shape for an east-west trail winding around z = 52.
float trail=1-Smooth(1.3f,1.85f,Mathf.Abs(worldZ-(52+Mathf.Sin(worldX*.062f)*9))+(worn-.5f)*1.8f);
float meadowMask=Smooth(.495f,.535f,patches+grain);
// The barest of the three signals wins, so paths cut through meadow patches.
float bareness=Mathf.Max(1-meadowMask,Mathf.Max(path,trail));
Color grass=C(.365f,.51f,.165f);
Color exposedSoil=C(.735f,.57f,.295f);
var top=Color.Lerp(grass,exposedSoil,bareness);
// Alpha stores grass cover, the inverse of bareness, apart from the colour.
pixels[y*Resolution+x]=new Color(top.r,top.g,top.b,1-bareness);}
// Tree contact shade and cherry blush change only RGB, because Paint keeps alpha. Apply(true,
// true) builds mipmaps and then makes the texture non-readable, so all painting has to happen
// before it.
foreach(var t in world.Trees){bool cherry=Cherry(t);Paint(pixels,Resolution,t.x,t.z,1.7f,C(.16f,.24f,.19f),.63f);if(cherry)Paint(pixels,Resolution,t.x+.65f,t.z-.25f,2.1f,C(.65f,.4f,.42f),.33f);}var mapTexture=Own(new Texture2D(Resolution,Resolution,TextureFormat.RGBA32,true,false){name="Basin soil / meadow / canopy contact",wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Trilinear,anisoLevel=4});mapTexture.SetPixels32(pixels);mapTexture.Apply(true,true);groundMaterial.SetTexture("_MainTex",mapTexture);
BuildSoilDetail();
groundMaterial.SetFloat("_MapSize",Size);var ground=new Geometry();
// A flat field is one shared floor at the plateau height.
ground.Quad(new(0,.012f,0),new(0,.012f,Size),new(Size,.012f,Size),new(Size,.012f,0),Color.white);Emit(ground,groundMaterial,"Painted basin floor",false);}
/// <summary>
/// Hashes a cell coordinate to a value in [0, 1]. unchecked lets the multiply wrap, and the low 24
/// bits are divided by 2^24 - 1. It does not draw from the shared generator, so its values stay
/// fixed whatever else is built.
/// </summary>
static float SoilHash(int x,int z){uint value=unchecked((uint)(x*374761393+z*668265263+907));value=(value^(value>>13))*1274126177;return (value&0xffffff)/16777215f;}
void BuildSoilDetail(){const int Resolution=512;var pixels=new Color32[Resolution*Resolution];
// A baked cell texture on a wrapping 18 by 18 lattice.
for(int y=0;y<Resolution;y++)for(int x=0;x<Resolution;x++){float worldX=x*18f/Resolution,worldZ=y*18f/Resolution;int cellX=Mathf.FloorToInt(worldX),cellZ=Mathf.FloorToInt(worldZ);float first=99,second=99,owner=0;
// Cellular noise. Each lattice cell holds one feature point jittered to between 0.15 and 0.85 of
// the cell, and the 3 by 3 neighbourhood yields the nearest and second-nearest squared distances.
// Hashing uses coordinates wrapped modulo 18 while positions stay unwrapped, so points past an
// edge copy those on the opposite edge and the texture tiles. owner is a per-cell value of the
// nearest point.
for(int rz=-1;rz<=1;rz++)for(int rx=-1;rx<=1;rx++){int wrappedX=(cellX+rx+18)%18,wrappedZ=(cellZ+rz+18)%18;float pointX=cellX+rx+.15f+SoilHash(wrappedX,wrappedZ)*.7f,pointZ=cellZ+rz+.15f+SoilHash(wrappedX+53,wrappedZ+71)*.7f;float distance=(worldX-pointX)*(worldX-pointX)+(worldZ-pointZ)*(worldZ-pointZ);if(distance<first){second=first;first=distance;owner=SoilHash(wrappedX+97,wrappedZ+31);}else if(distance<second)second=distance;}
// edge is 1 where the two nearest points are almost equally far, on a cell border, and fades to 0
// once their distance gap passes 0.075. Red holds the border and green the owner value.
float edge=1-Smooth(.012f,.075f,Mathf.Sqrt(second)-Mathf.Sqrt(first));pixels[y*Resolution+x]=new Color(edge,owner,0,1);}
// The final constructor argument marks the texture as linear data, not sRGB colour.
var detail=Own(new Texture2D(Resolution,Resolution,TextureFormat.RGBA32,true,true){name="Baked clay fissures",wrapMode=TextureWrapMode.Repeat,filterMode=FilterMode.Trilinear,anisoLevel=8});detail.SetPixels32(pixels);detail.Apply(true,true);groundMaterial.SetTexture("_SoilDetail",detail);}
/// <summary>
/// Blends a tint into a disc with quadratic falloff. At radius 1.7 and strength 0.63, a pixel 0.85
/// units out gets 0.63 × 0.75 ≈ 0.47 of the tint, and the rim gets none. The pixel box is clamped,
/// so discs near the edge are cut off.
/// </summary>
static void Paint(Color32[] pixels,int resolution,float x,float z,float radius,Color tint,float strength){float pixelPerWorld=resolution/Size;int left=Mathf.Max(0,Mathf.FloorToInt((x-radius)*pixelPerWorld)),right=Mathf.Min(resolution-1,Mathf.CeilToInt((x+radius)*pixelPerWorld)),bottom=Mathf.Max(0,Mathf.FloorToInt((z-radius)*pixelPerWorld)),top=Mathf.Min(resolution-1,Mathf.CeilToInt((z+radius)*pixelPerWorld));
for(int py=bottom;py<=top;py++)for(int px=left;px<=right;px++){float worldX=(px+.5f)/pixelPerWorld-x,worldZ=(py+.5f)/pixelPerWorld-z,amount=Mathf.Clamp01(1-(worldX*worldX+worldZ*worldZ)/(radius*radius))*strength;int index=py*resolution+px;Color source=pixels[index],tinted=Color.Lerp(source,tint,amount);tinted.a=source.a;pixels[index]=tinted;}}
/// <summary>
/// Groups geometry into 24-unit tiles, each flushed as its own mesh. Offsetting tile indices by 8
/// with a row stride of 32 keeps keys unique and non-negative for tiles -8..23, which includes
/// shore pieces outside the map. A point at (30, 50) gives 9 + 10 × 32 = 329.
/// </summary>
Geometry Batch(Dictionary<int,Geometry> batches,Vector3 p){int key=Mathf.FloorToInt(p.x/Tile)+8+(Mathf.FloorToInt(p.z/Tile)+8)*32;if(!batches.TryGetValue(key,out var g)){g=new();batches.Add(key,g);}return g;}
/// <summary>
/// Every rock cell gets a low base stone, but only cells with even x and z add a tall one. An
/// interior cell whose east and north neighbours are rock becomes a cathedral: wider, much taller,
/// and with a smaller companion. The base stone's draws come before the parity skip, so every rock
/// cell consumes them.
/// </summary>
void BuildRidges(){for(int z=0;z<Size;z++)for(int x=0;x<Size;x++){if(!rockCells[z*Navigation.Size+x])continue;var p=new Vector3(x+.5f,0,z+.5f);var geometry=Batch(stone,p);Rock(geometry,p,new(.69f,R(.24f,.56f),.69f),R(0,6.28f),C(.36f,.4f,.4f));if(x%2!=0||z%2!=0)continue;bool cathedral=x>0&&z>0&&x+1<Size&&z+1<Size&&rockCells[z*Navigation.Size+x+1]&&rockCells[(z+1)*Navigation.Size+x];float height=cathedral?R(1.7f,2.8f)+Noise(x*.31f,z*.31f)*1.3f:R(.7f,1.65f);p+=new Vector3(R(-.25f,.25f),.13f,R(-.25f,.25f));Rock(geometry,p,new(cathedral?R(1.12f,1.43f):.72f,height,cathedral?R(1.1f,1.4f):.72f),R(0,6.28f),C(.43f,.47f,.48f));if(cathedral)Rock(geometry,p+new Vector3(.6f,.1f,-.6f),new(.74f,height*.53f,.64f),R(0,6.28f),C(.48f,.5f,.46f));}}
void Rock(Geometry g,Vector3 p,Vector3 scale,float yaw,Color color){
// Four stacked rings of seven points that shrink as they rise. lean shifts each ring sideways in
// proportion to its index, which tilts the stone.
Vector3[,] ring=new Vector3[4,7];float[] radii={1,.94f,.76f,.53f},heights={0,.29f,.73f,1};float lean=R(-.18f,.18f);
// The bottom ring gets no vertical jitter, so the base stays level at p.y.
for(int r=0;r<4;r++)for(int i=0;i<7;i++){float angle=yaw+i*Mathf.PI*2/7,radius=radii[r]*R(.87f,1.12f);ring[r,i]=p+Vector3.Scale(new(Mathf.Cos(angle)*radius+lean*r,heights[r]+(r==0?0:R(-.055f,.055f)),Mathf.Sin(angle)*radius),scale);}
// Side quads go up and then around, which with Geometry's cross-product normal faces them outward.
// Stone vertices carry alpha 0, unlike canopy parts.
for(int r=0;r<3;r++)for(int i=0;i<7;i++){int next=(i+1)%7;var shade=color*R(.82f,1.08f);g.Quad(ring[r,i],ring[r+1,i],ring[r+1,next],ring[r,next],new(shade.r,shade.g,shade.b,0));if(r==1&&i%2==0){
// Facets stand proud a few millimetres from their own stone.
Vector3 a=Vector3.Lerp(ring[r,i],ring[r+1,i],.15f),b=Vector3.Lerp(ring[r,next],ring[r+1,next],.15f);var outward=((a+b)*.5f-p);outward.y=0;outward=outward.normalized*.008f;g.Quad(a+outward,a+outward+Vector3.up*.035f,b+outward+Vector3.up*.035f,b+outward,C(.27f,.31f,.32f));}}
// The cap is a fan around the top ring's centroid, listed in reverse order so its normals face up.
var top=Vector3.zero;for(int i=0;i<7;i++)top+=ring[3,i];top/=7;for(int i=0;i<7;i++){var shade=Color.Lerp(color,C(.57f,.59f,.39f),R(.15f,.48f));g.Tri(top,ring[3,(i+1)%7],ring[3,i],new(shade.r,shade.g,shade.b,0));}}
/// <summary>
/// Three rectangular map regions hold cherry trees; a tree at (10, 50) qualifies through x &lt; 26
/// and z &gt; 46.
/// </summary>
static bool Cherry(Point t)=>t.x<58&&t.z<24||t.x<26&&t.z>46||t.x>95&&t.z>96;
void BuildGroves(){
int index=0;foreach(var t in world.Trees){var p=new Vector3(t.x,0,t.z);bool cherry=Cherry(t);Geometry s=Batch(stone,p),f=Batch(foliage,p);float h=R(2.5f,3.65f),rotation=R(0,6.28f);Vector3 fork=p+new Vector3(R(-.24f,.24f),h*.48f,R(-.18f,.18f));Branch(s,p,fork,.17f,.1f,C(.3f,.25f,.24f));for(int i=0;i<4;i++){float a=rotation+i*1.57f;Branch(s,p+new Vector3(Mathf.Cos(a)*.43f,.025f,Mathf.Sin(a)*.43f),p+Vector3.up*.45f,.045f,.105f,C(.3f,.26f,.23f));}
// index counts every tree, cherry or not, so conifers are the non-cherry trees at positions 0, 3,
// 6 and so on. Pine tiers shrink by 16% of the base radius per tier, from 1.2 down to 0.432 at the
// fifth.
bool conifer=!cherry&&index%3==0;if(conifer){Branch(s,fork,p+Vector3.up*h,.1f,.018f,C(.31f,.26f,.23f));for(int tier=0;tier<5;tier++){float y=.75f+tier*h*.155f,radius=1.2f*(1-tier*.16f);PineTier(f,p+Vector3.up*y,radius,h*.42f,rotation+tier*.46f,Color.Lerp(C(.13f,.38f,.19f),C(.36f,.6f,.25f),tier/5f));}}else{
// Crown volumes mix a few green or blossom shades.
var canopy=cherry?C(.88f,.35f,.49f):C(.25f,.52f,.17f);
// Six boughs are spread by the golden angle, with the first kept near the centre. Each bough ends
// in a crown, and one more crown caps the trunk.
for(int i=0;i<6;i++){float angle=rotation+i*2.39996f,spread=i==0?.1f:R(.6f,1.04f);var boughEnd=p+new Vector3(Mathf.Cos(angle)*spread,h-R(.35f,.9f),Mathf.Sin(angle)*spread);Branch(s,fork,boughEnd,.08f,.028f,C(.35f,.28f,.27f));var crownSize=R(.61f,.9f);Crown(f,boughEnd,new(crownSize,R(.48f,.7f),crownSize),Color.Lerp(canopy,cherry?C(1,.73f,.73f):C(.49f,.68f,.25f),R(.08f,.62f)),cherry);}Crown(f,p+Vector3.up*(h-.15f),new(.77f,.55f,.77f),cherry?C(.98f,.66f,.7f):C(.4f,.63f,.21f),cherry);}
// Nine tufts ring each tree. Under cherries, every third tuft flowers and each tuft gets four
// fallen petals.
for(int i=0;i<9;i++){float angle=R(0,6.28f),radius=R(.45f,1.5f);var q=p+new Vector3(Mathf.Cos(angle)*radius,.025f,Mathf.Sin(angle)*radius);Grass(Batch(meadow,q),q,R(.16f,.34f),cherry&&i%3==0);if(cherry)for(int m=0;m<4;m++)Petal(Batch(meadow,q),q+new Vector3(R(-.5f,.5f),0,R(-.5f,.5f)),R(.04f,.075f),C(.88f,.58f,.63f));}index++;}}
void Branch(Geometry g,Vector3 start,Vector3 end,float r0,float r1,Color color){
// Builds a frame around the axis for a six-sided tapering tube. When the axis is nearly parallel
// to forward, the cross product collapses and right is used instead.
var axis=(end-start).normalized;var side=Vector3.Cross(axis,Vector3.forward).normalized;if(side.sqrMagnitude<.01f)side=Vector3.right;var depth=Vector3.Cross(axis,side);color.a=0;
for(int i=0;i<6;i++){float a=i*Mathf.PI/3,b=(i+1)*Mathf.PI/3;Vector3 pa=side*Mathf.Cos(a)+depth*Mathf.Sin(a),pb=side*Mathf.Cos(b)+depth*Mathf.Sin(b);g.Quad(start+pa*r0,end+pa*r1,end+pb*r1,start+pb*r0,color*R(.86f,1.1f));}}
void Crown(Geometry g,Vector3 p,Vector3 size,Color color,bool pink){
const int Longitude=9;var equator=new Vector3[3,Longitude];float rotation=R(0,6.28f);
for(int ring=0;ring<3;ring++)for(int i=0;i<Longitude;i++){float a=rotation+i*Mathf.PI*2/Longitude,r=(ring==1?1:.64f)*R(.83f,1.15f);equator[ring,i]=p+Vector3.Scale(new Vector3(Mathf.Cos(a)*r,(ring-1)*.72f+R(-.14f,.14f),Mathf.Sin(a)*r),size);}
// The lower band is shaded darker, and apex triangles close the top and bottom. Canopy vertex
// alpha varies by part: 0.3 on the sides, 0.42 on top, 0.2 underneath and 0.6 on leaf cards.
for(int i=0;i<Longitude;i++){int n=(i+1)%Longitude;for(int band=0;band<2;band++){var shade=color*R(band==0?.73f:.96f,band==0?.93f:1.13f);g.Quad(equator[band,i],equator[band+1,i],equator[band+1,n],equator[band,n],new(shade.r,shade.g,shade.b,.3f));}Color top=color*R(.98f,1.12f),under=color*.67f;g.Tri(p+Vector3.up*size.y,equator[2,n],equator[2,i],new(top.r,top.g,top.b,.42f));g.Tri(p-Vector3.up*size.y,equator[0,i],equator[0,n],new(under.r,under.g,under.b,.2f));}
// Each crown gets 24 leaf cards on the upper part of an ellipsoid, with height ranging from
// -0.3 to 0.85. The sqrt term keeps them near the surface.
for(int i=0;i<24;i++){float angle=R(0,6.28f),height=R(-.3f,.85f),radius=Mathf.Sqrt(1-height*height)*R(.82f,1.08f);var q=p+Vector3.Scale(new Vector3(Mathf.Cos(angle)*radius,height,Mathf.Sin(angle)*radius),size);var shade=Color.Lerp(color,pink?C(1,.82f,.8f):C(.56f,.73f,.29f),R(.12f,.55f));shade.a=.6f;Leaf(g,q,R(.1f,.19f),angle,shade);}}
/// <summary>
/// Ten 36° triangles form a full cone skirt up to a slightly off-centre tip, over a darker
/// underside fan on the same rim edges.
/// </summary>
void PineTier(Geometry g,Vector3 p,float radius,float height,float rotation,Color color){for(int i=0;i<10;i++){float a=rotation+i*Mathf.PI*.2f,b=a+Mathf.PI*.2f;var left=p+new Vector3(Mathf.Cos(a)*radius,R(-.13f,.04f),Mathf.Sin(a)*radius);var right=p+new Vector3(Mathf.Cos(b)*radius,R(-.13f,.04f),Mathf.Sin(b)*radius);var tip=p+new Vector3(.08f,height,0);var edge=color*R(.82f,1.16f);g.Tri(left,tip,right,new(edge.r,edge.g,edge.b,.32f));var under=color*.65f;g.Tri(p+Vector3.up*.15f,left,right,new(under.r,under.g,under.b,.18f));}}
/// <summary>
/// The count depends on the platform, so all later random placements, including the coast, differ
/// between mobile and other platforms. A candidate is dropped if it is not open for navigation or
/// lies within a building's radius plus 2.5. Patch noise below 0.49 also drops it, unless a rock
/// lies within 2.6 cells, so tufts gather around rocks.
/// </summary>
void BuildMeadows(){int count=Application.isMobilePlatform?4600:7200;
// Meadow tufts keep clear of buildings.
for(int i=0;i<count;i++){float x=R(1,143),z=R(1,143);if(!world.Nav.Open(new(x,z)))continue;bool built=false;foreach(var entity in world.Entities)if(entity.definition.Building&&Point.Distance(entity.position,new(x,z))<entity.definition.radius+2.5f){built=true;break;}if(built)continue;float patch=Noise(x*.19f+7,z*.19f+9),rock=RockDistance(x,z);if(patch<.49f&&rock>2.6f)continue;var p=new Vector3(x,.026f,z);var geometry=Batch(meadow,p);bool flowers=patch>.64f&&Noise(x*.06f,z*.06f)>.48f;for(int blade=0;blade<3;blade++)Grass(geometry,p+new Vector3(R(-.4f,.4f),0,R(-.4f,.4f)),R(.12f,.31f),flowers&&blade==0);
// A pebble is added only at kept spots whose attempt index is a multiple of 11 and that lie within
// 3.5 cells of rock; i = 22 at distance 2 gets one.
if(i%11==0&&rock<3.5f)Rock(Batch(stone,p),p,new(R(.14f,.27f),R(.08f,.18f),R(.13f,.28f)),R(0,6.28f),C(.52f,.54f,.45f));}}
/// <summary>
/// Four blades at 2.4-radian steps, each a triangle whose base and lean lie along its own
/// direction, with alpha rising from 0 at the root to 0.9 at the tip. Flowering tufts add five
/// kite-shaped petals 72° apart.
/// </summary>
void Grass(Geometry g,Vector3 p,float h,bool flower){var angle=R(0,6.28f);for(int blade=0;blade<4;blade++){float a=angle+blade*2.4f;var axis=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));var tip=p+Vector3.up*h+axis*h*.58f;var root=C(.24f,.4f,.12f);root.a=0;var tipColor=C(.48f,.66f,.23f);tipColor.a=.9f;g.Tri(p-axis*.045f,tip,p+axis*.045f,root,tipColor,root);}if(!flower)return;var core=p+Vector3.up*(h+.075f);var color=R(0,1)>.5f?C(.92f,.79f,.49f):C(.81f,.7f,.84f);color.a=.8f;for(int i=0;i<5;i++){float a=angle+i*1.256637f;var outward=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));var side=new Vector3(-outward.z,0,outward.x)*.043f;g.Quad(core,core+outward*.105f+side+Vector3.up*.025f,core+outward*.15f,core+outward*.105f-side+Vector3.up*.025f,color);}}
static void Petal(Geometry g,Vector3 p,float r,Color color){color.a=0;g.Quad(p+Vector3.left*r,p+Vector3.forward*r*.6f,p+Vector3.right*r,p+Vector3.back*r*.6f,color);}
static void Leaf(Geometry g,Vector3 p,float radius,float angle,Color color){var a=new Vector3(Mathf.Cos(angle),.3f,Mathf.Sin(angle))*radius;var b=new Vector3(-Mathf.Sin(angle),.25f,Mathf.Cos(angle))*radius*.6f;g.Quad(p-a,p+b+Vector3.up*radius*.25f,p+a,p-b,color);}
/// <summary>
/// Shore width wobbles around 4.2, between about 2.35 and 6.05; at t = 0 it is about 4.59.
/// </summary>
static float CoastWidth(float t)=>4.2f+Mathf.Sin(t*.135f)*1.3f+Mathf.Sin(t*.37f+.8f)*.55f;
/// <summary>
/// Walks the border counterclockwise seen from above. Side 0 runs east along z = 0, side 1 north
/// along x = Size, side 2 west and side 3 south, each starting at its own corner; outward points
/// away from the map.
/// </summary>
Vector3 CoastPoint(int side,float t,float outward,float height)=>side==0?new Vector3(t,height,-outward):side==1?new Vector3(Size+outward,height,t):side==2?new Vector3(Size-t,height,Size+outward):new Vector3(-outward,height,Size-t);
void BuildCoast(){
BuildBoundaryRim();
var cliff=new Geometry();
// Width is keyed on x + z of the edge point, which has the same value where two sides meet, so
// neighbouring strips and the corner fans agree.
for(int side=0;side<4;side++)for(int i=0;i<Size;i++){float t=i,u=i+1;var top0=CoastPoint(side,t,0,.01f);var top1=CoastPoint(side,u,0,.01f);float inner0=CoastWidth(top0.x+top0.z),inner1=CoastWidth(top1.x+top1.z);
// The profile drops from 0.01 at the map edge to -0.63 at the shore width, then to -1.32 a further
// 2.1 out, below the sea at -1.04.
var e=CoastPoint(side,u,inner1,-.63f);var f=CoastPoint(side,t,inner0,-.63f);
var distant=CoastPoint(side,u,inner1+2.1f,-1.32f);var floor=CoastPoint(side,t,inner0+2.1f,-1.32f);
cliff.Quad(top0,top1,e,f,C(.6f,.59f,.46f));cliff.Quad(f,e,distant,floor,C(.43f,.48f,.4f));
// Every seventh segment away from the corners gets a boulder and four pebbles, and every 21st
// segment also gets a tuft on top.
if(t>3&&t<141&&i%7==0){var shoreRock=CoastPoint(side,t+R(-2,2),R(1.7f,3f),-.4f);Rock(Batch(stone,shoreRock),shoreRock,new(R(.6f,1.1f),R(.4f,1.25f),R(.5f,1)),R(0,6.28f),C(.45f,.49f,.47f));for(int pebble=0;pebble<4;pebble++)Rock(Batch(stone,shoreRock),shoreRock+new Vector3(R(-1,1),-.1f,R(-1,1)),new(R(.1f,.3f),R(.1f,.25f),R(.1f,.3f)),R(0,6.28f),C(.56f,.56f,.48f));if(i%3==0)Grass(Batch(meadow,shoreRock+Vector3.up*.5f),shoreRock+Vector3.up*.5f,.4f,false);}}
// Each corner is closed by a quarter fan at the local shore width.
for(int corner=0;corner<4;corner++){float start=-Mathf.PI+corner*Mathf.PI/2;var centre=new Vector3(corner==1||corner==2?Size:0,.01f,corner>=2?Size:0);var radius=CoastWidth(centre.x+centre.z);for(int i=0;i<18;i++){float from=start+i*Mathf.PI/36,to=start+(i+1)*Mathf.PI/36;var a=new Vector3(Mathf.Cos(from),0,Mathf.Sin(from));var a1=new Vector3(Mathf.Cos(to),0,Mathf.Sin(to));var inner=centre+a*radius+Vector3.down*.64f;var innerNext=centre+a1*radius+Vector3.down*.64f;cliff.Tri(centre,innerNext,inner,Color.white);cliff.Quad(inner,innerNext,centre+a1*(radius+2.1f)+Vector3.down*1.33f,centre+a*(radius+2.1f)+Vector3.down*1.33f,Color.white);}}
// The sea is a single quad 344 units wide that overhangs the map by 100 on every side.
Emit(cliff,groundMaterial,"Weathered shore",false);var water=new Geometry();water.Quad(new(-100,-1.04f,-100),new(-100,-1.04f,244),new(244,-1.04f,244),new(244,-1.04f,-100),Color.white);Emit(water,waterMaterial,"Jade sea",false);}
/// <summary>
/// Stretches t over a span widened by twice outward, so outer points reach past the corners. At
/// outward 0.48, side 0 at t = 0 and side 3 at t = Size both give (-0.48, -0.48), which closes the
/// rim.
/// </summary>
Vector3 RimPoint(int side,float t,float outward,float height){float span=Size+2*outward;return CoastPoint(side,t*span/Size-outward,outward,height);}
void BuildBoundaryRim(){
// A stone and soil lip frames the edge of the playable floor.
for(int side=0;side<4;side++)for(int i=0;i<Size;i+=2){
// Two-unit segments; Min keeps the last end at Size.
float t=Mathf.Min(i+2,Size);
var inner0=RimPoint(side,i,0,.025f);var inner1=RimPoint(side,t,0,.025f);
// The lip rises from 0.025 at the edge to 0.18 at 0.48 out, then falls to -0.42 at 0.7 out.
var outer1=RimPoint(side,t,.48f,.18f);var outer0=RimPoint(side,i,.48f,.18f);
var distant=RimPoint(side,t,.7f,-.42f);var distantInner=RimPoint(side,i,.7f,-.42f);
var stones=Batch(stone,(inner0+inner1)*.5f);
// A small deterministic albedo variation per segment.
float tone=.94f+SoilHash(i,side)*.12f;
stones.Quad(inner0,inner1,outer1,outer0,C(.4f,.43f,.32f)*tone);stones.Quad(outer0,outer1,distant,distantInner,C(.29f,.33f,.28f)*tone);}}
/// <summary>
/// Each tile becomes a mesh labelled with its key, and clearing afterwards drops the geometry
/// lists.
/// </summary>
void Flush(Dictionary<int,Geometry> source,Material mat,string label,bool shadows){foreach(var p in source)Emit(p.Value,mat,label+" "+p.Key,shadows);source.Clear();}
void Emit(Geometry g,Material mat,string label,bool shadows){
if(g.vertices.Count==0)return;
// Vertices are never shared, so each triangle adds three. Beyond 65535 vertices, 16-bit indices
// cannot address them all.
var mesh=Own(new Mesh{name=label,indexFormat=g.vertices.Count>65535?IndexFormat.UInt32:IndexFormat.UInt16});
// Expand(0.5) grows the bounds by 0.25 on each side. Both counters accumulate over every emit.
mesh.SetVertices(g.vertices);mesh.SetColors(g.colors);mesh.SetNormals(g.normals);mesh.SetTriangles(g.indices,0);mesh.RecalculateBounds();var b=mesh.bounds;b.Expand(.5f);mesh.bounds=b;TriangleCount+=g.indices.Count/3;BatchCount++;
// A static mesh never receives per-frame CPU edits, so the CPU-side copy is
// released after upload.
mesh.UploadMeshData(true);var go=new GameObject(label);go.transform.SetParent(transform,false);go.AddComponent<MeshFilter>().sharedMesh=mesh;var renderer=go.AddComponent<MeshRenderer>();renderer.sharedMaterial=mat;renderer.shadowCastingMode=shadows?ShadowCastingMode.On:ShadowCastingMode.Off;renderer.receiveShadows=true;renderer.lightProbeUsage=LightProbeUsage.Off;renderer.reflectionProbeUsage=ReflectionProbeUsage.Off;}
/// <summary>
/// Releases every object registered through Own and skips any that are already destroyed.
/// DestroyImmediate covers edit mode, where Destroy is not allowed.
/// </summary>
void OnDestroy(){foreach(var o in owned)if(o)if(Application.isPlaying)Destroy(o);else DestroyImmediate(o);owned.Clear();}
/// <summary>
/// Growable mesh buffers in which every triangle gets its own three vertices and a face normal from
/// Cross(b - a, c - a), giving flat shading. Quad splits into (a, b, c) and (a, c, d), so corner
/// order sets which way both halves face.
/// </summary>
sealed class Geometry{public readonly List<Vector3> vertices=new(),normals=new();public readonly List<Color> colors=new();public readonly List<int> indices=new();public void Tri(Vector3 a,Vector3 b,Vector3 c,Color color)=>Tri(a,b,c,color,color,color);public void Tri(Vector3 a,Vector3 b,Vector3 c,Color ca,Color cb,Color cc){int start=vertices.Count;var normal=Vector3.Cross(b-a,c-a).normalized;vertices.Add(a);vertices.Add(b);vertices.Add(c);normals.Add(normal);normals.Add(normal);normals.Add(normal);colors.Add(ca);colors.Add(cb);colors.Add(cc);indices.Add(start);indices.Add(start+1);indices.Add(start+2);}public void Quad(Vector3 a,Vector3 b,Vector3 c,Vector3 d,Color color){Tri(a,b,c,color);Tri(a,c,d,color);}}}}
