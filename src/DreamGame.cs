/*
 * Runs the dream chapter as a single scene controller: Awake builds the world and attaches the
 * subtitle, transition, story, HUD, chapter and audio components, then the game moves through
 * phases such as walking, falling asleep, dreaming, waking and ending. Progress is written as JSON
 * to one PlayerPrefs key by Store, and BeginProgress reads it back, restoring story state, a
 * bounds-checked position and any open dialogue. StartSleep and StartWake enter transition phases,
 * during which Store does not save; CompleteDream and CompleteWake return to a movable phase, move
 * the player, retarget the camera and save. Update handles keyboard input while no chapter is
 * active and schedules looping music on two alternating sources.
 */
using System;
using UnityEngine;

namespace Zhuangzi{
/// <summary>
/// Instance is set at the start of Awake. Spawn is the waking start point, Rest is where
/// CompleteWake places the player, and DreamSpawn is the dream start point.
/// </summary>
public sealed class DreamGame:MonoBehaviour{public static DreamGame Instance;public static readonly Vector3 Spawn=new Vector3(-6,.68f,-18),Rest=new Vector3(-6,.7f,6),DreamSpawn=new Vector3(-2,11.5f,-2);
public static readonly string[]Quotes={"昔者庄周梦为胡蝶，栩栩然胡蝶也，自喻适志与，不知周也。","俄然觉，则蘧蘧然周也。","不知周之梦为胡蝶与，胡蝶之梦为周与？","周与胡蝶，则必有分矣。此之谓物化。"};
public DreamPhase Phase;public DreamMover Player;public DreamCamera Follow;public Transform Butterfly;public GameObject Scholar;public DreamTransition Cinematic;public DreamSubtitles Subtitles;public DreamStory Story;public DreamStoryWorld StoryWorld;public ChapterGame Chapters;public LiteraryAudio Sound;public bool Paused,Muted;
/// <summary>
/// JsonUtility leaves fields that are missing from the JSON at their defaults, so a save without a
/// version field reads as version 0 and takes the legacy branch in BeginProgress.
/// </summary>
[Serializable]sealed class Save{public int stage,step,name,mirror,final,page,phase;public bool muted,longWay;public string node;public Vector3 position;public int version;}
/// <summary>
/// The two music sources take turns, and nextMusic is the DSP time at which the next loop should
/// start.
/// </summary>
AudioSource voice,chime;readonly AudioSource[]music=new AudioSource[2];AudioClip musicClip;double nextMusic;int musicIndex;const string SaveKey="ZhuangziDream-v01";
/// <summary>
/// IsCheck is true when any of the three check flags is on the command line; it stops saving and
/// stops EndStory from recording completion.
/// </summary>
public bool NarrationPlaying=>voice&&voice.isPlaying;public bool IsDream=>(!Chapters||!Chapters.Active)&&Story&&Story.InDream&&!IsTransition&&Phase!=DreamPhase.Title&&Phase!=DreamPhase.Ending;public bool CanMove=>(!Chapters||!Chapters.Active)&&!Paused&&(Phase==DreamPhase.Walking||Phase==DreamPhase.Dream);public bool IsTransition=>Phase==DreamPhase.FallingAsleep||Phase==DreamPhase.Awakening;public bool HasSave=>PlayerPrefs.HasKey(SaveKey);public bool IsCheck=>Array.IndexOf(Environment.GetCommandLineArgs(),"-dreamCheck")>=0||Array.IndexOf(Environment.GetCommandLineArgs(),"-chapterCheck")>=0||Array.IndexOf(Environment.GetCommandLineArgs(),"-physicsCheck")>=0;public float NarrationDuration=>voice.clip?voice.clip.length:0;
void Awake(){
// Instance is assigned before any component is added because AddComponent runs the new component's
// Awake at once, and DreamHud.Awake reads DreamGame.Instance. Music sources start silent; Update
// raises their volume when it schedules a clip.
Instance=this;DreamWorld.Create(this);voice=gameObject.AddComponent<AudioSource>();voice.volume=.8f;chime=gameObject.AddComponent<AudioSource>();chime.volume=.3f;for(int i=0;i<2;i++){music[i]=gameObject.AddComponent<AudioSource>();music[i].volume=0;}
// Subtitle/cinematic systems/HUD are added by DreamGame itself.
Subtitles=gameObject.AddComponent<DreamSubtitles>();Subtitles.Initialize(voice);Cinematic=gameObject.AddComponent<DreamTransition>();Cinematic.Initialize(this);Story=gameObject.AddComponent<DreamStory>();Story.Initialize(this);StoryWorld=gameObject.AddComponent<DreamStoryWorld>();StoryWorld.Initialize(this);gameObject.AddComponent<DreamHud>();Chapters=gameObject.AddComponent<ChapterGame>();Chapters.Initialize(this);
Sound=gameObject.AddComponent<LiteraryAudio>();Sound.Initialize(this);
if(Array.IndexOf(Environment.GetCommandLineArgs(),"-dreamCheck")>=0)gameObject.AddComponent<DreamCheck>();
if(Array.IndexOf(Environment.GetCommandLineArgs(),"-physicsCheck")>=0)gameObject.AddComponent<PhysicsCheck>();
}
public void Begin(bool resume=false){BeginProgress(resume&&HasSave?PlayerPrefs.GetString(SaveKey):null);}
/// <summary>
/// Every subsystem is reset before the save is read. Malformed JSON is caught and treated as a
/// fresh start.
/// </summary>
public void BeginProgress(string progress){if(Chapters)Chapters.HubVisible=false;SetPaused(false);Cinematic.Reset();Subtitles.Clear();Story.Reset();StoryWorld.Reset();Muted=false;Phase=DreamPhase.Walking;Save save=null;if(!string.IsNullOrEmpty(progress))try{save=JsonUtility.FromJson<Save>(progress);}catch(Exception){save=null;}
// A version 2 save restores the full story state. An older save with phase 1 resumes at stage 3
// inside the dream. A saved position is used only if it has no NaN and lies inside the box; for
// example, y=40 is rejected and the default spawn is used.
if(save!=null){Muted=save.muted;if(save.version==2)Story.Restore(save.stage,save.step,save.name,save.mirror,save.final,save.longWay);else if(save.phase==1)Story.Restore(3,0,0,0,0,false);}Phase=Story.InDream?DreamPhase.Dream:DreamPhase.Walking;Scholar.SetActive(true);Butterfly.gameObject.SetActive(Story.InDream);if(Story.InDream)Cinematic.PlaceSleeper();Vector3 spawn=Story.InDream?DreamSpawn:Spawn;if(save!=null&&save.version==2){Vector3 p=save.position;if(!float.IsNaN(p.x)&&!float.IsNaN(p.y)&&!float.IsNaN(p.z)&&p.x>=-38&&p.x<=35&&p.z>=-26&&p.z<=56&&p.y>=0&&p.y<=35)spawn=p;}
// The butterfly sits 0.12 units above the player. Saved dialogue resumes on its page, otherwise
// the matching intro narration plays, and the restored state is saved again at once.
Player.ReleaseAutomation();Player.Teleport(spawn);Butterfly.position=Player.transform.position+Vector3.up*.12f;Butterfly.rotation=Quaternion.identity;Follow.Target=Story.InDream?Butterfly:Player.transform;Follow.Snap();AudioListener.volume=Muted?0:1;SetMusic(Story.Stage>=StoryStage.AfterWaking?"wake_music":"dream_music");if(save!=null&&save.version==2&&!string.IsNullOrEmpty(save.node))Story.RestoreDialogue(save.node,save.page);else Narrate(Story.InDream?"dream_voice":"intro_voice");Store();}
public string InteractionPrompt()=>Story.Prompt;public bool TryInteract()=>!Paused&&Story.TryInteract();
public void StartSleep(){Phase=DreamPhase.FallingAsleep;Cinematic.Sleep();}
public void StartWake(){Phase=DreamPhase.Awakening;SetMusic("wake_music");Cinematic.Wake();}
public void CompleteDream(){Phase=DreamPhase.Dream;Story.EnterDream();Player.Teleport(DreamSpawn);Butterfly.position=Player.transform.position+Vector3.up*.12f;Follow.Target=Butterfly;Follow.Snap();Store();}
public void CompleteWake(){Phase=DreamPhase.Walking;Player.Teleport(Rest);Scholar.SetActive(true);Butterfly.gameObject.SetActive(false);Follow.Target=Player.transform;Story.AfterWaking();Follow.Snap();Store();}
/// <summary>
/// Deleting the save key makes HasSave false, which hides the continue option on the title screen.
/// </summary>
public void EndStory(){Phase=DreamPhase.Ending;Narrate("ending_voice");if(!IsCheck){PlayerPrefs.DeleteKey(SaveKey);PlayerPrefs.SetInt("ZhuangziComplete-dream",1);PlayerPrefs.Save();}}
/// <summary>
/// Pausing freezes game time and audio. Unpausing also clears the journal flag, so closing pause
/// never leaves the journal open.
/// </summary>
public void SetPaused(bool value){Paused=value;Time.timeScale=value?0:1;AudioListener.pause=value;if(!value&&Story)Story.JournalOpen=false;}
/// <summary>
/// While a chapter is active, saving is delegated to it. No save is made during transitions, on the
/// title or at the ending.
/// </summary>
public void Store(){if(Chapters&&Chapters.Active){Chapters.Store();return;}if(IsCheck||IsTransition||Phase==DreamPhase.Title||Phase==DreamPhase.Ending)return;PlayerPrefs.SetString(SaveKey,ProgressJson());PlayerPrefs.Save();}
public string ProgressJson() => JsonUtility.ToJson(new Save{version=2,stage=(int)Story.Stage,step=Story.Step,name=Story.NameChoice,mirror=Story.MirrorChoice,final=Story.FinalChoice,page=Story.PageIndex,node=Story.PendingNode,muted=Muted,longWay=Story.TookLongWay,phase=Story.InDream?1:0,position=Player.transform.position});
public void ToggleMute(){Muted=!Muted;AudioListener.volume=Muted?0:1;Store();}
public void PlayChime(){chime.PlayOneShot(Resources.Load<AudioClip>("Audio/chime"));}
public void StopNarration(){voice.Stop();Subtitles.Clear();}
/// <summary>
/// A missing narration clip throws rather than playing silence.
/// </summary>
public void Narrate(string name){voice.Stop();voice.clip=Resources.Load<AudioClip>("Audio/"+name);if(!voice.clip)throw new InvalidOperationException("Narration missing: "+name);Subtitles.Narration(name,voice.clip.length);voice.Play();}
public void UseMusic(string name){SetMusic(name);}
/// <summary>
/// Both sources are stopped and musicClip is cleared, so the scheduler in Update queues nothing
/// further; the theme goes to LiteraryAudio, with "tree" for wake_music and "dream" for any other
/// name.
/// </summary>
void SetMusic(string name){foreach(AudioSource source in music)source.Stop();musicClip=null;if(Sound)Sound.SetTheme(name=="wake_music"?"tree":"dream");}
void Update(){if(!Chapters||!Chapters.Active){
if(Input.GetKeyDown(KeyCode.Escape)&&Phase!=DreamPhase.Title)SetPaused(!Paused);if(Input.GetKeyDown(KeyCode.J)&&Story){if(Story.JournalOpen)Story.CloseJournal();else if(CanMove){Story.JournalOpen=true;SetPaused(true);}}if(Input.GetKeyDown(KeyCode.M))ToggleMute();if(!Paused&&Input.GetKeyDown(KeyCode.E))TryInteract();
// Pressing 1 chooses option 0 and pressing 2 chooses option 1.
if(Phase==DreamPhase.Dialogue&&!Paused&&(Input.GetKeyDown(KeyCode.Return)||Input.GetKeyDown(KeyCode.Space)))Story.Advance();if(Phase==DreamPhase.Dialogue&&!Paused&&Story.Choosing&&(Input.GetKeyDown(KeyCode.Alpha1)||Input.GetKeyDown(KeyCode.Alpha2)))Story.Choose(Input.GetKeyDown(KeyCode.Alpha1)?0:1);
// R restarts without resuming only from the ending or the pause screen. During the dream the
// butterfly is kept over the player every frame.
if(Phase==DreamPhase.Ending||Paused){if(Input.GetKeyDown(KeyCode.R))Begin(false);}if(IsDream)Butterfly.position=Player.transform.position+Vector3.up*.12f;}
// This runs even while a chapter is active. When within 0.2 s of nextMusic, the clip is queued on
// the current source. The next start is moved on by the clip length minus 0.65 s, with a minimum
// of 2 s; a 30 s clip gives 29.35 s, so consecutive loops overlap slightly.
if(!Paused&&musicClip&&AudioSettings.dspTime+.2>=nextMusic){AudioSource source=music[musicIndex];source.clip=musicClip;source.volume=.17f;source.PlayScheduled(nextMusic);nextMusic+=Math.Max(2,musicClip.length-.65);musicIndex=1-musicIndex;}}
/// <summary>
/// Time is unpaused before the final save.
/// </summary>
void OnApplicationQuit(){SetPaused(false);Store();}
}
}
