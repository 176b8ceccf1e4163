/*
 * Builds the moonlit dream scene at runtime. It sets timing, physics, fog and lighting, loads the
 * shore scenery and swaps its materials for shader-specific ones, then adds water, a panorama
 * ring, the player, the butterfly form, a follow camera and fireflies, and stores the key objects
 * on the DreamGame. LiteraryAudio must receive Initialize before its Update does anything; after
 * that it reads game state each frame to drive two alternating score sources, two crossfading
 * ambience loops and a round-robin pool of spatial effect sources. ChapterImpact routes collision
 * sounds through the game's shared LiteraryAudio.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Zhuangzi {
public static class DreamWorld{
/// <summary>
/// Expects hex digits without the '#', such as "566B82"; the success flag of the parse is ignored.
/// </summary>
public static Color Hex(string value){Color c;ColorUtility.TryParseHtmlString("#"+value,out c);return c;}
/// <summary>
/// Throws if the shader is missing or unsupported. The tint is applied only when the shader has
/// _Color, and the texture is a Resources path that is left unset when null.
/// </summary>
public static Material Mat(string shader,string color="FFFFFF",string texture=null){Shader s=Shader.Find(shader);if(!s||!s.isSupported)throw new System.InvalidOperationException("Unsupported shader: "+shader);Material m=new Material(s);if(m.HasProperty("_Color"))m.color=Hex(color);if(texture!=null)m.mainTexture=Resources.Load<Texture2D>(texture);return m;}
public static void Create(DreamGame game){
// A fixed step of 0.02 s gives 50 physics steps per second, and maximumDeltaTime of 0.1 caps
// catch-up after a slow frame. Linear fog runs from 32 to 225 units. With the skybox cleared, the
// camera's solid background color shows instead.
Time.fixedDeltaTime=.02f;Time.maximumDeltaTime=.1f;Physics.defaultSolverIterations=12;Physics.defaultSolverVelocityIterations=4;Shader.SetGlobalColor("_DreamFogColor",Hex("566B82"));RenderSettings.ambientMode=UnityEngine.Rendering.AmbientMode.Flat;RenderSettings.ambientLight=Hex("82909F");RenderSettings.fog=true;RenderSettings.fogMode=FogMode.Linear;RenderSettings.fogColor=Hex("6B798B");RenderSettings.fogStartDistance=32;RenderSettings.fogEndDistance=225;RenderSettings.skybox=null;QualitySettings.vSyncCount=1;Application.targetFrameRate=60;QualitySettings.shadowDistance=45;
var light=new GameObject("月光").AddComponent<Light>();light.type=LightType.Directional;light.color=Hex("D0DBED");light.intensity=.72f;light.shadows=LightShadows.Soft;light.transform.rotation=Quaternion.Euler(42,-30,0);RenderSettings.sun=light;
var sceneryAsset=Resources.Load<GameObject>("Scenery/DreamShore");
var scenery=Object.Instantiate(sceneryAsset);
scenery.name="月下水岸";
// Keyed by material name without Unity's " (Instance)" suffix, so every renderer that used the
// same source material shares one replacement.
var sceneryMaterials=new Dictionary<string,Material>();
foreach(var part in scenery.GetComponentsInChildren<MeshRenderer>()){
var materials=part.sharedMaterials;
for(int i=0;i<materials.Length;i++){
string key=materials[i].name.Replace(" (Instance)","");
if(!sceneryMaterials.TryGetValue(key,out Material material)){
// The checks run in order, so a leaf material is matched before the plain Bark test. Anything that
// is not leaves, bark or cliff uses Dream/Ground: a "Ground" key gets the Meadow texture with
// _Path .55, and any other key gets Rock with _Path 0.
if(key.Contains("WillowLeaves")){material=Mat("Dream/Bark","748E7B");material.SetFloat("_Leaf",1);}
else if(key.Contains("Bark")){material=Mat("Dream/Bark","ADAAA1");}
else if(key.Contains("Cliff")){material=Mat("Lanting/AIEnvironment","B4C6DD","Scenery/Textures/CliffPaint");}
else{string texture=key.Contains("Ground")?"Meadow":"Rock";material=Mat("Dream/Ground",key.Contains("Ground")?"AEBCC1":key.Contains("Bark")?"B0AB97":"BCC4C4","Scenery/Textures/"+texture);material.SetFloat("_Path",key.Contains("Ground")?.55f:0);material.SetFloat("_Tiling",key.Contains("Bark")?.6f:.35f);material.SetFloat("_ShadowStrength",key.Contains("Bark")?.2f:.45f);}
sceneryMaterials[key]=material;}
// The array is a copy, so the replacements take effect only when it is assigned back below.
materials[i]=material;}
part.sharedMaterials=materials;
// Only renderers whose names start with "Solid_" become walkable, through a MeshCollider built
// from their own mesh.
if(part.name.StartsWith("Solid_")){var sceneryCollision=part.gameObject.AddComponent<MeshCollider>();sceneryCollision.sharedMesh=part.GetComponent<MeshFilter>().sharedMesh;}
}
var waterObject=new GameObject("水月");
// An 850 by 850 quad in the XY plane, which the rotation below lays flat just above y=0.
waterObject.AddComponent<MeshFilter>().sharedMesh=Quad(850,850);
var water=Mat("Dream/Water");
water.SetTexture("_ReflectionTex",Resources.Load<Texture2D>("Art/NightLandscape"));
waterObject.AddComponent<MeshRenderer>().sharedMaterial=water;
waterObject.transform.position=new Vector3(-32,.08f,180);waterObject.transform.rotation=Quaternion.Euler(90,0,0);
Panorama();
// With height 1.8 and center .92, the capsule bottom sits .02 above the object's pivot.
var playerObject=new GameObject("庄周");playerObject.transform.position=DreamGame.Spawn;var body=playerObject.AddComponent<CharacterController>();body.height=1.8f;body.center=Vector3.up*.92f;body.radius=.27f;body.stepOffset=.3f;body.skinWidth=.025f;
game.Player=playerObject.AddComponent<DreamMover>();
// A uniform scale of 20/22, about 0.909.
var scholar=Object.Instantiate(Resources.Load<GameObject>("Characters/ZhuangZhou"),playerObject.transform);scholar.transform.localPosition=Vector3.zero;scholar.transform.localScale=Vector3.one*20/22f;game.Scholar=scholar;
// Visual is set on the mover before Initialize is called.
foreach(var r in scholar.GetComponentsInChildren<SkinnedMeshRenderer>()){r.sharedMaterial=Mat("Lanting/AICharacter","F1F0E7","Characters/Textures/ZhuangZhou");r.updateWhenOffscreen=true;}game.Player.Visual=scholar.transform;game.Player.Initialize();
game.Butterfly=new GameObject("梦中的我").transform;
game.Butterfly.position=DreamGame.DreamSpawn;
var wingedScholar=Object.Instantiate(Resources.Load<GameObject>("Characters/DreamButterfly"),game.Butterfly);
wingedScholar.name="ButterflyModel";
wingedScholar.transform.localScale*=.85f;
foreach(var renderer in game.Butterfly.GetComponentsInChildren<Renderer>())renderer.sharedMaterial=renderer.name.Contains("WingSurface")?Mat("Lanting/Canopy","FFF3CC","Characters/Textures/Butterfly"):Mat("Lanting/AICharacter","514C3C");
// The butterfly form is created inactive.
game.Butterfly.gameObject.AddComponent<ButterflyMotion>();game.Butterfly.gameObject.SetActive(false);
var cameraObject=new GameObject("随梦镜头");cameraObject.tag="MainCamera";var cam=cameraObject.AddComponent<Camera>();cam.clearFlags=CameraClearFlags.SolidColor;cam.backgroundColor=Hex("626E81");cam.fieldOfView=55;cam.nearClipPlane=.1f;cam.farClipPlane=700;cameraObject.AddComponent<AudioListener>();
// Snap runs after Target is assigned.
game.Follow=cameraObject.AddComponent<DreamCamera>();game.Follow.Target=playerObject.transform;game.Follow.Snap();
// 60 fireflies in a 20×6×35 box centered at (-8,4,6).
Fireflies(new Vector3(-8,4,6),new Vector3(20,6,35),.3f,60);
}
/// <summary>
/// A rectangle centered on the origin, with UVs running from 0,0 at the bottom-left corner to 1,1
/// at the top-right.
/// </summary>
public static Mesh Quad(float width,float height){var m=new Mesh();m.vertices=new Vector3[]{new Vector3(-width/2,-height/2,0),new Vector3(width/2,-height/2,0),new Vector3(width/2,height/2,0),new Vector3(-width/2,height/2,0)};m.uv=new Vector2[]{Vector2.zero,Vector2.right,Vector2.one,Vector2.up};m.triangles=new int[]{0,2,1,0,3,2};m.RecalculateNormals();return m;}
static void Panorama(){
// 144 segments need 145 columns of two vertices each, giving 290 vertices and 144×6=864 triangle
// indices.
const int segments=144;Vector3[] v=new Vector3[(segments+1)*2];Vector2[] uv=new Vector2[v.Length];int[] tri=new int[segments*6];
// The ring has radius 420 and spans y -305 to 190. The last column repeats the first position with
// u=1, so the texture wraps without a seam. Each segment joins its bottom and top vertices to
// those of the next column.
for(int i=0;i<=segments;i++){float u=i/(float)segments;float a=Mathf.Lerp(-180,180,u)*Mathf.Deg2Rad;Vector3 p=new Vector3(Mathf.Sin(a)*420,0,Mathf.Cos(a)*420);v[i*2]=p+Vector3.up*-305;v[i*2+1]=p+Vector3.up*190;uv[i*2]=new Vector2(u,0);uv[i*2+1]=new Vector2(u,1);if(i<segments){int a0=i*2,t=i*6;tri[t]=a0;tri[t+1]=a0+1;tri[t+2]=a0+3;tri[t+3]=a0;tri[t+4]=a0+3;tri[t+5]=a0+2;}}
Mesh m=new Mesh{vertices=v,uv=uv,triangles=tri};m.RecalculateNormals();var o=new GameObject("远山云水·绘景");o.AddComponent<MeshFilter>().sharedMesh=m;o.AddComponent<MeshRenderer>().sharedMaterial=Mat("Dream/Panorama","FFFFFF","Art/NightPanorama");
}
static ParticleSystem Fireflies(Vector3 position,Vector3 size,float scale,int count){
// The rate is count/6 with a 6 s lifetime, so about count particles stay alive; for 60 that is 10
// per second.
var o=new GameObject("萤光");o.transform.position=position;var ps=o.AddComponent<ParticleSystem>();var main=ps.main;main.startLifetime=6;main.startSpeed=.06f;main.startSize=.13f*scale;main.startColor=Hex("E8D49E");main.maxParticles=count;main.simulationSpace=ParticleSystemSimulationSpace.World;var emission=ps.emission;emission.rateOverTime=count/6f;var shape=ps.shape;shape.shapeType=ParticleSystemShapeType.Box;shape.scale=size;var noise=ps.noise;noise.enabled=true;noise.strength=.13f;noise.frequency=.3f;ps.GetComponent<ParticleSystemRenderer>().sharedMaterial=Mat("Dream/Glow","FFF1C5");return ps;
}
}
/// <summary>
/// Score slot 0 and 1 alternate for each phrase. ambience[0] is the current loop and ambience[1]
/// the one fading out. The effects array is a ring of 12 sources.
/// </summary>
public sealed class LiteraryAudio:MonoBehaviour{
    AudioSource[] score=new AudioSource[2],ambience=new AudioSource[2],effects=new AudioSource[12];
    /// <summary>
    /// A fadeOut of -1 means no fade; any other value is the seconds left of a 2-second fade.
    /// </summary>
    float[] fadeOut=new float[]{-1,-1};DreamGame game;string theme;int phrase,effectIndex,activeScore;float until,footDistance,contactAt;
    Vector3 previous;Vector2 previousKnife;
    public string Theme=>theme;
    public float MusicGain,AmbientGain;bool initialized;
    public void Initialize(DreamGame owner){
        game=owner;
        for(int i=0;i<2;i++){score[i]=gameObject.AddComponent<AudioSource>();ambience[i]=gameObject.AddComponent<AudioSource>();ambience[i].loop=true;}
        for(int i=0;i<effects.Length;i++){var sourceObject=new GameObject("空间音效");sourceObject.transform.SetParent(transform);effects[i]=sourceObject.AddComponent<AudioSource>();effects[i].spatialBlend=1;effects[i].rolloffMode=AudioRolloffMode.Linear;effects[i].minDistance=3;effects[i].maxDistance=85;}
        // Seeding previous stops the first frame from counting a jump as walking.
        previous=game.Player.transform.position;initialized=true;SetTheme("dream");
    }
    public void SetTheme(string id){
        // Setting the same theme again does nothing. Setting until to .2 makes Update start the
        // new theme's first phrase after 0.2 s.
        if(theme==id)return;theme=id;phrase=0;until=.2f;
        for(int i=0;i<2;i++)if(score[i].isPlaying)fadeOut[i]=2;
        // The new loop starts silent in slot 1 and is then swapped into slot 0, where Update
        // raises it while the old loop falls to 0.
        string ambient=id=="kun"?"water":id=="tree"?"leaves":id=="ding"?"room":"wind";var next=ambience[1];next.Stop();next.clip=Resources.Load<AudioClip>("Audio/Foley/amb_"+ambient);next.volume=0;next.Play();var old=ambience[0];ambience[0]=next;ambience[1]=old;
    }
    public void Event(string name,Vector3 point,float gain=.35f){
        if(!initialized||game.Paused)return;AudioClip clip=Resources.Load<AudioClip>("Audio/Foley/"+name);if(!clip)return;
        // Sources are reused in turn, so the 13th call cuts off the sound of the first.
        var source=effects[effectIndex++%effects.Length];source.transform.position=point;source.pitch=Random.Range(.94f,1.05f);source.volume=gain;source.clip=clip;source.Play();
    }
    /// <summary>
    /// Shares contactAt with the knife sound, so either one mutes contacts for .7 s.
    /// </summary>
    public void Contact(string name,Vector3 point){if(Time.time-contactAt<.7f)return;contactAt=Time.time;Event(name,point,.2f);}
    void Update(){
        if(!initialized||game.Paused)return;
        float dt=Mathf.Min(.05f,Time.deltaTime);
        bool speaking=game.NarrationPlaying;
        // Music ducks to .055 during narration at .28 per second, so going from .2 down takes
        // about .52 s.
        MusicGain=Mathf.MoveTowards(MusicGain,speaking?.055f:.2f,dt*.28f);
        AmbientGain=Mathf.MoveTowards(AmbientGain,speaking?.16f:.4f,dt*.4f);
        // Flight speed maps to 0–1 at 26 units per second and scales the ambience target by .8 to
        // 1.2. At speed 13 the scale is 1.0.
        float wind=game.Chapters.Active&&game.Chapters.Flying?Mathf.Clamp01(game.Chapters.Velocity.magnitude/26):0;
        ambience[0].volume=Mathf.MoveTowards(ambience[0].volume,AmbientGain*(.8f+wind*.4f),dt*.15f);
        ambience[1].volume=Mathf.MoveTowards(ambience[1].volume,0,dt*.15f);
        for(int i=0;i<2;i++){var source=score[i];if(fadeOut[i]>=0){fadeOut[i]-=dt;if(fadeOut[i]<=0){source.Stop();fadeOut[i]=-1;}}
            // The volume ramps in over the first 1.8 s and out over the last 2 s; at 0.9 s it is
            // at half. During a fade it is also scaled by fadeOut/2.
            if(source.isPlaying&&source.clip){float edge=Mathf.Min(source.time/1.8f,(source.clip.length-source.time)/2);source.volume=MusicGain*Mathf.Clamp01(edge)*(fadeOut[i]<0?1:fadeOut[i]/2);}else source.volume=0;}
        until-=dt;
        // Phrases alternate the _a and _b clips on alternating sources. The next phrase starts
        // after the clip length plus 4, 6 or 8 s. A missing clip retries in 8 s with the phrase
        // count advanced.
        if(until<=0){activeScore=1-activeScore;var source=score[activeScore];source.Stop();fadeOut[activeScore]=-1;source.clip=Resources.Load<AudioClip>("Audio/Score/"+theme+(phrase%2==0?"_a":"_b"));if(source.clip){source.volume=0;source.Play();until=source.clip.length+4+phrase%3*2;}else until=8;phrase++;}
        Vector3 current=game.Player.transform.position;
        float travelled=Vector3.Distance(previous,current);previous=current;
        // Footsteps play only on the ground, while not flying, while movement is allowed and with
        // under 1 unit moved this frame, so teleports are ignored.
        if((game.Chapters.Active?!game.Chapters.Flying:!game.IsDream)&&travelled<1&&(game.CanMove||game.Chapters.CanMove)&&game.Player.GetComponent<CharacterController>().isGrounded){
            // There is one step per .95 units. The surface is wood in the ding chapter and soil
            // elsewhere, or stone when a collider named with 石 lies within .6 below. One of three
            // clip variants is picked at random.
            footDistance+=travelled;if(footDistance>.95f){footDistance=0;string surface=game.Chapters.Active&&game.Chapters.Data.id=="ding"?"wood":"soil";if(Physics.Raycast(current+Vector3.up*.2f,Vector3.down,out var ray,.6f)&&ray.collider.name.Contains("石"))surface="stone";Event("step_"+surface+Random.Range(0,3),current,.38f);}
        }
        if(game.Chapters.Active&&game.Chapters.Tracing){
            // Plays when the knife moved more than .001 and at least .22 s have passed since the
            // last contact sound.
            if(Vector2.Distance(previousKnife,game.Chapters.Knife)>.001f&&Time.time-contactAt>.22f){contactAt=Time.time;Event("knife",game.Chapters.World.Blade.position,.13f);}
            previousKnife=game.Chapters.Knife;
        }
    }
}
public sealed class ChapterImpact:MonoBehaviour{
    float last;
    /// <summary>
    /// Ignores hits within .25 s of the last one or slower than .7. The gain is .06 per unit of
    /// speed, clamped to .12–.45, so a hit at 5 plays at .3.
    /// </summary>
    void OnCollisionEnter(Collision hit){if(Time.time-last<.25f)return;if(hit.relativeVelocity.magnitude<.7f)return;last=Time.time;DreamGame.Instance.Sound.Event("wood_hit",transform.position,Mathf.Clamp(hit.relativeVelocity.magnitude*.06f,.12f,.45f));}
}
}
