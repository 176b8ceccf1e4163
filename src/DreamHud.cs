/*
 * Draws the dream chapter's IMGUI screens on a virtual 1600×900 canvas that is scaled evenly and
 * centered in the window. OnGUI shows exactly one screen in priority order: title, journal, pause,
 * transition, dialogue, ending, and otherwise the gameplay HUD, with subtitles layered on top
 * except on the title or while paused. It reads all of its state from DreamGame.Instance and its
 * Story, and its buttons call straight back into game methods. Nothing is drawn while a chapter is
 * active or the chapter hub is visible.
 */
using UnityEngine;

namespace Zhuangzi{public sealed class DreamHud:MonoBehaviour{DreamGame game;Font ui,literary;GUIStyle text,small,title,quote,button,heading;float scale;Vector2 offset;
void Awake(){game=DreamGame.Instance;ui=Resources.Load<Font>("Fonts/Interface");literary=Resources.Load<Font>("Fonts/Literary");}
/// <summary>
/// Text styles use the interface font unless another is given, and word-wrap from the top-left.
/// </summary>
GUIStyle Style(int size,Color color,Font font=null)=>new GUIStyle(GUI.skin.label){font=font?font:ui,fontSize=size,wordWrap=true,normal={textColor=color},alignment=TextAnchor.UpperLeft};
/// <summary>
/// Styles are built once, on the first OnGUI, because GUI.skin can only be read inside OnGUI.
/// </summary>
void Setup(){if(text!=null)return;text=Style(24,DreamWorld.Hex("E9E7DE"));small=Style(19,DreamWorld.Hex("BAC5CB"));title=Style(58,DreamWorld.Hex("F0EBDD"),literary);heading=Style(32,DreamWorld.Hex("F0EBDD"));quote=Style(29,DreamWorld.Hex("F0EBDD"),literary);button=new GUIStyle(GUI.skin.button){font=ui,fontSize=24,alignment=TextAnchor.MiddleCenter,padding=new RectOffset(16,16,9,9)};button.normal.textColor=DreamWorld.Hex("F2EFE3");button.hover.textColor=DreamWorld.Hex("F3DDA8");button.active.textColor=Color.white;}
/// <summary>
/// A panel is the white texture tinted dark blue at the given alpha; GUI.color is restored
/// afterwards.
/// </summary>
void Panel(Rect r,float alpha=.86f){Color old=GUI.color;GUI.color=new Color(.045f,.075f,.1f,alpha);GUI.DrawTexture(r,Texture2D.whiteTexture);GUI.color=old;}
bool Button(Rect r,string label)=>GUI.Button(r,label,button);
/// <summary>
/// With 1920×1080 the scale is 1.2 and the offset is zero; with 2560×1080 the scale is min(1.6,
/// 1.2) = 1.2 and x is offset by 320, giving side bars.
/// </summary>
void OnGUI(){if(game.Chapters&&(game.Chapters.Active||game.Chapters.HubVisible))return;Setup();scale=Mathf.Min(Screen.width/1600f,Screen.height/900f);offset=new Vector2((Screen.width-1600*scale)/2,(Screen.height-900*scale)/2);Matrix4x4 old=GUI.matrix;GUI.matrix=Matrix4x4.TRS(new Vector3(offset.x,offset.y,0),Quaternion.identity,Vector3.one*scale);
// The journal is checked before pause because opening it also sets Paused.
if(game.Phase==DreamPhase.Title)Title();else if(game.Story.JournalOpen)Journal();else if(game.Paused)Pause();else if(game.IsTransition)Transition();else if(game.Phase==DreamPhase.Dialogue)Dialogue();else if(game.Phase==DreamPhase.Ending)Ending();else Hud();
if(game.Phase!=DreamPhase.Title&&!game.Paused)Subtitles();
GUI.matrix=old;}
void Title(){
Panel(new Rect(55,105,570,690),.79f);GUI.Label(new Rect(90,135,450,62),"庄子 · 逍遥行",heading);GUI.Label(new Rect(86,225,460,90),"梦 蝶",title);
GUI.Label(new Rect(93,334,465,130),"夜里，庄周被一个名字困住。\n借一双翅膀，走进另一种生命。\n醒来后，重新看见自己。",text);
if(Button(new Rect(95,500,390,60),"走入故事"))game.Begin();if(game.HasSave&&Button(new Rect(95,580,390,55),"继续上一次的梦"))game.Begin(true);
GUI.Label(new Rect(95,683,430,83),"五幕故事 · 梦蝶\n取意于《庄子·齐物论》",small);GUI.Label(new Rect(55,838,1500,35),"WASD 移动 · 空格跳跃 · E 交互 · 方向键 / 左键转镜头 · Tab 自动飞行 · J 回看原文 · Esc 暂停",small);}
void Hud(){Panel(new Rect(32,27,555,88),.72f);GUI.Label(new Rect(51,38,525,35),game.Story.Act,text);GUI.Label(new Rect(51,79,520,27),game.Story.ObjectiveName,small);Panel(new Rect(370,781,860,62),.75f);GUI.Label(new Rect(390,789,820,45),game.InteractionPrompt(),new GUIStyle(text){alignment=TextAnchor.MiddleCenter});
// While walking, the marker points 1.1 units above the objective.
GUI.Label(new Rect(37,858,1500,28),game.IsDream?"W 沿视线飞行 · S 后退 · A/D 横移 · Tab 自动飞行 · E 观察 · 方向键 / 左键看向目标 · J 原文":"WASD 行走 · 空格跳跃 · Shift 快走 · E 停留 · 方向键 / 左键转镜头 · J 原文 · Esc 暂停",small);if(game.IsDream)GUI.Label(new Rect(1160,40,405,35),game.Player.AutoCruise?"自动飞行中 · Tab 停下":"抬头上升，低头下降",small);Marker(game.Story.Objective+(game.IsDream?Vector3.zero:Vector3.up*1.1f),game.Story.ObjectiveName);}
/// <summary>
/// While choosing, the two buttons show choices[0] and choices[1]; otherwise a single continue
/// button advances the dialogue.
/// </summary>
void Dialogue(){Panel(new Rect(32,27,615,102),.75f);GUI.Label(new Rect(51,38,580,42),game.Story.Dialogue.title,heading);GUI.Label(new Rect(51,84,580,31),"剧情演绎 · 取意于《庄子·齐物论》",small);Panel(new Rect(235,609,1130,229),.88f);GUI.Label(new Rect(278,626,950,36),game.Story.CurrentPage.speaker,text);if(game.Story.Choosing){var c=game.Story.Dialogue.choices;if(Button(new Rect(278,769,500,52),c[0]))game.Story.Choose(0);if(Button(new Rect(822,769,500,52),c[1]))game.Story.Choose(1);}else if(Button(new Rect(649,769,302,52),"继续  ↵"))game.Story.Advance();
GUI.Label(new Rect(250,858,1080,29),game.Story.Choosing?"停下来，听一听自己的感受。这里没有标准答案。":"旁白会继续讲述；回车可以提前继续，Esc 可以暂停。",small);}
/// <summary>
/// Glow adds a full-screen pale overlay at that alpha, drawn under the letterbox bars.
/// </summary>
void Transition(){ if(game.Cinematic.Glow>0){Color old=GUI.color;GUI.color=new Color(.9f,.94f,1,game.Cinematic.Glow);GUI.DrawTexture(new Rect(0,0,1600,900),Texture2D.whiteTexture);GUI.color=old;}Panel(new Rect(0,0,1600,60),.9f);Panel(new Rect(0,830,1600,70),.9f);GUI.Label(new Rect(40,83,360,60),game.Phase==DreamPhase.FallingAsleep?"入 梦":"梦 醒",heading);}
/// <summary>
/// The vertical position depends on the phase. Dialogue text already sits inside the dialogue
/// panel, so no extra panel is drawn for it.
/// </summary>
void Subtitles(){bool isDialogue=game.Phase==DreamPhase.Dialogue;string line=isDialogue?game.Story.CurrentPage.text:game.Subtitles.Text;if(line.Length==0)return;float y=isDialogue?670:game.Phase==DreamPhase.Ending?785:game.IsTransition?724:688;GUIStyle style=new GUIStyle(text){fontSize=26,alignment=TextAnchor.MiddleCenter};if(!isDialogue)Panel(new Rect(245,y,1110,76),.84f);GUI.Label(new Rect(273,y+5,1054,66),line,style);}
/// <summary>
/// The screen point is mapped back to canvas units with y flipped. If it is behind the camera or
/// outside the central area, its direction from the center (800,450) is scaled onto a 680×170
/// half-size rectangle and given a direction prefix. A point at (1800,450) gives edge (1000,0) and
/// k=0.68, so it lands at x=1480 with the right-side prefix. Behind-camera points are mirrored, and
/// a zero direction falls back to left.
/// </summary>
void Marker(Vector3 point,string label){Vector3 sp=Camera.main.WorldToScreenPoint(point);float x=(sp.x-offset.x)/scale,y=(Screen.height-sp.y-offset.y)/scale;if(sp.z<=0||x<105||x>1495||y<150||y>625){Vector2 edge=new Vector2(x-800,y-450);if(sp.z<=0)edge=-edge;if(edge.sqrMagnitude<1)edge=Vector2.left;float k=Mathf.Min(680/Mathf.Max(.01f,Mathf.Abs(edge.x)),170/Mathf.Max(.01f,Mathf.Abs(edge.y)));x=800+edge.x*k;y=450+edge.y*k;label=(sp.z<=0?"身后 · ":Mathf.Abs(edge.x)>Mathf.Abs(edge.y)?(edge.x<0?"左侧 · ":"右侧 · "):(edge.y<0?"上方 · ":"下方 · "))+label;}Panel(new Rect(x-120,y-22,240,43),.7f);GUI.Label(new Rect(x-118,y-19,236,38),label,new GUIStyle(small){alignment=TextAnchor.MiddleCenter});}
void Journal(){Panel(new Rect(0,0,1600,900),.3f);Panel(new Rect(270,80,1060,750),.95f);GUI.Label(new Rect(320,115,970,50),"梦中札记 · 回看原文",heading);GUI.Label(new Rect(320,181,950,42),"剧情中的对话为游戏创作；下面引用《庄子·齐物论》原文。",small);StoryStage stage=game.Story.Stage;
 // Quote 0 unlocks from Shore, quotes 1 and 2 from AfterWaking, and quote 3 from Farewell.
 for(int i=0;i<4;i++){bool unlocked=i==0?stage>=StoryStage.Shore:i==1?stage>=StoryStage.AfterWaking:i==2?stage>=StoryStage.AfterWaking:stage>=StoryStage.Farewell;GUI.Label(new Rect(320,260+i*96,960,86),unlocked?DreamGame.Quotes[i]:"这一段原文，会在之后的旅程中展开。",unlocked?quote:small);}
GUI.Label(new Rect(320,666,950,43),"梦中的真实感，与醒后的身份辨认，可以彼此映照。你的选择会留在结尾。",small);if(Button(new Rect(649,739,302,54),"回到旅程 · J"))game.Story.CloseJournal();}
void Ending(){Panel(new Rect(290,148,1020,594),.89f);GUI.Label(new Rect(345,199,930,85),game.Story.EndingTitle,title);GUI.Label(new Rect(350,323,900,178),game.Story.EndingText,text);GUI.Label(new Rect(350,545,900,50),"周与胡蝶，则必有分矣。此之谓物化。",quote);if(Button(new Rect(350,653,270,54),"再入一梦 · R"))game.Begin();if(Button(new Rect(665,653,280,54),"下一章 · 大树之下"))game.Chapters.Select("tree",false);if(Button(new Rect(978,653,275,54),"回到章节"))game.Chapters.Hub();}
/// <summary>
/// Quitting from the pause menu saves first; OnApplicationQuit then unpauses and saves again.
/// </summary>
void Pause(){Panel(new Rect(0,0,1600,900),.25f);Panel(new Rect(565,175,470,545),.94f);GUI.Label(new Rect(610,212,380,50),"暂歇片刻",heading);if(Button(new Rect(610,292,380,58),"继续旅程"))game.SetPaused(false);if(Button(new Rect(610,374,380,58),"重新开始"))game.Begin();if(Button(new Rect(610,456,380,58),game.Muted?"恢复声音":"静音"))game.ToggleMute();if(Button(new Rect(610,538,380,58),"回到章节"))game.Chapters.Hub();if(Button(new Rect(610,614,380,50),"退出游戏")){game.Store();Application.Quit();}}
}}
